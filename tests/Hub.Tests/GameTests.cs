namespace Hub.Tests;

/// <summary>Getting into a game: server status, game sessions, launch codes, and the installed game's releases.</summary>
public class GameTests
{
    /// <summary>
    /// Picks the English of the three texts; it is passed to every InstallAsync call.
    /// </summary>
    private static string English(string ru, string en, string zh) => en;

    [Fact]
    public async Task Game_status_session_and_launch_code()
    {
        var hub = await StandIn.Get();
        var token = hub.Player.AccessToken;
        var fenix = hub.Game("Fenix").Sso;
        var reborn = hub.Game("ChibiReborn").Sso;
        // The window asks a game's status with a launch code for that game.
        var code = await hub.CodeAsync(token);
        // A code for Fenix gives (true, true, Open); ChibiReborn reads as Technical with no code,
        // and as TesterTechnical with a ChibiReborn code for this player.
        Assert.Equal(new GameStatus(true, true, ServerAccess.Open), await GameStatusClient.FetchAsync(fenix.EffectiveStatusUrl, code));
        Assert.Equal(new GameStatus(false, false, ServerAccess.Technical), await GameStatusClient.FetchAsync(reborn.EffectiveStatusUrl, ""));
        Assert.Equal(ServerAccess.TesterTechnical, (await GameStatusClient.FetchAsync(reborn.EffectiveStatusUrl, await hub.CodeAsync(token, "ChibiReborn")))!.Access);

        var session = await GameSsoClient.StartSessionAsync(fenix, token);
        Assert.Equal(GameSsoClient.Status.Ok, session.Status);
        Assert.NotEqual(session.Ticket, session.LaunchKey);
        var web = await WebGameSsoClient.StartSessionAsync(hub.Game("NinjaWars").Sso, await hub.CodeAsync(token, "NinjaWars"), "en_us");
        Assert.Equal(GameSsoClient.Status.Ok, web.Status);
        // The web session opens on the game's own host and brings cookies.
        Assert.Equal("ninjawars.example", new Uri(web.PlayUrl).Host);
        Assert.NotEmpty(web.Cookies!);

        // The launcher may start a game session with a one-time launch code in place of its token;
        // the status asked with it left it unused.
        Assert.Equal(GameSsoClient.Status.Ok, (await GameSsoClient.StartSessionAsync(fenix, code)).Status);
        // The same code is refused the second time: a launch code works only once.
        Assert.Equal(GameSsoClient.Status.Unauthorized, (await GameSsoClient.StartSessionAsync(fenix, code)).Status);
    }

    [Fact]
    public async Task Game_access_refusals_map_to_their_statuses()
    {
        var hub = await StandIn.Get();
        var outlaw = (await hub.SignInAsync("Outlaw")).AccessToken;
        var fenix = hub.Game("Fenix").Sso;
        var reborn = hub.Game("ChibiReborn").Sso;
        Assert.Equal(GameSsoClient.Status.Unauthorized, (await GameSsoClient.StartSessionAsync(fenix, "stale-token")).Status);
        Assert.Equal(GameSsoClient.Status.Unauthorized, (await WebGameSsoClient.StartSessionAsync(reborn, "stale-token")).Status);
        Assert.Equal(GameLaunchClient.Status.Unauthorized, (await GameLaunchClient.GetCodeAsync("stale-token", fenix.Audience)).Status);
        // A banned player's session comes back Blocked with the reason banned from both session
        // clients, and a launch code request is Forbidden.
        Assert.Equal((GameSsoClient.Status.Blocked, "banned"), await GameSsoClient.StartSessionAsync(fenix, outlaw).ContinueWith(t => (t.Result.Status, t.Result.Reason)));
        Assert.Equal((GameSsoClient.Status.Blocked, "banned"), await WebGameSsoClient.StartSessionAsync(reborn, outlaw).ContinueWith(t => (t.Result.Status, t.Result.Reason)));
        Assert.Equal(GameLaunchClient.Status.Forbidden, (await GameLaunchClient.GetCodeAsync(outlaw, fenix.Audience)).Status);
        // With a game's own tokens the status knows the player: a banned one finds the servers closed.
        Assert.Equal(ServerAccess.Closed, (await GameStatusClient.FetchAsync(fenix.EffectiveStatusUrl, outlaw))!.Access);
        // An audience the server has no game for gives Unsupported, even with a valid token.
        Assert.Equal(GameLaunchClient.Status.Unsupported, (await GameLaunchClient.GetCodeAsync(hub.Player.AccessToken, "no-such-game")).Status);
    }

