/*
 * Wraps the portal hub's HTTP API with two reads (store and inventory) and two writes (purchase
 * and send). Reads go through GetAsync and return null on any failure; writes go through PostAsync
 * and always return a PortalStoreResult whose outcome comes from the status code plus the JSON
 * "error" field. Reads and writes use separate static HttpClient instances shared by every call,
 * so timeouts differ by kind. Each request joins the base URL with a fixed path and carries the
 * bearer token.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Hub;

// The portal economy: store, inventory, purchase and send calls against the portal's hub API.
// Every network/parse failure on reads collapses to null.
internal sealed record PortalStoreResult(
    PortalStoreOutcome Outcome,
    string? Error,
    string? Message,
    string? ItemId,
    long? Balance,
    int Queued);

internal static class PortalStoreClient
{
    private const string StorePath = "/api/v1/hub/store";
    private const string InventoryPath = "/api/v1/hub/inventory";
    private const string PurchasePath = "/api/v1/hub/store/purchase";
    private const string SendPath = "/api/v1/hub/inventory/send";

    /// <summary>
    /// A read that runs past 15 seconds throws TaskCanceledException, which GetAsync turns into
    /// null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// A write that runs past 30 seconds ends in the outer catch of PostAsync, giving Unknown with
    /// no item, balance or message.
    /// </summary>
    private static readonly HttpClient WriteHttp = new() { Timeout = TimeSpan.FromSeconds(30) };

    private sealed class WalletDto
    {
        [JsonPropertyName("code")] public string Code { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("balance")] public long Balance { get; set; }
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

    // Write replies and their JSON-level failures share the result shape, so non-2xx replies still parse into the
    // outcome rather than collapsing to Unknown.
    private sealed class WriteResponse
    {
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
        [JsonPropertyName("item")] public string? Item { get; set; }
        [JsonPropertyName("balance")] public long? Balance { get; set; }
        [JsonPropertyName("queued")] public int? Queued { get; set; }
    }

    /// <summary>
    /// Missing "wallets" or "stores" arrays become empty lists, so a non-null PortalStore never
    /// holds null collections.
    /// </summary>
    public static async Task<PortalStore?> FetchStoreAsync(string portalUrl, string accessToken)
    {
        var response = await GetAsync<StoreResponse>(portalUrl, StorePath, accessToken);
        return response is null
            ? null
            : new PortalStore(
                response.Registered,
                (response.Wallets ?? []).Select(w => new PortalWallet(w.Code, w.Name, w.Balance)).ToList(),
                (response.Stores ?? new List<StoreShelf>()));
    }

    public static async Task<PortalInventory?> FetchInventoryAsync(string portalUrl, string accessToken)
    {
        // A JSON body of literal null deserializes to null and is returned as a failed read.
        var response = await GetAsync<InventoryResponse>(portalUrl, InventoryPath, accessToken);
        return response is null
            ? null
            : new PortalInventory(response.Registered, response.Items ?? new List<PortalItem>());
    }

    /// <summary>
    /// The anonymous type's member names become the JSON keys as written, because the default
    /// serializer options apply no naming policy; requestKey goes out in "D" form (hyphenated, 36
    /// characters).
    /// </summary>
    public static Task<PortalStoreResult> PurchaseAsync(
        string portalUrl, string accessToken, int itemId, string currency, string server, int quantity, Guid requestKey)
        => PostAsync(portalUrl, PurchasePath, accessToken,
            new { item_id = itemId, currency, server, quantity, request = requestKey.ToString("D") });

    // server optionally narrows the send to one server.
    public static Task<PortalStoreResult> SendAsync(
        string portalUrl, string accessToken, IReadOnlyList<string> itemIds, string? server = null)
        => PostAsync(portalUrl, SendPath, accessToken, new { items = itemIds, server });

    // --- transport ----------------------------------------------------------

    // Non-2xx → null: callers distinguish transport failure (null) from an empty account (non-null,
    // Registered=false), and reads never throw.
    private static async Task<T?> GetAsync<T>(string portalUrl, string path, string accessToken) where T : class
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, portalUrl.TrimEnd('/') + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using var response = await Http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
                return null;
            var body = await response.Content.ReadAsStringAsync();
            // Matching is case-sensitive by default, so keys must equal the JsonPropertyName
            // values exactly.
            return JsonSerializer.Deserialize<T>(body);
        }
        catch
        {
            // HttpRequestException/JsonException/TaskCanceledException — the uniform transport-failure contract.
            return null;
        }
    }

    // The 422 outcome carries its reason as JSON, not as the status alone.
    private static PortalStoreOutcome ClassifyOutcome(int status, string? error) => status switch
    {
        200 => PortalStoreOutcome.Ok,
        401 => PortalStoreOutcome.Unauthorized,
        403 => PortalStoreOutcome.Banned,
        404 => PortalStoreOutcome.NotFound,
        409 => PortalStoreOutcome.AlreadySent,
        422 => error == "insufficient_funds"
            ? PortalStoreOutcome.Insufficient
            : error == "not_registered" ? PortalStoreOutcome.NotRegistered : PortalStoreOutcome.Rejected,
        429 => PortalStoreOutcome.RateLimited,
        503 => PortalStoreOutcome.Unavailable,
        _ => PortalStoreOutcome.Unknown,
    };

    // Writes use their own client and never share GetAsync's collapse-everything contract: the outcome's reason matters.
    private static async Task<PortalStoreResult> PostAsync(string portalUrl, string path, string accessToken, object payload)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, portalUrl.TrimEnd('/') + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // StringContent starts with a text/plain content type, so the next line replaces it
            // with bare application/json.
            request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var response = await WriteHttp.SendAsync(request);
            WriteResponse? parsed = null;
            // The body is read whatever the status, so a 422 or 409 still reports the server's
            // error and message; an empty or non-JSON body throws JsonException and leaves parsed
            // null.
            try { parsed = JsonSerializer.Deserialize<WriteResponse>(await response.Content.ReadAsStringAsync()); }
            catch (JsonException) { /* non-JSON body → reasonless outcome */ }
            // A reply without "queued" reports 0.
            return new PortalStoreResult(
                ClassifyOutcome((int)response.StatusCode, parsed?.Error), parsed?.Error, parsed?.Message,
                parsed?.Item, parsed?.Balance, parsed?.Queued ?? 0);
        }
        catch
        {
            // HttpRequestException/TaskCanceledException collapse to Unknown.
            return new PortalStoreResult(PortalStoreOutcome.Unknown, null, null, null, null, 0);
        }
    }
}
