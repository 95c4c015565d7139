/*
 * The wallet state that the title bar, the currency drawer and the game wallet panels share: the
 * H-coin balance and packages of the coupon wallet (WalletClient, with the hub account's token),
 * the portal's gold and silver (PortalClient, with the portal token), and this session's history.
 * Every operation goes through the clients and raises Changed when it ends.
 */
using System.Globalization;
using Hub.Core.Services;

namespace Hub.Wpf;

internal sealed class HubCurrencyState
{
    /// <summary>The amounts a wallet panel offers as chips.</summary>
    public static readonly long[] Amounts = [100, 250, 500, 1000, 2500];

    private static readonly NumberFormatInfo Grouping = new() { NumberGroupSeparator = "\u00A0", NumberDecimalDigits = 0 };

    private readonly Func<Task<string?>> _accountToken;
    private readonly Func<Task<string?>> _portalToken;
    private readonly Func<string?> _portalUrl;
    private readonly Func<string, string, string, string> _l;
    private readonly List<CurrencyHistoryItem> _history = [];
    /// <summary>Request keys already in the history, so a retried purchase is listed once.</summary>
    private readonly HashSet<Guid> _recorded = [];
    private WalletState? _wallet;

    public HubCurrencyState(Func<Task<string?>> accountToken, Func<Task<string?>> portalToken,
        Func<string?> portalUrl, Func<string, string, string, string> localize)
    {
        _accountToken = accountToken;
        _portalToken = portalToken;
        _portalUrl = portalUrl;
        _l = localize;
    }

    public event Action? Changed;

    /// <summary>The coupon wallet's balance; null while unknown.</summary>
    public long? HCoin => _wallet?.Balance;
    public long? PortalGold { get; private set; }
    public long? PortalSilver { get; private set; }
    public bool SignedIn { get; private set; }
    public IReadOnlyList<WalletPackage> Packages => _wallet?.Packages ?? [];
    public bool CanTopUp => _wallet?.CanBuy == true;
    public bool CanBuyNinjaWars => _wallet?.Games?.Contains("ninjawars") == true;

    /// <summary>The wallet's game id of Chibi Reborn: "chibireborn", or "chibireborn-test" for testers.</summary>
    public string RebornWalletGame { get; set; } = "chibireborn";

    /// <summary>"—" for an unknown amount, else the number with its thousands grouped.</summary>
    public static string Format(long? amount) => amount is { } n ? n.ToString("N0", Grouping) : "—";

    /// <summary>The games whose page shows a wallet panel.</summary>
    public static bool HasWallet(string key) => key is "Fenix" or "NinjaWars" or "ChibiReborn";

    /// <summary>Portal gold goes to this game only.</summary>
    public static bool HasPortal(string key) => key == "Fenix";

    public bool CanBuy(string key) => SignedIn && _wallet is { } wallet && key switch
    {
        "NinjaWars" => CanBuyNinjaWars,
        "ChibiReborn" => wallet.Games?.Contains(RebornWalletGame) == true,
        _ => wallet.CanTransfer,
    };

    /// <summary>This session's operations for the game, newest first.</summary>
    public IReadOnlyList<CurrencyHistoryItem> History(string key) =>
        _history.Where(h => h.Key == key).OrderByDescending(h => h.When).ToList();

    public void SetPortal(bool signedIn, long? gold, long? silver)
    {
        SignedIn = signedIn;
        PortalGold = gold;
        PortalSilver = silver;
        Changed?.Invoke();
    }

    public async Task RefreshWalletAsync()
    {
        var token = await _accountToken();
        // A failed fetch keeps the last known wallet; signing out forgets it.
        if (token is null) _wallet = null;
        else if (await WalletClient.FetchAsync(token) is { } wallet) _wallet = wallet;
        Changed?.Invoke();
    }

    /// <summary>
    /// Spends H-coin on the game's currency at 1:1. The request key makes a retry of the same
    /// purchase count once.
    /// </summary>
    public async Task<CurrencyOpResult> BuyAsync(string key, long amount, Guid requestKey)
    {
        var token = await _accountToken();
        TransferResult result;
        if (token is null) result = new TransferResult(TransferOutcome.Unauthorized, null, null);
        else if (key == "Fenix")
            result = _wallet?.Servers.FirstOrDefault() is { } server
                ? await WalletClient.TransferAsync(token, server.Id, (int)amount, requestKey)
                : new TransferResult(TransferOutcome.Rejected, null, "no_server");
        else
            result = await WalletClient.TransferToGameAsync(token,
                key == "NinjaWars" ? "ninjawars" : RebornWalletGame, (int)amount, requestKey);

        var op = result.Outcome switch
        {
            TransferOutcome.Credited => new CurrencyOpResult(CurrencyOpStatus.Success, "", amount),
            TransferOutcome.Pending => new CurrencyOpResult(CurrencyOpStatus.AlreadyProcessed,
                _l("Покупка принята и обрабатывается — валюта скоро придёт в игру.",
                   "The purchase is accepted and being processed — the currency will reach the game soon.",
                   "购买已受理，正在处理，货币将很快到账。"), amount),
            TransferOutcome.Insufficient => Failed(_l("Не хватает H-coin.", "Not enough H-coin.", "H-coin 不足。")),
            TransferOutcome.Returned => Failed(_l("Доставка в игру не удалась, H-coin возвращены.",
                "Delivery to the game failed, the H-coin were returned.", "发放到游戏失败，H-coin 已退回。")),
            TransferOutcome.Unauthorized => Failed(SignInFirst),
            TransferOutcome.Rejected => Failed(_l("Покупка отклонена", "The purchase was declined", "购买被拒绝")
                + (string.IsNullOrEmpty(result.ErrorCode) ? "." : ": " + result.ErrorCode)),
            _ => NoAnswer(),
        };
        if (result.Balance is { } balance && _wallet is not null) _wallet = _wallet with { Balance = balance };
        if (op.Status is CurrencyOpStatus.Success or CurrencyOpStatus.AlreadyProcessed && _recorded.Add(requestKey))
            _history.Add(new CurrencyHistoryItem(DateTime.Now, CurrencyHistoryKind.Purchase, amount, amount, key));
        Changed?.Invoke();
        return op;
    }

