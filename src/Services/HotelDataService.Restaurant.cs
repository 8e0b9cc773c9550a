/*
 * Reads and writes the restaurant's menu categories, menu items and orders in the SQLite database,
 * one short-lived connection per call. Menu items refer to their category by name, not by id, so
 * renaming or deleting a category rewrites the matching items inside the same transaction.
 * Creating an order validates it and copies price and tax from the menu onto each line. It then
 * writes the order and its lines, plus booking service rows when the order is charged to a room,
 * all in one transaction. The order is then read back through ReadRestaurantOrdersAsync, which the
 * order list also uses. Cancelling an order deletes those booking rows again.
 */
using Microsoft.Data.Sqlite;
using RoomPilot.Models;

namespace RoomPilot.Services;

public sealed partial class HotelDataService
{
    public async Task<List<RestaurantMenuCategoryRecord>> GetRestaurantMenuCategoriesAsync()
    {
        var categories = new List<RestaurantMenuCategoryRecord>();
        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        // Categories come back in display order; categories with the same sort_order are ordered
        // by name.
        command.CommandText = "SELECT id, name, sort_order FROM restaurant_menu_categories ORDER BY sort_order, name";
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            categories.Add(new RestaurantMenuCategoryRecord { Id = ReadInt(reader, "id"), Name = ReadText(reader, "name"), SortOrder = ReadInt(reader, "sort_order") });
        }

