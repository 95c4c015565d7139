namespace Hub.Tests;

/// <summary>
/// The portal's balance, transfer, store and inventory, which the window calls with a launch code,
/// and the coupon wallet. Each test signs in a player of its own, who starts with 1000 gold and 300 coupons.
/// </summary>
public class MoneyTests
{
    [Fact]
    public async Task Portal_gold_moves_to_a_game_server()
    {
        var hub = await StandIn.Get();
        // The portal gets the launch code for Fenix, the default game, and not the account token.
        var token = await hub.CodeAsync((await hub.SignInAsync("Eve")).AccessToken);
        Assert.Equal(1000, (await PortalClient.FetchBalanceAsync(hub.PortalUrl, token))!.Gold);
        var target = (await PortalClient.FetchTransferOptionsAsync(hub.PortalUrl, token))!.Targets[0];
        var moved = await PortalClient.TransferAsync(hub.PortalUrl, token, target, 300);
        // Moving 300 leaves 1000 - 300 = 700 gold, and the game receives 300 times the target's
        // rate, cast to long.
        Assert.Equal((PortalTransferOutcome.Completed, 700L, (long)(300 * target.Rate)), (moved.Outcome, moved.Balance, moved.GameAmount));
        Assert.Equal(700, (await PortalClient.FetchBalanceAsync(hub.PortalUrl, token))!.Gold);
    }

    [Fact]
    public async Task Store_purchase_is_charged_once_per_request_key_and_the_item_can_be_sent()
    {
        var hub = await StandIn.Get();
        var token = await hub.CodeAsync((await hub.SignInAsync("Gus")).AccessToken);
        var store = await PortalStoreClient.FetchStoreAsync(hub.PortalUrl, token);
        // Names are localized first, so that the English name can pick out the chest.
        ItemLocale.Apply(store, "en");
        var chest = store!.Stores.SelectMany(s => s.Items).Single(p => p.Name == "Small chest");
        var price = chest.Prices.Single();
        var key = Guid.NewGuid();
        var server = chest.Servers[0].Code;
        var bought = await PortalStoreClient.PurchaseAsync(hub.PortalUrl, token, chest.Id, price.Currency, server, 2, key);
        // Quantity 2 costs twice the price; a price of 50, for example, would leave 900.
        Assert.Equal((PortalStoreOutcome.Ok, 1000 - 2 * price.Price), (bought.Outcome, bought.Balance));
        // A retry with the same request key returns the first purchase's item and balance, and the
        // fresh balance below shows that nothing was charged twice.
        var again = await PortalStoreClient.PurchaseAsync(hub.PortalUrl, token, chest.Id, price.Currency, server, 2, key);
        Assert.Equal((PortalStoreOutcome.Ok, bought.ItemId, bought.Balance), (again.Outcome, again.ItemId, again.Balance));
        Assert.Equal(bought.Balance, (await PortalClient.FetchBalanceAsync(hub.PortalUrl, token))!.Gold);

        // The two chests are expected as one inventory entry, tied to the server they were bought
        // for.
        var item = Assert.Single((await PortalStoreClient.FetchInventoryAsync(hub.PortalUrl, token))!.Items);
        Assert.Equal((bought.ItemId, "active", server), (item.Id, item.Status, item.Server));
        // Sent without a server, as the store does right after a purchase: it goes where it was bought for.
        var sent = await PortalStoreClient.SendAsync(hub.PortalUrl, token, [item.Id]);
        Assert.Equal((PortalStoreOutcome.Ok, 1), (sent.Outcome, sent.Queued));
        // A second send of the same item is refused as AlreadySent, and the item's status turns
        // from active to sent.
        Assert.Equal(PortalStoreOutcome.AlreadySent, (await PortalStoreClient.SendAsync(hub.PortalUrl, token, [item.Id])).Outcome);
        Assert.Equal("sent", (await PortalStoreClient.FetchInventoryAsync(hub.PortalUrl, token))!.Items.Single().Status);
    }

