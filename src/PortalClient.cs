/*
 * Calls the portal's hub API with a bearer token. It reads the transfer options and the wallet
 * balance, and it posts a currency transfer to a game server. Each call builds its own request URL
 * from portalUrl with any trailing slash trimmed. It parses the JSON body into private DTOs and
 * maps them onto the shared records. The two reads use the 10-second client and return null on any
 * failure. The transfer uses the 45-second client and always returns a classified result.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Hub;

internal sealed record PortalTransferResult(
    PortalTransferOutcome Outcome,
    string?               ErrorCode  = null,
    long?                 Balance    = null,
    long?                 GameAmount = null);

internal static class PortalClient
{
    /// <summary>
    /// Shared by both reads. A timeout surfaces as an exception, which the callers' catch blocks
    /// turn into null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    // The transfer round-trip alone gets a longer ceiling than the quick reads.
    private static readonly HttpClient TransferHttp = new() { Timeout = TimeSpan.FromSeconds(45) };

    private sealed class OptionsResponse
    {
        [JsonPropertyName("registered")] public bool Registered { get; set; }
        [JsonPropertyName("targets")] public List<PortalTransferTarget>? Targets { get; set; }
    }

    private sealed class TransferResponse
    {
        [JsonPropertyName("status")]     public string? Status     { get; set; }
        [JsonPropertyName("error")]      public string? Error      { get; set; }
        [JsonPropertyName("balance")]    public long?   Balance    { get; set; }
        [JsonPropertyName("gameAmount")] public long?   GameAmount { get; set; }
    }

    // Null on any failure.
    public static async Task<PortalTransferOptions?> FetchTransferOptionsAsync(string portalUrl, string accessToken)
    {
        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Get, portalUrl.TrimEnd('/') + "/api/v1/hub/transfer");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            using var response = await Http.SendAsync(request);
            if (!response.IsSuccessStatusCode) return null;

            // A body of literal JSON null yields a null dto, and the next line handles that case.
            // A malformed body throws and is caught below.
            var dto = JsonSerializer.Deserialize<OptionsResponse>(
                await response.Content.ReadAsStringAsync());
            if (dto is null) return null;

            return new PortalTransferOptions(dto.Registered, dto.Targets ?? []);
        }
        catch
        {
            return null;
        }
    }

    // Never throws; see TransferHttp for why it gets the longer ceiling.
    public static async Task<PortalTransferResult> TransferAsync(
        string portalUrl, string accessToken, PortalTransferTarget target, long amount)
    {
        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Post, portalUrl.TrimEnd('/') + "/api/v1/hub/transfer");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Serializes with the anonymous member names as written, for example
            // {"server":…,"currency":…,"amount":500}.
            var body = JsonSerializer.Serialize(new { server = target.Server, currency = target.Currency, amount });
            request.Content = new StringContent(body, Encoding.UTF8);
            // Replaces the text/plain content type that StringContent sets by default.
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            using var response = await TransferHttp.SendAsync(request);
            TransferResponse? dto = null;
            // The body is read whatever the status code, so that an error code such as
            // insufficient_funds can steer the switch below.
            try { dto = JsonSerializer.Deserialize<TransferResponse>(await response.Content.ReadAsStringAsync()); }
            catch (JsonException) { /* empty or non-JSON body: classify on the status code alone */ }

            // Arm order matters because the guarded 422 arm must come before the plain one. A 422
            // with error "insufficient_funds" maps to Insufficient, and any other 422 maps to
            // Rejected. A 200 whose status is not "completed" falls through to Unknown, as does
            // any unlisted code such as 500.
            var outcome = (int)response.StatusCode switch
            {
                200 when dto?.Status == "completed" => PortalTransferOutcome.Completed,
                202                                 => PortalTransferOutcome.Processing,
                401                                 => PortalTransferOutcome.Unauthorized,
                403                                 => PortalTransferOutcome.Banned,
                409                                 => PortalTransferOutcome.NoCharacter,
                422 when dto?.Error == "insufficient_funds" => PortalTransferOutcome.Insufficient,
                422                                 => PortalTransferOutcome.Rejected,
                429                                 => PortalTransferOutcome.RateLimited,
                503                                 => PortalTransferOutcome.Unavailable,
                _                                   => PortalTransferOutcome.Unknown,
            };

            // The error, balance and gameAmount pass through for every outcome, and each is null
            // when the body was missing or unparsable.
            return new PortalTransferResult(outcome, dto?.Error, dto?.Balance, dto?.GameAmount);
        }
        catch
        {
            // A timeout or network failure also lands here, so callers cannot tell it apart from
            // an unlisted status code.
            return new PortalTransferResult(PortalTransferOutcome.Unknown);
        }
    }

    // The current balance snapshot, or null on any failure.
    public static async Task<PortalBalance?> FetchBalanceAsync(string portalUrl, string accessToken)
    {
        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Get, portalUrl.TrimEnd('/') + "/api/v1/hub/balance");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            using var response = await Http.SendAsync(request);
            if (!response.IsSuccessStatusCode) return null;

            var dto = JsonSerializer.Deserialize<BalanceResponse>(
                await response.Content.ReadAsStringAsync());
            if (dto is null) return null;

            // A missing wallets array becomes an empty list. Fields missing from a wallet default
            // to "" and 0 through WalletDto's initializers.
            var wallets = (dto.Wallets ?? [])
                .Select(w => new PortalWallet(w.Code, w.Name, w.Balance))
                .ToList();
            // A missing topupUrl becomes an empty string rather than null.
            return new PortalBalance(dto.Registered, wallets, dto.TopUpUrl ?? "");
        }
        catch
        {
            return null;
        }
    }

    private sealed class BalanceResponse
    {
        [JsonPropertyName("registered")] public bool Registered { get; set; }
        [JsonPropertyName("wallets")]    public List<WalletDto>? Wallets { get; set; }
        [JsonPropertyName("topupUrl")]   public string? TopUpUrl { get; set; }
    }

    private sealed class WalletDto
    {
        [JsonPropertyName("code")]    public string Code    { get; set; } = "";
        [JsonPropertyName("name")]    public string Name    { get; set; } = "";
        [JsonPropertyName("balance")] public long   Balance { get; set; }
    }
}
