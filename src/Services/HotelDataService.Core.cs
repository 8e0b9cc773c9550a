/*
 * Keeps all of the program's data in one SQLite file and provides the plumbing the other partial
 * files share. The constructor only builds a connection string. InitializeAsync must run once
 * before anything else, because it creates every table and seeds roles, menu categories and room
 * templates. Every public method opens its own connection through OpenConnectionAsync and disposes
 * it before returning, so no connection or state is shared between calls. Writes go through
 * ExecuteAsync and Add, which turn null into SQL NULL and enums into their names. Reads go through
 * the Read helpers, which map NULL to an empty, zero or null default.
 */
using System.Data.Common;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using RoomPilot.Models;

namespace RoomPilot.Services;

/// <summary>
/// All data access of the program on one SQLite file; the partial files split it by area.
/// </summary>
public sealed partial class HotelDataService
{
    private static readonly string[] DefaultRestaurantMenuCategories = ["Vorspeise", "Hauptgericht", "Dessert", "Getränke", "Bar"];

    /// <summary>
    /// InitializeAsync inserts these as is_system rows, with one role_permissions row per key.
    /// role_permissions has the primary key (role_id, permission_key), so a key listed twice for
    /// one role would make the seed insert fail. roles.name is unique without regard to case, so
    /// two names here must differ by more than letter case. The spread copies
    /// PermissionCatalog.AllPermissionKeys into a new array.
    /// </summary>
    private static readonly (string Name, string[] Permissions)[] SystemRoles =
    [
        // Every area key rather than AllAccessKey, so the role editor shows and keeps them.
        ("Administrator", [.. PermissionCatalog.AllPermissionKeys]),
        ("Rezeption", ["Dashboard", "Calendar", "Bookings", "Guests", "CheckInOut", "Services", "Payments", "Invoices"]),
        ("Housekeeping", ["Housekeeping"]),
        ("Kellner", ["RestaurantOrders", "RoomService"]),
        ("Küche / Bar", ["KitchenOrders"])
    ];

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so InitializeAsync can run it on each start without
    /// touching existing tables or their rows. For the same reason it never adds a column to a
    /// table that already exists. Dates are TEXT in the DateText or InstantText forms, and money is
    /// REAL, read back through ReadDecimal. Only role_permissions, invoice_items and
    /// restaurant_order_items declare REFERENCES with ON DELETE CASCADE; SQLite does not check the
    /// other id columns.
    /// </summary>
    private const string Schema = """
CREATE TABLE IF NOT EXISTS settings(key TEXT PRIMARY KEY, value TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS roles(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL UNIQUE COLLATE NOCASE, is_system INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS role_permissions(role_id INTEGER NOT NULL REFERENCES roles(id) ON DELETE CASCADE, permission_key TEXT NOT NULL, PRIMARY KEY(role_id, permission_key));
CREATE TABLE IF NOT EXISTS users(id INTEGER PRIMARY KEY AUTOINCREMENT, username TEXT NOT NULL UNIQUE COLLATE NOCASE, display_name TEXT NOT NULL DEFAULT '', password_hash TEXT NOT NULL DEFAULT '', role_id INTEGER NOT NULL, is_active INTEGER NOT NULL DEFAULT 1, created_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS rooms(id INTEGER PRIMARY KEY AUTOINCREMENT, room_number TEXT NOT NULL UNIQUE COLLATE NOCASE, room_name TEXT NOT NULL DEFAULT '', floor TEXT NOT NULL DEFAULT '', room_type TEXT NOT NULL, capacity_adults INTEGER NOT NULL DEFAULT 2, capacity_children INTEGER NOT NULL DEFAULT 0, base_price REAL NOT NULL DEFAULT 0, status TEXT NOT NULL, equipment TEXT NOT NULL DEFAULT '', description TEXT NOT NULL DEFAULT '', image_path TEXT, is_active INTEGER NOT NULL DEFAULT 1, created_at TEXT NOT NULL, updated_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS room_templates(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, room_type TEXT NOT NULL, capacity_adults INTEGER NOT NULL, capacity_children INTEGER NOT NULL, base_price REAL NOT NULL, equipment TEXT NOT NULL DEFAULT '', description TEXT NOT NULL DEFAULT '', image_path TEXT);
CREATE TABLE IF NOT EXISTS room_blocks(id INTEGER PRIMARY KEY AUTOINCREMENT, room_id INTEGER NOT NULL, start_date TEXT NOT NULL, end_date TEXT NOT NULL, reason TEXT NOT NULL DEFAULT '');
CREATE TABLE IF NOT EXISTS guests(id INTEGER PRIMARY KEY AUTOINCREMENT, guest_type TEXT NOT NULL, first_name TEXT NOT NULL DEFAULT '', last_name TEXT NOT NULL DEFAULT '', company TEXT NOT NULL DEFAULT '', email TEXT NOT NULL DEFAULT '', phone TEXT NOT NULL DEFAULT '', street TEXT NOT NULL DEFAULT '', postal_code TEXT NOT NULL DEFAULT '', city TEXT NOT NULL DEFAULT '', country TEXT NOT NULL DEFAULT '', birth_date TEXT, nationality TEXT NOT NULL DEFAULT '', id_number TEXT NOT NULL DEFAULT '', notes TEXT NOT NULL DEFAULT '', created_at TEXT NOT NULL, updated_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS bookings(id INTEGER PRIMARY KEY AUTOINCREMENT, booking_number TEXT NOT NULL UNIQUE, guest_id INTEGER NOT NULL, room_id INTEGER NOT NULL, checkin_date TEXT NOT NULL, checkout_date TEXT NOT NULL, adults INTEGER NOT NULL DEFAULT 1, children INTEGER NOT NULL DEFAULT 0, nightly_price REAL NOT NULL DEFAULT 0, status TEXT NOT NULL, notes TEXT NOT NULL DEFAULT '', created_at TEXT NOT NULL, updated_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS services(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, description TEXT NOT NULL DEFAULT '', price REAL NOT NULL DEFAULT 0, tax_rate REAL NOT NULL DEFAULT 19, is_active INTEGER NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS booking_services(id INTEGER PRIMARY KEY AUTOINCREMENT, booking_id INTEGER NOT NULL, service_id INTEGER, restaurant_order_id INTEGER, name TEXT NOT NULL, quantity REAL NOT NULL, unit_price REAL NOT NULL, tax_rate REAL NOT NULL, created_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS payments(id INTEGER PRIMARY KEY AUTOINCREMENT, booking_id INTEGER NOT NULL, amount REAL NOT NULL, payment_method TEXT NOT NULL, payment_date TEXT NOT NULL, reference TEXT, notes TEXT, is_cancelled INTEGER NOT NULL DEFAULT 0, created_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS invoices(id INTEGER PRIMARY KEY AUTOINCREMENT, invoice_number TEXT NOT NULL UNIQUE, booking_id INTEGER NOT NULL, invoice_date TEXT NOT NULL, guest_name TEXT NOT NULL DEFAULT '', guest_address TEXT NOT NULL DEFAULT '', net_amount REAL NOT NULL DEFAULT 0, tax_amount REAL NOT NULL DEFAULT 0, gross_amount REAL NOT NULL DEFAULT 0, status TEXT NOT NULL, notes TEXT NOT NULL DEFAULT '', created_at TEXT NOT NULL, updated_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS invoice_items(id INTEGER PRIMARY KEY AUTOINCREMENT, invoice_id INTEGER NOT NULL REFERENCES invoices(id) ON DELETE CASCADE, description TEXT NOT NULL, quantity REAL NOT NULL, unit_price REAL NOT NULL, tax_rate REAL NOT NULL, net_amount REAL NOT NULL, tax_amount REAL NOT NULL, gross_amount REAL NOT NULL);
CREATE TABLE IF NOT EXISTS restaurant_menu_categories(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL UNIQUE COLLATE NOCASE, sort_order INTEGER NOT NULL DEFAULT 0, created_at TEXT NOT NULL, updated_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS restaurant_menu_items(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, category TEXT NOT NULL DEFAULT '', description TEXT NOT NULL DEFAULT '', price REAL NOT NULL DEFAULT 0, tax_rate REAL NOT NULL DEFAULT 19, is_active INTEGER NOT NULL DEFAULT 1, created_at TEXT NOT NULL, updated_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS restaurant_orders(id INTEGER PRIMARY KEY AUTOINCREMENT, order_number TEXT NOT NULL UNIQUE, order_type TEXT NOT NULL, settlement_type TEXT NOT NULL, table_number TEXT NOT NULL DEFAULT '', room_id INTEGER, booking_id INTEGER, guest_name TEXT NOT NULL DEFAULT '', status TEXT NOT NULL, notes TEXT NOT NULL DEFAULT '', created_at TEXT NOT NULL, updated_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS restaurant_order_items(id INTEGER PRIMARY KEY AUTOINCREMENT, order_id INTEGER NOT NULL REFERENCES restaurant_orders(id) ON DELETE CASCADE, menu_item_id INTEGER, name TEXT NOT NULL, quantity REAL NOT NULL, unit_price REAL NOT NULL, tax_rate REAL NOT NULL, notes TEXT NOT NULL DEFAULT '');
CREATE TABLE IF NOT EXISTS housekeeping_log(id INTEGER PRIMARY KEY AUTOINCREMENT, room_id INTEGER NOT NULL, old_status TEXT NOT NULL, new_status TEXT NOT NULL, note TEXT NOT NULL DEFAULT '', source TEXT NOT NULL DEFAULT '', created_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS mobile_devices(id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, token_hash TEXT NOT NULL UNIQUE, created_at TEXT NOT NULL, last_seen_at TEXT NOT NULL);
""";

