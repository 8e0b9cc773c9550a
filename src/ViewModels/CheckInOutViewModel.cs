/*
 * Loads every booking, sorts each into the arrivals or in-house list by status and the active date
 * filter, and selects the first of each list. The check-in and check-out commands act on the
 * current selection and then reload, so the guest moves from one list to the other. Changing the
 * filter also reloads.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using RoomPilot.Models;
using RoomPilot.Services;

namespace RoomPilot.ViewModels;

/// <summary>
/// Lists arriving guests (status Reserved, by check-in date) and in-house guests (CheckedIn, by
/// check-out date) within the chosen date range.
/// </summary>
public sealed class CheckInOutViewModel : ModuleViewModelBase
{
    private Booking? _selectedArrival;
    private Booking? _selectedInHouse;
    /// <summary>
    /// Must be one of DateFilterOptions, since DateFilterMatches compares these exact strings;
    /// "Alle" and any unrecognised value let every date through.
    /// </summary>
    private string _selectedDateFilter = "Heute";

    public ObservableCollection<Booking> Arrivals { get; } = [];
    public ObservableCollection<Booking> InHouse { get; } = [];
    public string[] DateFilterOptions { get; } = ["Heute", "Diese Woche", "Diesen Monat", "Dieses Jahr", "Alle"];
    public ICommand CheckInCommand { get; }
    public ICommand CheckOutCommand { get; }
    public ICommand RefreshCommand { get; }
    public string SelectedDateFilter
    {
        get => _selectedDateFilter;
        set
        {
            // Reloads only when the value actually changed; the returned task is discarded rather
            // than awaited.
            if (SetProperty(ref _selectedDateFilter, value))
                _ = RunAsync(LoadAsync);
        }
    }
    public Booking? SelectedArrival { get => _selectedArrival; set => SetProperty(ref _selectedArrival, value); }
    public Booking? SelectedInHouse { get => _selectedInHouse; set => SetProperty(ref _selectedInHouse, value); }

    public CheckInOutViewModel(HotelDataService dataService) : base(dataService)
    {
        CheckInCommand = new AsyncRelayCommand(async () => await RunAsync(async () =>
        {
            await RequireFullVersionAsync("den Check-in", "Der Check-in wurde nicht durchgeführt.");
            // With no selection the command does nothing after the version check; the reload
            // afterwards moves the guest out of Arrivals.
            if (SelectedArrival != null) { await DataService.CheckInAsync(SelectedArrival.Id); await LoadAsync(); StatusMessage = "Check-in durchgeführt."; }
        }));
        CheckOutCommand = new AsyncRelayCommand(async () => await RunAsync(async () =>
        {
            await RequireFullVersionAsync("den Check-out", "Der Check-out wurde nicht durchgeführt.");
            if (SelectedInHouse != null) { await DataService.CheckOutAsync(SelectedInHouse.Id); await LoadAsync(); StatusMessage = "Check-out durchgeführt. Zimmer ist Reinigung nötig."; }
        }));
        RefreshCommand = new AsyncRelayCommand(LoadAsync);
    }

    public override async Task LoadAsync()
    {
        var bookings = await DataService.GetBookingsAsync();
        Replace(Arrivals, bookings.Where(b => b.Status == BookingStatus.Reserved && DateFilterMatches(b.CheckinDate)).OrderBy(b => b.CheckinDate));
        Replace(InHouse, bookings.Where(b => b.Status == BookingStatus.CheckedIn && DateFilterMatches(b.CheckoutDate)).OrderBy(b => b.CheckoutDate));
        // Selections are reset on every load, so after a check-in, check-out or filter change the
        // first row of each list is active, not the previously chosen booking.
        SelectedArrival = Arrivals.FirstOrDefault();
        SelectedInHouse = InHouse.FirstOrDefault();
    }

    private bool DateFilterMatches(DateTime date)
    {
        var today = DateTime.Today;
        // The week test is half-open: from Monday of the current week up to, but not including,
        // the following Monday.
        return SelectedDateFilter switch
        {
            "Heute" => date.Date == today,
            "Diese Woche" => date.Date >= StartOfWeek(today) && date.Date < StartOfWeek(today).AddDays(7),
            "Diesen Monat" => date.Year == today.Year && date.Month == today.Month,
            "Dieses Jahr" => date.Year == today.Year,
            _ => true
        };
    }

    private static DateTime StartOfWeek(DateTime date)
    {
        // Shifts DayOfWeek (Sunday = 0) so that Monday gives 0 and Sunday gives 6. For example,
        // Wednesday (3) gives (3+6)%7 = 2, stepping back two days to Monday, so weeks run Monday
        // through Sunday.
        var dayOffset = ((int)date.DayOfWeek + 6) % 7;
        return date.Date.AddDays(-dayOffset);
    }
}
