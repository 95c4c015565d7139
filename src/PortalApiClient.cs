/*
 * Records describing portal wallet balances and transfer options.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Hub;

internal sealed record PortalWallet(string Code, string Name, long Balance);

internal sealed record PortalBalance(bool Registered, IReadOnlyList<PortalWallet> Wallets, string TopUpUrl)
{
    /// <summary>
    /// Null when no wallet has code "gold"; the first match wins.
    /// </summary>
    public long? Gold => Wallets.FirstOrDefault(w => w.Code == "gold")?.Balance;
}

internal sealed record PortalTransferOptions(bool Registered, IReadOnlyList<PortalTransferTarget> Targets);
