/*
 * Tests the setup side of HotelDataService: bulk room creation, saving a single room, user
 * sign-in, role editing and deletion rules, housekeeping status changes with the event they raise,
 * and database backups. xUnit creates a new instance for each test, so every test works on its own
 * TestDatabase and reads back what it wrote through the same service.
 */
using RoomPilot.Models;
using RoomPilot.Services;
using RoomPilot.ViewModels;
using Xunit;

namespace RoomPilot.Tests;

public sealed class HotelSetupTests
{
    private readonly HotelDataService _data = new TestDatabase().Service;

    [Fact]
    public async Task RoomRangeNumbersRunPerFloorAndSkipExistingNumbers()
    {
        // The first call creates the three rooms 101, 102 and 103.
        Assert.Equal(3, await _data.CreateRoomRangeAsync(3, 101, 10, RoomType.Double, 2, 0, 99m, "WLAN"));

        // 25 numbers at 10 per floor run 101–110, 201–210 and 301–305; the three that already
        // exist are skipped, so 22 rooms are new.
        Assert.Equal(22, await _data.CreateRoomRangeAsync(25, 101, 10, RoomType.Double, 2, 0, 99m, "WLAN"));

        var rooms = await _data.GetRoomsAsync(false);
        var expected = Enumerable.Range(101, 10).Concat(Enumerable.Range(201, 10)).Concat(Enumerable.Range(301, 5)).Select(n => n.ToString());
        Assert.Equal(expected, rooms.Select(room => room.RoomNumber));
        // The last room, 305, is placed on floor 3, the floor its number starts with.
        Assert.Equal("3", rooms[^1].Floor);
    }

    [Fact]
    public async Task SavedRoomIsListedAndItsNumberCannotBeTakenTwice()
    {
        var room = new Room { RoomNumber = "12", RoomName = "Seeblick", RoomType = RoomType.Suite, BasePrice = 150m };
        await _data.SaveRoomAsync(room);

        var saved = Assert.Single(await _data.GetRoomsAsync(false));
        Assert.Equal((room.Id, "Seeblick", RoomType.Suite, 150m), (saved.Id, saved.RoomName, saved.RoomType, saved.BasePrice));
        // A second room with the same number is refused with an exception rather than saved.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _data.SaveRoomAsync(new Room { RoomNumber = "12" }));
    }

    [Fact]
    public async Task SignInNeedsTheRightPasswordAndAnActiveUser()
    {
        var reception = (await _data.GetRolesAsync()).Single(role => role.Name == "Rezeption");
        var user = new UserAccount { Username = "anna", DisplayName = "Anna", RoleId = reception.Id };
        // A new user with an empty password is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _data.SaveUserAsync(user, ""));
        // Nothing has been saved yet, so there is no user who could sign in.
        Assert.False(await _data.HasActiveUserAsync());

        await _data.SaveUserAsync(user, "geheim");

        Assert.True(await _data.HasActiveUserAsync());
        var signedIn = await _data.AuthenticateAsync("anna", "geheim");
        // The Rezeption role carries the Bookings permission.
        Assert.True(signedIn!.HasPermission("Bookings"));
        Assert.Null(await _data.AuthenticateAsync("anna", "falsch"));
        // A wrong password and an unknown username both give null rather than an exception.
        Assert.Null(await _data.AuthenticateAsync("otto", "geheim"));
        user.IsActive = false;
        // The user is saved again with no new password; once inactive, the right password no
        // longer signs it in.
        await _data.SaveUserAsync(user, null);
        Assert.Null(await _data.AuthenticateAsync("anna", "geheim"));
    }

    [Fact]
    public async Task UserWithoutARoleDoesNotCountAsOneWhoCanSignIn()
    {
        await _data.SaveUserAsync(new UserAccount { Username = "neu" }, "geheim");

        // A user saved without a RoleId has a password but is not counted as someone who can sign
        // in.
        Assert.False(await _data.HasActiveUserAsync());
    }

    [Fact]
    public async Task AdministratorSavedThroughTheRoleEditorKeepsEveryArea()
    {
        var administrator = (await _data.GetRolesAsync()).Single(role => role.Name == "Administrator");
        // Loads the Administrator role into the role editor with every area of the catalog and
        // converts it back after the rename, as the role editor does on save.
        var editor = RoleEditorItem.FromDefinition(administrator, PermissionCatalog.Areas);
        editor.Name = "Admin";
        await _data.SaveRoleAsync(editor.ToDefinition());
        await _data.SaveUserAsync(new UserAccount { Username = "chefin", RoleId = administrator.Id }, "geheim");

        var signedIn = await _data.AuthenticateAsync("chefin", "geheim");
        // The key is passed as the message, so a failure names the missing permission.
        Assert.All(PermissionCatalog.AllPermissionKeys, key => Assert.True(signedIn!.HasPermission(key), key));
    }

    [Fact]
    public async Task RoleInUseAndSystemRoleCannotBeDeleted()
    {
        var role = new RoleDefinition { Name = "Nachtportier", Permissions = ["Dashboard", "CheckInOut"] };
        await _data.SaveRoleAsync(role);
        await _data.SaveUserAsync(new UserAccount { Username = "max", RoleId = role.Id }, "geheim");
        var roles = await _data.GetRolesAsync();

        // The permissions come back sorted, not in the order they were saved.
        Assert.Equal(["CheckInOut", "Dashboard"], roles.Single(r => r.Id == role.Id).Permissions);
        // A role that a user still holds cannot be deleted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _data.DeleteRoleAsync(role.Id));
        // A system role cannot be deleted either, even with no user holding it.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _data.DeleteRoleAsync(roles.First(r => r.IsSystem).Id));
    }

    [Fact]
    public async Task HousekeepingStatusChangeWritesTheRoomAndRaisesTheEvent()
    {
        await _data.CreateRoomRangeAsync(1, 101, 10, RoomType.Single, 1, 0, 69m, "");
        var room = (await _data.GetRoomsAsync(false))[0];
        // Counts how often HousekeepingChanged fires across the two status changes below.
        var raised = 0;
        _data.HousekeepingChanged += (_, _) => raised++;

        await _data.SetRoomStatusAsync(room.Id, RoomStatus.DirtyAvailable, "Abreise", "Test");

        Assert.Equal(1, raised);
        var item = Assert.Single(await _data.GetHousekeepingItemsAsync());
        // The housekeeping item carries a priority and the room type as display text.
        Assert.Equal((RoomStatus.DirtyAvailable, "Normal", "Einzelzimmer"), (item.Status, item.Priority, item.RoomType));
        room.Status = RoomStatus.Defective;
        // Saving the room with a new status raises the event too, so both ways of changing the
        // status notify listeners.
        await _data.SaveRoomAsync(room);
        Assert.Equal((2, RoomStatus.Defective), (raised, Assert.Single(await _data.GetHousekeepingItemsAsync()).Status));
    }

    [Fact]
    public async Task BackupWritesACopyOfTheDatabase()
    {
        var path = await _data.CreateBackupAsync();

        // The backup must be a file with content, not just a path.
        Assert.True(new FileInfo(path).Length > 0);
    }
}
