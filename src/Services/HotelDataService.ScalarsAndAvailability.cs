/*
 * Runs single-value SQL queries and decides whether a room can be booked for a date range. Each
 * scalar helper builds a command on a connection the caller supplies, binds parameters through Add
 * and converts the one result. IsRoomAvailableAsync opens its own connection and runs three checks
 * in order: the room row, then room blocks, then overlapping bookings. The first check that fails
 * returns false.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using RoomPilot.Models;

namespace RoomPilot.Services;

public sealed partial class HotelDataService
{
    public async Task<int> GetScalarIntAsync(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        await using SqliteCommand cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        foreach ((string name, object? value) in parameters)
        {
            Add(cmd, name, value);
        }

        object? result = await cmd.ExecuteScalarAsync();
        // Convert.ToInt32 turns a null result (no row) into 0.
        return Convert.ToInt32(result, CultureInfo.InvariantCulture);
    }

    public async Task<decimal> GetScalarDecimalAsync(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        await using SqliteCommand cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        foreach ((string name, object? value) in parameters)
        {
            Add(cmd, name, value);
        }

        object? result = await cmd.ExecuteScalarAsync();
        // Aggregates such as SUM over no rows come back as DBNull, so both null and DBNull are
        // mapped to 0 here.
        return result is null or DBNull ? 0m : Convert.ToDecimal(result, CultureInfo.InvariantCulture);
    }

    public async Task<string?> GetScalarStringAsync(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        await using SqliteCommand cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        foreach ((string name, object? value) in parameters)
        {
            Add(cmd, name, value);
        }

        object? result = await cmd.ExecuteScalarAsync();
        // Null comes back only when there is no row. A SQL NULL is returned as DBNull, whose
        // ToString gives an empty string.
        return result?.ToString();
    }

    public async Task<bool> IsRoomAvailableAsync(int roomId, DateTime checkinDate, DateTime checkoutDate, int? ignoreBookingId = null)
    {
        // A stay must last at least one night. Check-in and check-out on the same date is rejected
        // before any query runs.
        if (roomId <= 0 || checkoutDate.Date <= checkinDate.Date)
        {
            return false;
        }

        await using SqliteConnection connection = await OpenConnectionAsync();

        // The block scope disposes the reader before the next commands run on the same connection.
        await using (SqliteCommand roomCmd = connection.CreateCommand())
        {
            roomCmd.CommandText = "SELECT is_active, status FROM rooms WHERE id = $id";
            Add(roomCmd, "$id", roomId);
            await using SqliteDataReader reader = await roomCmd.ExecuteReaderAsync();
            if (!await reader.ReadAsync())
            {
                return false;
            }

            bool active = ReadBool(reader, "is_active");
            // Enum.Parse throws if the stored status text matches no RoomStatus name.
            RoomStatus status = Enum.Parse<RoomStatus>(ReadText(reader, "status"));
            if (!active || status is RoomStatus.OutOfOrder or RoomStatus.OutOfService or RoomStatus.Maintenance)
            {
                return false;
            }
        }

        await using (SqliteCommand blockCmd = connection.CreateCommand())
        {
            // The half-open overlap test lets a block ending on the check-in date pass. For a
            // block from the 10th to the 12th and a stay from the 12th to the 14th, end_date >
            // checkin is false.
            blockCmd.CommandText = """
                SELECT COUNT(*)
                FROM room_blocks
                WHERE room_id = $room_id
                  AND start_date < $checkout
                  AND end_date > $checkin
                """;
            Add(blockCmd, "$room_id", roomId);
            Add(blockCmd, "$checkin", DateText(checkinDate));
            Add(blockCmd, "$checkout", DateText(checkoutDate));
            if (Convert.ToInt32(await blockCmd.ExecuteScalarAsync(), CultureInfo.InvariantCulture) > 0)
            {
                return false;
            }
        }

        await using (SqliteCommand bookingCmd = connection.CreateCommand())
        {
            bookingCmd.CommandText = """
                SELECT COUNT(*)
                FROM bookings
                WHERE room_id = $room_id
                  AND status <> $cancelled
                  AND checkin_date < $checkout
                  AND checkout_date > $checkin
                  AND ($ignore_id IS NULL OR id <> $ignore_id)
                """;
            Add(bookingCmd, "$room_id", roomId);
            Add(bookingCmd, "$cancelled", BookingStatus.Cancelled.ToString());
            Add(bookingCmd, "$checkin", DateText(checkinDate));
            Add(bookingCmd, "$checkout", DateText(checkoutDate));
            Add(bookingCmd, "$ignore_id", ignoreBookingId);

            return Convert.ToInt32(await bookingCmd.ExecuteScalarAsync(), CultureInfo.InvariantCulture) == 0;
        }
    }
}
