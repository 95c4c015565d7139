/*
 * Tests window-side logic that needs no window: the game catalogue from the site and its cached
 * copy, HubCurrencyState as the shared wallet and portal state, and CurrencyText's wording.
 * HubCurrencyState takes four delegates, for the account token, the launch code, the portal
 * address and a text lookup. The tests pass a lookup that returns its English argument, so
 * messages compare as English.
 */
using Hub.Core;
using Hub.Core.Services;
using Hub.Wpf;
using Hub.Wpf.Views;

namespace Hub.Tests;

/// <summary>The window side's logic that runs without a window: the catalogue, the shared wallet state, currency wording.</summary>
public class ViewLogicTests
{
    [Fact]
    public async Task Catalogue_comes_from_the_site_and_from_its_cached_copy()
    {
        // This is awaited only so that the proxy and certificate are in place before the refresh
        // reaches the site.
        await StandIn.Get();
        await HubContent.RefreshAsync();
        Assert.True(HubContent.Loaded);
        Assert.True(HubContent.IsShown("ChibiReborn"));
        Assert.False(HubContent.IsShown("Starfall"));
        Assert.Equal(["chibireborn"], HubContent.Slugs("ChibiReborn"));
        Assert.Equal("open_test", HubContent.Game("ChibiReborn")!.Stage);
        // "zh" reads the site's "zh-Hans" copy; a language the site lacks falls back to English.
        Assert.Equal("Chibi Reborn tagline (zh-Hans)", HubContent.Text("ChibiReborn", "zh")!.Tagline);
        Assert.Equal("Chibi Reborn: about (en)", HubContent.About("ChibiReborn", "vi"));
        Assert.Equal("Chibi Reborn (RU)", HubContent.Name("ChibiReborn", "ru"));
        // The first image address is accepted and the one on another host is refused.
        Assert.True(HubContent.Allowed("https://cdn.portal.example/a.png"));
        Assert.False(HubContent.Allowed("https://elsewhere.example/a.png"));

        // A start without the site reads the copy the last refresh left, and a refresh replaces
        // it and says so.
        var cache = Path.Combine(HubDataPaths.Local, "HubContent", "catalog.json");
        // The real cache is kept to compare against after the last refresh.
        var saved = File.ReadAllText(cache);
        // A minimal catalogue holds Fenix alone at order 7, so once it is loaded ChibiReborn is no
        // longer shown.
        File.WriteAllText(cache, """{"games":[{"key":"Fenix","order":7}]}""");
        HubContent.LoadCached();
        Assert.Equal(7, HubContent.Order("Fenix"));
        Assert.False(HubContent.IsShown("ChibiReborn"));
        var changed = 0;
        // The handler is subscribed after LoadCached, so the count holds only the refresh, which
        // must fire it once.
        HubContent.Changed += () => changed++;
        await HubContent.RefreshAsync();
        Assert.Equal((1, true), (changed, HubContent.IsShown("ChibiReborn")));
        // The refresh writes the cache back exactly as the first refresh left it.
        Assert.Equal(saved, File.ReadAllText(cache));
    }

    [Fact]
    public async Task Wallet_state_lists_a_retried_purchase_once_and_follows_the_balances()
    {
        var hub = await StandIn.Get();
        var token = (await hub.SignInAsync("Mira")).AccessToken;
        var state = new HubCurrencyState(() => Task.FromResult<string?>(token), async () => await hub.CodeAsync(token),
            () => hub.PortalUrl, (_, en, _) => en);
        state.SetPortal(true, 1000, 500);
        await state.RefreshWalletAsync();
        Assert.True(state.CanBuy("NinjaWars") && state.CanBuy("Fenix"));
        long? seen = null;
        // Records HCoin each time the state reports a change.
        state.Changed += () => seen = state.HCoin;

        // The same request key twice is one purchase in the history; Fenix buys through the wallet's server.
        var key = Guid.NewGuid();
        await state.BuyAsync("NinjaWars", 100, key);
        await state.BuyAsync("NinjaWars", 100, key);
        Assert.Single(state.History("NinjaWars"));
        Assert.Equal(CurrencyOpStatus.Success, (await state.BuyAsync("Fenix", 50, Guid.NewGuid())).Status);
        // The wallet starts at 300 coupons, so 300 - 100 (NinjaWars, charged once) - 50 (Fenix) =
        // 150.
        Assert.Equal(150, seen);
        var refused = await state.BuyAsync("Fenix", 5000, Guid.NewGuid());
        // 5000 exceeds 150, so the buy fails with the English message and HCoin stays at 150.
        Assert.Equal((CurrencyOpStatus.Failed, "Not enough H-coin.", 150L), (refused.Status, refused.Message, state.HCoin!.Value));

        var (target, _) = await state.LoadTransferTargetAsync();
        Assert.Equal("gold", target!.Currency);
        // Moving 300 of the portal's 1000 gold leaves 700, and the Fenix history gets exactly one
        // withdrawal.
        await state.TransferPortalAsync(target, 300);
        Assert.Equal(700, state.PortalGold);
        Assert.Equal(CurrencyHistoryKind.Withdrawal, Assert.Single(state.History("Fenix"), h => h.Kind == CurrencyHistoryKind.Withdrawal).Kind);
    }

