/*
 * Shows a searchable guest list and, for the selected guest, that guest's bookings taken from a
 * cached booking list. New and Edit both open a modal dialog on a Guest object. The guest is saved
 * only when the dialog is confirmed, and the list is then reloaded with the guest reselected by
 * id.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using RoomPilot.Models;
using RoomPilot.Services;
using RoomPilot.Views;

namespace RoomPilot.ViewModels;

public sealed class GuestsViewModel : ModuleViewModelBase
{
    private readonly List<Guest> _allGuests = [];
    private readonly List<Booking> _allBookings = [];
    private Guest? _selectedGuest;
    private string _searchText = string.Empty;

    public GuestsViewModel(HotelDataService dataService) : base(dataService)
    {
        NewCommand = new AsyncRelayCommand(async () => await RunAsync(() => EditAsync(new Guest())));
        EditCommand = new AsyncRelayCommand(async () => await RunAsync(async () =>
        {
            // A fresh copy from the database is edited, so Cancel leaves the listed guest untouched.
            if (SelectedGuest is not null && await DataService.GetGuestAsync(SelectedGuest.Id) is { } guest)
                await EditAsync(guest);
        }));
    }

    public ObservableCollection<Guest> Guests { get; } = [];
    public ObservableCollection<Booking> Stays { get; } = [];
    public ICommand NewCommand { get; }
    public ICommand EditCommand { get; }

    public Guest? SelectedGuest
    {
        get => _selectedGuest;
        set
        {
            // Rebuilds the stays even for the same guest, so a reload shows the fresh bookings.
            _selectedGuest = value;
            OnPropertyChanged();
            // A null guest matches no booking, so the stays list empties.
            Replace(Stays, _allBookings.Where(booking => booking.GuestId == value?.Id).OrderByDescending(booking => booking.CheckinDate));
        }
    }

    public string SearchText { get => _searchText; set { if (SetProperty(ref _searchText, value)) ApplyFilter(SelectedGuest?.Id); } }

    public override Task LoadAsync() => LoadAsync(SelectedGuest?.Id);

    private async Task LoadAsync(int? selectedId)
    {
        _allGuests.Clear();
        _allGuests.AddRange(await DataService.GetGuestsAsync());
        _allBookings.Clear();
        // Bookings must be loaded before ApplyFilter, since the selection it assigns rebuilds
        // Stays from them.
        _allBookings.AddRange(await DataService.GetBookingsAsync());
        ApplyFilter(selectedId);
    }

    private async Task EditAsync(Guest guest)
    {
        var window = new GuestEditorWindow(new GuestEditorDialogModel(guest)) { Owner = Application.Current.MainWindow };
        // Anything but a confirmed dialog (false or null) returns without saving.
        if (window.ShowDialog() != true) return;
        await DataService.SaveGuestAsync(guest);
        // Selects by the guest's id after the reload, falling back to the first listed guest when
        // none has that id.
        await LoadAsync(guest.Id);
        StatusMessage = "Gast gespeichert.";
    }

    private void ApplyFilter(int? selectedId)
    {
        var query = SearchText.Trim();
        // An empty query keeps every guest; otherwise one match among name, company, email, phone
        // or city is enough. The list is sorted by last name, then first name.
        Replace(Guests, _allGuests
            .Where(guest => query.Length == 0 || DashboardSearch.Contains(guest.FullName, query) || DashboardSearch.Contains(guest.Company, query)
                || DashboardSearch.Contains(guest.Email, query) || DashboardSearch.Contains(guest.Phone, query) || DashboardSearch.Contains(guest.City, query))
            .OrderBy(guest => guest.LastName).ThenBy(guest => guest.FirstName));
        // Keeps the previous guest when still listed, else the first one, else null.
        SelectedGuest = Guests.FirstOrDefault(guest => guest.Id == selectedId) ?? Guests.FirstOrDefault();
    }
}
