/*
 * Declares the records FetchAsync fills: a transfer target server, a purchasable coupon package,
 * and the wallet state with balance, flags, lists and order status.
 */
using System.Net.Http;
using System.Text.Json;

namespace Hub;

internal sealed record WalletServer(string Id, string Name);

internal sealed record WalletPackage(string Id, int Coupons, int Bonus, decimal Price, string Currency);

internal sealed record WalletState(
    int Balance,
    bool CanTransfer,
    IReadOnlyList<WalletServer> Servers,
    bool CanBuy = false,
    IReadOnlyList<WalletPackage>? Packages = null,
    string? OrderStatus = null,
    IReadOnlyList<string>? Games = null);
