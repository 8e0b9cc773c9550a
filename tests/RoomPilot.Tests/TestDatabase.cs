using RoomPilot.Models;
using RoomPilot.Services;

namespace RoomPilot.Tests;

/// <summary>
/// A fresh database file in its own temp folder per test class; AppPaths writes under the same
/// folder, because XDG_CONFIG_HOME points there.
/// </summary>
public sealed class TestDatabase
{
    public TestDatabase()
    {
        Folder = Path.Combine(Path.GetTempPath(), "roompilot-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        var config = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "roompilot-tests", "config")).FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        Service = new HotelDataService(Path.Combine(Folder, "roompilot.db"));
        Service.InitializeAsync().GetAwaiter().GetResult();
    }

    public string Folder { get; }

    public HotelDataService Service { get; }

    /// <summary>
    /// A new room with a new guest booked for the nights given, the start of most money tests.
    /// </summary>
    public async Task<Booking> BookAsync(string roomNumber, DateTime checkin, int nights, decimal nightlyPrice)
    {
        var room = new Room { RoomNumber = roomNumber, BasePrice = nightlyPrice };
        await Service.SaveRoomAsync(room);
        var guest = new Guest { FirstName = "Erika", LastName = "Muster", Street = "Hauptstr. 1", PostalCode = "12345", City = "Berlin", Country = "Deutschland" };
        await Service.SaveGuestAsync(guest);
        var booking = new Booking { GuestId = guest.Id, RoomId = room.Id, CheckinDate = checkin, CheckoutDate = checkin.AddDays(nights), NightlyPrice = nightlyPrice };
        await Service.SaveBookingAsync(booking);
        return booking;
    }
}