    /// <summary>
    /// Built once in the constructor and reused by every OpenConnectionAsync call.
    /// </summary>
    private readonly string _connectionString;

    public HotelDataService(string databasePath)
    {
        DatabasePath = databasePath;
        // ForeignKeys = true makes each opened connection enforce the schema's REFERENCES clauses.
        // That is why deleting a role, invoice or restaurant order also deletes its permission,
        // item or order item rows.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath, ForeignKeys = true }.ToString();
    }

    public string DatabasePath { get; }

    public async Task InitializeAsync()
    {
        await using var connection = await OpenConnectionAsync();
        await using (var command = connection.CreateCommand())
        {
            // Microsoft.Data.Sqlite runs each statement of the multi-statement text in turn, so
            // one command creates all tables.
            command.CommandText = Schema;
            await command.ExecuteNonQueryAsync();
        }

        // Seeds fill only empty tables, so what users changed or deleted is never re-created.
        if (await GetScalarIntAsync(connection, "SELECT COUNT(*) FROM roles") == 0)
        {
            // The roles check is all or nothing: if even one role exists, no system role is added.
            // Each role row is inserted first so that ExecuteAsync returns its new id for the
            // permission rows that follow.
            foreach (var (name, permissions) in SystemRoles)
            {
                var roleId = await ExecuteAsync(connection, "INSERT INTO roles(name, is_system) VALUES($name, 1)", ("$name", name));
                foreach (var permission in permissions)
                {
                    await ExecuteAsync(connection, "INSERT INTO role_permissions(role_id, permission_key) VALUES($role_id, $key)", ("$role_id", roleId), ("$key", permission));
                }
            }
        }

        await EnsureRestaurantMenuCategoriesAsync(connection);

        // The four templates are inserted only into an empty table. Add stores the room type as
        // the enum's name, and every template gets the same fixed equipment text.
        if (await GetScalarIntAsync(connection, "SELECT COUNT(*) FROM room_templates") == 0)
        {
            foreach (var (name, type, adults, children, price) in new[]
            {
                ("Einzelzimmer Standard", RoomType.Single, 1, 0, 69m),
                ("Doppelzimmer Standard", RoomType.Double, 2, 0, 99m),
                ("Familienzimmer", RoomType.Double, 2, 2, 129m),
                ("Suite", RoomType.Suite, 2, 1, 189m)
            })
            {
                await ExecuteAsync(connection, """
INSERT INTO room_templates(name, room_type, capacity_adults, capacity_children, base_price, equipment)
VALUES($name, $room_type, $adults, $children, $price, 'WLAN, TV, Dusche')
""", ("$name", name), ("$room_type", type), ("$adults", adults), ("$children", children), ("$price", price));
            }
        }
    }

