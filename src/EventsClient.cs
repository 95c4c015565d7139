/*
 * Each public call serializes an anonymous object into a JSON body whose "event" field names the
 * request, posts it through PostAsync to the single ApiUrl, and turns the reply into a model with
 * Parse. A network exception, a non-success status and malformed JSON all end as null, so callers
 * cannot tell which step failed. One static HttpClient and one set of serializer options are
 * shared by all requests.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Hub;

/// <summary>
/// Клиент <c>events/player.php</c>: список, страница события, инвентарь и получение наград.
/// Все времена API отдаются Unix-секундами.
/// </summary>
internal static class EventsClient
{
    public const string ApiUrl = "https://v0.launcher-host.example/events/player.php";

    /// <summary>
    /// A fixed UTC+3 offset, so ToMoscow never shifts for daylight saving.
    /// </summary>
    public static readonly TimeSpan Moscow = TimeSpan.FromHours(3);

    /// <summary>
    /// Shared by all requests. When the 20-second timeout expires, an exception is thrown, and
    /// PostAsync turns it into null.
    /// </summary>
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    /// <summary>
    /// Case-insensitive matching lets camelCase keys such as "startsAt" fill PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private sealed class ListResponse
    {
        public List<EventSummary> Events { get; set; } = new();
    }

    public static async Task<List<EventSummary>?> FetchListAsync(string? accessToken = null)
    {
        // With no token the key is left out of the body entirely, not sent as null. The @event
        // name serializes as "event".
        string json = accessToken is null
            ? JsonSerializer.Serialize(new { @event = "list" })
            : JsonSerializer.Serialize(new { @event = "list", accessToken });
        return Parse<ListResponse>(await PostAsync(json))?.Events;
    }

    public static async Task<EventDetails?> FetchEventAsync(string code, string? accessToken)
    {
        string json = accessToken is null
            ? JsonSerializer.Serialize(new { @event = "event", code })
            : JsonSerializer.Serialize(new { @event = "event", code, accessToken });
        return Parse<EventDetails>(await PostAsync(json));
    }

    public static async Task<InventoryState?> FetchInventoryAsync(string accessToken)
    {
        string json = JsonSerializer.Serialize(new { @event = "inventory", accessToken });
        return Parse<InventoryState>(await PostAsync(json));
    }

    public static async Task<InventoryState?> ClaimAsync(string accessToken, IReadOnlyList<int>? ids)
    {
        // A null ids means claim everything: the body gets all=true and no ids. An empty list
        // still sends an empty ids array.
        string json = ids is null
            ? JsonSerializer.Serialize(new { @event = "claim", accessToken, all = true })
            : JsonSerializer.Serialize(new { @event = "claim", accessToken, ids });
        return Parse<InventoryState>(await PostAsync(json));
    }

    /// <summary>
    /// Unix-секунды во время по Москве.
    /// </summary>
    public static DateTimeOffset ToMoscow(long unixSeconds)
    {
        return DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToOffset(Moscow);
    }

    private static T? Parse<T>(string? text) where T : class
    {
        try
        {
            // Null from a failed post passes straight through. The JSON literal null also yields
            // null.
            return text is null ? null : JsonSerializer.Deserialize<T>(text, _json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static async Task<string?> PostAsync(string json)
    {
        try
        {
            using StringContent content = new(json, Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await _http.PostAsync(ApiUrl, content);
            // A non-success status returns null without reading the body.
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : null;
        }
        catch
        {
            // Timeouts and connection errors end up here as well.
            return null;
        }
    }
}
