/*
 * Nested immutable records for the mobile server: request payloads, session and
 * authenticated-client data, and a parsed HTTP request with its response. The response record
 * builds JSON, HTML or empty replies through static factories that fix the content type.
 */
using System.Text.Json;
using RoomPilot.Data;
using RoomPilot.Models;

namespace RoomPilot.Services;

public sealed partial class MobileAppServer : IAsyncDisposable
{
    private sealed record RestaurantOrderItemCreateRequest(
        int? MenuItemId,
        string Name,
        decimal Quantity,
        decimal? UnitPrice,
        decimal? TaxRate,
        string Notes);

    private sealed record MobileSession(
        string Token,
        UserAccount User,
        string DeviceName,
        DateTimeOffset IssuedAt,
        DateTimeOffset LastSeenAt,
        DateTimeOffset ExpiresAt);

    private sealed record AuthenticatedMobileClient(
        string Token,
        UserAccount User,
        MobileAppDevice Device);

    private sealed record MobileHttpRequest(
        string Method,
        string Target,
        IReadOnlyDictionary<string, string> Headers,
        string Body);

    /// <summary>
    /// Body is nullable because the empty reply below carries no payload, so any code that writes a
    /// response must allow a missing body.
    /// </summary>
    private sealed record MobileHttpResponse(int StatusCode, string ContentType, string? Body)
    {
        public static MobileHttpResponse Json(int statusCode, object value)
        {
            // Serializes with the enclosing class's JsonOptions, so every JSON reply shares the
            // same serializer settings.
            return new MobileHttpResponse(statusCode, "application/json; charset=utf-8", JsonSerializer.Serialize(value, JsonOptions));
        }

        public static MobileHttpResponse Html(int statusCode, string html)
        {
            return new MobileHttpResponse(statusCode, "text/html; charset=utf-8", html);
        }

        public static MobileHttpResponse NoContent()
        {
            // Status 204 goes out with a null body, though a content type is still set.
            return new MobileHttpResponse(204, "text/plain; charset=utf-8", null);
        }
    }
}
