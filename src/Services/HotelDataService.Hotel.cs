/*
 * Reads and writes guests, bookings and the services charged to a booking, and moves bookings
 * through check-in, check-out and cancellation. It also computes the dashboard figures and the
 * calendar cell texts. Saves choose between INSERT and UPDATE by whether the object's Id is 0; an
 * insert writes the new id, and for bookings the new booking number, back onto the object. All
 * reads run through QueryGuestsAsync and QueryBookingsAsync, where a null id means every row.
 * ReadBooking then derives total, balance and payment status from sums the query computes.
 * Check-in and check-out first set the booking's status, then use the room id it returns to set
 * the room's status.
 */
using System.Data.Common;
using System.Globalization;
using RoomPilot.Models;

namespace RoomPilot.Services;

public sealed partial class HotelDataService
{
    /// <summary>
    /// A null id returns every guest, sorted by last name and then first name without regard to
    /// case.
    /// </summary>
    public Task<List<Guest>> GetGuestsAsync() => QueryGuestsAsync(null);

    /// <summary>
    /// An id with no row gives null.
    /// </summary>
    public async Task<Guest?> GetGuestAsync(int id) => (await QueryGuestsAsync(id)).FirstOrDefault();

    public async Task SaveGuestAsync(Guest guest)
    {
        await using var connection = await OpenConnectionAsync();
        (string, object?)[] values =
        [
            ("$id", guest.Id), ("$guest_type", guest.GuestType), ("$first_name", guest.FirstName), ("$last_name", guest.LastName),
            ("$company", guest.Company), ("$email", guest.Email), ("$phone", guest.Phone), ("$street", guest.Street),
            ("$postal_code", guest.PostalCode), ("$city", guest.City), ("$country", guest.Country),
            ("$birth_date", guest.BirthDate is { } birthDate ? DateText(birthDate) : null), ("$nationality", guest.Nationality),
            ("$id_number", guest.IdNumber), ("$notes", guest.Notes), ("$now", InstantText(DateTime.Now))
        ];
        // Id 0 marks a new guest. The insert's row id is written back to guest.Id, and only this
        // branch sets created_at; the update never changes it.
        if (guest.Id == 0)
        {
            guest.Id = await ExecuteAsync(connection, """
INSERT INTO guests(guest_type, first_name, last_name, company, email, phone, street, postal_code, city, country, birth_date, nationality, id_number, notes, created_at, updated_at)
VALUES($guest_type, $first_name, $last_name, $company, $email, $phone, $street, $postal_code, $city, $country, $birth_date, $nationality, $id_number, $notes, $now, $now)
""", values);
            return;
        }

        // An Id with no matching row updates nothing and raises no error.
        await ExecuteAsync(connection, """
UPDATE guests SET guest_type = $guest_type, first_name = $first_name, last_name = $last_name, company = $company, email = $email,
  phone = $phone, street = $street, postal_code = $postal_code, city = $city, country = $country, birth_date = $birth_date,
  nationality = $nationality, id_number = $id_number, notes = $notes, updated_at = $now
WHERE id = $id
""", values);
    }

    /// <summary>
    /// Newest check-in first; bookings on the same day are ordered by descending id.
    /// </summary>
    public Task<List<Booking>> GetBookingsAsync() => QueryBookingsAsync(null);

    public async Task<Booking?> GetBookingAsync(int id) => (await QueryBookingsAsync(id)).FirstOrDefault();

