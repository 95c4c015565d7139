/*
 * Turns currency keys and amounts into localized wording, choosing among Russian, English and
 * Chinese by the locale fixed at construction. Each wording method builds all three strings and
 * passes them to L, which leaves the choice to HubText.Pick; numbers pass through N for thousands
 * separators. Keys are matched as exact, case-sensitive strings. Any key other than the two named
 * projects falls to the gold branch, so an unknown key is worded as gold rather than rejected.
 */
using System;

namespace Hub.Wpf.Views;

/// <summary>Localised wording for both in-game currencies, in one place.</summary>
internal sealed class CurrencyText
{
    /// <summary>
    /// The locale is read by every method and never changes, so another language needs a new
    /// instance.
    /// </summary>
    public CurrencyText(string locale) => Locale = locale;

    public string Locale { get; }

    /// <summary>The three hub shapes — Russian, English, and 中文.</summary>
    public string L(string ru, string en, string zh) => HubText.Pick(Locale, ru, en, zh);

    /// <summary>1,000-separated number.</summary>
    public static string N(long n) => HubCurrencyState.Format(n);

    /// <summary>
    /// Any unmatched key, not only the portal's, gets the localized third title.
    /// </summary>
    public string GameTitle(string key) => key switch
    {
        "NinjaWars" => "NinjaWars",
        "ChibiReborn" => "Chibi Reborn",
        _ => L("Феникс", "Phoenix", "凤凰"),
    };

    /// <summary>The header of a wallet card: the project's own currency, by display name.</summary>
    public string WalletLabel(string key)
    {
        // A display name from HubContent wins and is upper-cased with invariant rules, avoiding
        // culture-specific case mappings. A null name falls to a generic label for keys FromSite
        // accepts, and otherwise to a fixed per-key label.
        return (HubContent.Currency(key, Locale)?.ToUpperInvariant())
            ?? (HubContent.FromSite(key) ? L("ИГРОВАЯ ВАЛЮТА", "IN-GAME CURRENCY", "游戏货币") : key switch
            {
                "NinjaWars" => L("КУПОНЫ В NINJAWARS", "NINJAWARS COUPONS", "NINJAWARS 点券"),
                "ChibiReborn" => L("ЗОЛОТО CHIBI REBORN", "CHIBI REBORN GOLD", "CHIBI REBORN 金币"),
                _ => L("ЗОЛОТО CHIBININJA", "CHIBININJA GOLD", "CHIBININJA 金币"),
            });
    }

    /// <summary>An amount stated as it is counted in <paramref name="key"/>'s own currency.</summary>
    public string Amount(string key, long n) => key == "NinjaWars"
        ? L($"{N(n)} {Plural(n, "купон", "купона", "купонов")}", $"{N(n)} {(n == 1 ? "coupon" : "coupons")}", $"{N(n)} 点券")
        : L($"{N(n)} золота", $"{N(n)} gold", $"{N(n)} 金币");

    /// <summary>
    /// Picks the Russian noun form from the last one and two digits: 1 and 21 take one, 22 takes
    /// few, and 11, 12 and 25 take many. C# remainders keep the sign of n, so any negative amount
    /// takes the many form.
    /// </summary>
    private static string Plural(long n, string one, string few, string many)
    {
        var m10 = n % 10;
        var m100 = n % 100;
        // && binds tighter than ?:, and the m100 pattern excludes only 12 through 14. So few needs
        // a last digit of 2 to 4 outside the teens.
        return m10 == 1 && m100 != 11 ? one : m10 is >= 2 and <= 4 && m100 is < 12 or > 14 ? few : many;
    }

    /// <summary>
    /// The unit is a literal appended in every locale, not passed through L.
    /// </summary>
    public string HCoin(long n) => $"{N(n)} H-coin";

