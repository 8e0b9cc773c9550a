/*
 * Tests MobileAppServer over real HTTP against a test database: the desktop and phone pages,
 * device pairing, sign-in and sessions, permission checks, and the housekeeping, restaurant and
 * front-desk endpoints, plus two Chromium runs that check typed input survives a background
 * refresh. Each test gets a new server; InitializeAsync starts it and points the HttpClient at the
 * port it reports, and DisposeAsync stops it. SendAsync prefixes every API path and returns the
 * status with the parsed JSON. Signing in always takes two steps: PairAsync trades the current
 * pairing code for a device token, and a login with that token and a password returns a session
 * token for the Bearer header.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PuppeteerSharp;
using PuppeteerSharp.Input;
using RoomPilot.Models;
using RoomPilot.Services;
using Xunit;

namespace RoomPilot.Tests;

public sealed class MobileAppServerTests : IAsyncLifetime
{
    /// <summary>
    /// Every user these tests create gets this password.
    /// </summary>
    private const string Password = "Geheim-123";
    private readonly TestDatabase _database = new();
    private readonly MobileAppServer _server;
    private readonly HttpClient _client = new();

    public MobileAppServerTests()
    {
        // The server and the tests share the one service, so data written through Service is what
        // the endpoints see.
        _server = new MobileAppServer(_database.Service);
    }

    private HotelDataService Service => _database.Service;

    public async Task InitializeAsync()
    {
        // Passes port 0 and then reads back _server.Port, so no port is fixed in the tests.
        await _server.StartAsync(0);
        _client.BaseAddress = new Uri($"http://127.0.0.1:{_server.Port}/");
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        _client.Dispose();
    }

    [Fact]
    public async Task DesktopPageLinksThePhonePageUnderTheHostTheBrowserUsed()
    {
        var desktop = await _client.GetStringAsync("/");
        var phone = await _client.GetStringAsync("/?device=mobile");

        // The desktop page links the phone page under the same host and port the request used.
        Assert.Contains($"href=\"http://127.0.0.1:{_server.Port}/?device=mobile\"", desktop);
        Assert.Contains("<title>RoomPilot Mobil</title>", phone);
        // A path the server does not know is answered with 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/nichts")).StatusCode);
    }

    [Fact]
    public async Task PairingNeedsTheCodeAndStoresOnlyTheTokensHash()
    {
        var code = await _server.GetPairingCodeAsync();

        // The wrong code is chosen to differ from the real one, whatever that is, so the 401
        // always comes from a mismatch.
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync("POST", "/pair", new { deviceName = "Handy", pairingCode = code == "000000" ? "111111" : "000000" })).Status);
        // A body that is not JSON gives 400; SendAsync sends a string body as it is.
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync("POST", "/pair", "kein json")).Status);
        var (status, json) = await SendAsync("POST", "/pair", new { deviceName = "Handy", pairingCode = code });

        Assert.Equal(HttpStatusCode.OK, status);
        var token = json.GetProperty("deviceToken").GetString()!;
        await using var connection = new SqliteConnection($"Data Source={Service.DatabasePath}");
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT name || '|' || token_hash FROM mobile_devices";
        // The device row holds the device name and the lowercase hex SHA-256 of the token, never
        // the token itself.
        Assert.Equal("Handy|" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token))), await command.ExecuteScalarAsync());
    }

    [Fact]
    public async Task SignInNeedsAPairedDeviceAndTheRightPasswordAndSpellsAllOut()
    {
        var deviceToken = await PairAsync();
        // Databases seeded before Administrator got every area key still hold "All".
        await Service.SaveRoleAsync(new RoleDefinition { Name = "Alt-Admin", Permissions = [PermissionCatalog.AllAccessKey] });
        // The user's role holds only the all-access key, not the single area keys.
        await CreateUserAsync("admin", "Alt-Admin");

        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync("POST", "/login", new { username = "admin", password = "falsch", deviceToken })).Status);
        // The right password on an unpaired device token is refused too.
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync("POST", "/login", new { username = "admin", password = Password, deviceToken = "unbekannt" })).Status);
        var (status, login) = await SendAsync("POST", "/login", new { username = "admin", password = Password, deviceToken, deviceName = "Handy" });

        Assert.Equal(HttpStatusCode.OK, status);
        // The session runs for at least 23 hours from sign-in.
        Assert.True(login.GetProperty("expiresAt").GetDateTimeOffset() > DateTimeOffset.Now.AddHours(23));
        var (_, me) = await SendAsync("GET", "/me", token: login.GetProperty("token").GetString());
        var user = me.GetProperty("user");
        Assert.Equal(("admin", "Alt-Admin"), (user.GetProperty("username").GetString(), user.GetProperty("roleName").GetString()));
        // /me lists the all-access key as every single permission key, in the catalog's order.
        Assert.Equal(PermissionCatalog.AllPermissionKeys, user.GetProperty("permissions").EnumerateArray().Select(key => key.GetString()));
    }

    [Fact]
    public async Task MissingOrExpiredSessionGets401AndMissingRight403()
    {
        var token = await SignInAsync("Housekeeping");

        // A request without a Bearer token gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync("GET", "/me")).Status);
        // The Housekeeping role has no access to bookings, so the session is valid but gets 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync("GET", "/bookings", token: token)).Status);
        // The server's clock is moved 25 hours ahead, past the session's life, so the same token
        // now gets 401.
        _server.Now = () => DateTimeOffset.Now.AddHours(25);
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync("GET", "/me", token: token)).Status);
    }

    [Fact]
    public async Task HousekeepingListsRoomsAndSetsAStatusTheDesktopHears()
    {
        var room = new Room { RoomNumber = "101", Status = RoomStatus.DirtyAvailable };
        await Service.SaveRoomAsync(room);
        var token = await SignInAsync("Housekeeping");
        var raised = false;
        // Set after sign-in, so it records only the status change below.
        Service.HousekeepingChanged += (_, _) => raised = true;

        var (_, rooms) = await SendAsync("GET", "/housekeeping/rooms", token: token);
        var listed = Assert.Single(rooms.EnumerateArray());
        // The room comes back with its status as display text.
        Assert.Equal((room.Id, "Frei / Reinigung nötig"), (listed.GetProperty("roomId").GetInt32(), listed.GetProperty("statusText").GetString()));

        var (status, _) = await SendAsync("POST", $"/housekeeping/rooms/{room.Id}/status", new { status = "Cleaning", note = "Start" }, token);
        // A status change answers 204 with no body and raises the event on the shared service, so
        // the desktop hears it.
        Assert.Equal(HttpStatusCode.NoContent, status);
        Assert.True(raised);
        Assert.Equal(RoomStatus.Cleaning, (await Service.GetRoomsAsync(false)).Single().Status);
    }

    [Fact]
    public async Task WaiterOrderFromTheContextReachesTheKitchen()
    {
        await Service.SaveRestaurantMenuItemAsync(new RestaurantMenuItem { Name = "Schnitzel", Category = "Hauptgericht", Price = 18.5m, TaxRate = 19m });
        var waiter = await SignInAsync("Kellner");
        var (_, context) = await SendAsync("GET", "/restaurant/order-context?type=Restaurant", token: waiter);
        // The menu item Id is taken from the order context, as the phone page takes it.
        var menuItemId = context.GetProperty("menuItems")[0].GetProperty("id").GetInt32();
        Assert.Contains(context.GetProperty("settlementOptions").EnumerateArray(), option => option.GetProperty("value").GetString() == "DirectPayment");

        var (_, order) = await SendAsync("POST", "/restaurant/orders", new
        {
            orderType = "Restaurant", settlementType = "DirectPayment", tableNumber = "12", roomId = (int?)null, bookingId = (int?)null, guestName = "", notes = "",
            items = new[] { new { menuItemId, name = (string?)null, quantity = 2m, unitPrice = (decimal?)null, taxRate = 19m, notes = "ohne Zwiebeln" } }
        }, waiter);
        Assert.False(string.IsNullOrEmpty(order.GetProperty("orderNumber").GetString()));

        var kitchen = await SignInAsync("Küche / Bar");
        var (_, orders) = await SendAsync("GET", "/restaurant/orders?type=Restaurant", token: kitchen);
        var listed = Assert.Single(orders.EnumerateArray());
        // The kitchen sees the table as destination and the menu item's name on the order line.
        Assert.Equal(("Tisch 12", "Schnitzel"), (listed.GetProperty("destination").GetString(), listed.GetProperty("items")[0].GetProperty("name").GetString()));
        await SendAsync("POST", $"/restaurant/orders/{listed.GetProperty("id").GetInt32()}/status", new { status = "Ready", note = "" }, kitchen);
        // The kitchen's status change is written to the database.
        Assert.Equal(RestaurantOrderStatus.Ready, (await Service.GetRestaurantOrdersAsync(RestaurantOrderType.Restaurant, false)).Single().Status);
    }

    [Fact]
    public async Task FrontDeskListsBookings()
    {
        var booking = await _database.BookAsync("201", DateTime.Today, 2, 90m);
        var token = await SignInAsync("Rezeption");

        var (_, bookings) = await SendAsync("GET", "/bookings", token: token);
        var listed = Assert.Single(bookings.EnumerateArray());
        // 2 nights at 90 leave a balance of 180, and the statuses come back as display text.
        Assert.Equal((booking.BookingNumber, "Reserviert", "Offen", 180m),
            (listed.GetProperty("bookingNumber").GetString(), listed.GetProperty("statusText").GetString(), listed.GetProperty("paymentStatusText").GetString(), listed.GetProperty("balance").GetDecimal()));
    }

    [Fact]
    public async Task CheckInPaymentAndInvoiceAreRefusedWhileUnlicensed()
    {
        var booking = await _database.BookAsync("201", DateTime.Today, 2, 90m);
        var token = await SignInAsync("Rezeption");

        var (checkIn, message) = await SendAsync("POST", $"/bookings/{booking.Id}/check-in", new { }, token);
        var (payment, _) = await SendAsync("POST", "/payments", new { bookingId = booking.Id, amount = 50m, paymentMethod = "Cash", paymentDate = "2026-01-02", reference = "", notes = "" }, token);
        var (invoice, _) = await SendAsync("POST", $"/bookings/{booking.Id}/invoice", new { }, token);

        // All three actions are refused with 403.
        Assert.Equal((HttpStatusCode.Forbidden, HttpStatusCode.Forbidden, HttpStatusCode.Forbidden), (checkIn, payment, invoice));
        Assert.Equal("Diese Funktion ist in der Demo-Version deaktiviert. Für den Check-in ist eine gültige Lizenz der Vollversion erforderlich. Der Check-in wurde nicht durchgeführt.",
            message.GetProperty("message").GetString());
        // The refusals change nothing: the booking is still reserved, and no payment or invoice
        // exists.
        Assert.Equal(BookingStatus.Reserved, (await Service.GetBookingAsync(booking.Id))!.Status);
        Assert.Empty(await Service.GetPaymentsAsync(booking.Id));
        Assert.Empty(await Service.GetInvoicesAsync());
    }

    [Fact]
    public async Task DesktopFrontDeskKeepsATypedPaymentOverTheBackgroundRefresh()
    {
        await _database.BookAsync("201", DateTime.Today, 2, 90m);
        await using var browser = await LaunchBrowserAsync();
        var page = await OpenSignedInPageAsync(browser, "/", "Rezeption", "[id^=paymentReference-]");
        var id = (await page.EvaluateExpressionAsync<string>("document.querySelector('[id^=paymentReference-]').id")).Split('-')[1];
        // A triple click selects the field's content, so the typing replaces it.
        await page.ClickAsync($"#paymentAmount-{id}", new ClickOptions { Count = 3 });
        await page.Keyboard.TypeAsync("12,50");
        await page.TypeAsync($"#paymentReference-{id}", "Beleg 7");

        // Runs the front-desk refresh the way its timer does.
        await page.EvaluateExpressionAsync("loadReception(true)");

        // After the refresh, both typed values and the focus on the reference field must still be
        // there.
        Assert.Equal(["12,50", "Beleg 7", $"paymentReference-{id}"], await page.EvaluateExpressionAsync<string[]>(
            $"[document.getElementById('paymentAmount-{id}').value, document.getElementById('paymentReference-{id}').value, document.activeElement.id]"));
    }

    [Fact]
    public async Task PhoneKeepsTheWaitersOrderFormAndATypedPaymentOverTheBackgroundRefresh()
    {
        await _database.BookAsync("201", DateTime.Today, 2, 90m);
        await using var browser = await LaunchBrowserAsync();
        // The waiter and the front desk sign in as separate users, each in its own browser
        // context.
        var waiter = await OpenSignedInPageAsync(browser, "/?device=mobile", "Kellner", "#orderTableNumber");
        await waiter.TypeAsync("#orderTableNumber", "12");
        await waiter.TypeAsync("#orderNotes", "eilig");
        await waiter.TypeAsync("#manualItemName", "Extra Sauce");
        var frontDesk = await OpenSignedInPageAsync(browser, "/?device=mobile", "Rezeption", "[id^=mobilePaymentAmount-]");
        await frontDesk.ClickAsync("[id^=mobilePaymentAmount-]", new ClickOptions { Count = 3 });
        await frontDesk.Keyboard.TypeAsync("20");

        // Both pages run their module refresh as their timer does, while the typed values are
        // still unsaved.
        await waiter.EvaluateExpressionAsync("loadCurrentModule(true)");
        await frontDesk.EvaluateExpressionAsync("loadCurrentModule(true)");

        Assert.Equal(["12", "eilig", "Extra Sauce"], await waiter.EvaluateExpressionAsync<string[]>(
            "['orderTableNumber', 'orderNotes', 'manualItemName'].map(id => document.getElementById(id).value)"));
        Assert.Equal("20", await frontDesk.EvaluateExpressionAsync<string>("document.querySelector('[id^=mobilePaymentAmount-]').value"));
    }

    private async Task<(HttpStatusCode Status, JsonElement Json)> SendAsync(string method, string path, object? body = null, string? token = null)
    {
        // Every API path lives under this prefix, relative to the client's base address.
        using var request = new HttpRequestMessage(new HttpMethod(method), "api/roompilot/v1" + path);
        if (body is not null)
        {
            // A string body is sent as it is, so tests can send JSON that is not valid; anything
            // else is serialized with the web options, which write camelCase names.
            request.Content = new StringContent(body as string ?? JsonSerializer.Serialize(body, JsonSerializerOptions.Web), Encoding.UTF8, "application/json");
        }

        if (token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        using var response = await _client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // An empty body gives a default JsonElement; Clone detaches the element from its
        // JsonDocument so it can be used after this method returns.
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    private async Task<string> PairAsync()
        => (await SendAsync("POST", "/pair", new { deviceName = "Handy", pairingCode = await _server.GetPairingCodeAsync() })).Json.GetProperty("deviceToken").GetString()!;

    private async Task CreateUserAsync(string username, string roleName)
    {
        // Looks up the role by name, so the name must match exactly one role.
        var role = (await Service.GetRolesAsync()).Single(role => role.Name == roleName);
        await Service.SaveUserAsync(new UserAccount { Username = username, DisplayName = username, RoleId = role.Id }, Password);
    }

    /// <summary>
    /// Debian's Chromium (.ci/run installs it), headless; the pages are driven as a user drives
    /// them, and their background refresh is called as their timer calls it.
    /// </summary>
    private static Task<IBrowser> LaunchBrowserAsync()
        => Puppeteer.LaunchAsync(new LaunchOptions { ExecutablePath = "/usr/bin/chromium", Args = ["--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update", "--disable-sync"] });

    /// <summary>
    /// Pairs and signs in on the page, each in its own browser context, as a new user of the role.
    /// </summary>
    private async Task<IPage> OpenSignedInPageAsync(IBrowser browser, string path, string roleName, string readySelector)
    {
        // A random username lets several users of the same role exist in one test.
        var username = "user" + Guid.NewGuid().ToString("N")[..8];
        await CreateUserAsync(username, roleName);
        var page = await (await browser.CreateBrowserContextAsync()).NewPageAsync();
        await page.GoToAsync(_client.BaseAddress + path.TrimStart('/'));
        await page.TypeAsync("#pairCode", await _server.GetPairingCodeAsync());
        await page.ClickAsync("#pairButton");
        // Waits until the pairing panel is hidden, so the login form is used only after pairing
        // has finished.
        await page.WaitForSelectorAsync("#pairPanel.hidden");
        await page.TypeAsync("#username", username);
        await page.TypeAsync("#password", Password);
        await page.ClickAsync("#loginButton");
        // The page counts as signed in once the element named by readySelector appears.
        await page.WaitForSelectorAsync(readySelector);
        return page;
    }

    private async Task<string> SignInAsync(string roleName)
    {
        // A random username, because a test may sign in more than one user of the same role.
        var username = "user" + Guid.NewGuid().ToString("N")[..8];
        await CreateUserAsync(username, roleName);
        // Pairs a new device for every sign-in and returns the session token for the Bearer
        // header.
        var (_, login) = await SendAsync("POST", "/login", new { username, password = Password, deviceToken = await PairAsync(), deviceName = "Handy" });
        return login.GetProperty("token").GetString()!;
    }
}
