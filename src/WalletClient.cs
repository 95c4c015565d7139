/*
 * Talks to the wallet web service through a fresh bearer-authenticated HttpClient per call and
 * turns its JSON into the records above. FetchAsync reads the balance, the servers, the packages,
 * the order status and the ids of other games without servers. CreateOrderAsync hands back a
 * redirect only when it is an absolute https URL. TransferAsync and TransferToGameAsync build
 * different bodies that share one POST and one outcome mapping in PostTransferAsync. Each request
 * method catches every exception and turns it into null, the status "unavailable" or
 * TransferOutcome.Failed.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Hub;

/// <summary>
/// Resultatet av en beställning av ett kupongpaket.
/// <paramref name="OrderId"/> och <paramref name="RedirectUrl"/> finns bara
/// vid "created". Annars bär <paramref name="Status"/> orsaken, till exempel
/// <c>unauthorized</c>, <c>unavailable</c> eller serverns egen statuskod.
/// </summary>
internal sealed record WalletOrderResult(string? OrderId, string? RedirectUrl, string Status);

// The records the windows read (WalletPackage.Bonus, WalletState.Games) stand in WalletRecords.cs.
#if WALLET_RECORDS_V2
/// <summary>
/// Plånbokens tillstånd som hubben visar: spelarens kupongsaldo, om överföring
/// och köp är tillåtna, listorna över servrar och paket, samt status för en
/// eventuell order.
/// </summary>
/// <param name="CanTransfer">
/// <c>true</c> bara när tjänsten tillåter överföring och minst en server finns.
/// </param>
/// <param name="CanBuy">
/// <c>true</c> när tjänsten tillåter köp.
/// </param>
/// <param name="Packages">
/// Paketen i den ordning tjänsten skickar dem.
/// </param>
internal sealed record WalletState(
    int Balance,
    bool CanTransfer,
    IReadOnlyList<WalletServer> Servers,
    bool CanBuy,
    IReadOnlyList<WalletPackage> Packages,
    string? OrderStatus,
    IReadOnlyList<string>? Movable = null);

/// <summary>
/// En server som spelaren kan överföra kuponger till.
/// </summary>
internal sealed record WalletServer(string Id, string Name);

/// <summary>
/// Ett kupongpaket som kan köpas.
/// </summary>
internal sealed record WalletPackage(string Id, int Coupons, int BonusCoupons, decimal Price, string Currency);
#endif

/// <summary>Resultatet av en överföringsbegäran.</summary>
internal enum TransferOutcome
{
    /// <summary>Kupongerna har krediterats.</summary>
    Credited,
    /// <summary>Saldot räcker inte.</summary>
    Insufficient,
    /// <summary>Överföringen är ännu inte avslutad.</summary>
    Pending,
    /// <summary>Leveransen misslyckades och kupongerna har återförts.</summary>
    Returned,
    /// <summary>Överföringen avvisades av servern.</summary>
    Rejected,
    /// <summary>Sessionen är inte giltig; logga in på nytt.</summary>
    Unauthorized,
    /// <summary>Nätverksproblem eller okänt svar.</summary>
    Failed
}

/// <summary>
/// Resultatet av en överföringsbegäran. <paramref name="ErrorCode"/> bär
/// serverns maskinläsbara felkod när en sådan finns.
/// </summary>
internal sealed record TransferResult(TransferOutcome Outcome, int? Balance, string? ErrorCode);

/// <summary>
/// Klient för plånbokstjänsten; varje anrop skickar
/// <c>Authorization: Bearer &lt;token&gt;</c>.
/// </summary>
internal static class WalletClient
{
    /// <summary>
    /// SiteUrl is the base that every request in this class appends its /api/wallet path to.
    /// </summary>
    public const string SiteUrl = "https://portal.example";
    public const string TopUpUrl = "https://portal.example/coupons";
    public const string AccountUrl = "https://portal.example/account";
    public const string HistoryUrl = "https://portal.example/coupons/history";

    /// <summary>Hämtar saldo, servrar och paket; null om anropet misslyckas.</summary>
    public static async Task<WalletState?> FetchAsync(string accessToken, string? orderId = null)
    {
        // The catch-all below covers network errors, the 30-second timeout from Create and
        // malformed JSON alike, and all of them end in null.
        try
        {
            // When an order id is given, it is escaped with Uri.EscapeDataString, so characters
            // such as & or spaces stay inside the query value.
            using var http = Create(accessToken);
            // ?order= frågar efter orderstatus.
            var url = SiteUrl + "/api/wallet" + (orderId is null ? "" : "?order=" + Uri.EscapeDataString(orderId));
            using var resp = await http.GetAsync(url);
            // Any non-2xx status, including 401, counts as a failed fetch and is not reported
            // separately.
            if (!resp.IsSuccessStatusCode) return null;

            // The payload sits under a top-level wallet key, so a JSON null body or a body without
            // that key gives a null result.
            var root = JsonSerializer.Deserialize<WalletEnvelope>(
                    await resp.Content.ReadAsStringAsync())
                ?.Wallet;
            if (root is null) return null;

            // Only servers whose game field equals the fixed game id are kept. A blank name falls
            // back to the id, so {id:"s1", name:" "} shows as s1.
            var servers = (root.Servers ?? [])
                .Where(s => s.Game == "chibininja")
                .Select(s => new WalletServer(s.Id, string.IsNullOrWhiteSpace(s.Name) ? s.Id : s.Name))
                .ToList();

            // Packages are copied in the order received. A missing number stays 0 and a missing
            // currency stays the empty-string default.
            var packages = (root.Packages ?? [])
                .Select(p => new WalletPackage(p.Id, p.Coupons, p.BonusCoupons, p.Price, p.Currency))
                .ToList();

            // Keeps ids of games other than the fixed one whose servers array is missing or empty,
            // so a game with even one server is left out.
            var movable = (root.Games ?? [])
                .Where(g => g.Id != "chibininja" && (g.Servers?.Count ?? 0) == 0)
                .Select(g => g.Id)
                .ToList();

            // CanTransfer combines the service flag with having at least one kept server, so
            // canTransfer true with no matching server still gives false. OrderStatus is null when
            // no order object is sent.
            return new WalletState(
                root.Balance,
                root.CanTransfer && servers.Count > 0,
                servers,
                root.CanBuy,
                packages,
                root.Order?.Status,
                movable);
        }
        catch
        {
            // Saldot är bara information; ett misslyckat svar får inte
            // fälla hubben.
            return null;
        }
    }

    /// <summary>Beställer paketet <paramref name="packageId"/>. Vid "created" pekar
    /// <see cref="WalletOrderResult.RedirectUrl"/> på betalsidan (alltid https).</summary>
    public static async Task<WalletOrderResult> CreateOrderAsync(string accessToken, string packageId, string locale)
    {
        try
        {
            using var http = Create(accessToken);
            // The anonymous object serializes with its property names as written, which gives
            // {"packageId":…,"locale":…}.
            var body = JsonSerializer.Serialize(new { packageId, locale });
            using var content = new StringContent(body, Encoding.UTF8);
            // This replaces the text/plain type that StringContent sets by default with
            // application/json, without a charset parameter.
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var httpResponse = await http.PostAsync(SiteUrl + "/api/wallet/orders", content);

            // 401 is checked before the body is read, so an unauthorized response never depends on
            // its body being valid JSON.
            if (httpResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return new WalletOrderResult(null, null, "unauthorized");

            // Även felsvar kan bära {"status":"..."} i kroppen.
            OrderResponse? bodyFields = null;
            try
            {
                // An empty or non-JSON body throws JsonException here, which leaves bodyFields
                // null.
                bodyFields = JsonSerializer.Deserialize<OrderResponse>(
                    await httpResponse.Content.ReadAsStringAsync());
            }
            catch (JsonException)
            {
                // Ogiltig JSON — statusen nedan faller tillbaka på "unavailable".
            }

            // Success needs both 201 Created and an absolute https redirect. A 200, or a 201 whose
            // redirectUrl is missing, relative or http, falls through to the status fallback.
            if (httpResponse.StatusCode == System.Net.HttpStatusCode.Created)
            {
                var url = bodyFields?.RedirectUrl;
                if (url is { Length: > 0 } && Uri.TryCreate(url, UriKind.Absolute, out var uri)
                    && uri.Scheme == Uri.UriSchemeHttps)
                    return new WalletOrderResult(bodyFields!.OrderId, url, "created");
            }

            // The body's status is used when it is non-empty, otherwise "unavailable": a 400 with
            // {"status":"x"} returns x, while a 500 with an HTML body returns unavailable.
            return new WalletOrderResult(null, null, bodyFields?.Status is { Length: > 0 } s ? s : "unavailable");
        }
        catch
        {
            return new WalletOrderResult(null, null, "unavailable");
        }
    }

    /// <summary>
    /// Överför <paramref name="coupons"/> kuponger till servern
    /// <paramref name="server"/>. <paramref name="requestKey"/> identifierar försöket.
    /// </summary>
    public static Task<TransferResult> TransferAsync(string accessToken, string server, int coupons, Guid requestKey)
        => PostTransferAsync(accessToken, JsonSerializer.Serialize(new
        {
            server,
            coupons,
            requestKey = requestKey.ToString()
        }));

    /// <summary>Överför <paramref name="coupons"/> kuponger till spelet
    /// <paramref name="game"/> i stället för till en server; <c>server</c> skickas som null.
    /// <paramref name="requestKey"/> identifierar försöket.</summary>
    public static Task<TransferResult> TransferToGameAsync(string accessToken, string game, int coupons, Guid requestKey)
        => PostTransferAsync(accessToken, JsonSerializer.Serialize(new
        {
            coupons,
            game,
            requestKey = requestKey.ToString(),
            server = (string?)null
        }));

    /// <summary>
    /// Posts the prepared body for both transfer methods and maps the status code plus body to a
    /// TransferOutcome. The checks run from most to least specific. The caller's requestKey is sent
    /// unchanged, so a repeated call with the same Guid sends an identical request.
    /// </summary>
    private static async Task<TransferResult> PostTransferAsync(string accessToken, string body)
    {
        try
        {
            using var http = Create(accessToken);
            using var content = new StringContent(body, Encoding.UTF8);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var resp = await http.PostAsync(SiteUrl + "/api/wallet/transfers", content);
            // The body is read before the status checks, but for 401 it is never parsed, so a
            // non-JSON 401 body still yields Unauthorized rather than Failed.
            var text = await resp.Content.ReadAsStringAsync();

            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return new TransferResult(TransferOutcome.Unauthorized, null, null);

            // An empty or non-JSON body throws here and ends in the catch as Failed, even for 4xx
            // codes other than 401.
            var root = JsonSerializer.Deserialize<TransferResponse>(text);
            // Only 409 with insufficient_balance becomes Insufficient, carrying the reported
            // balance or null. A 409 with any other status falls to Rejected.
            if (resp.StatusCode == System.Net.HttpStatusCode.Conflict
                && root?.Status == "insufficient_balance")
                return new TransferResult(TransferOutcome.Insufficient, root.Balance, null);

            // Every remaining 4xx is Rejected, with the body's status passed on as ErrorCode,
            // which is the empty string when the body has none.
            if ((int)resp.StatusCode is >= 400 and < 500)
                return new TransferResult(TransferOutcome.Rejected, null, root?.Status);

            // 5xx and other non-2xx codes, or a 2xx body without a transfer object, count as
            // Failed.
            if (!resp.IsSuccessStatusCode || root?.Transfer is null)
                return new TransferResult(TransferOutcome.Failed, null, root?.Status);

            // Only credited and returned are mapped directly; any other transfer status, for
            // example processing, becomes Pending.
            var outcome = root.Transfer.Status switch
            {
                "credited" => TransferOutcome.Credited,
                "returned" => TransferOutcome.Returned,
                _ => TransferOutcome.Pending
            };
            // A 200 with {"balance":40,"transfer":{"status":"credited"}} gives Credited, 40 and a
            // null ErrorCode.
            return new TransferResult(outcome, root.Balance, root.Transfer.ErrorCode);
        }
        catch
        {
            // Nätverksfel eller ogiltigt svar.
            return new TransferResult(TransferOutcome.Failed, null, null);
        }
    }

    /// <summary>
    /// The caller disposes each client through using. When the timeout elapses HttpClient throws,
    /// and each request method's catch turns that into its failure result.
    /// </summary>
    private static HttpClient Create(string accessToken)
        => new()
        {
            Timeout = TimeSpan.FromSeconds(30),
            DefaultRequestHeaders =
            {
                Authorization = new AuthenticationHeaderValue("Bearer", accessToken),
                Accept = { new MediaTypeWithQualityHeaderValue("application/json") }
            }
        };

    // Svaret har formen {"wallet":{…}}.
    private sealed class WalletEnvelope
    {
        [JsonPropertyName("wallet")] public WalletResponse? Wallet { get; set; }
    }

    /// <summary>
    /// The serializer runs with default options, which match names case-sensitively, so only the
    /// exact keys in these attributes are read.
    /// </summary>
    private sealed class WalletResponse
    {
        /// <summary>
        /// A missing balance or flag reads as 0 or false, so an incomplete response gives a wallet
        /// that allows neither transfer nor purchase.
        /// </summary>
        [JsonPropertyName("balance")] public int Balance { get; set; }
        [JsonPropertyName("canTransfer")] public bool CanTransfer { get; set; }
        [JsonPropertyName("servers")] public List<ServerItem>? Servers { get; set; }
        [JsonPropertyName("canBuy")] public bool CanBuy { get; set; }
        [JsonPropertyName("packages")] public List<PackageItem>? Packages { get; set; }
        [JsonPropertyName("order")] public OrderItem? Order { get; set; }
        [JsonPropertyName("games")] public List<GameItem>? Games { get; set; }
    }

    /// <summary>
    /// When Movable is built, the servers array is only checked for being missing or empty.
    /// </summary>
    private sealed class GameItem
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("servers")] public List<ServerItem>? Servers { get; set; }
    }

    private sealed class PackageItem
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("coupons")] public int Coupons { get; set; }
        [JsonPropertyName("bonusCoupons")] public int BonusCoupons { get; set; }
        [JsonPropertyName("price")] public decimal Price { get; set; }
        [JsonPropertyName("currency")] public string Currency { get; set; } = "";
    }

    private sealed class OrderItem
    {
        [JsonPropertyName("status")] public string Status { get; set; } = "";
    }

    /// <summary>
    /// Serves both success and error bodies of the order endpoint. Status stays empty when the key
    /// is absent, and the fallback then returns unavailable.
    /// </summary>
    private sealed class OrderResponse
    {
        [JsonPropertyName("orderId")] public string? OrderId { get; set; }
        [JsonPropertyName("redirectUrl")] public string? RedirectUrl { get; set; }
        [JsonPropertyName("status")] public string Status { get; set; } = "";
    }

    private sealed class ServerItem
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("game")] public string Game { get; set; } = "";
    }

    private sealed class TransferResponse
    {
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        /// <summary>
        /// Nullable, so a response without balance passes null to TransferResult instead of 0.
        /// </summary>
        [JsonPropertyName("balance")] public int? Balance { get; set; }
        [JsonPropertyName("transfer")] public TransferItem? Transfer { get; set; }
    }

    private sealed class TransferItem
    {
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        /// <summary>
        /// Reaches TransferResult only on the success path, next to the mapped transfer status.
        /// </summary>
        [JsonPropertyName("errorCode")] public string? ErrorCode { get; set; }
    }
}