    /// <summary>Whose account the purchase lands on, and the trap of never having entered the target game.</summary>
    public string NinjaWarsAccountNote() => L(
        "Купоны придут на аккаунт NinjaWars, в который вы входите через Dalratro Hub. Если вы ещё ни разу не входили в NinjaWars, сначала зайдите в игру — иначе H-coin вернутся на баланс.",
        "Coupons go to the NinjaWars account you sign in to with Dalratro Hub. If you have never entered NinjaWars, enter the game first — otherwise the H-coin are returned.",
        "点券将发放到您通过 Dalratro Hub 登录的 NinjaWars 账号。如果您从未进入过 NinjaWars，请先进入游戏，否则 H-coin 将退回余额。");

    /// <summary>Same trap for Chibi Reborn, whose gold needs an existing character.</summary>
    public string RebornAccountNote() => L(
        "Золото придёт персонажу Chibi Reborn на аккаунте, в который вы входите через Dalratro Hub. Если вы ещё не входили в игру или не создали персонажа, сначала сделайте это — иначе H-coin вернутся на баланс.",
        "Gold goes to the Chibi Reborn character of the account you sign in to with Dalratro Hub. If you have not entered the game or created a character yet, do that first — otherwise the H-coin are returned.",
        "金币将发放到您通过 Dalratro Hub 登录的 Chibi Reborn 账号的角色。如果您尚未进入游戏或尚未创建角色，请先完成，否则 H-coin 将退回余额。");

    /// <summary>
    /// Every branch states a 1:1 rate. The default branch also covers unknown keys and adds the
    /// gold restriction.
    /// </summary>
    public string Rate(string key) => key switch
    {
        "NinjaWars" => L("Курс: 1 H-coin = 1 купон.", "Rate: 1 H-coin = 1 coupon.", "汇率：1 H-coin = 1 点券。"),
        "ChibiReborn" => L("Курс: 1 H-coin = 1 золото.", "Rate: 1 H-coin = 1 gold.", "汇率：1 H-coin = 1 金币。"),
        _ => L("Курс: 1 H-coin = 1 золото. Золото портала — только для ChibiNinja.", "Rate: 1 H-coin = 1 gold. Portal gold is for ChibiNinja only.", "汇率：1 H-coin = 1 金币。门户金币仅限 ChibiNinja。"),
    };

    /// <summary>
    /// The account note and the no-undo sentence are concatenated, so each appended text starts
    /// with a space. The default branch carries its whole warning, no-undo sentence included, in
    /// one string.
    /// </summary>
    public string BuyNote(string key) => key switch
    {
        "NinjaWars" => NinjaWarsAccountNote() + L(" Отменить покупку после подтверждения нельзя.", " The purchase can't be undone after confirmation.", " 确认后无法撤销购买。"),
        "ChibiReborn" => RebornAccountNote() + L(" Отменить покупку после подтверждения нельзя.", " The purchase can't be undone after confirmation.", " 确认后无法撤销购买。"),
        _ => L("Золото портала — только для ChibiNinja: перевод в игру и товары ChibiNinja в магазине; в купоны NinjaWars и в H-coin не меняется. В игре перевод засчитывается как пополнение (VIP, подарки за пополнение). Отменить покупку после подтверждения нельзя.",
               "Portal gold is for ChibiNinja only: transfer to the game and ChibiNinja items in the store; it can't be exchanged for NinjaWars coupons or H-coin. In the game the transfer counts as a top-up (VIP, top-up gifts). The purchase can't be undone after confirmation.",
               "门户金币仅限 ChibiNinja：可转入游戏或购买商店中的 ChibiNinja 商品；不能兑换为 NinjaWars 点券或 H-coin。在游戏中转入计为充值（VIP、充值礼包）。确认后无法撤销购买。"),
    };

    public string HistoryLine(CurrencyHistoryItem item)
    {
        // Only the Withdrawal kind reads as a transfer. Every other kind is worded as a purchase
        // showing item.Paid.
        var what = item.Kind == CurrencyHistoryKind.Withdrawal
            ? L("перевод с портала", "transfer from the portal", "从门户转入")
            : L($"куплено за H-coin {N(item.Paid)}", $"bought for {N(item.Paid)} H-coin", $"用 {N(item.Paid)} H-coin 购买");
        // The timestamp shows day and month, then 24-hour time with no year, joined to the wording
        // by a middle dot.
        return $"{item.When:dd.MM HH:mm} · {what}";
    }
}
