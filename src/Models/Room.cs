/*
 * Room, room template and housekeeping row models. A RoomTemplate holds the same type, capacity,
 * price, equipment, description and image fields as a Room, but no number, floor, status or active
 * flag. Type and status texts come from DisplayNames.
 */
namespace RoomPilot.Models;

public sealed class Room
{
    public int Id { get; set; }
    public string RoomNumber { get; set; } = string.Empty;
    public string RoomName { get; set; } = string.Empty;
    public string Floor { get; set; } = string.Empty;
    public RoomType RoomType { get; set; } = RoomType.Double;
    public int CapacityAdults { get; set; } = 2;
    public int CapacityChildren { get; set; }
    public decimal BasePrice { get; set; }
    /// <summary>
    /// New rooms start clean and free. The status combines occupancy and cleaning in one value, as
    /// the RoomStatus members show.
    /// </summary>
    public RoomStatus Status { get; set; } = RoomStatus.CleanAvailable;
    public string Equipment { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string? ImagePath { get; set; }
    public bool IsActive { get; set; } = true;
    public string TypeText => DisplayNames.For(RoomType);
    public string StatusText => DisplayNames.For(Status);
}

public sealed class RoomTemplate
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public RoomType RoomType { get; set; } = RoomType.Double;
    public int CapacityAdults { get; set; } = 2;
    public int CapacityChildren { get; set; }
    public decimal BasePrice { get; set; }
    public string Equipment { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string? ImagePath { get; set; }
}

public sealed class HousekeepingItem
{
    public int RoomId { get; set; }
    public string RoomNumber { get; set; } = string.Empty;
    /// <summary>
    /// RoomType here is display text, not the enum used by Room.RoomType.
    /// </summary>
    public string RoomType { get; set; } = string.Empty;
    public RoomStatus Status { get; set; }
    public string StatusText => DisplayNames.For(Status);
    /// <summary>
    /// Priority is free text with "Normal" as its default, not an enum.
    /// </summary>
    public string Priority { get; set; } = "Normal";
    public bool ArrivalToday { get; set; }
    public bool DepartureToday { get; set; }
    public string CurrentGuest { get; set; } = string.Empty;
    public bool IsMarked { get; set; }
}
