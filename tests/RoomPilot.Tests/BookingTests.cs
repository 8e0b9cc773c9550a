/*
 * Tests HotelDataService's booking life cycle against a test database: stored guests, booking
 * numbers and totals, refusal of overlapping stays, cancellation, check-in and check-out, the
 * weekly calendar, added services, dashboard counts and room availability. Every test builds its
 * rooms and bookings through the helpers at the end of the class. BookAsync always books for the
 * first stored guest, so all bookings in one test share that guest, and the guest's full name is
 * what appears in labels. Room blocks have no service call, so ExecuteAsync writes them with raw
 * SQL over a second connection to the same database file.
 */
using Microsoft.Data.Sqlite;
using RoomPilot.Models;
using RoomPilot.Services;
using Xunit;

namespace RoomPilot.Tests;

public sealed class BookingTests
{
    /// <summary>
    /// A fixed Monday gives the calendar tests a week that starts on a known weekday; offsets such
    /// as AddDays(2) below are counted from it.
    /// </summary>
    private static readonly DateTime Monday = new(2030, 3, 4);
    /// <summary>
    /// xUnit creates a new class instance for every test, so each test gets its own TestDatabase;
    /// the expected booking numbers -0001 and -0002 rely on starting with no bookings.
    /// </summary>
    private readonly HotelDataService _data = new TestDatabase().Service;

    [Fact]
    public async Task GuestIsSavedUpdatedAndListedByLastName()
    {
        var guest = new Guest { FirstName = "Eva", LastName = "Zeller", Email = "eva@example.org", BirthDate = new DateTime(1980, 5, 17), Nationality = "AT", IdNumber = "P123" };
        await _data.SaveGuestAsync(guest);
        guest.City = "Wien";
        // The second save updates the same guest instead of adding one, so the guest list below
        // holds two names, not three.
        await _data.SaveGuestAsync(guest);
        await _data.SaveGuestAsync(new Guest { FirstName = "Jan", LastName = "Adler" });

        var saved = await _data.GetGuestAsync(guest.Id);
        // The tuple checks that the fields from the first save survive next to the City added
        // before the second save.
        Assert.Equal(("eva@example.org", new DateTime(1980, 5, 17), "AT", "P123", "Wien"), (saved!.Email, saved.BirthDate, saved.Nationality, saved.IdNumber, saved.City));
        // Adler was saved after Zeller, so this order proves the list is sorted by last name, not
        // by insertion order.
        Assert.Equal(["Adler", "Zeller"], (await _data.GetGuestsAsync()).Select(g => g.LastName));
    }

    [Fact]
    public async Task BookingGetsNumberIsRefusedOnTakenRoomAndCancellingFreesTheRoom()
    {
        var roomId = await RoomAsync("101");
        // 3 nights at 90 gives the 270 total checked below; the guest name and the room number are
        // filled in from the guest and room rows.
        var first = await BookAsync(roomId, Monday, 3, 90m);

        var saved = await _data.GetBookingAsync(first.Id);
        // Booking numbers are the letter B, the current year, a dash and a four-digit running
        // number.
        Assert.Equal(($"B{DateTime.Today.Year}-0001", "Eva Zeller", "101", 270m), (saved!.BookingNumber, saved.GuestName, saved.RoomNumber, saved.TotalAmount));
        // Monday+2 lies inside the first stay, which runs from Monday to Monday+3, so this booking
        // is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => BookAsync(roomId, Monday.AddDays(2), 2, 90m));
        // These nights are free, so this refusal comes from the booking itself, which names no
        // guest and no price.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _data.SaveBookingAsync(new Booking { RoomId = roomId, CheckinDate = Monday.AddDays(5), CheckoutDate = Monday.AddDays(6) }));

        await _data.CancelBookingAsync(first.Id);
        // Cancelling brings the booking's balance down to zero.
        Assert.Equal(0m, (await _data.GetBookingAsync(first.Id))!.Balance);
        var second = await BookAsync(roomId, Monday.AddDays(2), 2, 90m);
        // The freed nights can now be booked, and the new booking takes the next number; the
        // cancelled booking keeps 0001, so numbers are not handed out again.
        Assert.Equal($"B{DateTime.Today.Year}-0002", second.BookingNumber);
        // Saving the cancelled booking again must not throw, even though the second booking now
        // holds some of its nights.
        await _data.SaveBookingAsync((await _data.GetBookingAsync(first.Id))!);
    }

