/*
 * Decides whether a booking or a date matches free-text search; empty or whitespace queries match
 * everything. Text fields match by case-insensitive substring, and dates by substring against
 * several fixed invariant-culture renderings, so "3.2024" finds the "M.yyyy" form and "2024-0"
 * finds the ISO forms.
 */
using System.Globalization;
using RoomPilot.Models;

namespace RoomPilot.ViewModels;

internal static class DashboardSearch
{
    public static bool BookingMatches(Booking booking, string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return true;
        return Contains(booking.BookingNumber, query) || Contains(booking.GuestName, query) || Contains(booking.RoomNumber, query)
            || DateMatches(booking.CheckinDate, query) || DateMatches(booking.CheckoutDate, query) || DateMatches(booking.CreatedAt, query) || DateMatches(booking.UpdatedAt, query);
    }

    /// <summary>
    /// Null or whitespace values never match. The query is used untrimmed here, unlike in
    /// DateMatches.
    /// </summary>
    public static bool Contains(string? value, string query) => !string.IsNullOrWhiteSpace(value) && value.Contains(query, StringComparison.OrdinalIgnoreCase);

    public static bool DateMatches(DateTime date, string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return true;
        query = query.Trim();
        var culture = CultureInfo.InvariantCulture;
        // Any substring of any rendering counts, so "05." can hit a day or a month.
        return new[] { date.ToString("yyyy", culture), date.ToString("MM.yyyy", culture), date.ToString("M.yyyy", culture), date.ToString("dd.MM.yyyy", culture), date.ToString("d.M.yyyy", culture), date.ToString("dd.MM.", culture), date.ToString("yyyy-MM", culture), date.ToString("yyyy-MM-dd", culture) }
            .Any(candidate => candidate.Contains(query, StringComparison.OrdinalIgnoreCase));
    }
}