    public async Task SaveBookingAsync(Booking booking)
    {
        // A guest id of 0 or less is rejected. This check and the availability check below both
        // run before a connection opens, so a rejected booking writes nothing.
        if (booking.GuestId <= 0)
        {
            throw new InvalidOperationException("Bitte einen Gast auswählen.");
        }

        // A cancelled booking occupies nothing, so its notes can be edited after the room was let again.
        if (booking.Status != BookingStatus.Cancelled && !await IsRoomAvailableAsync(booking.RoomId, booking.CheckinDate, booking.CheckoutDate, booking.Id))
        {
            throw new InvalidOperationException("Das Zimmer ist im gewählten Zeitraum nicht verfügbar.");
        }

        await using var connection = await OpenConnectionAsync();
        (string, object?)[] values =
        [
            ("$id", booking.Id), ("$guest_id", booking.GuestId), ("$room_id", booking.RoomId),
            ("$checkin", DateText(booking.CheckinDate)), ("$checkout", DateText(booking.CheckoutDate)),
            ("$adults", booking.Adults), ("$children", booking.Children), ("$nightly_price", booking.NightlyPrice),
            ("$status", booking.Status), ("$notes", booking.Notes), ("$now", InstantText(DateTime.Now))
        ];
        // An existing booking keeps its booking number, because the update touches neither
        // booking_number nor created_at.
        if (booking.Id != 0)
        {
            await ExecuteAsync(connection, """
UPDATE bookings SET guest_id = $guest_id, room_id = $room_id, checkin_date = $checkin, checkout_date = $checkout, adults = $adults,
  children = $children, nightly_price = $nightly_price, status = $status, notes = $notes, updated_at = $now
WHERE id = $id
""", values);
            return;
        }

        // A missing or blank booking_prefix setting falls back to "B", followed by the current
        // year and a dash. NextNumberAsync only counts numbers under this exact prefix, so
        // numbering starts again at 0001 in each new year or after the prefix setting changes.
        var prefix = GetSetting(await GetSettingsAsync(), "booking_prefix", "B") + DateTime.Today.Year.ToString(CultureInfo.InvariantCulture) + "-";
        booking.BookingNumber = await NextNumberAsync(connection, "bookings", "booking_number", prefix);
        // $number is added to the shared values, and the number is set on the booking before the
        // insert runs.
        booking.Id = await ExecuteAsync(connection, """
INSERT INTO bookings(booking_number, guest_id, room_id, checkin_date, checkout_date, adults, children, nightly_price, status, notes, created_at, updated_at)
VALUES($number, $guest_id, $room_id, $checkin, $checkout, $adults, $children, $nightly_price, $status, $notes, $now, $now)
""", [.. values, ("$number", booking.BookingNumber)]);
    }

    /// <summary>
    /// Only the booking's status changes; the room status stays as it is.
    /// </summary>
    public Task CancelBookingAsync(int id) => SetBookingStatusAsync(id, BookingStatus.Cancelled);

    public async Task CheckInAsync(int id)
    {
        // If the booking id does not exist, SetBookingStatusAsync returns 0 and that room id is
        // passed on.
        var roomId = await SetBookingStatusAsync(id, BookingStatus.CheckedIn);
        await SetRoomStatusAsync(roomId, RoomStatus.Occupied, "Check-in", "Rezeption");
    }

    public async Task CheckOutAsync(int id)
    {
        // After check-out the room becomes DirtyAvailable, which the dashboard counts both as free
        // and as a room to clean.
        var roomId = await SetBookingStatusAsync(id, BookingStatus.CheckedOut);
        await SetRoomStatusAsync(roomId, RoomStatus.DirtyAvailable, "Check-out", "Rezeption");
    }

    public async Task AddBookingServiceAsync(int bookingId, ServiceItem service, decimal quantity)
    {
        // A quantity of 0 or less is rejected before anything is written.
        if (quantity <= 0)
        {
            throw new InvalidOperationException("Die Menge muss größer als 0 sein.");
        }

        await using var connection = await OpenConnectionAsync();
        // Name, price and tax rate are copied from the service as it is now, so a later change to
        // the service does not alter lines already charged. restaurant_order_id stays NULL for
        // these lines.
        await ExecuteAsync(connection, """
INSERT INTO booking_services(booking_id, service_id, name, quantity, unit_price, tax_rate, created_at)
VALUES($booking_id, $service_id, $name, $quantity, $unit_price, $tax_rate, $created_at)
""", ("$booking_id", bookingId), ("$service_id", service.Id), ("$name", service.Name), ("$quantity", quantity),
            ("$unit_price", service.Price), ("$tax_rate", service.TaxRate), ("$created_at", InstantText(DateTime.Now)));
    }

