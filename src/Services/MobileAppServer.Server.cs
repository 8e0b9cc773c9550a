/*
 * Serves the phone and browser clients with a hand-written HTTP/1.1 loop on a TcpListener.
 * StartAsync binds the port and starts AcceptLoopAsync, which passes each connection to
 * HandleClientAsync; that reads one request, routes it, writes one response and closes the
 * connection. Pairing and login are the only routes that need no session. Pairing stores a SHA-256
 * hash of a new device token in mobile_devices, and login needs that token plus user credentials
 * to open a 24-hour bearer session held only in memory. Every other route looks up the session,
 * checks permission keys and sometimes the licence, then calls HotelDataService.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using RoomPilot.Data;
using RoomPilot.Models;

namespace RoomPilot.Services;

/// <summary>
/// The web server behind the phone and browser pages: plain HTTP over TcpListener, one request
/// per connection, JSON API under BasePath.
/// </summary>
public sealed partial class MobileAppServer : IAsyncDisposable
{
    private const string BasePath = "/api/roompilot/v1";
    private const int DefaultPort = 8787;
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(24);

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching. Enums travel as
    /// their names, and relaxed escaping leaves non-ASCII text such as umlauts unescaped in the
    /// output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly HotelDataService _dataService;
    /// <summary>
    /// Keyed by the plain session token. A concurrent dictionary is used because every connection
    /// is handled on its own task.
    /// </summary>
    private readonly ConcurrentDictionary<string, MobileSession> _sessions = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _stopping;
    private Task? _acceptLoop;

    public MobileAppServer(HotelDataService dataService)
    {
        _dataService = dataService;
    }

    /// <summary>
    /// True from a successful StartAsync until StopAsync; a failed bind leaves it false.
    /// </summary>
    public bool IsRunning => _listener is not null;

    public int Port { get; private set; }

    /// <summary>
    /// Set when the bind fails and cleared on the next successful start, so it always describes the
    /// latest attempt.
    /// </summary>
    public string? StartError { get; private set; }

    // Lets tests move the session clock past the 24 hours.
    internal Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.Now;

    public async Task StartAsync(int? port = null)
    {
        if (IsRunning) return;
        var settings = await _dataService.GetSettingsAsync();
        // An explicit port wins, then the saved setting "mobile_app_port" if it parses as an int,
        // then 8787.
        Port = port ?? (settings.TryGetValue("mobile_app_port", out var text) && int.TryParse(text, out var saved) ? saved : DefaultPort);
        var listener = new TcpListener(IPAddress.Any, Port);
        try
        {
            listener.Start();
        }
        catch (SocketException exception)
        {
            // A taken port must not stop the desktop program; Settings shows the reason.
            StartError = $"Der Webserver konnte auf Port {Port} nicht starten: {exception.Message}";
            return;
        }

        StartError = null;
        // Re-read after binding so Port holds the real port; with port 0 the system picks a free
        // one, and that number is what GetConnectionUrls reports.
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _listener = listener;
        _stopping = new CancellationTokenSource();
        _acceptLoop = AcceptLoopAsync(listener, _stopping.Token);
    }

    public async Task StopAsync()
    {
        if (_listener is null) return;
        // Cancelling and stopping the listener both make the pending AcceptTcpClientAsync throw,
        // and the loop returns on either. Awaiting the loop before disposing the token source
        // keeps the token valid while the loop is still using it.
        _stopping!.Cancel();
        _listener.Stop();
        await _acceptLoop!;
        _stopping.Dispose();
        _listener = null;
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    public IReadOnlyList<string> GetConnectionUrls() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
        .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address.Address))
        .Select(address => $"http://{address.Address}:{Port}/")
        .Distinct()
        .ToList();

    public async Task<string> GetPairingCodeAsync()
    {
        var settings = await _dataService.GetSettingsAsync();
        // A missing or blank stored code is replaced with a fresh one, so this never returns an
        // empty code.
        return settings.TryGetValue("mobile_pairing_code", out var code) && !string.IsNullOrWhiteSpace(code) ? code : await RegeneratePairingCodeAsync();
    }

    public async Task<string> RegeneratePairingCodeAsync()
    {
        // The upper bound is exclusive, so values run from 0 to 999999; "D6" pads with zeros, e.g.
        // 4821 becomes "004821".
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", CultureInfo.InvariantCulture);
        await _dataService.SaveSettingAsync("mobile_pairing_code", code);
        return code;
    }

    /// <summary>
    /// Uses the Host header the client sent, so links point back at whichever address the device
    /// used; without the header it falls back to localhost.
    /// </summary>
    private static string GetRequestBaseUrl(MobileHttpRequest request, string suffix)
        => $"http://{request.Headers.GetValueOrDefault("Host", "localhost")}/{suffix}";

    private static string HtmlAttribute(string text) => WebUtility.HtmlEncode(text);

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken cancellationToken)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(cancellationToken);
            }
            catch (Exception exception) when (exception is OperationCanceledException or SocketException or ObjectDisposedException)
            {
                return;
            }

            // Not awaited, so slow clients never block the accept loop; HandleClientAsync catches
            // its own errors.
            _ = HandleClientAsync(client);
        }
    }

    private async Task HandleClientAsync(TcpClient client)
    {
        // The client is disposed after one response, which matches the "Connection: close" header
        // the response sends.
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var request = await ReadRequestAsync(stream);
                if (request is null) return;
                MobileHttpResponse response;
                try
                {
                    // Exceptions from routing become JSON messages. Bad or empty JSON gives 400,
                    // InvalidOperationException gives 400 with its own text (for example an
                    // unknown order type), and anything else gives a generic 500.
                    response = await RouteAsync(request);
                }
                catch (JsonException)
                {
                    response = Message(400, "Die Anfrage enthält keine gültigen Daten.");
                }
                catch (InvalidOperationException exception)
                {
                    response = Message(400, exception.Message);
                }
                catch (Exception)
                {
                    response = Message(500, "Die Anfrage konnte nicht verarbeitet werden.");
                }

                await WriteResponseAsync(stream, response);
            }
            catch (IOException)
            {
                // The device went away mid-request; nothing left to answer.
            }
        }
    }

    private static async Task<MobileHttpRequest?> ReadRequestAsync(NetworkStream stream)
    {
        var data = new MemoryStream();
        var chunk = new byte[8192];
        int headerEnd;
        // GetBuffer can be longer than the data written, so only the first Length bytes are
        // searched for the blank line that ends the headers.
        while ((headerEnd = data.GetBuffer().AsSpan(0, (int)data.Length).IndexOf("\r\n\r\n"u8)) < 0)
        {
            var read = await stream.ReadAsync(chunk);
            // A closed connection before the headers are complete yields null, and
            // HandleClientAsync then answers nothing.
            if (read == 0) return null;
            data.Write(chunk, 0, read);
        }

        var lines = Encoding.UTF8.GetString(data.GetBuffer(), 0, headerEnd).Split("\r\n");
        var requestLine = lines[0].Split(' ');
        // The request line looks like "GET /path HTTP/1.1"; only the method and target are used,
        // so fewer than two parts is rejected.
        if (requestLine.Length < 2) return null;
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            // Lines without a colon, or starting with one, are skipped. Names match
            // case-insensitively and a repeated header keeps its last value.
            if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }

        // A missing or unparseable Content-Length means an empty body.
        var length = headers.TryGetValue("Content-Length", out var lengthText) && int.TryParse(lengthText, out var parsed) ? parsed : 0;
        var bodyStart = headerEnd + 4;
        // Bytes read along with the headers already count toward the body. For example, headerEnd
        // 100 gives bodyStart 104; with length 50 and 120 bytes buffered, 16 body bytes are
        // present and reading continues until 154.
        while (data.Length - bodyStart < length)
        {
            var read = await stream.ReadAsync(chunk);
            if (read == 0) return null;
            data.Write(chunk, 0, read);
        }

        // Only the declared length is decoded as UTF-8, and anything after it is ignored.
        return new MobileHttpRequest(requestLine[0], requestLine[1], headers, Encoding.UTF8.GetString(data.GetBuffer(), bodyStart, length));
    }

    private static async Task WriteResponseAsync(NetworkStream stream, MobileHttpResponse response)
    {
        // A null body, as from NoContent, sends no Content-Length header and writes zero body
        // bytes.
        var body = response.Body is null ? [] : Encoding.UTF8.GetBytes(response.Body);
        // The status text is the HttpStatusCode enum name, e.g. 404 gives "NotFound".
        var head = new StringBuilder($"HTTP/1.1 {response.StatusCode} {(HttpStatusCode)response.StatusCode}\r\nContent-Type: {response.ContentType}\r\n");
        if (response.Body is not null) head.Append(CultureInfo.InvariantCulture, $"Content-Length: {body.Length}\r\n");
        head.Append("Connection: close\r\n\r\n");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head.ToString()));
        await stream.WriteAsync(body);
    }

    private async Task<MobileHttpResponse> RouteAsync(MobileHttpRequest request)
    {
        var queryStart = request.Target.IndexOf('?');
        // The target is split at the first '?', so "/?device=mobile" gives path "/" and query
        // "device=mobile".
        var path = queryStart < 0 ? request.Target : request.Target[..queryStart];
        var query = queryStart < 0 ? string.Empty : request.Target[(queryStart + 1)..];
        if (request.Method == "GET" && path == "/")
        {
            // The query value "device=mobile" selects the phone connection page; any other value,
            // or none, gets the desktop page.
            return MobileHttpResponse.Html(200, QueryValue(query, "device") == "mobile" ? BuildConnectionPage(request) : BuildDesktopConnectionPage(request));
        }

        // Only paths below BasePath plus a slash reach the API, so "/api/roompilot/v1" alone gives
        // 404.
        if (!path.StartsWith(BasePath + "/", StringComparison.Ordinal)) return NotFound();
        // "/api/roompilot/v1/housekeeping/rooms/12/status" becomes ["housekeeping", "rooms", "12",
        // "status"].
        string[] route = path[BasePath.Length..].Trim('/').Split('/');
        switch (request.Method, route)
        {
            case ("POST", ["pair"]):
                return await PairAsync(Read<PairRequest>(request));
            case ("POST", ["login"]):
                return await LoginAsync(Read<LoginRequest>(request));
        }

        // Every route except pair and login needs a valid session, so an unknown path without a
        // token gets 401, not 404.
        var session = FindSession(request);
        if (session is null) return Message(401, "Die Anmeldung ist abgelaufen. Bitte erneut anmelden.");
        var user = session.User;
        // The "when int.TryParse" guards send non-numeric ids to the 404 case. Each permission
        // array passes if the user holds any one of its keys.
        return (request.Method, route) switch
        {
            ("GET", ["me"]) => MobileHttpResponse.Json(200, Profile(session)),
            ("GET", ["housekeeping", "rooms"]) => await AllowedAsync(user, ["Housekeeping"], async () =>
                MobileHttpResponse.Json(200, await _dataService.GetHousekeepingItemsAsync())),
            ("POST", ["housekeeping", "rooms", var text, "status"]) when int.TryParse(text, out var roomId) => await AllowedAsync(user, ["Housekeeping"], async () =>
            {
                var body = Read<StatusRequest<RoomStatus>>(request);
                // A body without status throws JsonException and becomes 400. A missing note is
                // stored as an empty string, and "App" is passed as the last argument.
                await _dataService.SetRoomStatusAsync(roomId, body.Status ?? throw new JsonException(), body.Note ?? string.Empty, "App");
                return MobileHttpResponse.NoContent();
            }),
            ("GET", ["restaurant", "orders"]) => await AllowedAsync(user, ["KitchenOrders", OrderRight(OrderType(query))], async () =>
                MobileHttpResponse.Json(200, await _dataService.GetRestaurantOrdersAsync(OrderType(query), true))),
            ("POST", ["restaurant", "orders", var text, "status"]) when int.TryParse(text, out var orderId) => await AllowedAsync(user, ["KitchenOrders", OrderRight(await GetOrderTypeAsync(orderId))], async () =>
            {
                var body = Read<StatusRequest<RestaurantOrderStatus>>(request);
                await _dataService.SetRestaurantOrderStatusAsync(orderId, body.Status ?? throw new JsonException());
                return MobileHttpResponse.NoContent();
            }),
            ("GET", ["restaurant", "order-context"]) => await AllowedAsync(user, [OrderRight(OrderType(query))], GetOrderContextAsync),
            ("POST", ["restaurant", "orders"]) => await CreateOrderAsync(user, Read<OrderCreateRequest>(request)),
            ("GET", ["dashboard"]) => await AllowedAsync(user, ["Dashboard"], async () =>
                MobileHttpResponse.Json(200, await _dataService.GetDashboardMetricsAsync())),
            ("GET", ["bookings"]) => await AllowedAsync(user, ["Bookings", "CheckInOut"], async () =>
                MobileHttpResponse.Json(200, await _dataService.GetBookingsAsync())),
            ("POST", ["bookings", var text, "check-in"]) when int.TryParse(text, out var bookingId) => await AllowedAsync(user, ["CheckInOut"], () =>
                LicensedAsync("den Check-in", "Der Check-in wurde nicht durchgeführt.", async () =>
                {
                    await _dataService.CheckInAsync(bookingId);
                    return MobileHttpResponse.NoContent();
                })),
            ("POST", ["bookings", var text, "check-out"]) when int.TryParse(text, out var bookingId) => await AllowedAsync(user, ["CheckInOut"], () =>
                LicensedAsync("den Check-out", "Der Check-out wurde nicht durchgeführt.", async () =>
                {
                    await _dataService.CheckOutAsync(bookingId);
                    return MobileHttpResponse.NoContent();
                })),
            ("POST", ["payments"]) => await AllowedAsync(user, ["Payments", "Invoices"], () =>
                LicensedAsync("das Speichern von Zahlungen", "Die Zahlung wurde nicht gespeichert.", async () =>
                {
                    // The payment body is read only after both checks pass. The reply carries the
                    // reloaded booking so the page can show the new balance.
                    var payment = Read<Payment>(request);
                    await _dataService.AddPaymentAsync(payment);
                    return MobileHttpResponse.Json(200, new { booking = await _dataService.GetBookingAsync(payment.BookingId) });
                })),
            ("POST", ["bookings", var text, "invoice"]) when int.TryParse(text, out var bookingId) => await AllowedAsync(user, ["Invoices"], () =>
                LicensedAsync("das Erstellen von Rechnungen", "Die Rechnung wurde nicht erstellt.", async () =>
                {
                    var invoice = await _dataService.CreateInvoiceAsync(bookingId);
                    // The invoice is rendered with the export template chosen in settings. The
                    // HTML file path returned by the export is read back and sent inline with the
                    // booking and invoice.
                    var templateName = InvoiceTemplateStore.GetSelectedTemplateName(await _dataService.GetSettingsAsync(), InvoiceTemplateStore.ExportTemplateKey);
                    var html = await File.ReadAllTextAsync(await _dataService.ExportInvoiceHtmlAsync(invoice.Id, templateName));
                    return MobileHttpResponse.Json(200, new { html, booking = await _dataService.GetBookingAsync(bookingId), invoice });
                })),
            _ => NotFound()
        };
    }

    private async Task<MobileHttpResponse> PairAsync(PairRequest body)
    {
        // The code is trimmed and compared exactly. GetPairingCodeAsync always returns a non-empty
        // code, so a missing code in the body never matches.
        if (body.PairingCode?.Trim() != await GetPairingCodeAsync()) return Message(401, "Der Pairing-Code ist falsch.");
        // Only the SHA-256 hash of the token is stored, and the plain token is returned once in
        // the reply. Later logins hash what the device sends and look that hash up.
        var token = NewToken();
        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO mobile_devices(name, token_hash, created_at, last_seen_at) VALUES($name, $token_hash, $now, $now)";
        command.Parameters.AddWithValue("$name", string.IsNullOrWhiteSpace(body.DeviceName) ? "Gerät" : body.DeviceName.Trim());
        command.Parameters.AddWithValue("$token_hash", HashToken(token));
        // The same timestamp fills both created_at and last_seen_at.
        command.Parameters.AddWithValue("$now", InstantNow());
        await command.ExecuteNonQueryAsync();
        return MobileHttpResponse.Json(200, new { deviceToken = token });
    }

    private async Task<MobileHttpResponse> LoginAsync(LoginRequest body)
    {
        // A missing device token is passed on as an empty string rather than rejected here.
        var device = await FindDeviceAsync(body.DeviceToken ?? string.Empty);
        if (device is null) return Message(401, "Dieses Gerät ist nicht gekoppelt.");
        // Credentials are checked only after the device is found, so an unpaired device gets the
        // pairing message whatever password it sends.
        var user = await _dataService.AuthenticateAsync(body.Username ?? string.Empty, body.Password ?? string.Empty);
        if (user is null) return Message(401, "Benutzername oder Passwort ist falsch.");
        var now = Now();
        // A name sent with the login overrides the stored device name for this session. For
        // example, a login at 08:00 expires at 08:00 the next day.
        var session = new MobileSession(NewToken(), user,
            string.IsNullOrWhiteSpace(body.DeviceName) ? device.Name : body.DeviceName, now, now, now + SessionLifetime);
        // Sessions live only in this dictionary, so they end when this object is discarded.
        _sessions[session.Token] = session;
        return MobileHttpResponse.Json(200, Profile(session));
    }

    /// <summary>
    /// Marks the device as seen in the same statement that finds it.
    /// </summary>
    private async Task<MobileAppDevice?> FindDeviceAsync(string deviceToken)
    {
        await using var connection = await OpenConnectionAsync();
        await using var command = connection.CreateCommand();
        // RETURNING hands back the updated row in the same statement; an unknown hash updates
        // nothing, returns no row, and yields null.
        command.CommandText = "UPDATE mobile_devices SET last_seen_at = $now WHERE token_hash = $token_hash RETURNING id, name, created_at, last_seen_at";
        command.Parameters.AddWithValue("$now", InstantNow());
        command.Parameters.AddWithValue("$token_hash", HashToken(deviceToken));
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) return null;
        return new MobileAppDevice
        {
            Id = reader.GetInt32(0),
            Name = reader.GetString(1),
            CreatedAt = DateTime.Parse(reader.GetString(2), CultureInfo.InvariantCulture),
            LastSeenAt = DateTime.Parse(reader.GetString(3), CultureInfo.InvariantCulture)
        };
    }

    private MobileSession? FindSession(MobileHttpRequest request)
    {
        // The 7 skipped characters are "Bearer ", matched case-insensitively, and the rest is
        // trimmed before lookup.
        if (!request.Headers.TryGetValue("Authorization", out var header) || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            || !_sessions.TryGetValue(header[7..].Trim(), out var session))
        {
            return null;
        }

        var now = Now();
        // A session counts as expired at exactly ExpiresAt. Expired entries are removed only when
        // presented again.
        if (session.ExpiresAt <= now)
        {
            _sessions.TryRemove(session.Token, out _);
            return null;
        }

        // The with expression stores a copy with a new LastSeenAt, but ExpiresAt is kept, so
        // activity never extends the 24 hours.
        return _sessions[session.Token] = session with { LastSeenAt = now };
    }

    /// <summary>
    /// The pages test rights key by key, so "All" goes out as every catalogue key.
    /// </summary>
    private static object Profile(MobileSession session)
    {
        var user = session.User;
        var permissions = user.Permissions.Contains(PermissionCatalog.AllAccessKey, StringComparer.OrdinalIgnoreCase)
            ? PermissionCatalog.AllPermissionKeys
            : user.Permissions;
        // Used for both the login reply and GET me, so the client always gets the token and expiry
        // next to the rights.
        return new
        {
            token = session.Token,
            expiresAt = session.ExpiresAt,
            user = new { username = user.Username, displayName = user.DisplayName, roleName = user.RoleName, permissions }
        };
    }

    private async Task<MobileHttpResponse> GetOrderContextAsync()
    {
        var bookings = await _dataService.GetBookingsAsync();
        return MobileHttpResponse.Json(200, new
        {
            menuItems = await _dataService.GetRestaurantMenuItemsAsync(true),
            rooms = await _dataService.GetRoomsAsync(false),
            billableBookings = bookings.Where(booking => booking.Status == BookingStatus.CheckedIn),
            settlementOptions = Enum.GetValues<RestaurantSettlementType>().Select(value => new { value, text = DisplayNames.For(value) })
        });
    }

    private Task<MobileHttpResponse> CreateOrderAsync(UserAccount user, OrderCreateRequest body) => AllowedAsync(user, [OrderRight(body.OrderType)], async () =>
    {
        // Missing strings become empty and missing prices or tax rates become 0. A null item list
        // creates an order with no items, and quantities are passed on unchecked.
        var order = await _dataService.CreateRestaurantOrderAsync(new RestaurantOrder
        {
            OrderType = body.OrderType,
            SettlementType = body.SettlementType,
            TableNumber = body.TableNumber ?? string.Empty,
            RoomId = body.RoomId,
            BookingId = body.BookingId,
            GuestName = body.GuestName ?? string.Empty,
            Notes = body.Notes ?? string.Empty,
            Items = (body.Items ?? []).Select(item => new RestaurantOrderItem
            {
                MenuItemId = item.MenuItemId,
                Name = item.Name ?? string.Empty,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice ?? 0m,
                TaxRate = item.TaxRate ?? 0m,
                Notes = item.Notes ?? string.Empty
            }).ToList()
        });
        return MobileHttpResponse.Json(200, order);
    });

    private async Task<RestaurantOrderType> GetOrderTypeAsync(int orderId)
        => (await _dataService.GetRestaurantOrdersAsync(RestaurantOrderType.RoomService, true)).Any(order => order.Id == orderId)
            ? RestaurantOrderType.RoomService
            : RestaurantOrderType.Restaurant;

    /// <summary>
    /// Parsing ignores case. IsDefined also rejects numeric text such as "99", which Enum.TryParse
    /// would otherwise accept, and a missing type fails too.
    /// </summary>
    private static RestaurantOrderType OrderType(string query)
        => Enum.TryParse<RestaurantOrderType>(QueryValue(query, "type"), true, out var type) && Enum.IsDefined(type)
            ? type
            : throw new InvalidOperationException("Unbekannte Bestellart.");

    /// <summary>
    /// Any type other than RoomService maps to the "RestaurantOrders" right.
    /// </summary>
    private static string OrderRight(RestaurantOrderType type) => type == RestaurantOrderType.RoomService ? "RoomService" : "RestaurantOrders";

    private static async Task<MobileHttpResponse> AllowedAsync(UserAccount user, string[] permissionKeys, Func<Task<MobileHttpResponse>> action)
        => permissionKeys.Any(user.HasPermission) ? await action() : Message(403, "Für diese Funktion fehlt die Berechtigung.");

    /// <summary>
    /// Same guard and text as ModuleViewModelBase.RequireFullVersionAsync on the desktop.
    /// </summary>
    private async Task<MobileHttpResponse> LicensedAsync(string functionName, string blockedAction, Func<Task<MobileHttpResponse>> action)
        => await _dataService.HasValidLicenseAsync()
            ? await action()
            : Message(403, "Diese Funktion ist in der Demo-Version deaktiviert. " +
                           $"Für {functionName} ist eine gültige Lizenz der Vollversion erforderlich. " + blockedAction);

    /// <summary>
    /// A JSON body of "null" deserializes to null and is turned into a JsonException, so it also
    /// becomes 400.
    /// </summary>
    private static T Read<T>(MobileHttpRequest request) => JsonSerializer.Deserialize<T>(request.Body, JsonOptions) ?? throw new JsonException();

    /// <summary>
    /// Returns the first pair whose key matches exactly, case-sensitive and not unescaped. Only the
    /// value is percent-decoded, and '+' is not turned into a space. "type=roomservice&amp;x=1"
    /// with key "type" gives "roomservice"; a missing key gives "".
    /// </summary>
    private static string QueryValue(string query, string key) => query.Split('&')
        .Select(part => part.Split('=', 2))
        .Where(pair => pair[0] == key)
        .Select(pair => Uri.UnescapeDataString(pair.Length > 1 ? pair[1] : string.Empty))
        .FirstOrDefault() ?? string.Empty;

    /// <summary>
    /// 32 random bytes become 64 lowercase hex characters; used for both device and session tokens.
    /// </summary>
    private static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    // Same text form as HotelDataService.InstantText, so the column reads back alike.
    private static string InstantNow() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Device tokens are stored and looked up only in this hashed form.
    /// </summary>
    private static string HashToken(string token) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>
    /// Each call opens a new connection to the data service's database file, and the caller
    /// disposes it.
    /// </summary>
    private async Task<SqliteConnection> OpenConnectionAsync()
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _dataService.DatabasePath }.ToString());
        await connection.OpenAsync();
        return connection;
    }

    /// <summary>
    /// Every error reply has the same JSON shape, {"message": ...}, which the pages read.
    /// </summary>
    private static MobileHttpResponse Message(int statusCode, string message) => MobileHttpResponse.Json(statusCode, new { message });

    private static MobileHttpResponse NotFound() => Message(404, "Nicht gefunden.");

    /// <summary>
    /// Nullable members let missing JSON properties bind as null, so the handlers can supply
    /// defaults.
    /// </summary>
    private sealed record PairRequest(string? DeviceName, string? PairingCode);

    private sealed record LoginRequest(string? Username, string? Password, string? DeviceToken, string? DeviceName);

    /// <summary>
    /// The constraint makes TStatus? a nullable value type, so a missing status arrives as null and
    /// the callers turn it into a JsonException.
    /// </summary>
    private sealed record StatusRequest<TStatus>(TStatus? Status, string? Note) where TStatus : struct, Enum;

    /// <summary>
    /// OrderType and SettlementType are not nullable, so if they are missing from the JSON they
    /// take the enum's default value instead of failing.
    /// </summary>
    private sealed record OrderCreateRequest(
        RestaurantOrderType OrderType,
        RestaurantSettlementType SettlementType,
        string? TableNumber,
        int? RoomId,
        int? BookingId,
        string? GuestName,
        string? Notes,
        List<RestaurantOrderItemCreateRequest>? Items);
}