    [Fact]
    public async Task CheckInOccupiesTheRoomAndCheckOutLeavesItToClean()
    {
        var roomId = await RoomAsync("101");
        var booking = await BookAsync(roomId, DateTime.Today, 1, 90m);

        // Check-in and check-out change both the booking and its room, so StatusesAsync reads the
        // two together.
        await _data.CheckInAsync(booking.Id);
        Assert.Equal((BookingStatus.CheckedIn, RoomStatus.Occupied), await StatusesAsync(booking.Id, roomId));
        await _data.CheckOutAsync(booking.Id);
        // After check-out the room is not simply free again but left free and in need of cleaning.
        Assert.Equal((BookingStatus.CheckedOut, RoomStatus.DirtyAvailable), await StatusesAsync(booking.Id, roomId));
    }

    [Fact]
    public async Task CalendarWeekShowsStayBlockAndNoCancelledBooking()
    {
        var roomId = await RoomAsync("101");
        var stay = await BookAsync(roomId, Monday, 2, 90m);
        // This booking starts on the sixth calendar day and is cancelled at once; the asserts
        // below show that it leaves no trace in the week.
        await _data.CancelBookingAsync((await BookAsync(roomId, Monday.AddDays(5), 1, 90m)).Id);
        // The block starts at Monday+3 and ends the next day, so it fills only the fourth cell of
        // the week.
        await ExecuteAsync($"INSERT INTO room_blocks(room_id, start_date, end_date) VALUES({roomId}, '2030-03-07', '2030-03-08')");

        var days = await WeekAsync(Monday);

        // A stay is labelled only on its first visible day; its second night is blank but still
        // linked through BookingId, and the checkout day is free.
        Assert.Equal(["Eva Zeller", "", "", "Gesperrt", "", "", ""], days.Select(cell => cell.Label));
        Assert.Equal([stay.Id, stay.Id, null, null, null, null, null], days.Select(cell => cell.BookingId));
        // FullLabel joins the booking number, the guest name and the check-in and check-out dates,
        // separated by middle dots.
        Assert.Equal($"{stay.BookingNumber} · Eva Zeller · 04.03.2030 – 06.03.2030", days[1].FullLabel);
        // A week that starts on the stay's second night labels the stay on its first cell, so the
        // label follows the first visible day, not the check-in.
        Assert.Equal("Eva Zeller", (await WeekAsync(Monday.AddDays(1)))[0].Label);
    }

    [Fact]
    public async Task ServiceAddedToABookingRaisesItsBalance()
    {
        var booking = await BookAsync(await RoomAsync("101"), Monday, 2, 100m);
        var breakfast = new ServiceItem { Name = "Frühstück", Price = 15m, TaxRate = 7m };
        await _data.SaveServiceAsync(breakfast);
        // A quantity of zero is refused before anything is charged.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _data.AddBookingServiceAsync(booking.Id, breakfast, 0));
        await _data.AddBookingServiceAsync(booking.Id, breakfast, 2);

        var charged = await _data.GetBookingAsync(booking.Id);
        // 2 nights at 100 plus 2 × 15 for breakfast gives 230, all of it still unpaid.
        Assert.Equal((230m, 230m, PaymentStatus.Open), (charged!.TotalAmount, charged.Balance, charged.PaymentStatus));
        // The line total is quantity times price, 2 × 15 = 30, with no tax added on top.
        Assert.Equal(30m, Assert.Single(await _data.GetBookingServicesAsync(booking.Id)).Total);
    }

