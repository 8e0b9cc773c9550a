/*
 * Edits rooms in place on the selected Room object. An Id of 0 marks an unsaved draft, which a
 * chosen template can prefill. LoadAsync first restores the saved display mode, then loads
 * templates and rooms and selects a room if none is selected. Save, deactivate and image commands
 * write through HotelDataService and reload the list while keeping the selection by Id. Leaving
 * the screen saves the selection if it passes a minimal check. The table or booking-page choice is
 * stored as a setting whenever the user changes it.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using RoomPilot.Models;
using RoomPilot.Services;

namespace RoomPilot.ViewModels;

public sealed class RoomsViewModel : ModuleViewModelBase, IBeforeNavigationViewModel
{
    private const string TableDisplayMode = "Tabelle";
    private const string BookingPageDisplayMode = "Buchungsseite";
    private Room? _selectedRoom;
    private RoomTemplate? _selectedRoomTemplate;
    private bool _isLoadingDisplayMode;
    private string _selectedRoomDisplayMode = TableDisplayMode;
    public ObservableCollection<Room> Rooms { get; } = [];
    public ObservableCollection<RoomTemplate> RoomTemplates { get; } = [];
    public RoomType[] RoomTypes { get; } = Enum.GetValues<RoomType>();
    public RoomStatus[] RoomStatuses { get; } = Enum.GetValues<RoomStatus>();
    public IReadOnlyList<string> RoomDisplayModes { get; } = [TableDisplayMode, BookingPageDisplayMode];
    public ICommand NewCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand DeactivateCommand { get; }
    public ICommand ChooseRoomImageCommand { get; }
    /// <summary>
    /// Moving to a saved room clears the template through the backing field, so the template
    /// setter, and with it ApplyTemplate, is bypassed. The dependent IsNewRoom and image flags are
    /// refreshed on every change.
    /// </summary>
    public Room? SelectedRoom { get => _selectedRoom; set { if (SetProperty(ref _selectedRoom, value)) { if (value?.Id > 0 && _selectedRoomTemplate != null) { _selectedRoomTemplate = null; OnPropertyChanged(nameof(SelectedRoomTemplate)); } OnPropertyChanged(nameof(IsNewRoom)); OnPropertyChanged(nameof(HasSelectedRoomImage)); } } }
    /// <summary>
    /// Templates are applied only to drafts; picking one while a saved room is selected just
    /// records the choice.
    /// </summary>
    public RoomTemplate? SelectedRoomTemplate { get => _selectedRoomTemplate; set { if (SetProperty(ref _selectedRoomTemplate, value) && value != null && IsNewRoom) ApplyTemplate(value); } }
    public string SelectedRoomDisplayMode
    {
        get => _selectedRoomDisplayMode;
        set
        {
            if (SetProperty(ref _selectedRoomDisplayMode, value))
            {
                OnPropertyChanged(nameof(IsTableView));
                OnPropertyChanged(nameof(IsBookingPageView));
                // Suppressed while LoadDisplayModeAsync restores the stored value, so loading
                // doesn't write the setting straight back.
                if (!_isLoadingDisplayMode)
                    _ = SaveDisplayModeAsync();
            }
        }
    }
    /// <summary>
    /// False when nothing is selected, because a null Id is not equal to 0.
    /// </summary>
    public bool IsNewRoom => SelectedRoom?.Id == 0;
    public bool HasSelectedRoomImage => !string.IsNullOrWhiteSpace(SelectedRoom?.ImagePath);
    public bool IsTableView => SelectedRoomDisplayMode == TableDisplayMode;
    public bool IsBookingPageView => SelectedRoomDisplayMode == BookingPageDisplayMode;

    public RoomsViewModel(HotelDataService dataService) : base(dataService)
    {
        NewCommand = new RelayCommand(StartNewRoom);
        SaveCommand = new AsyncRelayCommand(async () => await RunAsync(async () =>
        {
            // Captured before saving so that the branch below follows the state the user started
            // from.
            var wasNew = SelectedRoom?.Id == 0;
            // An invalid room (e.g. blank room number) is silently not saved, with no reload and
            // no status message.
            if (!await SaveSelectedRoomAsync()) return;
            var savedRoomId = SelectedRoom?.Id ?? 0;
            await ReloadRoomsAsync();

            if (wasNew)
            {
                // After saving a new room a fresh draft is offered at once for the next entry,
                // instead of reselecting the stored room.
                StartNewRoom();
                StatusMessage = "Zimmer gespeichert. Neue Eingabe ist bereit.";
                return;
            }

            // Falls back to the first room if the saved one no longer appears after the reload.
            SelectedRoom = Rooms.FirstOrDefault(r => r.Id == savedRoomId) ?? Rooms.FirstOrDefault();
            StatusMessage = "Zimmer gespeichert.";
        }));
        // Deactivation saves directly, without the IsPersistableRoom check that the save command
        // applies.
        DeactivateCommand = new AsyncRelayCommand(async () => await RunAsync(async () => { if (SelectedRoom != null) { SelectedRoom.IsActive = false; await DataService.SaveRoomAsync(SelectedRoom); await ReloadRoomsAsync(); StatusMessage = "Zimmer deaktiviert."; } }));
        ChooseRoomImageCommand = new AsyncRelayCommand(async () => await RunAsync(() =>
        {
            // Ensures there is a room to attach the image to, creating a draft when nothing is
            // selected.
            SelectedRoom ??= CreateRoomDraft();
            var path = RoomImageStore.PickAndStoreImage();
            if (!string.IsNullOrWhiteSpace(path))
            {
                SelectedRoom.ImagePath = path;
                // The room is mutated in place, so change notifications are raised explicitly for
                // bindings to re-read it.
                OnPropertyChanged(nameof(SelectedRoom));
                OnPropertyChanged(nameof(HasSelectedRoomImage));
            }
            return Task.CompletedTask;
        }));
    }

    public override async Task LoadAsync()
    {
        await LoadDisplayModeAsync();
        Replace(RoomTemplates, await DataService.GetRoomTemplatesAsync());
        await ReloadRoomsAsync();
        SelectedRoom ??= Rooms.FirstOrDefault();
    }

    /// <summary>
    /// Runs before the user leaves the screen. Errors are shown through ErrorMessage instead of
    /// propagating, so navigation is not blocked by a failed save.
    /// </summary>
    public async Task BeforeNavigationAsync()
    {
        try
        {
            await SaveSelectedRoomAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    private async Task<bool> SaveSelectedRoomAsync()
    {
        if (SelectedRoom == null || !IsPersistableRoom(SelectedRoom)) return false;
        await DataService.SaveRoomAsync(SelectedRoom);
        return true;
    }

    /// <summary>
    /// Zero capacities and a zero price are accepted; only a blank room number or negative values
    /// block saving, so a fresh draft waits until a room number is entered.
    /// </summary>
    private static bool IsPersistableRoom(Room room) =>
        !string.IsNullOrWhiteSpace(room.RoomNumber) &&
        room.CapacityAdults >= 0 &&
        room.CapacityChildren >= 0 &&
        room.BasePrice >= 0;

    private async Task ReloadRoomsAsync()
    {
        // Drafts (Id 0) keep their current object across the reload. A saved room is looked up
        // again by Id and becomes null if it is missing.
        var selectedRoomId = SelectedRoom?.Id ?? 0;
        Replace(Rooms, await DataService.GetRoomsAsync(true));
        if (selectedRoomId > 0)
            SelectedRoom = Rooms.FirstOrDefault(room => room.Id == selectedRoomId);
    }

    private void StartNewRoom()
    {
        // Cleared first: with a template still set and no draft yet, the IsNewRoom check in the
        // template setter would not apply to the new draft.
        SelectedRoomTemplate = null;
        SelectedRoom = CreateRoomDraft();
    }

    private static Room CreateRoomDraft() =>
        new()
        {
            RoomNumber = string.Empty,
            RoomName = string.Empty,
            Floor = string.Empty,
            RoomType = RoomType.Double,
            CapacityAdults = 2,
            CapacityChildren = 0,
            BasePrice = 99,
            Status = RoomStatus.CleanAvailable,
            IsActive = true
        };

    private void ApplyTemplate(RoomTemplate template)
    {
        SelectedRoom ??= CreateRoomDraft();
        // A room name the user already typed is kept. Every other field, including ImagePath, is
        // overwritten from the template.
        SelectedRoom.RoomName = string.IsNullOrWhiteSpace(SelectedRoom.RoomName) ? template.Name : SelectedRoom.RoomName;
        SelectedRoom.RoomType = template.RoomType;
        SelectedRoom.CapacityAdults = template.CapacityAdults;
        SelectedRoom.CapacityChildren = template.CapacityChildren;
        SelectedRoom.BasePrice = template.BasePrice;
        SelectedRoom.Equipment = template.Equipment;
        SelectedRoom.Description = template.Description;
        SelectedRoom.ImagePath = template.ImagePath;
        OnPropertyChanged(nameof(SelectedRoom));
        OnPropertyChanged(nameof(HasSelectedRoomImage));
    }

    private async Task LoadDisplayModeAsync()
    {
        var settings = await DataService.GetSettingsAsync();
        _isLoadingDisplayMode = true;
        // Settings store language-neutral values ("BookingPage"/"Table") rather than the displayed
        // labels. A missing key or any other value falls back to the table view.
        SelectedRoomDisplayMode = settings.TryGetValue("room_display_mode", out var mode) && mode == "BookingPage"
            ? BookingPageDisplayMode
            : TableDisplayMode;
        _isLoadingDisplayMode = false;
    }

    private async Task SaveDisplayModeAsync()
    {
        // Called fire-and-forget from the property setter, so failures are caught here and shown
        // rather than lost.
        try
        {
            await DataService.SaveSettingAsync("room_display_mode", SelectedRoomDisplayMode == BookingPageDisplayMode ? "BookingPage" : "Table");
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }
}

internal static class RoomImageStore
{
    public static string? PickAndStoreImage()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Bilddateien (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|Alle Dateien (*.*)|*.*"
        };
        // Returns null when the dialog is cancelled or closed, which leaves the room's image
        // unchanged.
        if (dialog.ShowDialog() != true) return null;

        var extension = Path.GetExtension(dialog.FileName);
        // A new GUID in "N" format (32 hex digits, no hyphens) plus the original extension gives
        // each copy its own name. Copying with overwrite false makes a name clash throw instead of
        // replacing an image.
        var targetPath = Path.Combine(AppPaths.RoomImagesDirectory, $"{Guid.NewGuid():N}{extension}");
        File.Copy(dialog.FileName, targetPath, false);
        return targetPath;
    }
}
