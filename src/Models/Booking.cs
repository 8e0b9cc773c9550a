/*
 * Plain records for bookings, booking service lines, catalogue services and payments, filled from
 * the database and bound to the screens. Apart from a few derived read-only values they enforce no
 * rules. Status texts come from DisplayNames, so each enum here shows in German wherever its Text
 * property is bound.
 */
namespace RoomPilot.Models;

public sealed class Booking
{
    public int Id { get; set; }
    public string BookingNumber { get; set; } = string.Empty;
    public int GuestId { get; set; }
    public string GuestName { get; set; } = string.Empty;
    public int RoomId { get; set; }
    public string RoomNumber { get; set; } = string.Empty;
    /// <summary>
    /// With these defaults a new booking runs one night from today, so Nights is 1 until the dates
    /// are changed.
    /// </summary>
    public DateTime CheckinDate { get; set; } = DateTime.Today;
    public DateTime CheckoutDate { get; set; } = DateTime.Today.AddDays(1);
    public int Adults { get; set; } = 1;
    public int Children { get; set; }
    public decimal NightlyPrice { get; set; }
    public BookingStatus Status { get; set; } = BookingStatus.Reserved;
    public string Notes { get; set; } = string.Empty;
    /// <summary>
    /// TotalAmount, PaidAmount, Balance and PaymentStatus are stored values, and nothing here keeps
    /// them consistent with each other. ReplaceInvoiceLinesAsync maps PaymentStatus to the invoice
    /// status.
    /// </summary>
    public decimal TotalAmount { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal Balance { get; set; }
    public PaymentStatus PaymentStatus { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// Counts calendar days between the date parts only, so the time of day is ignored. A checkout
    /// on or before the check-in gives 0, never a negative count. Example: check-in on day 10 and
    /// checkout on day 13 gives 3.
    /// </summary>
    public int Nights => Math.Max(0, (CheckoutDate.Date - CheckinDate.Date).Days);
    public string StatusText => DisplayNames.For(Status);
    public string PaymentStatusText => DisplayNames.For(PaymentStatus);
}

public sealed class ServiceItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public decimal TaxRate { get; set; }
    public bool IsActive { get; set; } = true;
}

public sealed class BookingServiceItem
{
    public int Id { get; set; }
    public int BookingId { get; set; }
    /// <summary>
    /// ServiceId may be null. The line carries its own Name, UnitPrice and TaxRate, so its text and
    /// price do not depend on a catalogue entry.
    /// </summary>
    public int? ServiceId { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal TaxRate { get; set; }
    /// <summary>
    /// This product is not rounded. ReplaceInvoiceLinesAsync rounds each line's gross to two places
    /// when it builds the invoice.
    /// </summary>
    public decimal Total => Quantity * UnitPrice;
    public DateTime CreatedAt { get; set; }
}

public sealed class Payment
{
    public int Id { get; set; }
    public int BookingId { get; set; }
    public decimal Amount { get; set; }
    public PaymentMethod PaymentMethod { get; set; }
    public DateTime PaymentDate { get; set; } = DateTime.Today;
    public string? Reference { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public string PaymentMethodText => DisplayNames.For(PaymentMethod);
}
