/*
 * Manages rooms, room templates, housekeeping status and the services catalogue in the SQLite
 * database, opening a connection per call. Every status change goes through SetRoomStatusAsync. It
 * updates the room and writes a housekeeping_log row in one transaction, then raises
 * HousekeepingChanged. SaveRoomAsync updates every column except the status and hands a changed
 * status on to that method. Inserts and updates of rooms share one parameter list built by
 * RoomValues. CreateRoomRangeAsync builds room numbers from a start number and rooms per floor,
 * and skips numbers that already exist.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using RoomPilot.Models;

namespace RoomPilot.Services;

public sealed partial class HotelDataService
{
    /// <summary>
    /// Raised after every change of a room's status, whichever device made it.
    /// </summary>
    public event EventHandler? HousekeepingChanged;

    /// <summary>
    /// With includeInactive true, rooms switched off are included as well.
    /// </summary>
    public async Task<List<Room>> GetRoomsAsync(bool includeInactive)
    {
        var rooms = new List<Room>();
        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        // Numeric numbers sort by value ("99" before "100"), then by text.
        command.CommandText = "SELECT * FROM rooms WHERE $all = 1 OR is_active = 1 ORDER BY CAST(room_number AS INTEGER), room_number";
        // $all = 1 turns the is_active filter off.
        Add(command, "$all", includeInactive);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // ImagePath is read with `as string`, so a database NULL gives null.
            rooms.Add(new Room
            {
                Id = ReadInt(reader, "id"),
                RoomNumber = ReadText(reader, "room_number"),
                RoomName = ReadText(reader, "room_name"),
                Floor = ReadText(reader, "floor"),
                RoomType = ReadEnum<RoomType>(reader, "room_type"),
                CapacityAdults = ReadInt(reader, "capacity_adults"),
                CapacityChildren = ReadInt(reader, "capacity_children"),
                BasePrice = ReadDecimal(reader, "base_price"),
                Status = ReadEnum<RoomStatus>(reader, "status"),
                Equipment = ReadText(reader, "equipment"),
                Description = ReadText(reader, "description"),
                ImagePath = reader["image_path"] as string,
                IsActive = ReadBool(reader, "is_active")
            });
        }

        return rooms;
    }

    public async Task SaveRoomAsync(Room room)
    {
        await using var connection = await OpenConnectionAsync();
        // The room's own id is excluded so an unchanged number does not clash with itself. For a
        // new room (id 0) every existing room is checked.
        if (await GetScalarIntAsync(connection, "SELECT COUNT(*) FROM rooms WHERE room_number = $room_number AND id <> $id", ("$room_number", room.RoomNumber), ("$id", room.Id)) > 0)
        {
            throw new InvalidOperationException($"Die Zimmernummer {room.RoomNumber} ist bereits vergeben.");
        }

        if (room.Id == 0)
        {
            // A new room is stored with its status directly; no housekeeping log entry is written
            // and HousekeepingChanged is not raised.
            room.Id = await InsertRoomAsync(connection, room);
            return;
        }

        // Read before the update, because the UPDATE below leaves the status column untouched and
        // the old value is needed for the comparison.
        var oldStatus = await GetScalarStringAsync(connection, "SELECT status FROM rooms WHERE id = $id", ("$id", room.Id));
        await ExecuteAsync(connection, """
UPDATE rooms SET room_number = $room_number, room_name = $room_name, floor = $floor, room_type = $room_type,
    capacity_adults = $adults, capacity_children = $children, base_price = $price, equipment = $equipment,
    description = $description, image_path = $image_path, is_active = $is_active, updated_at = $now
WHERE id = $id
""", [.. RoomValues(room), ("$id", room.Id)]);
        // A status set on the Rooms page is logged and reaches housekeeping like any other.
        if (oldStatus != room.Status.ToString())
        {
            // Opens its own connection and transaction, writes the log entry with source "Zimmer"
            // and an empty note, and raises HousekeepingChanged.
            await SetRoomStatusAsync(room.Id, room.Status, string.Empty, "Zimmer");
        }
    }

    public async Task<List<RoomTemplate>> GetRoomTemplatesAsync()
    {
        var templates = new List<RoomTemplate>();
        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM room_templates ORDER BY id";
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            templates.Add(new RoomTemplate
            {
                Id = ReadInt(reader, "id"),
                Name = ReadText(reader, "name"),
                RoomType = ReadEnum<RoomType>(reader, "room_type"),
                CapacityAdults = ReadInt(reader, "capacity_adults"),
                CapacityChildren = ReadInt(reader, "capacity_children"),
                BasePrice = ReadDecimal(reader, "base_price"),
                Equipment = ReadText(reader, "equipment"),
                Description = ReadText(reader, "description"),
                ImagePath = reader["image_path"] as string
            });
        }

        return templates;
    }

    /// <summary>
    /// Numbers run per floor: start 101 with 10 per floor gives 101–110, then 201–210. Numbers that
    /// exist are skipped, so setup can run again; returns how many rooms were created.
    /// </summary>
    public async Task<int> CreateRoomRangeAsync(int count, int startRoomNumber, int roomsPerFloor, RoomType roomType, int adults, int children, decimal basePrice, string equipment)
    {
        // Checked first because roomsPerFloor is used as a divisor below; a count of 0 or below
        // creates nothing and returns 0.
        if (roomsPerFloor <= 0)
        {
            throw new InvalidOperationException("Die Zahl der Zimmer pro Etage muss größer als 0 sein.");
        }

        var created = 0;
        await using var connection = await OpenConnectionAsync();
        for (var index = 0; index < count; index++)
        {
            // The floor is the start's hundreds digit plus whole floors already filled. With start
            // 101 and 10 per floor, index 12 gives 1 + 12 / 10 = 2.
            var floor = startRoomNumber / 100 + index / roomsPerFloor;
            // The offset within the floor repeats for every floor: index 12 gives 2 * 100 + 1 + 12
            // % 10 = 203.
            var number = (floor * 100 + startRoomNumber % 100 + index % roomsPerFloor).ToString(CultureInfo.InvariantCulture);
            // An existing number is skipped, but the index still moves on. A second run with the
            // same input therefore creates only the missing rooms, and `created` counts only
            // those.
            if (await GetScalarIntAsync(connection, "SELECT COUNT(*) FROM rooms WHERE room_number = $room_number", ("$room_number", number)) > 0)
            {
                continue;
            }

            // Only number, floor, type, capacities, price and equipment are set; the other fields
            // keep the Room defaults and go into the insert through RoomValues.
            await InsertRoomAsync(connection, new Room
            {
                RoomNumber = number,
                Floor = floor.ToString(CultureInfo.InvariantCulture),
                RoomType = roomType,
                CapacityAdults = adults,
                CapacityChildren = children,
                BasePrice = basePrice,
                Equipment = equipment
            });
            created++;
        }

        return created;
    }

    public async Task<List<HousekeepingItem>> GetHousekeepingItemsAsync()
    {
        var items = new List<HousekeepingItem>();
        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        // Only active rooms are listed. The current guest comes from the checked-in booking with
        // the latest check-in. Arrival and departure compare the booking dates with today's date
        // text.
        command.CommandText = """
SELECT r.id, r.room_number, r.room_type, r.status,
    (SELECT TRIM(g.first_name || ' ' || g.last_name) FROM bookings b JOIN guests g ON g.id = b.guest_id
     WHERE b.room_id = r.id AND b.status = $checked_in ORDER BY b.checkin_date DESC LIMIT 1) AS current_guest,
    EXISTS(SELECT 1 FROM bookings b WHERE b.room_id = r.id AND b.status = $reserved AND b.checkin_date = $today) AS arrival_today,
    EXISTS(SELECT 1 FROM bookings b WHERE b.room_id = r.id AND b.status = $checked_in AND b.checkout_date = $today) AS departure_today
FROM rooms r
WHERE r.is_active = 1
ORDER BY CAST(r.room_number AS INTEGER), r.room_number
""";
        Add(command, "$checked_in", BookingStatus.CheckedIn);
        Add(command, "$reserved", BookingStatus.Reserved);
        Add(command, "$today", DateText(DateTime.Today));
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var status = ReadEnum<RoomStatus>(reader, "status");
            var arrivalToday = ReadBool(reader, "arrival_today");
            items.Add(new HousekeepingItem
            {
                RoomId = ReadInt(reader, "id"),
                RoomNumber = ReadText(reader, "room_number"),
                RoomType = DisplayNames.For(ReadEnum<RoomType>(reader, "room_type")),
                Status = status,
                Priority = arrivalToday && status != RoomStatus.CleanAvailable ? "Hoch" : "Normal",
                ArrivalToday = arrivalToday,
                DepartureToday = ReadBool(reader, "departure_today"),
                CurrentGuest = ReadText(reader, "current_guest")
            });
        }

        return items;
    }

    public async Task SetRoomStatusAsync(int roomId, RoomStatus status, string note, string source)
    {
        await using (var connection = await OpenConnectionAsync())
        {
            // The old status is read before the transaction opens; no row means the room does not
            // exist, and nothing is written.
            var oldStatus = await GetScalarStringAsync(connection, "SELECT status FROM rooms WHERE id = $id", ("$id", roomId))
                ?? throw new InvalidOperationException("Das Zimmer wurde nicht gefunden.");
            var now = InstantText(DateTime.Now);
            await using var transaction = await connection.BeginTransactionAsync();
            await ExecuteAsync(connection, "UPDATE rooms SET status = $status, updated_at = $now WHERE id = $id", ("$status", status), ("$now", now), ("$id", roomId));
            // The log row stores both the old and the new status, in the same transaction as the
            // room update, so the two are either both saved or both left out.
            await ExecuteAsync(connection, """
INSERT INTO housekeeping_log(room_id, old_status, new_status, note, source, created_at)
VALUES($room_id, $old_status, $new_status, $note, $source, $now)
""", ("$room_id", roomId), ("$old_status", oldStatus), ("$new_status", status), ("$note", note), ("$source", source), ("$now", now));
            await transaction.CommitAsync();
        }

        // Raised only after the commit and after the connection is disposed, so handlers that
        // reload data see the new status. A failure above throws before this line and raises
        // nothing.
        HousekeepingChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The default true returns inactive services as well.
    /// </summary>
    public async Task<List<ServiceItem>> GetServicesAsync(bool includeInactive = true)
    {
        var services = new List<ServiceItem>();
        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM services WHERE $all = 1 OR is_active = 1 ORDER BY name";
        Add(command, "$all", includeInactive);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            services.Add(new ServiceItem
            {
                Id = ReadInt(reader, "id"),
                Name = ReadText(reader, "name"),
                Description = ReadText(reader, "description"),
                Price = ReadDecimal(reader, "price"),
                TaxRate = ReadDecimal(reader, "tax_rate"),
                IsActive = ReadBool(reader, "is_active")
            });
        }

        return services;
    }

    public async Task SaveServiceAsync(ServiceItem service)
    {
        await using var connection = await OpenConnectionAsync();
        (string, object?)[] values =
        [
            ("$id", service.Id), ("$name", service.Name), ("$description", service.Description), ("$price", service.Price),
            ("$tax_rate", service.TaxRate), ("$is_active", service.IsActive)
        ];
        // Only an id of exactly 0 inserts; the value ExecuteAsync returns becomes the service's
        // id. Both statements share one parameter array, so the insert carries an unused $id.
        if (service.Id == 0)
        {
            service.Id = await ExecuteAsync(connection, "INSERT INTO services(name, description, price, tax_rate, is_active) VALUES($name, $description, $price, $tax_rate, $is_active)", values);
        }
        else
        {
            await ExecuteAsync(connection, "UPDATE services SET name = $name, description = $description, price = $price, tax_rate = $tax_rate, is_active = $is_active WHERE id = $id", values);
        }
    }

    /// <summary>
    /// Blocks overlapping the half-open range [start, end): one ending on start does not count.
    /// </summary>
    private async Task<List<RoomBlockRecord>> GetRoomBlocksAsync(DateTime start, DateTime end)
    {
        var blocks = new List<RoomBlockRecord>();
        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        // Two ranges overlap when each starts before the other ends.
        command.CommandText = "SELECT room_id, start_date, end_date FROM room_blocks WHERE start_date < $end AND end_date > $start";
        Add(command, "$start", DateText(start));
        Add(command, "$end", DateText(end));
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // start_date and end_date are taken as never null here.
            blocks.Add(new RoomBlockRecord(ReadInt(reader, "room_id"), ReadDate(reader, "start_date")!.Value, ReadDate(reader, "end_date")!.Value));
        }

        return blocks;
    }

    /// <summary>
    /// Returns the ExecuteAsync result, which callers use as the new room's id; the room's own
    /// Status goes straight into the insert.
    /// </summary>
    private static async Task<int> InsertRoomAsync(SqliteConnection connection, Room room) => await ExecuteAsync(connection, """
INSERT INTO rooms(room_number, room_name, floor, room_type, capacity_adults, capacity_children, base_price, status, equipment,
    description, image_path, is_active, created_at, updated_at)
VALUES($room_number, $room_name, $floor, $room_type, $adults, $children, $price, $status, $equipment,
    $description, $image_path, $is_active, $now, $now)
""", RoomValues(room));

    /// <summary>
    /// Shared by the insert and the update; the update does not use $status, which leaves status
    /// changes to SetRoomStatusAsync. $now is taken when the array is built.
    /// </summary>
    private static (string, object?)[] RoomValues(Room room) =>
    [
        ("$room_number", room.RoomNumber), ("$room_name", room.RoomName), ("$floor", room.Floor), ("$room_type", room.RoomType),
        ("$adults", room.CapacityAdults), ("$children", room.CapacityChildren), ("$price", room.BasePrice), ("$status", room.Status),
        ("$equipment", room.Equipment), ("$description", room.Description), ("$image_path", room.ImagePath), ("$is_active", room.IsActive),
        ("$now", InstantText(DateTime.Now))
    ];
}