    public async Task<List<BookingServiceItem>> GetBookingServicesAsync(int bookingId)
    {
        var items = new List<BookingServiceItem>();
        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        // Lines come back in insertion order. A booking with no services, or an unknown booking
        // id, gives an empty list.
        command.CommandText = "SELECT * FROM booking_services WHERE booking_id = $booking_id ORDER BY id";
        Add(command, "$booking_id", bookingId);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // restaurant_order_id is not read into the item.
            items.Add(new BookingServiceItem
            {
                Id = ReadInt(reader, "id"),
                BookingId = ReadInt(reader, "booking_id"),
                ServiceId = ReadNullableInt(reader, "service_id"),
                Name = ReadText(reader, "name"),
                Quantity = ReadDecimal(reader, "quantity"),
                UnitPrice = ReadDecimal(reader, "unit_price"),
                TaxRate = ReadDecimal(reader, "tax_rate"),
                CreatedAt = ReadDate(reader, "created_at") ?? default
            });
        }

        return items;
    }

    public async Task<DashboardMetrics> GetDashboardMetricsAsync()
    {
        // The counts share this one connection, while GetBookingsAsync below opens its own to load
        // every booking with its balance.
        await using var connection = await OpenConnectionAsync();
        (string, object?)[] values =
        [
            ("$today", DateText(DateTime.Today)), ("$reserved", BookingStatus.Reserved), ("$checked_in", BookingStatus.CheckedIn),
            ("$clean", RoomStatus.CleanAvailable), ("$dirty", RoomStatus.DirtyAvailable), ("$occupied_dirty", RoomStatus.OccupiedDirty)
        ];
        var activeRooms = await GetScalarIntAsync(connection, "SELECT COUNT(*) FROM rooms WHERE is_active = 1");
        // Counts distinct rooms, so two checked-in bookings on one room count once; the room's
        // is_active flag is not checked here.
        var occupiedRooms = await GetScalarIntAsync(connection, "SELECT COUNT(DISTINCT room_id) FROM bookings WHERE status = $checked_in", values);
        var bookings = await GetBookingsAsync();
        // Arrivals are reserved bookings starting today, and departures are checked-in bookings
        // ending today. A free room is active, clean or dirty available, and under no checked-in
        // booking. Occupancy divides occupied rooms by active rooms: 3 of 8 gives 37.5, and no
        // active rooms gives 0 instead of dividing by zero.
        return new DashboardMetrics
        {
            ArrivalsToday = await GetScalarIntAsync(connection, "SELECT COUNT(*) FROM bookings WHERE status = $reserved AND checkin_date = $today", values),
            DeparturesToday = await GetScalarIntAsync(connection, "SELECT COUNT(*) FROM bookings WHERE status = $checked_in AND checkout_date = $today", values),
            // Counts stays in house, not persons.
            GuestsInHouse = await GetScalarIntAsync(connection, "SELECT COUNT(*) FROM bookings WHERE status = $checked_in", values),
            FreeRooms = await GetScalarIntAsync(connection, """
SELECT COUNT(*) FROM rooms
WHERE is_active = 1 AND status IN ($clean, $dirty) AND id NOT IN (SELECT room_id FROM bookings WHERE status = $checked_in)
""", values),
            OccupiedRooms = occupiedRooms,
            RoomsToClean = await GetScalarIntAsync(connection, "SELECT COUNT(*) FROM rooms WHERE is_active = 1 AND status IN ($dirty, $occupied_dirty)", values),
            OccupancyPercent = activeRooms == 0 ? 0 : Math.Round(occupiedRooms * 100m / activeRooms, 1),
            OpenBalances = SumOpenBalances(bookings)
        };
    }

    /// <summary>
    /// What guests still owe: positive balances (a cancelled booking's is never positive).
    /// </summary>
    private static decimal SumOpenBalances(IEnumerable<Booking> bookings)
        => bookings.Where(b => b.Balance > 0).Sum(b => b.Balance);

    /// <summary>
    /// With a total of 200: paid 0 gives Open, 50 gives PartiallyPaid, 200 gives Paid and 250 gives
    /// Overpaid. A cancelled booking with anything paid gives RefundOpen whatever the total; with
    /// nothing paid it gives Open. Paid is compared exactly, after ReadDecimal's rounding to four
    /// places.
    /// </summary>
    private static PaymentStatus DerivePaymentStatus(BookingStatus status, decimal total, decimal paid)
    {
        if (paid > 0 && status == BookingStatus.Cancelled)
        {
            return PaymentStatus.RefundOpen;
        }

        return paid <= 0 ? PaymentStatus.Open
            : paid < total ? PaymentStatus.PartiallyPaid
            : paid == total ? PaymentStatus.Paid
            : PaymentStatus.Overpaid;
    }

    /// <summary>
    /// A block wins over any bookings in the cell. In short periods the name appears only in the
    /// cell where the stay checks in, or in the first visible period, so a stay that began before
    /// the visible range still shows its guest. In longer periods the first booking's name is
    /// shown. No matching booking gives an empty string.
    /// </summary>
    private static string BuildCalendarCellLabel(IReadOnlyList<Booking> cellBookings, bool blocked, bool isShortPeriod, DateTime periodStart, DateTime startDate)
    {
        if (blocked)
        {
            return "Gesperrt";
        }

        // Day cells name the guest once per stay, so a stay across several days reads as one bar.
        var booking = isShortPeriod
            ? cellBookings.FirstOrDefault(b => b.CheckinDate.Date == periodStart || periodStart == startDate)
            : cellBookings.FirstOrDefault();
        return booking?.GuestName ?? string.Empty;
    }

    private static string BuildCalendarCellFullLabel(IReadOnlyList<Booking> cellBookings, bool blocked)
    {
        // One line per booking in the form number · guest · check-in – check-out, with dates as
        // dd.MM.yyyy in the invariant culture.
        var lines = cellBookings.Select(b => string.Create(CultureInfo.InvariantCulture,
            $"{b.BookingNumber} · {b.GuestName} · {b.CheckinDate:dd.MM.yyyy} – {b.CheckoutDate:dd.MM.yyyy}"));
        // When the cell is blocked, "Gesperrt" comes first; no bookings and no block give an empty
        // string.
        return string.Join("\n", blocked ? lines.Prepend("Gesperrt") : lines);
    }

    /// <summary>
    /// Returns the booking's room, which check-in and check-out set next.
    /// </summary>
    private async Task<int> SetBookingStatusAsync(int id, BookingStatus status)
    {
        await using var connection = await OpenConnectionAsync();
        // The status is set whatever it was before, so nothing stops, for example, a check-out of
        // a booking that was never checked in.
        await ExecuteAsync(connection, "UPDATE bookings SET status = $status, updated_at = $now WHERE id = $id",
            ("$id", id), ("$status", status), ("$now", InstantText(DateTime.Now)));
        // MAX over no rows is NULL, which COALESCE turns into 0, so an unknown booking id returns
        // 0 instead of throwing.
        return await GetScalarIntAsync(connection, "SELECT COALESCE(MAX(room_id), 0) FROM bookings WHERE id = $id", ("$id", id));
    }

    private async Task<List<Guest>> QueryGuestsAsync(int? id)
    {
        var guests = new List<Guest>();
        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        // A null id is bound as SQL NULL, which makes the first condition true for every row, so
        // one statement serves both the single and the full read.
        command.CommandText = "SELECT * FROM guests WHERE $id IS NULL OR id = $id ORDER BY last_name COLLATE NOCASE, first_name COLLATE NOCASE";
        Add(command, "$id", id);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // ReadEnum throws if guest_type holds a name GuestType does not have; updated_at is
            // not read.
            guests.Add(new Guest
            {
                Id = ReadInt(reader, "id"),
                GuestType = ReadEnum<GuestType>(reader, "guest_type"),
                FirstName = ReadText(reader, "first_name"),
                LastName = ReadText(reader, "last_name"),
                Company = ReadText(reader, "company"),
                Email = ReadText(reader, "email"),
                Phone = ReadText(reader, "phone"),
                Street = ReadText(reader, "street"),
                PostalCode = ReadText(reader, "postal_code"),
                City = ReadText(reader, "city"),
                Country = ReadText(reader, "country"),
                BirthDate = ReadDate(reader, "birth_date"),
                Nationality = ReadText(reader, "nationality"),
                IdNumber = ReadText(reader, "id_number"),
                Notes = ReadText(reader, "notes"),
                CreatedAt = ReadDate(reader, "created_at") ?? default
            });
        }

        return guests;
    }

    /// <summary>
    /// Totals and payments are summed on every read, so payments and added services never have
    /// to update the booking row.
    /// </summary>
    private async Task<List<Booking>> QueryBookingsAsync(int? id)
    {
        var bookings = new List<Booking>();
        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        // The LEFT JOINs keep bookings whose guest or room row is gone, with an empty guest name
        // and room number. TRIM drops the space when the first or last name is empty. The
        // subqueries sum quantity times unit price over the booking's services and the amounts of
        // payments not cancelled, so each row already carries both.
        command.CommandText = """
SELECT b.*, TRIM(g.first_name || ' ' || g.last_name) AS guest_name, r.room_number,
  (SELECT COALESCE(SUM(s.quantity * s.unit_price), 0) FROM booking_services s WHERE s.booking_id = b.id) AS services_amount,
  (SELECT COALESCE(SUM(p.amount), 0) FROM payments p WHERE p.booking_id = b.id AND p.is_cancelled = 0) AS paid_amount
FROM bookings b
LEFT JOIN guests g ON g.id = b.guest_id
LEFT JOIN rooms r ON r.id = b.room_id
WHERE $id IS NULL OR b.id = $id
ORDER BY b.checkin_date DESC, b.id DESC
""";
        Add(command, "$id", id);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            bookings.Add(ReadBooking(reader));
        }

        return bookings;
    }

    private static Booking ReadBooking(DbDataReader reader)
    {
        var booking = new Booking
        {
            Id = ReadInt(reader, "id"),
            BookingNumber = ReadText(reader, "booking_number"),
            GuestId = ReadInt(reader, "guest_id"),
            GuestName = ReadText(reader, "guest_name"),
            RoomId = ReadInt(reader, "room_id"),
            RoomNumber = ReadText(reader, "room_number"),
            CheckinDate = ReadDate(reader, "checkin_date") ?? default,
            CheckoutDate = ReadDate(reader, "checkout_date") ?? default,
            Adults = ReadInt(reader, "adults"),
            Children = ReadInt(reader, "children"),
            NightlyPrice = ReadDecimal(reader, "nightly_price"),
            Status = ReadEnum<BookingStatus>(reader, "status"),
            Notes = ReadText(reader, "notes"),
            PaidAmount = ReadDecimal(reader, "paid_amount"),
            CreatedAt = ReadDate(reader, "created_at") ?? default,
            UpdatedAt = ReadDate(reader, "updated_at") ?? default
        };
        // This runs after the initializer because it reads Nights and NightlyPrice set there; for
        // example, 3 nights at 80 plus 25 in services gives 265.
        booking.TotalAmount = booking.Nights * booking.NightlyPrice + ReadDecimal(reader, "services_amount");
        // A cancelled booking owes nothing; what was paid on it is left to refund.
        booking.Balance = (booking.Status == BookingStatus.Cancelled ? 0 : booking.TotalAmount) - booking.PaidAmount;
        // For example, a cancelled booking with 100 paid has a Balance of -100 and the status
        // RefundOpen.
        booking.PaymentStatus = DerivePaymentStatus(booking.Status, booking.TotalAmount, booking.PaidAmount);
        return booking;
    }
}
