/*
 * Deletes roles only after checks, and fills the restaurant menu category table with defaults when
 * it is empty; both build parameterized SQLite commands through the shared Add helper.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace RoomPilot.Services;

public sealed partial class HotelDataService
{
    public async Task DeleteRoleAsync(int roleId)
    {
        await using var connection = await OpenConnectionAsync();
        await using var checkCommand = connection.CreateCommand();
        checkCommand.CommandText = "SELECT is_system FROM roles WHERE id = $id";
        Add(checkCommand, "$id", roleId);
        var result = await checkCommand.ExecuteScalarAsync();
        // A null scalar means no role has this id, so deleting an unknown id silently does
        // nothing.
        if (result is null)
        {
            return;
        }

        // Any nonzero is_system value marks a system role, which may never be deleted.
        if (Convert.ToInt32(result, CultureInfo.InvariantCulture) != 0)
        {
            throw new InvalidOperationException("Systemrollen können nicht gelöscht werden.");
        }

        await using var usageCommand = connection.CreateCommand();
        usageCommand.CommandText = "SELECT COUNT(*) FROM users WHERE role_id = $id";
        Add(usageCommand, "$id", roleId);
        // Deletion is refused while even one user still references the role.
        if (Convert.ToInt32(await usageCommand.ExecuteScalarAsync(), CultureInfo.InvariantCulture) > 0)
        {
            throw new InvalidOperationException("Diese Rolle ist noch Benutzern zugeordnet.");
        }

        await using var deleteCommand = connection.CreateCommand();
        deleteCommand.CommandText = "DELETE FROM roles WHERE id = $id";
        Add(deleteCommand, "$id", roleId);
        await deleteCommand.ExecuteNonQueryAsync();
    }

    private static async Task EnsureRestaurantMenuCategoriesAsync(SqliteConnection connection)
    {
        await using (var countCommand = connection.CreateCommand())
        {
            countCommand.CommandText = "SELECT COUNT(*) FROM restaurant_menu_categories";
            // Seeding runs only on a completely empty table, so one existing category skips all
            // defaults.
            if (Convert.ToInt32(await countCommand.ExecuteScalarAsync(), CultureInfo.InvariantCulture) > 0)
            {
                return;
            }
        }

        for (var index = 0; index < DefaultRestaurantMenuCategories.Length; index++)
        {
            await using var command = connection.CreateCommand();
            // INSERT OR IGNORE skips a row that would break a table constraint instead of
            // throwing.
            command.CommandText = """
INSERT OR IGNORE INTO restaurant_menu_categories(name, sort_order, created_at, updated_at)
VALUES($name, $sort_order, $created_at, $updated_at)
""";
            Add(command, "$name", DefaultRestaurantMenuCategories[index]);
            // Sort orders step by 10: index 0 gives 10 and index 2 gives 30.
            Add(command, "$sort_order", (index + 1) * 10);
            // DateTime.Now is read once per column, so the two timestamps may differ slightly.
            Add(command, "$created_at", InstantText(DateTime.Now));
            Add(command, "$updated_at", InstantText(DateTime.Now));
            await command.ExecuteNonQueryAsync();
        }
    }
}
