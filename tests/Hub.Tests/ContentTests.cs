using System.Text.Json;

namespace Hub.Tests;

/// <summary>What the launcher reads from the portal's servers: client info, news, events, assets and media.</summary>
public class ContentTests
{
    [Fact]
    public async Task Client_info_comes_from_the_server_unless_an_override_lies_beside_the_exe()
    {
        await StandIn.Get();
        var info = await ClientInfoClient.FetchAsync(3);
        // Order sorts the keys so the check does not depend on dictionary order.
        Assert.Equal(["Battlecards", "ChibiReborn", "Fenix", "NinjaWars"], info.Launcher.Keys.Order());
        Assert.All(info.Launcher.Values, game => Assert.True(game.Sso.IsComplete));
        Assert.True(info.Launcher["Battlecards"].IsInstalledKind);
        Assert.Equal(("https://portal.example", "https://portal.example/"), (info.Social["Portal"], info.Social["Web"]));
        // MediaUrl holds the media base that the media test's addresses start with.
        Assert.Equal("https://v0.launcher-host.example/media", HubServices.MediaUrl);

        var dir = Path.Combine(TestHome.Root, "exe");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "clientinfo-override.json"), """{"launcher":{"Fenix":{"appName":"Fenix (local)"}}}""");
        var previous = AppContext.GetData("APP_CONTEXT_BASE_DIRECTORY");
        // Points AppContext's base directory at dir, with a trailing separator, so the client
        // finds clientinfo-override.json there.
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", dir + Path.DirectorySeparatorChar);
        try
        {
            var local = await ClientInfoClient.FetchAsync();
            Assert.Equal("Fenix (local)", Assert.Single(local.Launcher).Value.AppName);
            // The override replaces the server's answer entirely: it holds only its one game and
            // no social links.
            Assert.Null(local.Social);
        }
        finally
        {
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", previous);
        }
    }

    [Fact]
    public async Task News_list_keeps_site_news_and_news_of_the_games_shown()
    {
        await StandIn.Get();
        await HubContent.RefreshAsync();
        var feed = await DalratroNewsClient.FetchAsync("en");
        Assert.Equal(["maintenance-window", "ninjawars-patch-5-2", "reborn-spring-event", "chibininja-dev-blog"], feed!.News.Select(n => n.Slug));
        // ForGame keeps only Ninja Wars news, and patchNotesOnly drops everything but patch notes,
        // which leaves one slug.
        Assert.Equal(["ninjawars-patch-5-2"], feed.ForGame(["ninjawars"], patchNotesOnly: true).Select(n => n.Slug));
    }

    [Fact]
    public async Task News_article_comes_in_the_users_language_with_its_body()
    {
        await StandIn.Get();
        var article = await DalratroNewsClient.FetchArticleAsync("ninjawars-patch-5-2", "ru");
        Assert.NotNull(article);
        Assert.Equal(("Ninja Wars 5.2 [ru]", PromoKind.PatchNote), (article.Head.Title, article.Head.Kind));
        Assert.Equal("https://portal.example/api/news/media/n2", article.Head.ImageUrl);
        Assert.Equal(JsonValueKind.Array, article.Body.ValueKind);
        Assert.Equal("ninjawars-patch-5-2", DalratroNewsClient.ArticleSlug(article.Head.Url));
        Assert.Null(await DalratroNewsClient.FetchArticleAsync("no-such-article", "ru"));
    }

    [Fact]
    public async Task Events_list_page_and_claimed_rewards_stop_being_available()
    {
        var hub = await StandIn.Get();
        var token = await hub.CodeAsync((await hub.SignInAsync("Claimer")).AccessToken);
        var running = Assert.Single((await EventsClient.FetchListAsync(token))!, e => e.Status == "active");
        // The window gives Ninja Wars the events and rewards of the game code "ninjawars".
        Assert.Equal("ninjawars", running.Project);
        var page = await EventsClient.FetchEventAsync(running.Code, token);
        Assert.True(page!.Authenticated);
        Assert.Equal(running.Code, page.Event.Code);
        // A signed-in page carries the player's own progress on the first goal.
        Assert.NotNull(page.Goals[0].My);
        Assert.Null(await EventsClient.FetchEventAsync("no-such-event", token));

        var inventory = await EventsClient.FetchInventoryAsync(token);
        Assert.Equal(2, inventory!.AvailableCount);
        Assert.All(inventory.Rewards, r => Assert.Equal("ninjawars", r.Event.Project));
        var first = inventory.Rewards[0].Id;
        var claimed = await EventsClient.ClaimAsync(token, [first]);
        // Claiming one of two rewards sends one, marks it sent and leaves one available.
        Assert.Equal((1, "sent", 1), (claimed!.Sent, claimed.Rewards.Single(r => r.Id == first).Status, claimed.AvailableCount));
        Assert.Equal(0, (await EventsClient.ClaimAsync(token, [first]))!.Sent);
        // A null list claims whatever is left, so the available count falls from one to zero.
        Assert.Equal(0, (await EventsClient.ClaimAsync(token, null))!.AvailableCount);
        Assert.False((await EventsClient.FetchInventoryAsync("stale-token"))!.Authenticated);
    }

    [Fact]
    public async Task Event_ranks_the_players_by_their_points_in_that_event()
    {
        var hub = await StandIn.Get();
        var bee = await hub.CodeAsync((await hub.SignInAsync("Bee")).AccessToken);
        await hub.SignInAsync("Ace");
        // Score adds event points, and the ranking shows each player 40 above what Score gave: 500
        // becomes 540 and 700 becomes 740, so Ace leads and Bee is second.
        hub.Server.Score("Bee", "spring-26", 500);
        hub.Server.Score("Ace", "spring-26", 700);
        var page = (await EventsClient.FetchEventAsync("spring-26", bee))!;
        var top = Assert.Single(page.Tops);
        Assert.Equal([("Ace", 740L), ("Bee", 540L)], top.Places.Take(2).Select(p => (p.Name, p.Value)));
        Assert.Equal((2, 540L), (top.My!.Place, top.My.Value));
        // Bee's 540 points fill five steps of the first goal.
        Assert.Equal((540L, 5), (page.Goals[0].My!.Value, page.Goals[0].My!.Steps));

        // Another event has goals of its own, and no one has points in it yet.
        var other = (await EventsClient.FetchEventAsync("winter-25", bee))!;
        Assert.NotEqual(page.Goals[0].Title.En, other.Goals[0].Title.En);
        Assert.Equal((0, null, 0L), (other.Tops[0].Places.Count, other.Tops[0].My, other.Goals[0].My!.Value));
    }

    [Fact]
    public async Task Hub_assets_download_once_and_then_only_what_is_missing()
    {
        var hub = await StandIn.Get();
        // True means files were fetched; the second call finds the cache current and returns
        // false, and deleting the logo makes the next call fetch again.
        Assert.True(await HubAssetsSync.EnsureUpToDateAsync(hub.Info.HubAssets));
        var logo = HubAssetsSync.ResolveCachedPath("logo/logo.png");
        // Bytes 1 to 3 of a PNG file spell PNG.
        Assert.Equal("PNG"u8.ToArray(), File.ReadAllBytes(logo)[1..4]);
        Assert.False(await HubAssetsSync.EnsureUpToDateAsync(hub.Info.HubAssets));
        File.Delete(logo);
        Assert.True(await HubAssetsSync.EnsureUpToDateAsync(hub.Info.HubAssets));
        Assert.True(File.Exists(logo));

        // A new version that could not write one file is not recorded, so the next run fetches every file again.
        var next = new HubAssetsInfo { Version = hub.Info.HubAssets.Version + ".1", BaseUrl = hub.Info.HubAssets.BaseUrl };
        // A folder at the logo's temporary path keeps that one file from being written.
        Directory.CreateDirectory(logo + ".tmp");
        Assert.True(await HubAssetsSync.EnsureUpToDateAsync(next));
        Directory.Delete(logo + ".tmp");
        // With the blocking folder gone, the same version is fetched again in full.
        Assert.True(await HubAssetsSync.EnsureUpToDateAsync(next));
    }

    [Fact]
    public async Task Media_list_resolves_its_addresses_against_the_manifest()
    {
        await StandIn.Get();
        var media = await GameMediaClient.FetchAsync("NinjaWars");
        // Each relative address is joined to the media base; an unknown game gives an empty list.
        Assert.Equal(["https://v0.launcher-host.example/media/NinjaWars/shots/1.png", "https://v0.launcher-host.example/media/NinjaWars/trailer.mp4"], media.Select(m => m.Url));
        Assert.Equal("https://v0.launcher-host.example/media/NinjaWars/shots/poster.png", media[1].PosterOrThumb);
        Assert.Empty(await GameMediaClient.FetchAsync("NoSuchGame"));
    }
}