    [Fact]
    public async Task Wallet_state_asks_for_a_sign_in_without_a_token_and_reports_no_answer_as_unknown()
    {
        var state = new HubCurrencyState(() => Task.FromResult<string?>(null), () => Task.FromResult<string?>(null),
            () => null, (_, en, _) => en);
        // With no token the buy fails, and loading the transfer target returns the sign-in message
        // as its error.
        Assert.Equal(CurrencyOpStatus.Failed, (await state.BuyAsync("NinjaWars", 100, Guid.NewGuid())).Status);
        Assert.Equal("Sign in to your Dalratro Hub account.", (await state.LoadTransferTargetAsync()).error);

        var hub = await StandIn.Get();
        // The offline state's portal address is on the reserved .invalid domain, so no server
        // answers it, while the target comes from a working state.
        var offline = new HubCurrencyState(() => Task.FromResult<string?>(hub.Player.AccessToken),
            () => Task.FromResult<string?>(hub.Player.AccessToken), () => "https://unreachable.invalid", (_, en, _) => en);
        var (target, _) = await new HubCurrencyState(() => Task.FromResult<string?>(hub.Player.AccessToken),
            async () => await hub.CodeAsync(hub.Player.AccessToken), () => hub.PortalUrl, (_, en, _) => en).LoadTransferTargetAsync();
        // With no answer the transfer's outcome cannot be known, so it is Unknown rather than
        // Failed.
        Assert.Equal(CurrencyOpStatus.Unknown, (await offline.TransferPortalAsync(target!, 10)).Status);
    }

    [Fact]
    public void Currency_wording_groups_digits_and_names_each_games_currency()
    {
        // Null shows as a dash, Format groups thousands with no-break spaces (U+00A0), and N(-5)
        // is just "-5".
        Assert.Equal(("—", "1\u00A0234\u00A0567", "-5"), (HubCurrencyState.Format(null), HubCurrencyState.Format(1234567), CurrencyText.N(-5)));
        var en = new CurrencyText("en");
        // English picks singular or plural, and each game names its own currency: coupons for
        // NinjaWars, gold for Fenix.
        Assert.Equal(("1 coupon", "2\u00A0500 coupons", "7 gold"), (en.Amount("NinjaWars", 1), en.Amount("NinjaWars", 2500), en.Amount("Fenix", 7)));
        var ru = new CurrencyText("ru");
        // Russian has three plural forms: 21 takes the one-form, 22 the few-form, and 11, though
        // it ends in 1, the many-form.
        Assert.Equal(("21 купон", "22 купона", "11 купонов"), (ru.Amount("NinjaWars", 21), ru.Amount("NinjaWars", 22), ru.Amount("NinjaWars", 11)));
        // History lines show day.month and 24-hour time, then wording by kind, and the with copy
        // changes only the kind.
        var purchase = new CurrencyHistoryItem(new DateTime(2026, 3, 5, 14, 7, 0), CurrencyHistoryKind.Purchase, 100, 100, "NinjaWars");
        Assert.Equal("05.03 14:07 · bought for 100 H-coin", en.HistoryLine(purchase));
        Assert.Equal("05.03 14:07 · transfer from the portal", en.HistoryLine(purchase with { Kind = CurrencyHistoryKind.Withdrawal }));
    }
}
