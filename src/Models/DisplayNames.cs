/*
 * Maps every enum value used by the models to the German text that screens and invoices show. One
 * shared lookup serves all StatusText, TypeText and similar properties, so changing a text here
 * changes it everywhere it is bound.
 */
namespace RoomPilot.Models;

/// <summary>
/// German display texts for every enum value; a value without a text shows its name.
/// </summary>
public static class DisplayNames
{
    /// <summary>
    /// The keys are boxed enum values, and enum equality compares both type and value.
    /// RoomStatus.Reserved and BookingStatus.Reserved are therefore separate entries even though
    /// they share a text. The indexer initializer overwrites a repeated key instead of throwing, so
    /// a duplicated line would replace the earlier text.
    /// </summary>
    private static readonly Dictionary<Enum, string> Texts = new()
    {
        // The room texts are the ones the Housekeeping page filters and offers.
        [RoomStatus.CleanAvailable] = "Frei / sauber",
        [RoomStatus.DirtyAvailable] = "Frei / Reinigung nötig",
        [RoomStatus.Cleaning] = "In Reinigung",
        [RoomStatus.Occupied] = "Belegt",
        [RoomStatus.OccupiedDirty] = "Belegt / Reinigung nötig",
        [RoomStatus.OccupiedCleaning] = "Belegt / in Reinigung",
        [RoomStatus.Reserved] = "Reserviert",
        [RoomStatus.ArrivalToday] = "Anreise heute",
        [RoomStatus.Blocked] = "Gesperrt",
        [RoomStatus.Defective] = "Defekt",
        [RoomStatus.OutOfOrder] = "Außer Betrieb",
        [RoomStatus.OutOfService] = "Außer Dienst",
        [RoomStatus.Maintenance] = "Wartung",
        [RoomType.Single] = "Einzelzimmer",
        [RoomType.Double] = "Doppelzimmer",
        [RoomType.Twin] = "Zweibettzimmer",
        [RoomType.Suite] = "Suite",
        [RoomType.Apartment] = "Apartment",
        [GuestType.Private] = "Privat",
        [GuestType.Business] = "Geschäftlich",
        [GuestType.Group] = "Gruppe",
        [BookingStatus.Reserved] = "Reserviert",
        [BookingStatus.CheckedIn] = "Eingecheckt",
        [BookingStatus.CheckedOut] = "Ausgecheckt",
        [BookingStatus.Cancelled] = "Storniert",
        [BookingStatus.NoShow] = "Nicht angereist",
        [PaymentStatus.Open] = "Offen",
        [PaymentStatus.PartiallyPaid] = "Teilweise bezahlt",
        [PaymentStatus.Paid] = "Bezahlt",
        [PaymentStatus.Overpaid] = "Überzahlt",
        [PaymentStatus.RefundOpen] = "Erstattung offen",
        [PaymentMethod.Cash] = "Bar",
        [PaymentMethod.DebitCard] = "EC-Karte",
        [PaymentMethod.CreditCard] = "Kreditkarte",
        [PaymentMethod.BankTransfer] = "Überweisung",
        [PaymentMethod.Voucher] = "Gutschein",
        [PaymentMethod.Other] = "Sonstiges",
        [InvoiceStatus.Open] = "Offen",
        [InvoiceStatus.PartiallyPaid] = "Teilweise bezahlt",
        [InvoiceStatus.Paid] = "Bezahlt",
        [InvoiceStatus.Cancelled] = "Storniert",
        [RestaurantOrderStatus.New] = "Neu",
        [RestaurantOrderStatus.InPreparation] = "In Zubereitung",
        [RestaurantOrderStatus.Ready] = "Fertig",
        [RestaurantOrderStatus.Delivered] = "Geliefert",
        [RestaurantOrderStatus.Cancelled] = "Storniert",
        [RestaurantOrderType.Restaurant] = "Restaurant / Bar",
        [RestaurantOrderType.RoomService] = "Zimmerservice",
        [RestaurantSettlementType.DirectPayment] = "Direkt bezahlen",
        [RestaurantSettlementType.RoomCharge] = "Auf Zimmerrechnung"
    };

    /// <summary>
    /// A value with no entry, such as any CalendarViewMode member, falls back to ToString(). That
    /// gives the member name, or the number for a value outside the enum. A null argument makes
    /// TryGetValue throw.
    /// </summary>
    public static string For(Enum value) => Texts.TryGetValue(value, out var text) ? text : value.ToString();
}
