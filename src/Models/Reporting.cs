/*
 * Result shapes for the dashboard, the period report and the room calendar, filled by the service
 * layer. Apart from TotalRevenue they compute nothing themselves.
 */
namespace RoomPilot.Models;

public sealed class DashboardMetrics
{
    public int ArrivalsToday { get; set; }
    public int DeparturesToday { get; set; }
    public int GuestsInHouse { get; set; }
    public int FreeRooms { get; set; }
    public int OccupiedRooms { get; set; }
    public int RoomsToClean { get; set; }
    public decimal OccupancyPercent { get; set; }
    public decimal OpenBalances { get; set; }
}

public sealed class ReportSummary
{
    public DateTime FromDate { get; set; }
    /// <summary>
    /// ToDate is the last included day; GetReportSummaryAsync queries up to the day after it.
    /// </summary>
    public DateTime ToDate { get; set; }
    public decimal RoomRevenue { get; set; }
    public decimal ServiceRevenue { get; set; }
    public decimal RestaurantRevenue { get; set; }
    /// <summary>
    /// Derived, so the three revenue parts always add up to it. The CSV export writes it as
    /// Gesamtumsatz.
    /// </summary>
    public decimal TotalRevenue => RoomRevenue + ServiceRevenue + RestaurantRevenue;
    public decimal PaymentsReceived { get; set; }
    public decimal OpenBalances { get; set; }
    public int NightsSold { get; set; }
    public decimal OccupancyPercent { get; set; }
    public int BookingCount { get; set; }
    public int CancellationCount { get; set; }
}

public sealed class CalendarPeriod
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public string PrimaryLabel { get; set; } = string.Empty;
    public string SecondaryLabel { get; set; } = string.Empty;
    public bool IsMonthStart { get; set; }
    public bool IsWeekend { get; set; }
}

public sealed class CalendarRoomRow
{
    public int RoomId { get; set; }
    public string RoomNumber { get; set; } = string.Empty;
    public string RoomType { get; set; } = string.Empty;
    public List<CalendarCell> Days { get; } = [];
}

public sealed class CalendarCell
{
    public DateTime Date { get; set; }
    /// <summary>
    /// Date and EndDate bound the span the cell stands for, just as StartDate and EndDate do on
    /// CalendarPeriod.
    /// </summary>
    public DateTime EndDate { get; set; }
    public int? BookingId { get; set; }
    /// <summary>
    /// BookingStatus and the booking dates are nullable so that a cell without a booking carries
    /// none. IsBlocked is kept separate from them.
    /// </summary>
    public BookingStatus? BookingStatus { get; set; }
    public DateTime? BookingCheckinDate { get; set; }
    public DateTime? BookingCheckoutDate { get; set; }
    public bool IsBlocked { get; set; }
    public int BookingCount { get; set; }
    public bool IsMonthStart { get; set; }
    public bool IsWeekend { get; set; }
    public string Label { get; set; } = string.Empty;
    public string FullLabel { get; set; } = string.Empty;
}
