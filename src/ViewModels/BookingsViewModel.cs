/*
 * Shows the bookings in a searchable list next to an editor form bound to its own fields.
 * Selecting a booking copies its values into those fields. Saving builds a Booking from the
 * fields, hands it to the data service, reloads everything and reselects the booking by id. Guests
 * and rooms are loaded alongside, because the form finds the selected booking's guest and room in
 * those lists. Cancelling asks for confirmation, cancels through the service and reloads.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using RoomPilot.Models;
using RoomPilot.Services;

namespace RoomPilot.ViewModels;

/// <summary>
/// Lists the bookings with search. The form holds its own fields and builds a new Booking on save,
/// so a refused save (room taken) leaves the listed booking as it was.
/// </summary>
public sealed class BookingsViewModel : ModuleViewModelBase
{
    private readonly List<Booking> _allBookings = [];
    private Booking? _selectedBooking;
    private string _searchText = string.Empty;
    private Guest? _guest;
    private Room? _room;
    private DateTime _checkinDate = DateTime.Today;
    private DateTime _checkoutDate = DateTime.Today.AddDays(1);
    private int _adults = 1;
    private int _children;
    private decimal _nightlyPrice;
    private string _notes = string.Empty;

    public BookingsViewModel(HotelDataService dataService) : base(dataService)
    {
        // A null selection clears the form to new-booking defaults: today to tomorrow, one adult,
        // no children, price 0.
        NewCommand = new RelayCommand(() => SelectedBooking = null);
        SaveCommand = new AsyncRelayCommand(async () => await RunAsync(SaveAsync, "Buchung gespeichert."));
        CancelBookingCommand = new AsyncRelayCommand(async () => await RunAsync(async () =>
        {
            // Nothing happens for an empty or unsaved form (id 0), for an already cancelled
            // booking, or when the user answers No.
            if (SelectedBooking is not { Id: > 0 } booking || booking.Status == BookingStatus.Cancelled ||
                MessageBox.Show($"Buchung {booking.BookingNumber} wirklich stornieren?", "Buchung stornieren", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            await DataService.CancelBookingAsync(booking.Id);
            // The reload keeps the cancelled booking selected by its id while it still passes the
            // search, so the form shows its new status.
            await LoadAsync();
            StatusMessage = "Buchung storniert.";
        }));
    }

    public ObservableCollection<Booking> Bookings { get; } = [];
    public ObservableCollection<Guest> Guests { get; } = [];
    public ObservableCollection<Room> Rooms { get; } = [];
    public ICommand NewCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand CancelBookingCommand { get; }

    public string EditorTitle => SelectedBooking is null ? "Neue Buchung" : $"Buchung {SelectedBooking.BookingNumber}";

    public Booking? SelectedBooking
    {
        get => _selectedBooking;
        set
        {
            // Refills the form even for the same booking, so a reload shows the fresh row; a null
            // selection is the form for a new booking.
            _selectedBooking = value;
            OnPropertyChanged();
            // Looks the guest and room up by id in the loaded lists; a null selection or an id not
            // in them leaves the field null.
            Guest = Guests.FirstOrDefault(guest => guest.Id == value?.GuestId);
            _room = Rooms.FirstOrDefault(room => room.Id == value?.RoomId);
            OnPropertyChanged(nameof(Room));
            CheckinDate = value?.CheckinDate ?? DateTime.Today;
            CheckoutDate = value?.CheckoutDate ?? DateTime.Today.AddDays(1);
            Adults = value?.Adults ?? 1;
            Children = value?.Children ?? 0;
            NightlyPrice = value?.NightlyPrice ?? 0;
            Notes = value?.Notes ?? string.Empty;
            OnPropertyChanged(nameof(EditorTitle));
        }
    }

    /// <summary>
    /// Each change of the search refilters and reassigns the selection, which refills the form and
    /// replaces unsaved edits.
    /// </summary>
    public string SearchText { get => _searchText; set { if (SetProperty(ref _searchText, value)) ApplyFilter(SelectedBooking?.Id); } }
    public Guest? Guest { get => _guest; set => SetProperty(ref _guest, value); }

    /// <summary>
    /// Choosing a room takes its base price as the nightly price; loading a booking into the form
    /// sets the field directly so the booking's own price stays.
    /// </summary>
    public Room? Room { get => _room; set { if (SetProperty(ref _room, value) && value is not null) NightlyPrice = value.BasePrice; } }
    public DateTime CheckinDate { get => _checkinDate; set => SetProperty(ref _checkinDate, value); }
    public DateTime CheckoutDate { get => _checkoutDate; set => SetProperty(ref _checkoutDate, value); }
    public int Adults { get => _adults; set => SetProperty(ref _adults, value); }
    public int Children { get => _children; set => SetProperty(ref _children, value); }
    public decimal NightlyPrice { get => _nightlyPrice; set => SetProperty(ref _nightlyPrice, value); }
    public string Notes { get => _notes; set => SetProperty(ref _notes, value); }

    public override Task LoadAsync() => LoadAsync(SelectedBooking?.Id);

    private async Task LoadAsync(int? selectedId)
    {
        // Guests and rooms must be replaced before ApplyFilter, because assigning the selection
        // looks the booking's guest and room up in them.
        Replace(Guests, (await DataService.GetGuestsAsync()).OrderBy(guest => guest.LastName).ThenBy(guest => guest.FirstName));
        Replace(Rooms, await DataService.GetRoomsAsync(false));
        _allBookings.Clear();
        _allBookings.AddRange(await DataService.GetBookingsAsync());
        ApplyFilter(selectedId);
    }

    private async Task SaveAsync()
    {
        // A fresh object rather than the selected one: a new form saves id 0 with status Reserved,
        // and an existing one keeps its id and status. A missing guest or room goes out as id 0,
        // and .Date drops any time of day from both dates.
        var booking = new Booking
        {
            Id = SelectedBooking?.Id ?? 0,
            Status = SelectedBooking?.Status ?? BookingStatus.Reserved,
            GuestId = Guest?.Id ?? 0,
            RoomId = Room?.Id ?? 0,
            CheckinDate = CheckinDate.Date,
            CheckoutDate = CheckoutDate.Date,
            Adults = Adults,
            Children = Children,
            NightlyPrice = NightlyPrice,
            Notes = Notes
        };
        await DataService.SaveBookingAsync(booking);
        // Reselects the saved booking by id; if the id is 0 or not listed, ApplyFilter falls back
        // to the first booking.
        await LoadAsync(booking.Id);
    }

    private void ApplyFilter(int? selectedId)
    {
        var query = SearchText.Trim();
        // Newest check-in first; bookings on the same day are ordered by booking number, highest
        // first.
        Replace(Bookings, _allBookings.Where(booking => DashboardSearch.BookingMatches(booking, query))
            .OrderByDescending(booking => booking.CheckinDate).ThenByDescending(booking => booking.BookingNumber));
        // Keeps the previous booking if it still passes the filter, otherwise takes the first one;
        // an empty list sets null and so shows the new-booking form.
        SelectedBooking = selectedId is > 0 ? Bookings.FirstOrDefault(booking => booking.Id == selectedId.Value) ?? Bookings.FirstOrDefault() : Bookings.FirstOrDefault();
    }
}
