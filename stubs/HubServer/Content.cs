/*
 * What the launcher reads before and around sign-in: the client info, the game catalogue, news,
 * events and rewards, and the files it downloads (hub assets, media, catalogue art, news covers,
 * the Flash games' content and shell, the hub's own update). Every address handed out points at
 * the stand-in's host names. Images are blank one-colour PNGs; executables and game content are
 * dummy bytes that only their hashes describe.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HubServer;

internal sealed record GameDef(string Host, string Resource, string Client, string Title, string[] Slugs, string Kind,
    (string Id, string Name, string State)[] Servers);

/// <summary>
/// An event: its first goal gives a reward at each 20 of a player's points, five at most, and its
/// second ranks the players by their points.
/// </summary>
internal sealed record EventDef(string Code, string Project, string Status, int From, int To, string Server,
    string Kind, string Goal, string Prize, string Top, string TopPrize);

/// <summary>An event reward that a player earned; claiming sends it to the game server.</summary>
internal sealed class Reward(int id, EventDef ev, int step)
{
    public readonly int Id = id, Step = step;
    public readonly EventDef Event = ev;
    public readonly DateTimeOffset Earned = DateTimeOffset.UtcNow.AddDays(-1);
    public string Status = "available";
    public DateTimeOffset? Sent;
}

public sealed partial class HubStandIn
{
    private const string Launcher = "https://v0.launcher-host.example", Portal = "https://portal.example", HubSite = "https://hub.example";
    private const string HubUpdateVersion = "1.0.40";

    private static readonly Dictionary<string, GameDef> Games = new()
    {
        ["Fenix"] = new("fenix.example", "fenix", "hub-fenix", "Fenix", ["chibininja"], "flash", [("fx-s1", "Fenix S1", "open")]),
        ["NinjaWars"] = new("ninjawars.example", "ninjawars", "hub-ninjawars", "Ninja Wars", ["ninjawars"], "web",
            [("nw-s1", "Ninja Wars S1", "open"), ("nw-s2", "Ninja Wars S2", "technical")]),
        ["ChibiReborn"] = new("s1.reborn.example", "chibireborn", "hub-reborn", "Chibi Reborn", ["chibireborn"], "web", [("cr-1", "Reborn", "technical")]),
        ["Battlecards"] = new("battlecards.example", "battlecards", "hub-battlecards", "Battlecards", ["battlecards"], "installed", [("bc-1", "Battlecards", "open")]),
    };

    /// <summary>The 16 files of the hub's asset cache.</summary>
    private static readonly string[] AssetPaths =
    [
        "background/hub/bg.jpg", "background/projects/Fenix/bg.jpg", "background/projects/Fenix/hero.jpg",
        "background/projects/NinjaWars/bg.jpg", "background/projects/NinjaWars/hero.jpg", "logo/logo.png",
        "icons/projects/fenix.png", "icons/projects/ninjawars.png", "icons/sait.png", "icons/vk.png", "icons/telegram.png",
        "icons/yt.png", "icons/discord.png", "icons/coin.png", "icons/h-coin.png", "buttons/play.png",
    ];

    private static readonly string[] Languages = ["ru", "en", "zh-Hans"];

    private static readonly (string Id, string Slug, string Category, string[] Tags, string[] Games, string Title)[] News =
    [
        ("n1", "maintenance-window", "news", ["maintenance"], [], "Maintenance window"),
        ("n2", "ninjawars-patch-5-2", "patch", ["update"], ["ninjawars"], "Ninja Wars 5.2"),
        ("n3", "reborn-spring-event", "event", ["event"], ["chibireborn"], "Spring in Reborn"),
        ("n4", "chibininja-dev-blog", "blog", ["blog"], ["chibininja"], "Notes from the dojo"),
        ("n5", "starfall-farewell", "news", ["blog"], ["starfall"], "Farewell to Starfall"),
    ];

    private object _clientInfo = new();
    private int _rewardIds;

    private void Seed()
    {
        var color = 0x203040u;
        foreach (var path in AssetPaths) _files["/assets/" + path] = Png(32, 32, color += 0x0F0B07);
        foreach (var (id, _, _, _, _, _) in News) _files["/api/news/media/" + id] = Png(320, 180, color += 0x0F0B07);
        foreach (var key in Games.Keys)
        {
            foreach (var shot in new[] { "shots/1.png", "shots/1-thumb.png", "shots/poster.png" })
                _files[$"/media/{key}/{shot}"] = Png(64, 36, color += 0x0F0B07);
            _files[$"/media/{key}/trailer.mp4"] = Bytes(4096, key.Length);
            foreach (var (kind, w, h) in ArtKinds) _files[$"/api/hub/v1/art/{key.ToLowerInvariant()}-{kind}.png"] = Png(w, h, color += 0x0F0B07);
            _files[$"/media/{key}/media.json"] = JsonSerializer.SerializeToUtf8Bytes(new object[]
            {
                new { type = "image", url = "shots/1.png", thumb = "shots/1-thumb.png", title = Games[key].Title },
                new { type = "video", url = "trailer.mp4", poster = "shots/poster.png", title = Games[key].Title + " trailer" },
            });
        }
        var flash = new Dictionary<string, object>();
        var shell = Zip(("Launcher.exe", Bytes(40_000, 1)), ("player.exe", Bytes(60_000, 2)));
        _files["/flash/shell/2.0/shell.zip"] = shell;
        foreach (var (key, version) in new[] { ("Fenix", "3.1") })
        {
            var content = Bytes(64_000, key.Length * 7);
            _files[$"/flash/{key}/{version}/content.swf.enc"] = content;
            flash[key] = new { contentVersion = version, contentUrl = $"{Launcher}/flash/{key}/{version}/content.swf.enc", contentSha256 = Sha(content),
                shellVersion = "2.0", shellUrl = Launcher + "/flash/shell/2.0/shell.zip", shellSha256 = Sha(shell) };
        }
        var releaseKey = SeedReleases();
        _clientInfo = new
        {
            launcher = Games.ToDictionary(g => g.Key, g => LauncherEntry(g.Key, g.Value, flash.GetValueOrDefault(g.Key), releaseKey)),
            social = new Dictionary<string, string>
            {
                ["Portal"] = Portal, ["Web"] = Portal + "/", ["Telegram"] = Portal + "/go/telegram", ["Discord"] = Portal + "/go/discord",
            },
            hubAssets = new { version = "1", baseUrl = HubSite + "/assets" },
            hubUpdate = SeedHubUpdate(),
            notices = new[]
            {
                new
                {
                    id = "maintenance-window", date = "2026-01-10 09:00", until = "2099-12-31 23:59",
                    title = new Dictionary<string, string> { ["RU"] = "Профилактика", ["EN"] = "Maintenance", ["CH"] = "维护" },
                    text = new Dictionary<string, string> { ["RU"] = "Серверы ненадолго закроются.", ["EN"] = "Servers close for a short while.", ["CH"] = "服务器将短暂关闭。" },
                    url = Portal + "/news/maintenance-window",
                },
            },
            hub = new { mediaUrl = Launcher + "/media" },
        };
        foreach (var name in new[] { "Raven", "Sparrow", "Outlaw" }) PlayerNamed(name);
        PlayerNamed("Raven").Tester = true;
        PlayerNamed("Outlaw").Banned = true;
    }

    private static object LauncherEntry(string key, GameDef game, object? flash, (string Id, string Pem) releaseKey)
    {
        var entry = JsonSerializer.SerializeToNode(flash ?? new { })!.AsObject();
        var site = "https://" + game.Host;
        entry["appName"] = game.Title;
        entry["cacheDomain"] = game.Host;
        entry["apiUrl"] = site + "/api";
        entry["webUrl"] = game.Kind == "web" ? site + "/?app=hub" : site + "/play";
        entry["launchResource"] = game.Resource;
        entry["minHubVersion"] = "1.0.0";
        entry["args"] = new JsonArray();
        entry["sso"] = JsonSerializer.SerializeToNode(new
        {
            issuer = Issuer, authorizeUrl = "https://auth.portal.example/oauth2/auth", tokenUrl = "https://auth.portal.example/oauth2/token",
            clientId = game.Client, audience = game.Resource, scope = "openid profile offline_access", redirectPath = "/callback",
            sessionUrl = site + "/dalratro/session", ticketUrl = site + "/dalratro/ticket", statusUrl = site + "/dalratro/status",
        });
        if (key == "ChibiReborn") entry["walletGame"] = "chibireborn";
        if (game.Kind == "installed")
        {
            entry["kind"] = "installed";
            entry["gameId"] = game.Resource;
            entry["channel"] = "live";
            entry["latestUrl"] = $"{Launcher}/hub/{game.Resource}/live/latest.json";
            entry["keys"] = new JsonObject { [releaseKey.Id] = releaseKey.Pem };
            entry["bannedReleases"] = new JsonArray();
        }
        return entry;
    }

    /// <summary>Hub 1.0.26: the folder manifest with its gzip objects, the portable exe (plain and .gz) and the installer.</summary>
    private object SeedHubUpdate()
    {
        const string dir = "/update/" + HubUpdateVersion;
        var exe = Bytes(1_200_000, 26);
        exe[0] = (byte)'M';
        exe[1] = (byte)'Z';
        var folder = new Dictionary<string, byte[]>
        {
            ["Hub.exe"] = exe, ["Hub.dll"] = Bytes(200_000, 27), ["lang/en.json"] = Encoding.UTF8.GetBytes("{\"hello\":\"Hello\"}"),
        };
        var files = new Dictionary<string, object>();
        foreach (var (path, data) in folder)
        {
            var packed = Gzip(data);
            _files[$"{dir}/objects/{Sha(data)}.gz"] = packed;
            files[path] = new { sha256 = Sha(data), size = data.Length, packed = packed.Length };
        }
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new { schema = 1, project = "DalratroHub", version = HubUpdateVersion, files });
        var installer = Bytes(300_000, 28);
        _files[dir + "/manifest.json"] = manifest;
        _files[dir + "/Hub.exe"] = exe;
        _files[dir + "/Hub.exe.gz"] = Gzip(exe);
        _files[dir + "/DalratroHubSetup.exe"] = installer;
        return new
        {
            version = HubUpdateVersion, url = HubSite + dir + "/Hub.exe", sha256 = Sha(exe),
            manifest = HubSite + dir + "/manifest.json", manifestSha256 = Sha(manifest),
            installer = HubSite + dir + "/DalratroHubSetup.exe", installerSha256 = Sha(installer), critical = false,
        };
    }

    private static readonly (string Kind, int Width, int Height)[] ArtKinds =
        [("icon", 64, 64), ("logo", 256, 64), ("hero", 640, 360), ("background", 640, 360), ("capsule", 184, 69)];

    private static object Catalog() => new
    {
        allow = new[] { "portal.example", "hub.example" },
        games = Games.Select((g, i) => new
        {
            key = g.Key, title = g.Value.Title, slugs = g.Value.Slugs, order = i + 1,
            stage = g.Key switch { "ChibiReborn" => "open_test", "Battlecards" => "coming_soon", _ => null },
            isNew = g.Key == "ChibiReborn",
            accent = new { primary = $"#{0x30 + i * 0x20:X2}4060", secondary = "#101820" },
            art = ArtKinds.ToDictionary(a => a.Kind, a => new { url = $"art/{g.Key.ToLowerInvariant()}-{a.Kind}.png", width = a.Width, height = a.Height }),
            text = Languages.ToDictionary(l => l, l => new
            {
                name = l == "ru" ? g.Value.Title + " (RU)" : g.Value.Title, about = $"{g.Value.Title}: about ({l})",
                currency = g.Value.Kind == "web" ? "coupons" : "gold", tagline = $"{g.Value.Title} tagline ({l})", genre = "MMO",
                tags = new[] { "online", g.Value.Kind }, features = new[] { "Guilds", "Events" },
                facts = new[] { new { label = "Servers", value = g.Value.Servers.Length.ToString() } },
                media = new[] { new { type = "image", url = $"{HubSite}/media/{g.Key}/shots/1.png", thumb = $"{HubSite}/media/{g.Key}/shots/1-thumb.png", poster = "", title = g.Value.Title } },
            }),
        }),
    };

    private static object NewsItem((string Id, string Slug, string Category, string[] Tags, string[] Games, string Title) n, bool body) => new
    {
        id = n.Id, slug = n.Slug, category = n.Category, gameSlugs = n.Games, tags = n.Tags, cover = "/api/news/media/" + n.Id,
        publishedAt = new DateTimeOffset(2026, 1, 10 + int.Parse(n.Id[1..]), 18, 30, 0, TimeSpan.Zero).ToString("O"),
        translations = Languages.ToDictionary(l => l, l => body
            ? (object)new { title = $"{n.Title} [{l}]", summary = $"{n.Title}: summary [{l}]", body = Body(n.Slug, $"{n.Title}: full text [{l}]") }
            : new { title = $"{n.Title} [{l}]", summary = $"{n.Title}: summary [{l}]" }),
    };

    // The patch notes link to the maintenance article, so a link in a body has a site address to follow.
    private static object[] Body(string slug, string text) => slug == "ninjawars-patch-5-2"
        ? [new { type = "paragraph", text }, new { type = "link", text = "Maintenance window", url = Portal + "/news/maintenance-window" }]
        : [new { type = "paragraph", text }];

    private const int StepPoints = 20, MaxSteps = 5;

    private static readonly EventDef[] Events =
    [
        new("spring-26", "ninjawars", "active", -7, 7, "nw-s1", "kills", "Defeat 100 foes", "Small chest", "Top fighters", "Gold chest"),
        new("winter-25", "ChibiReborn", "finished", -90, -60, "cr-1", "snowballs", "Throw 100 snowballs", "Snow globe", "Top throwers", "Ice crown"),
    ];

    private static object Title(string text) => new { ru = text + " (ru)", en = text, zh = text + " (zh)" };

    private static object EventSummary(EventDef e) => new
    {
        code = e.Code, project = e.Project, title = Title("Event " + e.Code), banner = $"{Launcher}/events/banners/{e.Code}.png",
        newsUrl = Portal + "/news/" + e.Code, status = e.Status, startsAt = Unix(DateTimeOffset.UtcNow.AddDays(e.From)),
        endsAt = Unix(DateTimeOffset.UtcNow.AddDays(e.To)), testing = false, servers = new[] { e.Server },
    };

    /// <summary>Each new player starts with 40 points in the running event: two steps of its first goal.</summary>
    private void GiveRewards(Player player)
    {
        foreach (var ev in Events.Where(e => e.Status == "active")) AddPoints(player, ev, 2 * StepPoints);
    }

    /// <summary>Adds points that a player scored in an event, as its game server reports them.</summary>
    public void Score(string nickname, string eventCode, long points)
    {
        lock (_gate) AddPoints(PlayerNamed(nickname), Events.Single(e => e.Code == eventCode), points);
    }

    private void AddPoints(Player player, EventDef ev, long points)
    {
        var before = player.Scores.GetValueOrDefault(ev.Code);
        player.Scores[ev.Code] = before + points;
        for (var step = Math.Min(before / StepPoints, MaxSteps) + 1; step <= Math.Min(player.Scores[ev.Code] / StepPoints, MaxSteps); step++)
            player.Rewards.Add(new Reward(++_rewardIds, ev, (int)step));
    }

    private object Inventory(Player? me, int sent = 0) => new
    {
        authenticated = me != null,
        rewards = (me?.Rewards ?? []).Select(r => new
        {
            id = r.Id, @event = new { code = r.Event.Code, project = r.Event.Project, title = Title("Event " + r.Event.Code) },
            goal = new { kind = r.Event.Kind, title = Title(r.Event.Goal) }, step = r.Step, place = (int?)null,
            earnedAt = Unix(r.Earned), sentAt = r.Sent is { } at ? Unix(at) : (long?)null, claimUntil = Unix(r.Earned.AddDays(30)),
            status = r.Status, server = r.Event.Server,
            prizes = new[] { new { kind = "item", item = r.Event.Prize.ToLowerInvariant().Replace(' ', '_'), label = r.Event.Prize, count = r.Step } },
        }),
        sent, failed = 0,
    };

    private void MapContent(WebApplication app)
    {
        app.MapGet("/clientinfo.php", () => Json(_clientInfo));
        app.MapGet("/api/hub/v1/catalog", () => Json(Catalog()));
        app.MapGet("/api/news", () => Json(new { items = News.Select(n => NewsItem(n, false)) }));
        app.MapGet("/api/news/{slug}", (string slug) => News.FirstOrDefault(n => n.Slug == slug) is { Id: not null } n
            ? Json(new { item = NewsItem(n, true) }) : Json(new { error = "not_found" }, 404));

        app.MapPost("/events/player.php", async (HttpContext c) =>
        {
            var body = await BodyAsync(c);
            var me = ByTokenOrCode(Str(body, "accessToken"));
            switch (Str(body, "event"))
            {
                case "list":
                    return Json(new { events = Events.Select(EventSummary) });
                case "event":
                    if (Events.FirstOrDefault(e => e.Code == Str(body, "code")) is not { } ev) return Json(new { error = "not_found" }, 404);
                    lock (_gate)
                    {
                        var score = me?.Scores.GetValueOrDefault(ev.Code) ?? 0;
                        var earned = me?.Rewards.Where(r => r.Event == ev).ToList() ?? [];
                        var my = me == null ? null : new
                        {
                            value = score, completed = score >= StepPoints * MaxSteps, steps = earned.Count,
                            rewards = earned.Select(r => new { step = r.Step, place = (int?)null, status = r.Status }),
                        };
                        // Every player with points in the event, the most first.
                        var top = _players.Where(p => p.Scores.ContainsKey(ev.Code)).OrderByDescending(p => p.Scores[ev.Code])
                            .Select((p, i) => new { place = i + 1, name = p.Nickname, value = p.Scores[ev.Code] }).ToList();
                        return Json(new
                        {
                            @event = EventSummary(ev), authenticated = me != null,
                            goals = new[]
                            {
                                new { id = 1, kind = ev.Kind, title = Title(ev.Goal), target = StepPoints * MaxSteps, repeatEvery = (int?)StepPoints, repeatMax = (int?)MaxSteps,
                                    prizes = new[] { new { kind = "item", label = ev.Prize, placeFrom = (int?)null, placeTo = (int?)null, count = 1 } }, my = (object?)my },
                                new { id = 2, kind = "top", title = Title(ev.Top), target = 0, repeatEvery = (int?)null, repeatMax = (int?)null,
                                    prizes = new[] { new { kind = "item", label = ev.TopPrize, placeFrom = (int?)1, placeTo = (int?)3, count = 1 } }, my = (object?)null },
                            },
                            tops = new[]
                            {
                                new { goalId = 2, title = Title(ev.Top), server = ev.Server, prizePlaces = 3, places = top.Take(10),
                                    my = me == null ? null : top.FirstOrDefault(t => t.name == me.Nickname) },
                            },
                        });
                    }
                case "inventory":
                    lock (_gate) return Json(Inventory(me));
                case "claim":
                    if (me == null) return Json(Inventory(null));
                    var all = body["all"]?.GetValue<bool>() == true;
                    var ids = body["ids"]?.AsArray().Select(i => i!.GetValue<int>()).ToHashSet() ?? [];
                    lock (_gate)
                    {
                        var claimed = me.Rewards.Where(r => r.Status == "available" && (all || ids.Contains(r.Id))).ToList();
                        foreach (var r in claimed)
                        {
                            r.Status = "sent";
                            r.Sent = DateTimeOffset.UtcNow;
                        }
                        return Json(Inventory(me, claimed.Count));
                    }
                default:
                    return Json(new { error = "unknown_event" }, 400);
            }
        });

        // Everything built at start or published since, by path.
        app.MapGet("/{**path}", (HttpContext c) =>
        {
            var path = c.Request.Path.Value ?? "";
            if (!_files.TryGetValue(path, out var data)) return Results.NotFound();
            if (path.StartsWith("/hub/chunks/", StringComparison.Ordinal)) Interlocked.Increment(ref _chunkRequests);
            return Results.Bytes(data, path.EndsWith(".json") ? "application/json" : path.EndsWith(".png") ? "image/png" : "application/octet-stream");
        });
    }

    // ---- generated files ------------------------------------------------------------------------

    private static byte[] Bytes(int size, int seed)
    {
        var data = new byte[size];
        new Random(seed).NextBytes(data);
        return data;
    }

    private static byte[] Gzip(byte[] data)
    {
        using var packed = new MemoryStream();
        using (var gzip = new GZipStream(packed, CompressionLevel.Optimal)) gzip.Write(data);
        return packed.ToArray();
    }

    private static byte[] Zip(params (string Name, byte[] Data)[] entries)
    {
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
            foreach (var (name, data) in entries)
                using (var entry = archive.CreateEntry(name).Open()) entry.Write(data);
        return zip.ToArray();
    }

    /// <summary>A blank one-colour RGB PNG.</summary>
    private static byte[] Png(int width, int height, uint rgb)
    {
        var row = 1 + width * 3;
        var raw = new byte[height * row];
        for (var i = 0; i < raw.Length; i++)
        {
            var x = i % row;
            if (x > 0) raw[i] = (byte)(rgb >> (16 - (x - 1) % 3 * 8));
        }
        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        void Chunk(string type, byte[] data)
        {
            var block = new byte[data.Length + 4];
            Encoding.ASCII.GetBytes(type).CopyTo(block, 0);
            data.CopyTo(block, 4);
            var crc = 0xFFFFFFFFu;
            foreach (var b in block)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            var number = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
            png.Write(number);
            png.Write(block);
            BinaryPrimitives.WriteUInt32BigEndian(number, ~crc);
            png.Write(number);
        }
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        header[9] = 2;
        using var deflated = new MemoryStream();
        using (var zlib = new ZLibStream(deflated, CompressionLevel.Optimal)) zlib.Write(raw);
        Chunk("IHDR", header);
        Chunk("IDAT", deflated.ToArray());
        Chunk("IEND", []);
        return png.ToArray();
    }
}
