/*
 * Wraps four portal storefront endpoints in typed calls. Reads go through GetAsync, which turns
 * every failure into null, and the Fetch methods then build PortalStore or PortalInventory from
 * the reply, using empty lists where arrays are missing. Writes go through PostAsync, which always
 * returns a PortalStoreResult. That result maps the HTTP status, and for 422 the body's error
 * code, to a PortalStoreOutcome. Both HttpClient instances are static and reused on every call.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Hub;

/// <summary>
/// The portal's player-storefront calls. Reads (<c>/hub/store</c>, <c>/hub/inventory</c>) are
/// bearer GETs; the writes (<c>/hub/store/purchase</c>, <c>/hub/inventory/send</c>) are bearer
/// POSTs on a client with a longer timeout.
/// </summary>
internal static class PortalStoreClient
{
    /// <summary>
    /// Every read shares this 15-second timeout, and GetAsync turns a timeout into null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly HttpClient WriteHttp = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Null means the request failed. Otherwise a missing wallets or stores array becomes an empty
    /// list, so callers never receive null lists.
    /// </summary>
    public static async Task<PortalStore?> FetchStoreAsync(string portalUrl, string accessToken)
    {
        var dto = await GetAsync<StoreResponse>(portalUrl, "/api/v1/hub/store", accessToken);
        return dto is null ? null : new PortalStore(
            dto.Registered,
            (dto.Wallets ?? new()).Select(w => new PortalWallet(w.Code, w.Name, w.Balance)).ToList(),
            dto.Stores ?? new());
    }

    /// <summary>
    /// Follows the same rule: null on failure, and an empty list when items is missing.
    /// </summary>
    public static async Task<PortalInventory?> FetchInventoryAsync(string portalUrl, string accessToken)
    {
        var dto = await GetAsync<InventoryResponse>(portalUrl, "/api/v1/hub/inventory", accessToken);
        return dto is null ? null : new PortalInventory(dto.Registered, dto.Items ?? new());
    }

    /// <summary>
    /// The Guid is sent in "D" form, hyphenated hex groups. A null currency or server is serialized
    /// as JSON null.
    /// </summary>
    public static Task<PortalStoreResult> PurchaseAsync(
        string portalUrl, string accessToken, int itemId, string? currency, string? server, int quantity, Guid requestKey)
        => PostAsync(portalUrl, "/api/v1/hub/store/purchase", accessToken, new
        {
            item = itemId,
            currency,
            server,
            quantity,
            requestKey = requestKey.ToString("D"),
        });

    public static Task<PortalStoreResult> SendAsync(
        string portalUrl, string accessToken, IReadOnlyList<string> itemIds, string? server = null)
        => PostAsync(portalUrl, "/api/v1/hub/inventory/send", accessToken, new { items = itemIds, server });

    /// <summary>
    /// A non-success status, network error, timeout or malformed JSON all yield null, as does a
    /// body of the literal null, so callers get no reason for the failure.
    /// </summary>
    private static async Task<T?> GetAsync<T>(string portalUrl, string path, string accessToken) where T : class
    {
        try
        {
            // TrimEnd keeps the join to a single slash, so a base ending in "/" does not produce
            // "//api".
            using var request = new HttpRequestMessage(HttpMethod.Get, portalUrl.TrimEnd('/') + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using var response = await Http.SendAsync(request);
            if (!response.IsSuccessStatusCode) return null;
            var json = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<T>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Never throws. Every status produces a PortalStoreResult, and any exception becomes Unknown
    /// with no details.
    /// </summary>
    private static async Task<PortalStoreResult> PostAsync(string portalUrl, string path, string accessToken, object payload)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, portalUrl.TrimEnd('/') + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var response = await WriteHttp.SendAsync(request);
            // The body is read for every status, because error replies carry the code and message
            // used below.
            var json = await response.Content.ReadAsStringAsync();
            WriteResponse? dto = null;
            // A non-JSON body, such as an HTML error page, leaves dto null and does not fail the
            // call; the outcome then depends on the status code alone.
            try { dto = JsonSerializer.Deserialize<WriteResponse>(json); }
            catch (JsonException) { }
            // Only 200 counts as Ok, and any unlisted status, including other 2xx codes, gives
            // Unknown. For 422, {"error":"insufficient_funds"} gives Insufficient, while an
            // unknown code or an unparseable body gives Rejected.
            var outcome = response.StatusCode switch
            {
                System.Net.HttpStatusCode.OK => PortalStoreOutcome.Ok,
                System.Net.HttpStatusCode.Unauthorized => PortalStoreOutcome.Unauthorized,
                System.Net.HttpStatusCode.Forbidden => PortalStoreOutcome.Banned,
                System.Net.HttpStatusCode.NotFound => PortalStoreOutcome.NotFound,
                System.Net.HttpStatusCode.Conflict => PortalStoreOutcome.AlreadySent,
                System.Net.HttpStatusCode.UnprocessableEntity => dto?.Error switch
                {
                    "insufficient_funds" => PortalStoreOutcome.Insufficient,
                    "not_registered" => PortalStoreOutcome.NotRegistered,
                    _ => PortalStoreOutcome.Rejected,
                },
                System.Net.HttpStatusCode.TooManyRequests => PortalStoreOutcome.RateLimited,
                System.Net.HttpStatusCode.ServiceUnavailable => PortalStoreOutcome.Unavailable,
                _ => PortalStoreOutcome.Unknown,
            };
            // The detail fields come from the body whatever the status, and a missing queued count
            // becomes 0.
            return new PortalStoreResult(outcome, dto?.Error, dto?.Message, dto?.Item, dto?.Balance, dto?.Queued ?? 0);
        }
        catch
        {
            return new PortalStoreResult(PortalStoreOutcome.Unknown, null, null, null, null, 0);
        }
    }

    private sealed class StoreResponse
    {
        [JsonPropertyName("registered")] public bool Registered { get; set; }
        [JsonPropertyName("wallets")] public List<WalletDto>? Wallets { get; set; }
        [JsonPropertyName("stores")] public List<StoreShelf>? Stores { get; set; }
    }

    private sealed class InventoryResponse
    {
        [JsonPropertyName("registered")] public bool Registered { get; set; }
        [JsonPropertyName("items")] public List<PortalItem>? Items { get; set; }
    }

    private sealed class WalletDto
    {
        [JsonPropertyName("code")] public string Code { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("balance")] public long Balance { get; set; }
    }

    private sealed class WriteResponse
    {
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
        [JsonPropertyName("item")] public string? Item { get; set; }
        [JsonPropertyName("balance")] public long? Balance { get; set; }
        [JsonPropertyName("queued")] public int? Queued { get; set; }
    }
}