    [Fact]
    public async Task DashboardCountsTodaysMovementsRoomsAndOpenBalances()
    {
        // Checked in yesterday for one night, so this guest leaves today and is still in the
        // house.
        var inHouse = await BookAsync(await RoomAsync("101"), DateTime.Today.AddDays(-1), 1, 100m);
        await _data.CheckInAsync(inHouse.Id);
        // This guest arrives today but is not checked in, so room 102 still counts as free.
        await BookAsync(await RoomAsync("102"), DateTime.Today, 1, 80m);
        await _data.SetRoomStatusAsync(await RoomAsync("103"), RoomStatus.DirtyAvailable, "", "Test");

        var metrics = await _data.GetDashboardMetricsAsync();

        // 1 occupied room out of 3 gives 33.3 percent; open balances are 100 + 80 = 180; the dirty
        // room 103 counts both as free and as a room to clean.
        Assert.Equal((1, 1, 1, 2, 1, 1, 33.3m, 180m), (metrics.ArrivalsToday, metrics.DeparturesToday, metrics.GuestsInHouse, metrics.FreeRooms,
            metrics.OccupiedRooms, metrics.RoomsToClean, metrics.OccupancyPercent, metrics.OpenBalances));
    }

    [Fact]
    public async Task StaysOverlapHalfOpenAndARoomOutOfServiceIsNotFree()
    {
        var roomId = await RoomAsync("101");
        var booking = await BookAsync(roomId, Monday, 2, 90m);

        // Stays are half-open: a new stay may begin on the checkout day (Monday+2), and one may
        // end on the check-in day.
        Assert.True(await _data.IsRoomAvailableAsync(roomId, Monday.AddDays(2), Monday.AddDays(4)));
        Assert.True(await _data.IsRoomAvailableAsync(roomId, Monday.AddDays(-2), Monday));
        Assert.False(await _data.IsRoomAvailableAsync(roomId, Monday.AddDays(1), Monday.AddDays(3)));
        // Passing the booking's own Id leaves it out of the check, so a booking can be moved into
        // nights it already holds.
        Assert.True(await _data.IsRoomAvailableAsync(roomId, Monday.AddDays(1), Monday.AddDays(3), booking.Id));

        await _data.SetRoomStatusAsync(roomId, RoomStatus.OutOfService, "", "Test");
        // A room out of service is reported as unavailable even for nights that no booking
        // touches.
        Assert.False(await _data.IsRoomAvailableAsync(roomId, Monday.AddDays(2), Monday.AddDays(4)));
    }

    private async Task<int> RoomAsync(string number)
    {
        var room = new Room { RoomNumber = number, BasePrice = 90m };
        await _data.SaveRoomAsync(room);
        return room.Id;
    }

    private async Task<Booking> BookAsync(int roomId, DateTime checkin, int nights, decimal price)
    {
        // Reuses the first stored guest, or else creates a new one; the save either adds that
        // guest or stores it again unchanged.
        var guest = (await _data.GetGuestsAsync()).FirstOrDefault() ?? new Guest { FirstName = "Eva", LastName = "Zeller" };
        await _data.SaveGuestAsync(guest);
        // The checkout date is the check-in plus the number of nights, so one night ends the next
        // day.
        var booking = new Booking { GuestId = guest.Id, RoomId = roomId, CheckinDate = checkin, CheckoutDate = checkin.AddDays(nights), NightlyPrice = price };
        await _data.SaveBookingAsync(booking);
        return booking;
    }

    private async Task<(BookingStatus, RoomStatus)> StatusesAsync(int bookingId, int roomId)
        => ((await _data.GetBookingAsync(bookingId))!.Status, (await _data.GetRoomsAsync(true)).Single(room => room.Id == roomId).Status);

    private async Task<List<CalendarCell>> WeekAsync(DateTime start)
    {
        // Seven one-day periods, each ending where the next begins, match the day cells the
        // calendar returns.
        var periods = Enumerable.Range(0, 7).Select(day => new CalendarPeriod { StartDate = start.AddDays(day), EndDate = start.AddDays(day + 1) }).ToList();
        // Assert.Single holds because the tests that call this create only one room.
        return Assert.Single(await _data.GetCalendarRoomsAsync(periods)).Days;
    }

    /// <summary>
    /// Room blocks have no API.
    /// </summary>
    private async Task ExecuteAsync(string sql)
    {
        // A separate connection to the same database file as the service, used only for the one
        // statement and then closed.
        await using var connection = new SqliteConnection($"Data Source={_data.DatabasePath}");
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync();
    }
}
