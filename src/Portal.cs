/*
 * Data shapes for the account portal: wallet balances with a top-up link, transfer targets read
 * from JSON by their listed property names, and the outcome of a transfer with an error code and
 * the amounts it returns.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Hub;

internal sealed record PortalWallet(string Code, string Name, long Balance);
internal sealed record PortalBalance(bool Registered, IReadOnlyList<PortalWallet> Wallets, string TopUpUrl)
{
    /// <summary>
    /// Null when no wallet has the code "gold", which is not the same as a zero balance.
    /// </summary>
    public long? Gold => Wallets.FirstOrDefault(w => w.Code == "gold")?.Balance;
}

internal sealed class PortalTransferTarget
{
    [JsonPropertyName("server")]     public string Server { get; set; } = "";
    [JsonPropertyName("serverName")] public string ServerName { get; set; } = "";
    [JsonPropertyName("currency")]   public string Currency { get; set; } = "";
    /// <summary>
    /// Stays at 1 when the JSON has no "rate" field. Min, Max and Balance default to 0.
    /// </summary>
    [JsonPropertyName("rate")]       public double Rate { get; set; } = 1;
    [JsonPropertyName("min")]        public long Min { get; set; }
    [JsonPropertyName("max")]        public long Max { get; set; }
    [JsonPropertyName("balance")]    public long Balance { get; set; }
}

internal sealed record PortalTransferOptions(bool Registered, IReadOnlyList<PortalTransferTarget> Targets);
// The record the clients build stands in PortalClient.cs, with its optional fields.
#if PORTAL_TRANSFER_RESULT_V1
internal sealed record PortalTransferResult(
    PortalTransferOutcome Outcome, string ErrorCode, long? Balance, long? GameAmount);
#endif