    public async Task<Dictionary<string, string>> GetSettingsAsync()
    {
        // The dictionary ignores case, while the key column uses SQLite's default binary
        // comparison. Two rows that differ only in case therefore both load, and the one read last
        // wins.
        var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT key, value FROM settings";
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            settings[ReadText(reader, "key")] = ReadText(reader, "value");
        }

        return settings;
    }

    public async Task SaveSettingAsync(string key, string value)
    {
        await using var connection = await OpenConnectionAsync();
        // The upsert keeps exactly one row per key: a new key is inserted, and an existing key has
        // only its value replaced.
        await ExecuteAsync(connection, "INSERT INTO settings(key, value) VALUES($key, $value) ON CONFLICT(key) DO UPDATE SET value = excluded.value", ("$key", key), ("$value", value));
    }

    /// <summary>
    /// Reads license_valid exactly as MainViewModel.RefreshLicenseStateAsync does; only a stored
    /// "true" counts.
    /// </summary>
    public async Task<bool> HasValidLicenseAsync()
    {
        var settings = await GetSettingsAsync();
        // A missing key, text that bool.TryParse rejects such as "1" or "yes", and a parsed false
        // all give false.
        return settings.TryGetValue("license_valid", out var value) && bool.TryParse(value, out var valid) && valid;
    }

    /// <summary>
    /// Uses SQLite's online backup, so the copy is consistent even while the app holds connections.
    /// </summary>
    public async Task<string> CreateBackupAsync()
    {
        // The name uses local time down to milliseconds, so two backups made within the same
        // second still get different files.
        var path = Path.Combine(AppPaths.BackupDirectory, $"roompilot-backup-{DateTime.Now:yyyyMMdd-HHmmss-fff}.db");
        await using var connection = await OpenConnectionAsync();
        // Pooling = false keeps a pooled connection from holding the target file open after this
        // method disposes it.
        await using var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        await target.OpenAsync();
        connection.BackupDatabase(target);
        return path;
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it; every caller in these
    /// files uses await using.
    /// </summary>
    private async Task<SqliteConnection> OpenConnectionAsync()
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        return connection;
    }

    /// <summary>
    /// Runs one statement and returns the new row id, for inserts; other statements ignore it.
    /// </summary>
    private static async Task<int> ExecuteAsync(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        await using var command = connection.CreateCommand();
        // The appended SELECT makes the scalar result the row id of the last insert on this
        // connection. After an UPDATE on a fresh connection that value is 0, which update callers
        // ignore. Callers also pass parameter names a statement does not use, as SaveGuestAsync
        // does with $id for its INSERT. A row id above int.MaxValue makes Convert.ToInt32 throw
        // OverflowException.
        command.CommandText = sql + ";SELECT last_insert_rowid();";
        foreach (var (name, value) in parameters)
        {
            Add(command, name, value);
        }

        return Convert.ToInt32(await command.ExecuteScalarAsync(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Null goes in as SQL NULL and enums as their names, so stored statuses read back with
    /// Enum.Parse.
    /// </summary>
    private static void Add(DbCommand command, string name, object? value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        // For example, BookingStatus.CheckedIn is bound as the text "CheckedIn". Every other
        // value, such as a decimal or a string, is bound unchanged.
        parameter.Value = value switch
        {
            null => DBNull.Value,
            Enum enumValue => enumValue.ToString(),
            _ => value
        };
        command.Parameters.Add(parameter);
    }

    /// <summary>
    /// The prefix and one more than the highest running number under it (B2026-0001); table and
    /// column are constants of the callers.
    /// </summary>
    private async Task<string> NextNumberAsync(SqliteConnection connection, string table, string column, string prefix, string format = "0000")
    {
        // Only the prefix is a bound parameter; table and column are placed into the SQL text. The
        // text after the prefix is cast to an integer and the maximum is taken. With prefix "P-"
        // and rows P-0001 and P-0007 the result is P-0008. With no matching rows, COALESCE gives 0
        // and the result is P-0001. The format only pads, so after P-9999 comes P-10000, which
        // still casts correctly.
        var last = await GetScalarIntAsync(connection, $"""
SELECT COALESCE(MAX(CAST(substr({column}, length($prefix) + 1) AS INTEGER)), 0)
FROM {table} WHERE substr({column}, 1, length($prefix)) = $prefix
""", ("$prefix", prefix));
        return prefix + (last + 1).ToString(format, CultureInfo.InvariantCulture);
    }

    private static string ReadText(DbDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        // NULL gives an empty string. Non-text values are converted with the invariant culture, so
        // a REAL 12.5 reads as "12.5" whatever the machine's locale.
        return reader.IsDBNull(ordinal) ? string.Empty : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// NULL reads as 0, so callers cannot tell an unset id from a zero.
    /// </summary>
    private static int ReadInt(DbDataReader reader, string column) => ReadNullableInt(reader, column) ?? 0;

    private static int? ReadNullableInt(DbDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        // SQLite returns integers as long; Convert.ToInt32 narrows them and throws
        // OverflowException outside the int range.
        return reader.IsDBNull(ordinal) ? null : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
    }

    private static decimal ReadDecimal(DbDataReader reader, string column)
    {
        // NULL gives 0m rather than failing, so a missing amount counts as zero in sums; the
        // rounding keeps four decimal places.
        var ordinal = reader.GetOrdinal(column);
        // REAL columns come back as double; rounding to cents' precision drops binary noise.
        return reader.IsDBNull(ordinal) ? 0m : Math.Round(Convert.ToDecimal(reader.GetValue(ordinal), CultureInfo.InvariantCulture), 4);
    }

    /// <summary>
    /// Any non-zero value is true; NULL reads as 0 and so as false.
    /// </summary>
    private static bool ReadBool(DbDataReader reader, string column) => ReadInt(reader, column) != 0;

    /// <summary>
    /// Reads both DateText and InstantText values; an empty column gives null.
    /// </summary>
    private static DateTime? ReadDate(DbDataReader reader, string column)
    {
        var text = ReadText(reader, column);
        // The invariant culture parses both the date-only and the date-and-time forms, giving
        // DateTimeKind.Unspecified. Text it cannot parse throws FormatException.
        return text.Length == 0 ? null : DateTime.Parse(text, CultureInfo.InvariantCulture);
    }

    private static TEnum ReadEnum<TEnum>(DbDataReader reader, string column) where TEnum : struct, Enum
        => Enum.Parse<TEnum>(ReadText(reader, column));

    /// <summary>
    /// The date is zero-padded, so string comparison and ORDER BY on these columns follow calendar
    /// order. The booking ordering and the dashboard's today comparisons depend on this.
    /// </summary>
    private static string DateText(DateTime value) => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Seconds precision with no fraction and no offset; callers pass local time from DateTime.Now.
    /// </summary>
    private static string InstantText(DateTime value) => value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing or blank setting gives the fallback, so an empty hotel name still prints a name.
    /// </summary>
    private static string GetSetting(IReadOnlyDictionary<string, string> settings, string key, string fallback = "")
        => settings.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : fallback;
}
