/*
 * The portal's money services: gold and silver balances, gold transfers to a game server where the
 * player has a character, the store (a purchase with a request key is charged once; the same key
 * again gets the first answer) and its inventory sent to game servers; and the coupon wallet with
 * its packages, transfers to a server or a game (again once per request key) and top-up orders.
 * Billing is a plain stand-in: an order is created with a payment address and stays unpaid.
 */

namespace HubServer;

/// <summary>A store item the player owns.</summary>
internal sealed class Item(string id, int product, long amount)
{
    public readonly string Id = id;
    public readonly int Product = product;
    public readonly long Amount = amount;
    public readonly DateTimeOffset Created = DateTimeOffset.UtcNow;
    public string Status = "active", Server = "";
    public DateTimeOffset? SentAt;
}

public sealed partial class HubStandIn
{
    /// <summary>Fenix's servers, which take portal gold and coupons: id, name, game gold per portal gold, limits.</summary>
    private static readonly (string Id, string Name, double Rate, long Min, long Max)[] GoldServers =
        [("fx-s1", "Fenix S1", 10, 10, 5000), ("fx-s2", "Fenix S2", 10, 10, 5000)];

    /// <summary>Games that take coupons without choosing a server (wallet game ids).</summary>
    private static readonly string[] CouponGames = ["ninjawars", "chibireborn", "chibireborn-test"];

    private static readonly (int Id, string Name, string En, string Currency, long Price)[] Products =
        [(101, "Малый сундук", "Small chest", "gold", 150), (102, "Драконий набор", "Dragon set", "gold", 1_000_000), (103, "Свиток", "Scroll", "silver", 20)];

    private static readonly (string Id, int Coupons, int Bonus, decimal Price)[] Packages = [("p100", 100, 0, 99m), ("p500", 500, 50, 449m)];

    private int _itemIds, _orderIds;

    private static object Wallets(Player me) => new[]
    {
        new { code = "gold", name = "Gold", balance = me.Gold }, new { code = "silver", name = "Silver", balance = me.Silver },
    };

    private static object ItemJson(Item item)
    {
        var product = Products.First(p => p.Id == item.Product);
        return new
        {
            id = item.Id, status = item.Status, server = item.Server,
            serverName = GoldServers.FirstOrDefault(s => s.Id == item.Server).Name, icon = $"{Portal}/store/icons/{product.Id}.png",
            amount = item.Amount, created = item.Created, name = product.Name, names = new { en = product.En },
            transfer = item.SentAt is { } at ? new { status = "completed", completedAt = at.ToString("O") } : null,
        };
    }