    [Fact]
    public async Task Installed_game_installs_then_updates_only_the_changed_chunks()
    {
        var hub = await StandIn.Get();
        const string key = "Battlecards";
        var catalog = hub.Game(key);
        var pointer = await InstalledGames.FetchLatestAsync(catalog, default);
        var manifest = await InstalledGames.FetchManifestAsync(pointer, default);
        await InstalledGames.InstallAsync(key, catalog, manifest, null, English, default);
        // An empty list means every installed file matches the manifest.
        Assert.Empty(await InstalledGames.VerifyAsync(key, null, "", default));

        // The next release changes one chunk of one file and adds a small file.
        var dir = InstalledGames.InstallDir(key);
        var cards = File.ReadAllBytes(Path.Combine(InstalledGames.VersionDir(dir, pointer.ReleaseId), "data", "cards.bin"));
        // cards.bin is 5 × 65536 + 1000 = 328,680 bytes, which makes six 64 KiB chunks. Offset
        // 70,000 falls in the second chunk (65,536 to 131,071), so only that chunk's hash changes;
        // new.txt adds one more chunk, for two new chunks in all.
        cards[70_000] ^= 0xFF;
        hub.Server.PublishRelease(new Dictionary<string, byte[]?> { ["data/cards.bin"] = cards, ["data/new.txt"] = "new"u8.ToArray() });
        var next = await InstalledGames.FetchLatestAsync(catalog, default);
        var update = await InstalledGames.FetchManifestAsync(next, default);
        var had = manifest.Files.SelectMany(f => f.Chunks).Select(c => c.Sha256).ToHashSet();
        var changed = update.Files.SelectMany(f => f.Chunks).Where(c => !had.Contains(c.Sha256)).ToList();
        Assert.Equal(2, changed.Count);
        // Plan counts only chunks not already held, so its download size is the sum of their
        // gzipped sizes.
        Assert.Equal(changed.Sum(c => c.Packed), InstalledGames.Plan(key, update).Download);
        var served = hub.Server.ChunkRequests;
        await InstalledGames.InstallAsync(key, catalog, update, null, English, default);
        // The server served exactly those two chunk files for the update.
        Assert.Equal(served + changed.Count, hub.Server.ChunkRequests);

        var state = InstalledGames.LoadState(dir);
        Assert.Equal((next.ReleaseId, pointer.ReleaseId, true), (state.Current, state.Previous, state.PendingReady));
        var installed = Path.Combine(InstalledGames.VersionDir(dir, next.ReleaseId), "data", "cards.bin");
        Assert.Equal(cards, File.ReadAllBytes(installed));
        Assert.Empty(await InstalledGames.VerifyAsync(key, null, "", default));
        // Dropping the last byte makes the file fail verification, and Verify names it by its
        // manifest path.
        File.WriteAllBytes(installed, cards[..^1]);
        Assert.Equal(["data/cards.bin"], await InstalledGames.VerifyAsync(key, null, "", default));

        // The catalog points back to the earlier release, whose folder is kept: it becomes Current.
        await InstalledGames.InstallAsync(key, catalog, manifest, null, English, default);
        state = InstalledGames.LoadState(dir);
        Assert.Equal((pointer.ReleaseId, next.ReleaseId), (state.Current, state.Previous));
    }

    [Fact]
    public async Task Installed_game_refuses_a_manifest_that_does_not_match_its_pointer()
    {
        var hub = await StandIn.Get();
        var pointer = await InstalledGames.FetchLatestAsync(hub.Game("Battlecards"), default);
        var error = await Assert.ThrowsAsync<InstalledGameException>(
            () => InstalledGames.FetchManifestAsync(pointer with { ManifestSha256 = new string('0', 64) }, default));
        // Altering the pointer's manifest hash makes FetchManifestAsync throw, because the served
        // manifest no longer matches it.
        Assert.Contains("hash mismatch", error.Message);
    }
}
