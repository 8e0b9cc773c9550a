/*
 * Keeps a catalogue of services and a searchable list of non-cancelled bookings, saves services,
 * and adds the selected service in the entered quantity to the selected booking. LoadAsync fetches
 * both lists from HotelDataService and then restores the previous selections by id. The booking
 * list is filtered in memory from a cached copy. Each change of booking reloads the services
 * already charged to it.
 */
using System.Collections.ObjectModel;
using RoomPilot.Models;
using RoomPilot.Services;

namespace RoomPilot.ViewModels;

public sealed class ServicesViewModel : ModuleViewModelBase
{
    private ServiceItem? _selectedService;
    private Booking? _selectedBooking;
    /// <summary>
    /// Cache of every non-cancelled booking, filled only by LoadAsync; Bookings is rebuilt from it
    /// on each search change without a server call.
    /// </summary>
    private readonly List<Booking> _allBookings = new();
    private string _bookingSearchText = string.Empty;
    private decimal _quantity = 1;

    public ObservableCollection<ServiceItem> Services { get; } = new();
    public ObservableCollection<Booking> Bookings { get; } = new();
    public ObservableCollection<BookingServiceItem> BookingServices { get; } = new();
    public System.Windows.Input.ICommand NewCommand { get; }
    public System.Windows.Input.ICommand SaveCommand { get; }
    public System.Windows.Input.ICommand AddToBookingCommand { get; }

    public ServiceItem? SelectedService { get => _selectedService; set => SetProperty(ref _selectedService, value); }
    /// <summary>
    /// Changing the booking starts a reload of its services without awaiting it; RunAsync shows a
    /// failure.
    /// </summary>
    public Booking? SelectedBooking { get => _selectedBooking; set { if (SetProperty(ref _selectedBooking, value)) _ = RunAsync(LoadBookingServicesAsync); } }
    /// <summary>
    /// Passing the current id keeps the selected booking if it still matches the new search,
    /// otherwise the first match is selected.
    /// </summary>
    public string BookingSearchText { get => _bookingSearchText; set { if (SetProperty(ref _bookingSearchText, value)) ApplyBookingFilter(SelectedBooking?.Id); } }
    public decimal Quantity { get => _quantity; set => SetProperty(ref _quantity, value); }

    public ServicesViewModel(HotelDataService dataService) : base(dataService)
    {
        // A new service is only local with these defaults until SaveCommand stores it.
        NewCommand = new RelayCommand(() => SelectedService = new ServiceItem { TaxRate = 19, IsActive = true });
        SaveCommand = new AsyncRelayCommand(async () => await RunAsync(async () => { if (SelectedService != null) { await DataService.SaveServiceAsync(SelectedService); await LoadAsync(); StatusMessage = "Leistung gespeichert."; } }));
        // Only the booking's service list is reloaded, so the other lists and selections stay as
        // they are.
        AddToBookingCommand = new AsyncRelayCommand(async () => await RunAsync(async () => { if (SelectedBooking != null && SelectedService != null) { await DataService.AddBookingServiceAsync(SelectedBooking.Id, SelectedService, Quantity); await LoadBookingServicesAsync(); StatusMessage = "Leistung zur Buchung hinzugefügt."; } }));
    }

    public override async Task LoadAsync()
    {
        var selectedServiceId = SelectedService?.Id;
        Replace(Services, await DataService.GetServicesAsync());
        _allBookings.Clear();
        // Cancelled bookings are dropped here, so they can never be selected or charged.
        _allBookings.AddRange((await DataService.GetBookingsAsync()).Where(b => b.Status != BookingStatus.Cancelled));
        ApplyBookingFilter(SelectedBooking?.Id);
        // Clearing the grid wrote null into SelectedService, so the service is found again by id too.
        SelectedService = Services.FirstOrDefault(service => service.Id == selectedServiceId) ?? Services.FirstOrDefault();
        SelectedBooking ??= Bookings.FirstOrDefault();
        // Awaited so LoadAsync finishes with current booking services even when the booking stayed
        // the same and its setter started no load.
        await LoadBookingServicesAsync();
    }

    private void ApplyBookingFilter(int? selectedBookingId = null)
    {
        var query = (BookingSearchText ?? string.Empty).Trim();

        // Newest check-in comes first; two bookings with the same check-in date are ordered by the
        // higher booking number first.
        var filtered = _allBookings
            .Where(booking => DashboardSearch.BookingMatches(booking, query))
            .OrderByDescending(booking => booking.CheckinDate)
            .ThenByDescending(booking => booking.BookingNumber)
            .ToList();

        Replace(Bookings, filtered);
        // A null or 0 id selects the first match; for id 7 that no longer matches, the first match
        // is selected as well.
        SelectedBooking = selectedBookingId is > 0
            ? Bookings.FirstOrDefault(booking => booking.Id == selectedBookingId.Value) ?? Bookings.FirstOrDefault()
            : Bookings.FirstOrDefault();
    }
    // Services that arrive after another booking was selected are dropped; that booking's own load fills the list.
    private async Task LoadBookingServicesAsync() { var booking = SelectedBooking; if (booking == null) { BookingServices.Clear(); return; } var services = await DataService.GetBookingServicesAsync(booking.Id); if (booking == SelectedBooking) Replace(BookingServices, services); }
}
