/*
 * Holds the application's permission areas as one fixed static array. Each entry is built from an
 * identifier, a German title and a German description. AllPermissionKeys projects the keys out of
 * Areas in declaration order. AllAccessKey is a separate constant beside them.
 */
namespace RoomPilot.Models;

public static class PermissionCatalog
{
    /// <summary>
    /// None of the identifiers passed to Areas is "All", so this value stands apart from the
    /// per-area keys.
    /// </summary>
    public const string AllAccessKey = "All";

    /// <summary>
    /// The expression runs on every read, so each access builds a new array in Areas order. Entries
    /// added to Areas appear here with no further change.
    /// </summary>
    public static IReadOnlyList<string> AllPermissionKeys => Areas.Select(area => area.Key).ToArray();

    /// <summary>
    /// The sixteen entries pass their identifier first. Renaming an identifier changes the key that
    /// AllPermissionKeys reports for that area.
    /// </summary>
    public static readonly PermissionArea[] Areas =
    [
        new("Dashboard", "Dashboard / Tagesübersicht", "Kennzahlen, Anreisen, Abreisen und offene Salden sehen."),
        new("Calendar", "Buchungskalender", "Zimmerbelegung und Reservierungen im Kalender ansehen."),
        new("Bookings", "Reservierungen verwalten", "Hotelbuchungen anlegen, bearbeiten und stornieren."),
        new("Guests", "Gästekartei", "Kontaktdaten, Meldedaten und Aufenthaltshistorie pflegen."),
        new("Rooms", "Zimmerstamm / Zimmerstatus", "Zimmer, Preise, Kapazitäten und technische Sperren verwalten."),
        new("CheckInOut", "Check-in / Check-out", "Gäste einchecken, auschecken und Aufenthalte abschließen."),
        new("Housekeeping", "Housekeeping / Reinigung", "Reinigungsstatus, Prioritäten und Zimmernotizen bearbeiten."),
        new("Services", "Hotel-Zusatzleistungen", "Frühstück, Parkplatz, Minibar und sonstige Leistungen auf Buchungen buchen."),
        new("RestaurantMenu", "Speisekarte verwalten", "Restaurant-, Bar- und Zimmerservice-Artikel mit Preisen pflegen."),
        new("RestaurantOrders", "Restaurant / Hotelbar: Tischbestellungen", "Bestellungen für Tische aufnehmen, an Küche/Bar geben und direkt oder aufs Zimmer abrechnen."),
        new("RoomService", "Zimmerservice: Zimmerbestellungen", "Bestellungen für Zimmer aufnehmen und auf Wunsch der Hotelrechnung zuordnen."),
        new("KitchenOrders", "Küche / Bar: Bestellungen bearbeiten", "Eingegangene Restaurant-, Bar- und Zimmerservice-Bestellungen vorbereiten, fertigmelden und ausliefern."),
        new("Payments", "Hotelzahlungen / Anzahlungen", "Zahlungen zu Hotelbuchungen, Anzahlungen und offenen Hotelrechnungen erfassen."),
        new("Invoices", "Hotelrechnungen", "Rechnungen für Aufenthalte inkl. Zusatzleistungen und Zimmerabrechnung erstellen."),
        new("Reports", "Berichte / Auswertungen", "Umsatz, Auslastung, Leistungen und Betriebszahlen auswerten."),
        new("Settings", "Einstellungen / Benutzerrechte", "Hoteldaten, App-Verbindung, Rollen, Benutzer, Lizenz und Backup verwalten.")
    ];
}
