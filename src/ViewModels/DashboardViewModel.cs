/*
 * Backs a dashboard screen that holds summary metrics and three booking lists, with commands that
 * pass a section name to the navigate callback or reload the data. LoadAsync fetches the metrics
 * and then all bookings, and filters the bookings against today's date into the collections. The
 * collection properties are get-only, so bindings always see the same instances.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using RoomPilot.Models;
using RoomPilot.Services;

namespace RoomPilot.ViewModels;

public sealed class DashboardViewModel : ModuleViewModelBase
{
    private readonly Action<string> _navigate;
    private DashboardMetrics _metrics = new();

    public DashboardViewModel(HotelDataService dataService, Action<string> navigate) : base(dataService)
    {
        _navigate = navigate;
        // Check-in and check-out both lead to the same "CheckInOut" section.
        NewBookingCommand = new RelayCommand(() => _navigate("Bookings"));
        CheckInCommand = new RelayCommand(() => _navigate("CheckInOut"));
        CheckOutCommand = new RelayCommand(() => _navigate("CheckInOut"));
        PaymentCommand = new RelayCommand(() => _navigate("Payments"));
        RoomStatusCommand = new RelayCommand(() => _navigate("Housekeeping"));
        RefreshCommand = new AsyncRelayCommand(LoadAsync);
    }

    public DashboardMetrics Metrics
    {
        get => _metrics;
        set => SetProperty(ref _metrics, value);
    }

    public ObservableCollection<Booking> TodayArrivals { get; } = [];

    public ObservableCollection<Booking> TodayDepartures { get; } = [];

    public ObservableCollection<Booking> OpenBalanceBookings { get; } = [];

    public ICommand NewBookingCommand { get; }

    public ICommand CheckInCommand { get; }

    public ICommand CheckOutCommand { get; }

    public ICommand PaymentCommand { get; }

    public ICommand RoomStatusCommand { get; }

    public ICommand RefreshCommand { get; }

    public override async Task LoadAsync()
    {
        Metrics = await DataService.GetDashboardMetricsAsync();
        var bookings = await DataService.GetBookingsAsync();
        // Read once, so all three filters use the same day even if midnight passes while they run.
        var today = DateTime.Today;

        // Comparing .Date ignores the time of day, so a booking checking in at 14:00 today still
        // counts.
        Replace(TodayArrivals, bookings.Where(b => b.CheckinDate.Date == today && b.Status == BookingStatus.Reserved));
        Replace(TodayDepartures, bookings.Where(b => b.CheckoutDate.Date == today && b.Status == BookingStatus.CheckedIn));
        // Keeps at most the first 8 matches, in the order the service returned them.
        Replace(OpenBalanceBookings, bookings.Where(b => b.Balance > 0 && b.Status != BookingStatus.Cancelled).Take(8));
    }
}