        return categories;
    }

    public async Task SaveRestaurantMenuCategoryAsync(RestaurantMenuCategoryRecord category)
    {
        // The trimmed name is what gets checked, stored and written back, so " Drinks " and
        // "Drinks" count as the same name; a null Name throws here.
        var name = category.Name.Trim();
        if (name.Length == 0)
        {
            throw new InvalidOperationException("Bitte einen Namen für die Kategorie eingeben.");
        }

        await using var connection = await OpenConnectionAsync();
        // The category's own id is left out of the count, so saving a category with its unchanged
        // name does not count as a duplicate. For a new category (id 0 or below) every existing
        // row is counted.
        if (await GetScalarIntAsync(connection, "SELECT COUNT(*) FROM restaurant_menu_categories WHERE name = $name AND id <> $id", ("$name", name), ("$id", category.Id)) > 0)
        {
            throw new InvalidOperationException($"Die Kategorie \"{name}\" gibt es bereits.");
        }

        var now = InstantText(DateTime.Now);
        await using var transaction = connection.BeginTransaction();
        if (category.Id <= 0)
        {
            // New categories go to the end, 10 past the current maximum: with a highest sort_order
            // of 30 the new one gets 40, and in an empty table it gets 10.
            category.SortOrder = await GetScalarIntAsync(connection, "SELECT COALESCE(MAX(sort_order), 0) + 10 FROM restaurant_menu_categories");
            // The value ExecuteAsync returns is taken as the new row's id and written back into
            // the caller's object.
            category.Id = await ExecuteAsync(connection, "INSERT INTO restaurant_menu_categories(name, sort_order, created_at, updated_at) VALUES($name, $sort_order, $now, $now)",
                ("$name", name), ("$sort_order", category.SortOrder), ("$now", now));
        }
        else
        {
            // Menu items name their category as text, so they follow the rename.
            await ExecuteAsync(connection, "UPDATE restaurant_menu_items SET category = $name, updated_at = $now WHERE category = (SELECT name FROM restaurant_menu_categories WHERE id = $id)",
                ("$name", name), ("$now", now), ("$id", category.Id));
            // This must run after the item update, because that update finds the items through the
            // category's stored name; once the row is renamed, the subquery would return the new
            // name and match nothing.
            await ExecuteAsync(connection, "UPDATE restaurant_menu_categories SET name = $name, updated_at = $now WHERE id = $id", ("$name", name), ("$now", now), ("$id", category.Id));
        }

        transaction.Commit();
        // Written back only after the commit, so the caller sees the trimmed name only once the
        // save has succeeded.
        category.Name = name;
    }

    /// <summary>
    /// Items of the deleted category move to the first remaining category, ordered by sort_order
    /// and then name. This happens in the same transaction as the delete.
    /// </summary>
    public async Task DeleteRestaurantMenuCategoryAsync(int categoryId)
    {
        await using var connection = await OpenConnectionAsync();
        await using var transaction = connection.BeginTransaction();
        // Without another category the items keep their name rather than being left blank.
        await ExecuteAsync(connection, """
UPDATE restaurant_menu_items
SET category = COALESCE((SELECT name FROM restaurant_menu_categories WHERE id <> $id ORDER BY sort_order, name LIMIT 1), category), updated_at = $now
WHERE category = (SELECT name FROM restaurant_menu_categories WHERE id = $id)
""", ("$id", categoryId), ("$now", InstantText(DateTime.Now)));
        // The delete comes last because the item update above reads the deleted category's name
        // through its id.
        await ExecuteAsync(connection, "DELETE FROM restaurant_menu_categories WHERE id = $id", ("$id", categoryId));
        transaction.Commit();
    }

    /// <summary>
    /// With activeOnly false every item is returned, inactive ones included.
    /// </summary>
    public async Task<List<RestaurantMenuItem>> GetRestaurantMenuItemsAsync(bool activeOnly)
    {
        var items = new List<RestaurantMenuItem>();
        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        // Items of an unknown category come last.
        command.CommandText = """
SELECT i.id, i.name, i.category, i.description, i.price, i.tax_rate, i.is_active
FROM restaurant_menu_items i LEFT JOIN restaurant_menu_categories c ON c.name = i.category
WHERE $active_only = 0 OR i.is_active = 1
ORDER BY c.sort_order IS NULL, c.sort_order, i.name COLLATE NOCASE
""";
        // $active_only = 0 in the WHERE clause turns the filter off, so false means no filtering
        // and true means only active items.
        Add(command, "$active_only", activeOnly);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            items.Add(new RestaurantMenuItem
            {
                Id = ReadInt(reader, "id"),
                Name = ReadText(reader, "name"),
                Category = ReadText(reader, "category"),
                Description = ReadText(reader, "description"),
                Price = ReadDecimal(reader, "price"),
                TaxRate = ReadDecimal(reader, "tax_rate"),
                IsActive = ReadBool(reader, "is_active")
            });
        }

        return items;
    }

    /// <summary>
    /// The name and category are stored exactly as given: no trimming and no check that the
    /// category exists. An item whose category matches no category row is listed last by
    /// GetRestaurantMenuItemsAsync.
    /// </summary>
    public async Task SaveRestaurantMenuItemAsync(RestaurantMenuItem item)
    {
        await using var connection = await OpenConnectionAsync();
        (string, object?)[] values = [("$id", item.Id), ("$name", item.Name), ("$category", item.Category), ("$description", item.Description),
            ("$price", item.Price), ("$tax_rate", item.TaxRate), ("$is_active", item.IsActive), ("$now", InstantText(DateTime.Now))];
        // An id of 0 or below means a new item; the value ExecuteAsync returns becomes its id. The
        // same parameter array serves both statements, so the insert carries an unused $id.
        if (item.Id <= 0)
        {
            item.Id = await ExecuteAsync(connection, """
INSERT INTO restaurant_menu_items(name, category, description, price, tax_rate, is_active, created_at, updated_at)
VALUES($name, $category, $description, $price, $tax_rate, $is_active, $now, $now)
""", values);
        }
        else
        {
            await ExecuteAsync(connection, """
UPDATE restaurant_menu_items SET name = $name, category = $category, description = $description, price = $price,
    tax_rate = $tax_rate, is_active = $is_active, updated_at = $now
WHERE id = $id
""", values);
        }
    }

    public async Task<RestaurantOrder> CreateRestaurantOrderAsync(RestaurantOrder order)
    {
        // Checks run in a fixed order. The booking lookup comes before the room-service room
        // check, so a booking can supply the room.
        if (order.OrderType == RestaurantOrderType.Restaurant && string.IsNullOrWhiteSpace(order.TableNumber))
        {
            throw new InvalidOperationException("Bitte eine Tischnummer angeben.");
        }

        if (order.SettlementType == RestaurantSettlementType.RoomCharge && order.BookingId is not > 0)
        {
            throw new InvalidOperationException("Für die Zimmerrechnung bitte eine Buchung auswählen.");
        }

        if (order.BookingId is > 0)
        {
            // When a booking is given, its room and guest name overwrite whatever the caller set
            // on the order.
            var booking = await GetBookingAsync(order.BookingId.Value) ?? throw new InvalidOperationException("Die Buchung wurde nicht gefunden.");
            order.RoomId = booking.RoomId;
            order.GuestName = booking.GuestName;
        }
        else
        {
            // An id of 0 or below counts as no booking and is stored as null, not as a dangling 0.
            order.BookingId = null;
        }

        if (order.OrderType == RestaurantOrderType.RoomService && order.RoomId is not > 0)
        {
            throw new InvalidOperationException("Bitte ein Zimmer angeben.");
        }

        if (order.Items.Count == 0)
        {
            throw new InvalidOperationException("Die Bestellung hat keine Positionen.");
        }

        // false loads inactive menu items too, so a line can still refer to an item that has since
        // been switched off.
        var menu = (await GetRestaurantMenuItemsAsync(false)).ToDictionary(item => item.Id);
        foreach (var line in order.Items)
        {
            if (line.Quantity <= 0)
            {
                throw new InvalidOperationException("Die Menge jeder Position muss größer als 0 sein.");
            }

            // Lines with a menu item take name, price and tax rate from the menu and override what
            // the caller sent. Lines without one are free-text entries and keep their own values.
            if (line.MenuItemId is int menuItemId)
            {
                var menuItem = menu.GetValueOrDefault(menuItemId) ?? throw new InvalidOperationException($"Der Speisekarten-Eintrag {menuItemId} wurde nicht gefunden.");
                (line.Name, line.UnitPrice, line.TaxRate) = (menuItem.Name, menuItem.Price, menuItem.TaxRate);
            }
        }

        // Everything above runs before the connection is opened, so a rejected order never starts
        // a transaction.
        var now = InstantText(DateTime.Now);
        await using var connection = await OpenConnectionAsync();
        await using var transaction = connection.BeginTransaction();
        // Order numbers run per day: O20260315-001.
        var number = await NextNumberAsync(connection, "restaurant_orders", "order_number", $"O{DateTime.Now:yyyyMMdd}-", "000");
        // TableNumber must not be null because it is trimmed. Every new order starts in status
        // New.
        var orderId = await ExecuteAsync(connection, """
INSERT INTO restaurant_orders(order_number, order_type, settlement_type, table_number, room_id, booking_id, guest_name, status, notes, created_at, updated_at)
VALUES($number, $type, $settlement, $table, $room_id, $booking_id, $guest, $status, $notes, $now, $now)
""", ("$number", number), ("$type", order.OrderType), ("$settlement", order.SettlementType),
            ("$table", order.TableNumber.Trim()), ("$room_id", order.RoomId), ("$booking_id", order.BookingId), ("$guest", order.GuestName),
            ("$status", RestaurantOrderStatus.New), ("$notes", order.Notes), ("$now", now));
        // The values array carries $booking_id and $now for the booking_services insert; the order
        // item insert simply leaves them unused.
        foreach (var line in order.Items)
        {
            (string, object?)[] values = [("$order_id", orderId), ("$menu_item_id", line.MenuItemId), ("$name", line.Name), ("$quantity", line.Quantity),
                ("$unit_price", line.UnitPrice), ("$tax_rate", line.TaxRate), ("$notes", line.Notes), ("$booking_id", order.BookingId), ("$now", now)];
            await ExecuteAsync(connection, "INSERT INTO restaurant_order_items(order_id, menu_item_id, name, quantity, unit_price, tax_rate, notes) VALUES($order_id, $menu_item_id, $name, $quantity, $unit_price, $tax_rate, $notes)", values);
            if (order.SettlementType == RestaurantSettlementType.RoomCharge)
            {
                // restaurant_order_id lets a cancellation take the charge off again and keeps reports
                // from counting it as service revenue as well.
                await ExecuteAsync(connection, "INSERT INTO booking_services(booking_id, restaurant_order_id, name, quantity, unit_price, tax_rate, created_at) VALUES($booking_id, $order_id, $name, $quantity, $unit_price, $tax_rate, $now)", values);
            }
        }

        transaction.Commit();
        // Reads the order back on the same connection after the commit, so the caller gets its
        // number, status, room number and line ids as stored.
        return (await ReadRestaurantOrdersAsync(connection, "o.id = $id", ("$id", orderId)))[0];
    }

    public async Task<List<RestaurantOrder>> GetRestaurantOrdersAsync(RestaurantOrderType orderType, bool includeClosed)
    {
        await using var connection = await OpenConnectionAsync();
        // Without includeClosed, Delivered and Cancelled orders are left out; with it, every order
        // of the given type is returned.
        return await ReadRestaurantOrdersAsync(connection, "o.order_type = $type AND ($all = 1 OR o.status NOT IN ($delivered, $cancelled))",
            ("$type", orderType), ("$all", includeClosed), ("$delivered", RestaurantOrderStatus.Delivered), ("$cancelled", RestaurantOrderStatus.Cancelled));
    }

    public async Task SetRestaurantOrderStatusAsync(int orderId, RestaurantOrderStatus status)
    {
        await using var connection = await OpenConnectionAsync();
        // Cancelling took the room charge off the booking; reopening would leave the order unbilled.
        if (await GetScalarStringAsync(connection, "SELECT status FROM restaurant_orders WHERE id = $id", ("$id", orderId)) == nameof(RestaurantOrderStatus.Cancelled))
        {
            throw new InvalidOperationException("Eine stornierte Bestellung kann nicht mehr geändert werden.");
        }

        await using var transaction = connection.BeginTransaction();
        await ExecuteAsync(connection, "UPDATE restaurant_orders SET status = $status, updated_at = $now WHERE id = $id", ("$status", status), ("$now", InstantText(DateTime.Now)), ("$id", orderId));
        // Cancelling removes the room charges that CreateRestaurantOrderAsync added for a
        // RoomCharge order, in the same transaction as the status change.
        if (status == RestaurantOrderStatus.Cancelled)
        {
            await ExecuteAsync(connection, "DELETE FROM booking_services WHERE restaurant_order_id = $id", ("$id", orderId));
        }

        transaction.Commit();
    }

    /// <summary>
    /// Oldest first, because kitchen and bar work orders first in, first out.
    /// </summary>
    private static async Task<List<RestaurantOrder>> ReadRestaurantOrdersAsync(SqliteConnection connection, string where, params (string Name, object? Value)[] parameters)
    {
        var orders = new List<RestaurantOrder>();
        await using (var command = connection.CreateCommand())
        {
            // `where` is pasted into both queries and must use the alias o for restaurant_orders.
            // Its parameters are added to each command separately, because a command does not
            // share parameters with another.
            command.CommandText = $"SELECT o.*, r.room_number FROM restaurant_orders o LEFT JOIN rooms r ON r.id = o.room_id WHERE {where} ORDER BY o.id";
            foreach (var (name, value) in parameters)
            {
                Add(command, name, value);
            }

            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                orders.Add(new RestaurantOrder
                {
                    Id = ReadInt(reader, "id"),
                    OrderNumber = ReadText(reader, "order_number"),
                    OrderType = ReadEnum<RestaurantOrderType>(reader, "order_type"),
                    SettlementType = ReadEnum<RestaurantSettlementType>(reader, "settlement_type"),
                    TableNumber = ReadText(reader, "table_number"),
                    RoomId = ReadNullableInt(reader, "room_id"),
                    RoomNumber = ReadText(reader, "room_number"),
                    BookingId = ReadNullableInt(reader, "booking_id"),
                    GuestName = ReadText(reader, "guest_name"),
                    Status = ReadEnum<RestaurantOrderStatus>(reader, "status"),
                    Notes = ReadText(reader, "notes"),
                    CreatedAt = ReadDate(reader, "created_at") ?? default
                });
            }
        }

        // Filled only after the first reader and command are disposed, so both queries run one
        // after the other on the same connection.
        var byId = orders.ToDictionary(order => order.Id);
        await using (var command = connection.CreateCommand())
        {
            // The item query joins restaurant_orders and applies the same filter, so it returns
            // only lines of the orders just read, and every order_id is a key in byId.
            command.CommandText = $"SELECT i.* FROM restaurant_order_items i JOIN restaurant_orders o ON o.id = i.order_id WHERE {where} ORDER BY i.id";
            foreach (var (name, value) in parameters)
            {
                Add(command, name, value);
            }

            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                byId[ReadInt(reader, "order_id")].Items.Add(new RestaurantOrderItem
                {
                    Id = ReadInt(reader, "id"),
                    MenuItemId = ReadNullableInt(reader, "menu_item_id"),
                    Name = ReadText(reader, "name"),
                    Quantity = ReadDecimal(reader, "quantity"),
                    UnitPrice = ReadDecimal(reader, "unit_price"),
                    TaxRate = ReadDecimal(reader, "tax_rate"),
                    Notes = ReadText(reader, "notes")
                });
            }
        }

        return orders;
    }
}
