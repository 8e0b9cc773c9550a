/*
 * Drives one order page for a fixed order type. An editor collects lines from the menu or as free
 * entries. Sending creates the order through the data service, clears the editor and reloads the
 * order list. The list also reloads on its own when ShowAll changes or a status is set, keeping
 * the selected order by id. The order type decides whether a table number or a room goes into a
 * new order.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using RoomPilot.Models;
using RoomPilot.Services;

namespace RoomPilot.ViewModels;

/// <summary>
/// Table orders and, through RoomServiceOrdersViewModel, room service: the same page, differing only
/// in the order type.
/// </summary>
public class RestaurantOrdersViewModel : ModuleViewModelBase
{
    private RestaurantOrder? _selectedOrder;
    private bool _showAll;
    private RestaurantOrderStatus _selectedStatus;
    private string _tableNumber = string.Empty;
    private Room? _room;
    private Booking? _booking;
    private RestaurantSettlementType _settlement;
    private RestaurantMenuItem? _selectedMenuItem;
    private decimal _quantity = 1;
    private string _lineNotes = string.Empty;
    private string _freeName = string.Empty;
    private decimal _freePrice;
    private decimal _freeTaxRate = 19;
    private RestaurantOrderItem? _selectedLine;
    private string _orderNotes = string.Empty;

    public RestaurantOrdersViewModel(HotelDataService dataService) : this(dataService, RestaurantOrderType.Restaurant)
    {
    }

    protected RestaurantOrdersViewModel(HotelDataService dataService, RestaurantOrderType orderType) : base(dataService)
    {
        OrderType = orderType;
        // The running total is re-announced whenever lines are added, removed or cleared.
        Lines.CollectionChanged += (_, _) => OnPropertyChanged(nameof(Total));
        AddMenuLineCommand = new RelayCommand(() =>
        {
            if (SelectedMenuItem is null) return;
            // Name, price and tax rate are copied from the menu item at the moment of adding, so
            // the line keeps them as they were then.
            Lines.Add(new RestaurantOrderItem { MenuItemId = SelectedMenuItem.Id, Name = SelectedMenuItem.Name, UnitPrice = SelectedMenuItem.Price, TaxRate = SelectedMenuItem.TaxRate, Quantity = Quantity, Notes = LineNotes });
            // Quantity and notes are shared by both add commands and reset after each line; the
            // chosen menu item stays selected.
            Quantity = 1;
            LineNotes = string.Empty;
        });
        AddFreeLineCommand = new RelayCommand(() =>
        {
            if (string.IsNullOrWhiteSpace(FreeName)) return;
            // A free line has no menu item id and needs a non-blank name, which is stored trimmed;
            // the tax rate field is not reset, so consecutive free lines keep it.
            Lines.Add(new RestaurantOrderItem { Name = FreeName.Trim(), UnitPrice = FreePrice, TaxRate = FreeTaxRate, Quantity = Quantity, Notes = LineNotes });
            (FreeName, FreePrice, Quantity, LineNotes) = (string.Empty, 0, 1, string.Empty);
        });
        RemoveLineCommand = new RelayCommand(() => { if (SelectedLine is not null) Lines.Remove(SelectedLine); });
        SendCommand = new AsyncRelayCommand(async () => await RunAsync(SendAsync));
        SetStatusCommand = new AsyncRelayCommand(async () => await RunAsync(async () =>
        {
            if (SelectedOrder is null) return;
            // Uses the status picked in SelectedStatus, which was preset to the order's own status
            // when the order was selected.
            await DataService.SetRestaurantOrderStatusAsync(SelectedOrder.Id, SelectedStatus);
            // Reloads only the list; if the order is no longer listed under the current filter,
            // the first listed order is selected.
            await LoadOrdersAsync(SelectedOrder.Id);
        }, "Status gesetzt."));
    }

    public RestaurantOrderType OrderType { get; }
    public bool IsRoomService => OrderType == RestaurantOrderType.RoomService;
    public string NewOrderTitle => IsRoomService ? "Neue Zimmerservice-Bestellung" : "Neue Tischbestellung";
    public ObservableCollection<RestaurantOrder> Orders { get; } = [];
    public ObservableCollection<RestaurantMenuItem> MenuItems { get; } = [];
    public ObservableCollection<Room> Rooms { get; } = [];
    public ObservableCollection<Booking> BillableBookings { get; } = [];
    public ObservableCollection<RestaurantOrderItem> Lines { get; } = [];
    /// <summary>
    /// One entry per enum value with its display name, for the settlement and status pickers.
    /// </summary>
    public KeyValuePair<RestaurantSettlementType, string>[] SettlementOptions { get; } = Options<RestaurantSettlementType>();
    public KeyValuePair<RestaurantOrderStatus, string>[] StatusOptions { get; } = Options<RestaurantOrderStatus>();
    public ICommand AddMenuLineCommand { get; }
    public ICommand AddFreeLineCommand { get; }
    public ICommand RemoveLineCommand { get; }
    public ICommand SendCommand { get; }
    public ICommand SetStatusCommand { get; }

    public RestaurantOrder? SelectedOrder
    {
        get => _selectedOrder;
        // Only a new non-null order copies its status into SelectedStatus; when the list empties,
        // the picker keeps its last value.
        set { if (SetProperty(ref _selectedOrder, value) && value is not null) SelectedStatus = value.Status; }
    }

    /// <summary>
    /// Off lists only open orders (new, in preparation, ready); switching reloads the orders at once.
    /// </summary>
    public bool ShowAll { get => _showAll; set { if (SetProperty(ref _showAll, value)) _ = RunAsync(() => LoadOrdersAsync(SelectedOrder?.Id)); } }
    public RestaurantOrderStatus SelectedStatus { get => _selectedStatus; set => SetProperty(ref _selectedStatus, value); }
    public string TableNumber { get => _tableNumber; set => SetProperty(ref _tableNumber, value); }
    public Room? Room { get => _room; set => SetProperty(ref _room, value); }
    public Booking? Booking { get => _booking; set => SetProperty(ref _booking, value); }
    public RestaurantSettlementType Settlement { get => _settlement; set => SetProperty(ref _settlement, value); }
    public RestaurantMenuItem? SelectedMenuItem { get => _selectedMenuItem; set => SetProperty(ref _selectedMenuItem, value); }
    public decimal Quantity { get => _quantity; set => SetProperty(ref _quantity, value); }
    public string LineNotes { get => _lineNotes; set => SetProperty(ref _lineNotes, value); }
    public string FreeName { get => _freeName; set => SetProperty(ref _freeName, value); }
    public decimal FreePrice { get => _freePrice; set => SetProperty(ref _freePrice, value); }
    public decimal FreeTaxRate { get => _freeTaxRate; set => SetProperty(ref _freeTaxRate, value); }
    public RestaurantOrderItem? SelectedLine { get => _selectedLine; set => SetProperty(ref _selectedLine, value); }
    public string OrderNotes { get => _orderNotes; set => SetProperty(ref _orderNotes, value); }
    public decimal Total => Lines.Sum(line => line.Total);

    public override async Task LoadAsync()
    {
        Replace(MenuItems, await DataService.GetRestaurantMenuItemsAsync(true));
        Replace(Rooms, await DataService.GetRoomsAsync(false));
        // Only checked-in bookings are offered to charge an order to, ordered by room number.
        Replace(BillableBookings, (await DataService.GetBookingsAsync()).Where(booking => booking.Status == BookingStatus.CheckedIn).OrderBy(booking => booking.RoomNumber));
        await LoadOrdersAsync(SelectedOrder?.Id);
    }

    /// <summary>
    /// Reloads only the order list, so an order being entered keeps its room, booking and lines.
    /// </summary>
    private async Task LoadOrdersAsync(int? selectedId)
    {
        // ShowAll is passed through to the service; the result is sorted newest first.
        Replace(Orders, (await DataService.GetRestaurantOrdersAsync(OrderType, ShowAll)).OrderByDescending(order => order.CreatedAt));
        SelectedOrder = Orders.FirstOrDefault(order => order.Id == selectedId) ?? Orders.FirstOrDefault();
    }

    private async Task SendAsync()
    {
        // The service returns the created order, whose id and order number are used below. Only
        // restaurant orders carry a table number and only room-service orders a room; a booking
        // can go with either. The spread copies the lines into a new list, so clearing Lines below
        // leaves the order's items intact.
        var order = await DataService.CreateRestaurantOrderAsync(new RestaurantOrder
        {
            OrderType = OrderType,
            SettlementType = Settlement,
            TableNumber = IsRoomService ? string.Empty : TableNumber,
            RoomId = IsRoomService ? Room?.Id : null,
            BookingId = Booking?.Id,
            Notes = OrderNotes,
            Items = [.. Lines]
        });
        (TableNumber, Room, Booking, Settlement, OrderNotes) = (string.Empty, null, null, RestaurantSettlementType.DirectPayment, string.Empty);
        // The editor is reset only after the order was created, so a failed send keeps the entered
        // order; settlement returns to direct payment.
        Lines.Clear();
        await LoadOrdersAsync(order.Id);
        StatusMessage = $"Bestellung {order.OrderNumber} an Küche/Bar gegeben.";
    }

    /// <summary>
    /// Lists the values in the order Enum.GetValues returns them, each paired with
    /// DisplayNames.For; the struct and Enum constraints admit only enum types.
    /// </summary>
    private static KeyValuePair<T, string>[] Options<T>() where T : struct, Enum =>
        Enum.GetValues<T>().Select(value => KeyValuePair.Create(value, DisplayNames.For(value))).ToArray();
}

/// <summary>
/// Reuses the whole page with the room-service order type, which switches the editor to rooms
/// instead of table numbers.
/// </summary>
public sealed class RoomServiceOrdersViewModel(HotelDataService dataService) : RestaurantOrdersViewModel(dataService, RestaurantOrderType.RoomService);
