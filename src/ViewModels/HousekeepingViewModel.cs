/*
 * Shows the housekeeping status of every room, filters the list by a status text and sets a new
 * status on several rooms at once or on the one selected room. _allItems holds every loaded room,
 * and Items is the filtered, sorted view that the grid binds to. _markedRoomIds keeps checkbox
 * marks across filter changes and reloads. Marks must be read back from Items into that set before
 * Items is rebuilt, or unsaved checkbox changes are lost. The constructor subscribes to the
 * service's HousekeepingChanged event and BeforeNavigationAsync removes that handler, so outside
 * changes trigger a reload only while the view is active.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using RoomPilot.Models;
using RoomPilot.Services;

namespace RoomPilot.ViewModels;

public sealed class HousekeepingViewModel : ModuleViewModelBase, IBeforeNavigationViewModel
{
    /// <summary>
    /// Every room from the last load, already sorted; Items is always rebuilt from this list and
    /// never edited on its own.
    /// </summary>
    private readonly List<HousekeepingItem> _allItems = new();
    /// <summary>
    /// Ids of checked rooms, including rooms the current filter hides; IsMarked on the visible
    /// items is written from this set.
    /// </summary>
    private readonly HashSet<int> _markedRoomIds = new();
    /// <summary>
    /// Must equal one of HousekeepingStatusFilters; "Alle" or any unknown text falls to the default
    /// arm in StatusFilterMatches and shows every room.
    /// </summary>
    private string _selectedStatusFilter = "Alle";
    private HousekeepingItem? _selectedItem;
    private HousekeepingStatusOption? _selectedTargetStatus;
    /// <summary>
    /// While a refresh triggered by the event runs, further events are dropped, not queued.
    /// </summary>
    private bool _isExternalRefreshRunning;

    public HousekeepingViewModel(HotelDataService dataService) : base(dataService)
    {
        MarkCleaningCommand = new AsyncRelayCommand(async () => await SetStatusAsync(RoomStatus.Cleaning, "Reinigung gestartet"));
        MarkCleanCommand = new AsyncRelayCommand(async () => await SetStatusAsync(RoomStatus.CleanAvailable, "Zimmer gereinigt"));
        MarkDefectCommand = new AsyncRelayCommand(async () => await SetStatusAsync(RoomStatus.Defective, "Defekt gemeldet"));
        ApplySelectedStatusCommand = new AsyncRelayCommand(ApplySelectedStatusAsync);
        SelectAllVisibleCommand = new RelayCommand(SelectAllVisibleRooms);
        ClearMarkedCommand = new RelayCommand(ClearMarkedRooms);
        RefreshCommand = new AsyncRelayCommand(LoadAsync);
        _selectedTargetStatus = HousekeepingStatusOptions.FirstOrDefault();
        // Without the unsubscribe in BeforeNavigationAsync, the service would keep this instance
        // alive and keep reloading it after leaving the page.
        DataService.HousekeepingChanged += OnHousekeepingChanged;
    }

    public ObservableCollection<HousekeepingItem> Items { get; } = new();
    /// <summary>
    /// These texts are matched literally in StatusFilterMatches; renaming one here only makes that
    /// choice show all rooms.
    /// </summary>
    public string[] HousekeepingStatusFilters { get; } = new[]
    {
        "Alle",
        "Frei / sauber",
        "Frei / Reinigung nötig",
        "Belegt / Reinigung nötig",
        "In Reinigung",
        "Belegt"
    };
    /// <summary>
    /// Note is sent to SetRoomStatusAsync with the status.
    /// </summary>
    public HousekeepingStatusOption[] HousekeepingStatusOptions { get; } = new[]
    {
        new HousekeepingStatusOption(RoomStatus.CleanAvailable, "Frei / sauber", "Zimmer gereinigt"),
        new HousekeepingStatusOption(RoomStatus.DirtyAvailable, "Frei / Reinigung nötig", "Reinigung nötig"),
        new HousekeepingStatusOption(RoomStatus.OccupiedDirty, "Belegt / Reinigung nötig", "Reinigung belegtes Zimmer nötig"),
        new HousekeepingStatusOption(RoomStatus.Cleaning, "In Reinigung", "Reinigung gestartet"),
        new HousekeepingStatusOption(RoomStatus.OccupiedCleaning, "Belegt / in Reinigung", "Reinigung belegtes Zimmer gestartet"),
        new HousekeepingStatusOption(RoomStatus.Occupied, "Belegt", "Belegt"),
        new HousekeepingStatusOption(RoomStatus.Blocked, "Gesperrt", "Gesperrt"),
        new HousekeepingStatusOption(RoomStatus.Defective, "Defekt", "Defekt gemeldet")
    };
    public ICommand MarkCleaningCommand { get; }
    public ICommand MarkCleanCommand { get; }
    public ICommand MarkDefectCommand { get; }
    public ICommand ApplySelectedStatusCommand { get; }
    public ICommand SelectAllVisibleCommand { get; }
    public ICommand ClearMarkedCommand { get; }
    public ICommand RefreshCommand { get; }
    public string SelectedStatusFilter
    {
        get => _selectedStatusFilter;
        set
        {
            // Marks are saved before Items is rebuilt, so rooms that the new filter hides keep
            // their marks.
            if (SetProperty(ref _selectedStatusFilter, value))
            {
                RememberMarkedRooms();
                ApplyStatusFilter(SelectedItem?.RoomId);
            }
        }
    }
    public HousekeepingItem? SelectedItem { get => _selectedItem; set => SetProperty(ref _selectedItem, value); }
    public HousekeepingStatusOption? SelectedTargetStatus { get => _selectedTargetStatus; set => SetProperty(ref _selectedTargetStatus, value); }

    /// <summary>
    /// Only the first item becomes SelectedItem; grid multi-selection does not mark rooms, and an
    /// empty selection leaves SelectedItem unchanged.
    /// </summary>
    public void SetSelectedItems(IEnumerable<HousekeepingItem> selectedItems)
    {
        var selectedList = selectedItems.ToList();
        if (selectedList.Count > 0)
        {
            SelectedItem = selectedList[0];
        }
    }

    public override async Task LoadAsync()
    {
        // Checkbox state is taken into the id set and the ids are copied before reloading, then only
        // those still visible after filtering are kept; marks on rooms now hidden by the filter are
        // dropped here.
        RememberMarkedRooms();
        var markedIds = _markedRoomIds.ToArray();
        // Cleared only once the rooms are here, so two overlapping reloads can't both add theirs.
        var loadedItems = SortByRoomNumber(await DataService.GetHousekeepingItemsAsync());
        _allItems.Clear();
        _allItems.AddRange(loadedItems);
        ApplyStatusFilter(SelectedItem?.RoomId);

        _markedRoomIds.Clear();
        foreach (var id in markedIds.Where(id => Items.Any(item => item.RoomId == id)))
        {
            _markedRoomIds.Add(id);
        }
        RestoreMarkedRooms();
    }

    public Task BeforeNavigationAsync()
    {
        DataService.HousekeepingChanged -= OnHousekeepingChanged;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Rooms are updated one call at a time; if a call throws, earlier rooms keep their new status
    /// and the reload is skipped.
    /// </summary>
    private async Task SetStatusAsync(RoomStatus status, string note)
    {
        await RunAsync(async () =>
        {
            var targetRoomIds = GetTargetRoomIds();
            foreach (var roomId in targetRoomIds)
            {
                await DataService.SetRoomStatusAsync(roomId, status, note, "Housekeeping");
            }

            if (targetRoomIds.Count > 0)
            {
                await LoadAsync();
            }
        }, "Zimmerstatus aktualisiert.");
    }

    /// <summary>
    /// With no target status chosen the command does nothing.
    /// </summary>
    private Task ApplySelectedStatusAsync()
    {
        return SelectedTargetStatus is null
            ? Task.CompletedTask
            : SetStatusAsync(SelectedTargetStatus.Status, SelectedTargetStatus.Note);
    }

    /// <summary>
    /// Marks take priority over the selection: with rooms 101 and 102 checked and 205 selected,
    /// only 101 and 102 change. The result can include marked rooms that the filter hides, until a
    /// reload drops them.
    /// </summary>
    private List<int> GetTargetRoomIds()
    {
        RememberMarkedRooms();
        if (_markedRoomIds.Count > 0)
        {
            return _markedRoomIds.ToList();
        }

        return SelectedItem is null
            ? new List<int>()
            : new List<int> { SelectedItem.RoomId };
    }

    private void ApplyStatusFilter(int? selectedRoomId = null)
    {
        var filtered = SortByRoomNumber(_allItems.Where(item => StatusFilterMatches(item))).ToList();
        foreach (var item in filtered)
        {
            item.IsMarked = _markedRoomIds.Contains(item.RoomId);
        }

        Replace(Items, filtered);
        // An id of zero or less counts as no selection; if the old room was filtered out, the
        // first visible room is selected.
        SelectedItem = selectedRoomId is null or <= 0
            ? Items.FirstOrDefault()
            : Items.FirstOrDefault(item => item.RoomId == selectedRoomId.Value) ?? Items.FirstOrDefault();
        // Makes WPF query CanExecute again, because the selection and marks have changed.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Marks on rooms hidden by the filter are kept, so the message counts only visible rooms.
    /// </summary>
    private void SelectAllVisibleRooms()
    {
        foreach (var item in Items)
        {
            item.IsMarked = true;
            _markedRoomIds.Add(item.RoomId);
        }

        RefreshVisibleMarkedState();
        ErrorMessage = null;
        StatusMessage = $"{Items.Count} Zimmer markiert.";
    }

    /// <summary>
    /// Unlike selecting all, this also clears marks on rooms the filter hides.
    /// </summary>
    private void ClearMarkedRooms()
    {
        foreach (var item in Items)
        {
            item.IsMarked = false;
        }

        _markedRoomIds.Clear();
        RefreshVisibleMarkedState();
        ErrorMessage = null;
        StatusMessage = "Markierung aufgehoben.";
    }

    /// <summary>
    /// Only rooms in Items are synced; ids of hidden rooms stay in the set as they are.
    /// </summary>
    private void RememberMarkedRooms()
    {
        foreach (var item in Items)
        {
            if (item.IsMarked)
            {
                _markedRoomIds.Add(item.RoomId);
            }
            else
            {
                _markedRoomIds.Remove(item.RoomId);
            }
        }
    }

    private void RestoreMarkedRooms()
    {
        foreach (var item in Items)
        {
            item.IsMarked = _markedRoomIds.Contains(item.RoomId);
        }

        RefreshVisibleMarkedState();
    }

    private void RefreshVisibleMarkedState()
    {
        // Replaces the collection with its own items to force the view to redraw the IsMarked
        // state; clearing it makes the grid write null into SelectedItem, so the room is put back.
        var selectedItem = SelectedItem;
        Replace(Items, Items.ToList());
        SelectedItem = selectedItem;
        CommandManager.InvalidateRequerySuggested();
    }

    private bool StatusFilterMatches(HousekeepingItem item)
    {
        // "Belegt" also matches Reserved and ArrivalToday; Blocked and Defective rooms appear only
        // under "Alle".
        return SelectedStatusFilter switch
        {
            "Frei / sauber" => item.Status == RoomStatus.CleanAvailable,
            "Frei / Reinigung nötig" => item.Status == RoomStatus.DirtyAvailable,
            "Belegt / Reinigung nötig" => item.Status == RoomStatus.OccupiedDirty,
            "In Reinigung" => item.Status is RoomStatus.Cleaning or RoomStatus.OccupiedCleaning,
            "Belegt" => item.Status is RoomStatus.Occupied or RoomStatus.Reserved or RoomStatus.ArrivalToday,
            _ => true
        };
    }

    private void OnHousekeepingChanged(object? sender, EventArgs e)
    {
        // The event can arrive on any thread; with no WPF application there is no dispatcher and
        // the refresh runs directly.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            // The task is discarded, so the event handler does not wait for the reload.
            _ = RefreshFromExternalChangeAsync();
        }
        else
        {
            dispatcher.BeginInvoke(new Action(() => _ = RefreshFromExternalChangeAsync()));
        }
    }

    private async Task RefreshFromExternalChangeAsync()
    {
        if (_isExternalRefreshRunning)
        {
            return;
        }

        _isExternalRefreshRunning = true;
        try
        {
            // The success text carries the local time of the refresh, for example "Housekeeping
            // aktualisiert: 14:05".
            await RunAsync(LoadAsync, $"Housekeeping aktualisiert: {DateTime.Now:HH:mm}");
        }
        finally
        {
            _isExternalRefreshRunning = false;
        }
    }

    /// <summary>
    /// Numeric room numbers sort by value and all others come last via int.MaxValue, then by text.
    /// For example, "10", "9" and "A1" become 9, 10, A1, where plain text order would put "10"
    /// before "9". Equal values such as "010" and "10" are ordered by text.
    /// </summary>
    private static IEnumerable<HousekeepingItem> SortByRoomNumber(IEnumerable<HousekeepingItem> items)
    {
        return items
            .OrderBy(item => TryParseRoomNumber(item.RoomNumber, out var number) ? number : int.MaxValue)
            .ThenBy(item => item.RoomNumber, StringComparer.CurrentCultureIgnoreCase);
    }

    private static bool TryParseRoomNumber(string? roomNumber, out int number)
    {
        // NumberStyles.Integer allows surrounding white space and a sign, so "-5" sorts before
        // "1"; null returns false.
        return int.TryParse(roomNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
    }
}

/// <summary>
/// Pairs a target status with its display name and the note sent when that status is applied.
/// </summary>
public sealed class HousekeepingStatusOption
{
    public HousekeepingStatusOption(RoomStatus status, string name, string note)
    {
        Status = status;
        Name = name;
        Note = note;
    }

    public RoomStatus Status { get; }
    public string Name { get; }
    public string Note { get; }
}