    [Fact]
    public async Task Portal_refusals_map_to_their_outcomes_and_charge_nothing()
    {
        var hub = await StandIn.Get();
        var token = await hub.CodeAsync((await hub.SignInAsync("Finn")).AccessToken);
        // A banned player gets no launch code, and the window sends the account token instead.
        var outlaw = (await hub.SignInAsync("Outlaw")).AccessToken;
        var targets = (await PortalClient.FetchTransferOptionsAsync(hub.PortalUrl, token))!.Targets;
        var (first, second) = (targets[0], targets[1]);
        // Both helpers reduce the result to its outcome; t.Result rethrows a failed call wrapped
        // in an AggregateException.
        Task<PortalTransferOutcome> Transfer(string who, PortalTransferTarget to, long amount)
            => PortalClient.TransferAsync(hub.PortalUrl, who, to, amount).ContinueWith(t => t.Result.Outcome);
        // 1001 is one more than the starting 1000 gold.
        Assert.Equal(PortalTransferOutcome.Insufficient, await Transfer(token, first, 1001));
        // This is one below the target's minimum amount.
        Assert.Equal(PortalTransferOutcome.Rejected, await Transfer(token, first, first.Min - 1));
        // The fresh player has no character on the second target.
        Assert.Equal(PortalTransferOutcome.NoCharacter, await Transfer(token, second, 100));
        Assert.Equal(PortalTransferOutcome.Banned, await Transfer(outlaw, first, 100));
        Assert.Equal(PortalTransferOutcome.Unauthorized, await Transfer("stale-token", first, 100));

        var products = (await PortalStoreClient.FetchStoreAsync(hub.PortalUrl, token))!.Stores.SelectMany(s => s.Items).ToList();
        var dear = products.MaxBy(p => p.Prices[0].Price)!;
        Task<PortalStoreOutcome> Buy(string who, int id, string currency, int quantity = 1)
            => PortalStoreClient.PurchaseAsync(hub.PortalUrl, who, id, currency, null, quantity, Guid.NewGuid()).ContinueWith(t => t.Result.Outcome);
        Assert.Equal(PortalStoreOutcome.Insufficient, await Buy(token, dear.Id, dear.Prices[0].Currency));
        // The store's drawer sends up to 1000 at once; so many of the cheapest cost more than the player has.
        var cheap = products.MinBy(p => p.Prices[0].Price)!;
        Assert.Equal(PortalStoreOutcome.Insufficient, await Buy(token, cheap.Id, cheap.Prices[0].Currency, 1000));
        // An unknown currency is Rejected, while an unknown product id or inventory id is
        // NotFound.
        Assert.Equal(PortalStoreOutcome.Rejected, await Buy(token, dear.Id, "rubies"));
        Assert.Equal(PortalStoreOutcome.NotFound, await Buy(token, 999, "gold"));
        Assert.Equal(PortalStoreOutcome.Banned, await Buy(outlaw, dear.Id, dear.Prices[0].Currency));
        Assert.Equal(PortalStoreOutcome.Unauthorized, await Buy("stale-token", dear.Id, dear.Prices[0].Currency));
        Assert.Equal(PortalStoreOutcome.NotFound, (await PortalStoreClient.SendAsync(hub.PortalUrl, token, ["inv-0"])).Outcome);

        // None of the refusals above moved any gold, and a balance fetch with a bad token gives
        // null rather than throwing.
        Assert.Equal(1000, (await PortalClient.FetchBalanceAsync(hub.PortalUrl, token))!.Gold);
        Assert.Null(await PortalClient.FetchBalanceAsync(hub.PortalUrl, "stale-token"));
    }

    [Fact]
    public async Task Wallet_buys_for_a_game_once_per_request_key_and_a_top_up_stays_unpaid()
    {
        var hub = await StandIn.Get();
        // The wallet takes the account token directly, with no launch code.
        var token = (await hub.SignInAsync("Hana")).AccessToken;
        var wallet = await WalletClient.FetchAsync(token);
        Assert.Equal(300, wallet!.Balance);
        Assert.True(wallet.CanTransfer && wallet.CanBuy);
        Assert.Equal(["ninjawars", "chibireborn", "chibireborn-test"], wallet.Games!);

        var key = Guid.NewGuid();
        // Spending 50 of the 300 coupons leaves 250, and the retry with the same key reports 250
        // again instead of 200.
        var bought = await WalletClient.TransferToGameAsync(token, "chibireborn", 50, key);
        Assert.Equal((TransferOutcome.Credited, (int?)250), (bought.Outcome, bought.Balance));
        Assert.Equal(250, (await WalletClient.TransferToGameAsync(token, "chibireborn", 50, key)).Balance);
        var server = Assert.Single(wallet.Servers);
        // The wallet's single server takes 20 more, so 250 - 20 = 230.
        Assert.Equal((int?)230, (await WalletClient.TransferAsync(token, server.Id, 20, Guid.NewGuid())).Balance);
        // 1000 exceeds 230, so the refusal reports the balance unchanged.
        var refused = await WalletClient.TransferAsync(token, server.Id, 1000, Guid.NewGuid());
        Assert.Equal((TransferOutcome.Insufficient, (int?)230), (refused.Outcome, refused.Balance));
        Assert.Equal(TransferOutcome.Rejected, (await WalletClient.TransferToGameAsync(token, "no-such-game", 1, Guid.NewGuid())).Outcome);
        Assert.Equal(TransferOutcome.Unauthorized, (await WalletClient.TransferAsync("stale-token", server.Id, 1, Guid.NewGuid())).Outcome);

        // A top-up order comes back created with an https redirect, and fetching the wallet with
        // its id shows it still created and the balance still 230, since nothing was paid.
        var order = await WalletClient.CreateOrderAsync(token, wallet.Packages![0].Id, "en");
        Assert.Equal("created", order.Status);
        Assert.StartsWith("https://", order.RedirectUrl);
        var after = await WalletClient.FetchAsync(token, order.OrderId);
        Assert.Equal(("created", 230), (after!.OrderStatus, after.Balance));
        // A bad token gives the status string "unauthorized" rather than an exception.
        Assert.Equal("unauthorized", (await WalletClient.CreateOrderAsync("stale-token", wallet.Packages[0].Id, "en")).Status);
    }
}