    private void MapMoney(WebApplication app)
    {
        app.MapGet("/api/v1/hub/balance", (HttpContext c) => Bearer(c, true) is not { } me ? Unauthorized()
            : Json(new { registered = true, wallets = Wallets(me), topupUrl = Portal + "/topup" }));

        app.MapGet("/api/v1/hub/transfer", (HttpContext c) => Bearer(c, true) is not { } me ? Unauthorized() : Json(new
        {
            registered = true,
            targets = GoldServers.Select(s => new { server = s.Id, serverName = s.Name, currency = "gold", rate = s.Rate, min = s.Min, max = s.Max, balance = me.Gold }),
        }));

        app.MapPost("/api/v1/hub/transfer", async (HttpContext c) =>
        {
            if (Bearer(c, true) is not { } me) return Unauthorized();
            var body = await BodyAsync(c);
            var amount = body["amount"]!.GetValue<long>();
            IResult Refuse(string error, int status) => Json(new { status = "failed", error, balance = me.Gold }, status);
            lock (_gate)
            {
                if (me.Banned) return Refuse("banned", 403);
                if (Str(body, "currency") != "gold" || GoldServers.FirstOrDefault(s => s.Id == Str(body, "server")) is not { Id: not null } server)
                    return Refuse("unknown_server", 422);
                if (!me.GameGold.ContainsKey(server.Id)) return Refuse("no_character", 409);
                if (amount < server.Min || amount > server.Max) return Refuse("amount_out_of_range", 422);
                if (amount > me.Gold) return Refuse("insufficient_funds", 422);
                var gameAmount = (long)(amount * server.Rate);
                me.Gold -= amount;
                me.GameGold[server.Id] += gameAmount;
                return Json(new { status = "completed", balance = me.Gold, gameAmount });
            }
        });

        app.MapGet("/api/v1/hub/store", (HttpContext c) => Bearer(c, true) is not { } me ? Unauthorized() : Json(new
        {
            registered = true, wallets = Wallets(me),
            stores = new[]
            {
                new
                {
                    code = "main", name = "Магазин",
                    items = Products.Select(p => new
                    {
                        id = p.Id, name = p.Name, names = new { en = p.En }, description = p.Name, icon = $"{Portal}/store/icons/{p.Id}.png",
                        categories = new[] { "items" }, prices = new[] { new { currency = p.Currency, price = p.Price, name = p.Currency } },
                        servers = GoldServers.Select(s => new { code = s.Id, name = s.Name }), set = Array.Empty<object>(),
                    }),
                },
            },
        }));

        app.MapGet("/api/v1/hub/inventory", (HttpContext c) => Bearer(c, true) is not { } me ? Unauthorized()
            : Json(new { registered = true, items = me.Inventory.Select(ItemJson).ToList() }));

        // The store's drawer buys 1 to 1000 at once.
        app.MapPost("/api/v1/hub/store/purchase", async (HttpContext c) =>
        {
            if (Bearer(c, true) is not { } me) return Unauthorized();
            var body = await BodyAsync(c);
            var id = body["item"]!.GetValue<int>();
            var quantity = body["quantity"]?.GetValue<int>() ?? 1;
            var key = Str(body, "requestKey") ?? throw new FormatException("request key");
            var server = Str(body, "server");
            lock (_gate)
            {
                if (me.Purchases.TryGetValue(key, out var earlier)) return Json(earlier.Body, earlier.Status);
                (int, object) Answer(int status, object reply) => me.Purchases[key] = (status, reply);
                var (status, reply) = me.Banned ? Answer(403, new { status = "failed", error = "banned" })
                    : Products.FirstOrDefault(p => p.Id == id) is not { Id: > 0 } product ? Answer(404, new { status = "failed", error = "not_found" })
                    : Str(body, "currency") is { } currency && currency != product.Currency || quantity is < 1 or > 1000
                      || server != null && !GoldServers.Any(s => s.Id == server)
                        ? Answer(422, new { status = "failed", error = "invalid_request" })
                    : product.Price * quantity > (product.Currency == "gold" ? me.Gold : me.Silver)
                        ? Answer(422, new { status = "failed", error = "insufficient_funds", message = "Not enough " + product.Currency })
                    : Answer(200, Buy(me, product.Id, product.Currency, product.Price * quantity, quantity, server));
                return Json(reply, status);
            }
        });

        // Without a server each item goes to the server chosen when it was bought.
        app.MapPost("/api/v1/hub/inventory/send", async (HttpContext c) =>
        {
            if (Bearer(c, true) is not { } me) return Unauthorized();
            var body = await BodyAsync(c);
            var ids = body["items"]!.AsArray().Select(i => i!.GetValue<string>()).ToList();
            var server = Str(body, "server");
            lock (_gate)
            {
                if (me.Banned) return Json(new { status = "failed", error = "banned" }, 403);
                var items = ids.Select(i => me.Inventory.FirstOrDefault(x => x.Id == i)).ToList();
                if (items.Count == 0 || items.Any(i => i == null)) return Json(new { status = "failed", error = "not_found" }, 404);
                if (items.Any(i => i!.Status != "active")) return Json(new { status = "failed", error = "already_sent" }, 409);
                if (items.Any(i => !GoldServers.Any(s => s.Id == (server ?? i!.Server)))) return Json(new { status = "failed", error = "unknown_server" }, 422);
                foreach (var item in items)
                {
                    item!.Status = "sent";
                    item.Server = server ?? item.Server;
                    item.SentAt = DateTimeOffset.UtcNow;
                }
                return Json(new { status = "ok", queued = items.Count });
            }
        });

        app.MapGet("/api/wallet", (HttpContext c) =>
        {
            if (Bearer(c) is not { } me) return Unauthorized();
            var order = c.Request.Query["order"].ToString();
            lock (_gate)
                return Json(new
                {
                    wallet = new
                    {
                        balance = me.Coupons, canTransfer = true, canBuy = !me.Banned,
                        servers = GoldServers.Take(1).Select(s => new { id = s.Id, name = s.Name, game = "chibininja" }),
                        packages = Packages.Select(p => new { id = p.Id, coupons = p.Coupons, bonusCoupons = p.Bonus, price = p.Price, currency = "RUB" }),
                        order = me.Orders.TryGetValue(order, out var status) ? new { status } : null,
                        games = CouponGames.Select(id => new { id, servers = Array.Empty<object>() }),
                    },
                });
        });

        app.MapPost("/api/wallet/orders", async (HttpContext c) =>
        {
            if (Bearer(c) is not { } me) return Unauthorized();
            var package = Str(await BodyAsync(c), "packageId");
            if (!Packages.Any(p => p.Id == package)) return Json(new { status = "unknown_package" }, 422);
            if (me.Banned) return Json(new { status = "forbidden" }, 403);
            lock (_gate)
            {
                var id = "ord-" + ++_orderIds;
                me.Orders[id] = "created";
                return Json(new { orderId = id, redirectUrl = Portal + "/pay/" + id, status = "created" }, 201);
            }
        });

        // {server, coupons, requestKey} or {coupons, game, requestKey, server: null}.
        app.MapPost("/api/wallet/transfers", async (HttpContext c) =>
        {
            if (Bearer(c) is not { } me) return Unauthorized();
            var body = await BodyAsync(c);
            var coupons = body["coupons"]!.GetValue<int>();
            var key = Str(body, "requestKey") ?? throw new FormatException("request key");
            var target = Str(body, "server") is { } server ? (server == GoldServers[0].Id ? server : null)
                : CouponGames.FirstOrDefault(g => g == Str(body, "game"));
            lock (_gate)
            {
                if (me.Transfers.TryGetValue(key, out var earlier)) return Json(earlier.Body, earlier.Status);
                (int Status, object Body) answer = target == null ? (422, new { status = "unknown_target" })
                    : coupons < 1 ? (422, new { status = "invalid_amount" })
                    : coupons > me.Coupons ? (409, new { status = "insufficient_balance", balance = me.Coupons })
                    : (200, Move(me, coupons));
                me.Transfers[key] = answer;
                return Json(answer.Body, answer.Status);
            }
        });
    }

    private object Buy(Player me, int product, string currency, long price, int quantity, string? server)
    {
        if (currency == "gold") me.Gold -= price;
        else me.Silver -= price;
        var item = new Item("inv-" + ++_itemIds, product, quantity) { Server = server ?? "" };
        me.Inventory.Add(item);
        return new { status = "ok", item = item.Id, balance = currency == "gold" ? me.Gold : me.Silver };
    }

    private static object Move(Player me, int coupons)
    {
        me.Coupons -= coupons;
        return new { status = "ok", balance = me.Coupons, transfer = new { status = "credited" } };
    }
}
