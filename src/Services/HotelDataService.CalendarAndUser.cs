/*
 * Builds a room-by-period occupancy grid for a calendar view, and loads one active user with their
 * role permissions. GetCalendarRoomsAsync loads rooms, bookings and room blocks once for the whole
 * span of the requested periods. It then checks, for each room and period, which bookings and
 * blocks overlap, and turns the result into a cell. GetUserAsync reads one active user joined to
 * its role, then adds that role's permissions using the same open connection.
 */
using RoomPilot.Models;

namespace RoomPilot.Services;

public sealed partial class HotelDataService
{
    /// <summary>
    /// A room's blocked date range, checked against each period with the same half-open overlap
    /// rule as bookings.
    /// </summary>
    private sealed record RoomBlockRecord(int RoomId, DateTime StartDate, DateTime EndDate);

    public async Task<List<CalendarRoomRow>> GetCalendarRoomsAsync(IReadOnlyList<CalendarPeriod> periods)
    {
        // Returning early also keeps Min and Max below from throwing on an empty sequence.
        if (periods.Count == 0)
        {
            return [];
        }

        var rooms = await GetRoomsAsync(false);
        var bookings = await GetBookingsAsync();
        // The window runs from the earliest start to the latest end, so one load covers every
        // period even if the periods have gaps.
        var startDate = periods.Min(period => period.StartDate).Date;
        var endDate = periods.Max(period => period.EndDate).Date;
        // Half-open overlap: a stay counts only if check-in is before the window end and check-out
        // after its start, so a guest leaving on the start day is excluded. Cancelled bookings
        // never occupy calendar cells.
        var relevantBookings = bookings
            .Where(b => b.Status != BookingStatus.Cancelled && b.CheckinDate.Date < endDate && b.CheckoutDate.Date > startDate)
            .ToList();
        var roomBlocks = await GetRoomBlocksAsync(startDate, endDate);

        var rows = new List<CalendarRoomRow>();
        foreach (var room in rooms)
        {
            var row = new CalendarRoomRow
            {
                RoomId = room.Id,
                RoomNumber = room.RoomNumber,
                RoomType = room.TypeText
            };

            foreach (var period in periods)
            {
                var periodStart = period.StartDate.Date;
                var periodEnd = period.EndDate.Date;
                var cellBookings = relevantBookings
                    .Where(b => b.RoomId == room.Id
                        && b.CheckinDate.Date < periodEnd
                        && b.CheckoutDate.Date > periodStart)
                    .ToList();
                // A cell shows details of only the first overlapping booking, while BookingCount
                // keeps how many overlapped.
                var booking = cellBookings.FirstOrDefault();
                // An OutOfOrder or OutOfService room is blocked in every cell, whether or not it
                // has block records.
                var blocked = room.Status is RoomStatus.OutOfOrder or RoomStatus.OutOfService
                    || roomBlocks.Any(b => b.RoomId == room.Id && b.StartDate < periodEnd && b.EndDate > periodStart);
                // Three to four gives 1 day, so it is short; a seven-day period is not. This
                // choice feeds the label builder.
                var isShortPeriod = (periodEnd - periodStart).Days <= 1;

                row.Days.Add(new CalendarCell
                {
                    Date = periodStart,
                    EndDate = periodEnd,
                    BookingId = booking?.Id,
                    BookingStatus = booking?.Status,
                    BookingCheckinDate = booking?.CheckinDate.Date,
                    BookingCheckoutDate = booking?.CheckoutDate.Date,
                    IsBlocked = blocked,
                    BookingCount = cellBookings.Count,
                    IsMonthStart = periodStart.Day == 1,
                    IsWeekend = periodStart.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday,
                    Label = BuildCalendarCellLabel(cellBookings, blocked, isShortPeriod, periodStart, startDate),
                    FullLabel = BuildCalendarCellFullLabel(cellBookings, blocked)
                });
            }

            rows.Add(row);
        }

        return rows;
    }

    public async Task<UserAccount?> GetUserAsync(int userId)
    {
        // Ids of zero or less return null without opening a connection.
        if (userId <= 0)
        {
            return null;
        }

        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT u.id, u.username, u.display_name, u.role_id, u.is_active, r.name AS role_name
FROM users u
JOIN roles r ON r.id = u.role_id
WHERE u.id = $id
  AND u.is_active = 1
LIMIT 1
""";
        Add(command, "$id", userId);

        await using var reader = await command.ExecuteReaderAsync();
        // A missing id or an inactive user yields no row, so the result is null.
        if (!await reader.ReadAsync())
        {
            return null;
        }

        var user = ReadUser(reader);

        foreach (var permission in await LoadRolePermissionsAsync(connection, user.RoleId))
        {
            user.Permissions.Add(permission);
        }

        return user;
    }
}
