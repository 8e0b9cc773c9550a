/*
 * Menu categories, menu items and restaurant orders with their lines. An order is served either at
 * a table or as room service, and is settled either directly or on the room bill.
 */
namespace RoomPilot.Models;

public sealed class RestaurantMenuCategoryRecord
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}

public sealed class RestaurantMenuItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public decimal TaxRate { get; set; }
    public bool IsActive { get; set; } = true;
}

public sealed class RestaurantOrder
{
    public int Id { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public RestaurantOrderType OrderType { get; set; }
    public RestaurantSettlementType SettlementType { get; set; }
    public string TableNumber { get; set; } = string.Empty;
    public int? RoomId { get; set; }
    public string RoomNumber { get; set; } = string.Empty;
    public int? BookingId { get; set; }
    public string GuestName { get; set; } = string.Empty;
    public RestaurantOrderStatus Status { get; set; }
    public string Notes { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public List<RestaurantOrderItem> Items { get; set; } = [];
    /// <summary>
    /// Recomputed on each read as the unrounded sum of the line totals in Items; an order without
    /// items totals 0.
    /// </summary>
    public decimal TotalAmount => Items.Sum(item => item.Total);
    public string StatusText => DisplayNames.For(Status);
    public string TypeText => DisplayNames.For(OrderType);
    public string SettlementText => DisplayNames.For(SettlementType);
    /// <summary>
    /// The German label depends on the order type alone. Room service shows the room number; every
    /// other type shows the table number, even if that field is empty.
    /// </summary>
    public string Destination => OrderType == RestaurantOrderType.RoomService ? $"Zimmer {RoomNumber}" : $"Tisch {TableNumber}";
}

public sealed class RestaurantOrderItem
{
    public int Id { get; set; }
    public int? MenuItemId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// A new line defaults to one unit, so Total equals UnitPrice until the quantity changes.
    /// </summary>
    public decimal Quantity { get; set; } = 1;
    public decimal UnitPrice { get; set; }
    public decimal TaxRate { get; set; }
    public string Notes { get; set; } = string.Empty;
    public decimal Total => Quantity * UnitPrice;
}