    /// <summary>The portal's gold target of the game, or the reason there is none.</summary>
    public async Task<(PortalTransferTarget? target, string error)> LoadTransferTargetAsync()
    {
        var token = await _portalToken();
        var url = _portalUrl();
        if (token is null || url is null)
            return (null, SignInFirst);
        var options = await PortalClient.FetchTransferOptionsAsync(url, token);
        if (options is null)
            return (null, _l("Портал сейчас недоступен.", "The portal is unavailable right now.", "门户暂时不可用。"));
        if (!options.Registered)
            return (null, _l("На портале нет аккаунта.", "There is no portal account.", "门户上没有账号。"));
        var target = options.Targets.FirstOrDefault(t => t.Currency == "gold") ?? options.Targets.FirstOrDefault();
        return target is null
            ? (null, _l("Перевод сейчас недоступен.", "Transfers are unavailable right now.", "暂时无法转入。"))
            : (target, "");
    }

    /// <summary>Moves portal gold into the game server of the target.</summary>
    public async Task<CurrencyOpResult> TransferPortalAsync(PortalTransferTarget target, long amount)
    {
        var token = await _portalToken();
        var url = _portalUrl();
        var result = token is null || url is null
            ? new PortalTransferResult(PortalTransferOutcome.Unauthorized)
            : await PortalClient.TransferAsync(url, token, target, amount);
        var got = result.GameAmount ?? amount;
        var op = result.Outcome switch
        {
            PortalTransferOutcome.Completed => new CurrencyOpResult(CurrencyOpStatus.Success, "", got),
            PortalTransferOutcome.Processing => new CurrencyOpResult(CurrencyOpStatus.AlreadyProcessed,
                _l("Перевод принят и обрабатывается — золото скоро придёт в игру.",
                   "The transfer is accepted and being processed — the gold will reach the game soon.",
                   "转入已受理，正在处理，金币将很快到账。"), got),
            PortalTransferOutcome.Insufficient => Failed(_l("На портале не хватает золота.", "Not enough gold on the portal.", "门户金币不足。")),
            PortalTransferOutcome.NoCharacter => Failed(_l("Сначала создайте персонажа на этом сервере.",
                "Create a character on this server first.", "请先在该服务器创建角色。")),
            PortalTransferOutcome.Banned => Failed(_l("Аккаунт заблокирован.", "The account is blocked.", "账号已被封禁。")),
            PortalTransferOutcome.Unauthorized => Failed(SignInFirst),
            PortalTransferOutcome.Rejected => Failed(_l("Перевод отклонён", "The transfer was declined", "转入被拒绝")
                + (string.IsNullOrEmpty(result.ErrorCode) ? "." : ": " + result.ErrorCode)),
            PortalTransferOutcome.RateLimited => Failed(_l("Слишком много попыток, подождите минуту.",
                "Too many attempts, wait a minute.", "尝试次数过多，请稍等一分钟。")),
            _ => NoAnswer(),
        };
        if (op.Status is CurrencyOpStatus.Success or CurrencyOpStatus.AlreadyProcessed)
        {
            PortalGold = result.Balance ?? PortalGold - amount;
            _history.Add(new CurrencyHistoryItem(DateTime.Now, CurrencyHistoryKind.Withdrawal, amount, got, "Fenix"));
        }
        Changed?.Invoke();
        return op;
    }

    /// <summary>Creates a payment order for an H-coin package; the url is its payment page.</summary>
    public async Task<(string? orderId, string? url, string error)> CreateTopUpOrderAsync(string packId, string locale)
    {
        var token = await _accountToken();
        var order = token is null
            ? new WalletOrderResult(null, null, "unauthorized")
            : await WalletClient.CreateOrderAsync(token, packId, locale);
        Changed?.Invoke();
        return order.Status switch
        {
            "created" => (order.OrderId, order.RedirectUrl, ""),
            "unauthorized" => (null, null, SignInFirst),
            _ => (null, null, _l("Пополнение сейчас недоступно", "Top-up is unavailable right now", "暂时无法充值") + " (" + order.Status + ")."),
        };
    }

    /// <summary>The order's status as the wallet reports it ("created", "paid", "refunded"), or null without an answer.</summary>
    public async Task<string?> CheckTopUpOrderAsync(string orderId)
    {
        var token = await _accountToken();
        var wallet = token is null ? null : await WalletClient.FetchAsync(token, orderId);
        if (wallet is not null) _wallet = wallet;
        Changed?.Invoke();
        return wallet?.OrderStatus;
    }

    private string SignInFirst => _l("Войдите в аккаунт Dalratro Hub.", "Sign in to your Dalratro Hub account.", "请登录 Dalratro Hub 账号。");

    private static CurrencyOpResult Failed(string message) => new(CurrencyOpStatus.Failed, message, 0);

    /// <summary>No answer: the operation may still have gone through, so a retry reuses its request key.</summary>
    private CurrencyOpResult NoAnswer() => new(CurrencyOpStatus.Unknown,
        _l("Нет ответа от сервиса. Повторите — дважды не спишется.",
           "No answer from the service. Try again — you won't be charged twice.",
           "服务无响应。请重试，不会重复扣款。"), 0);
}
