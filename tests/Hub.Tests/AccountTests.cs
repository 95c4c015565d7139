namespace Hub.Tests;

/// <summary>Sign-in, the player's profile, friends and other players' pages.</summary>
public class AccountTests
{
    [Fact]
    public async Task Sign_in_then_refresh_then_revoke()
    {
        await StandIn.Get();
        var tokens = await DalratroAuthClient.LoginAsync(HubAccount.Desktop);
        Assert.NotNull(tokens);
        Assert.Equal("Raven", tokens.Nickname);
        Assert.NotEqual("", tokens.Subject);
        Assert.False(tokens.IsExpired);

        var (refreshed, fatal) = await DalratroAuthClient.RefreshAsync(HubAccount.Desktop, tokens);
        Assert.False(fatal);
        Assert.NotNull(refreshed);
        // A refresh swaps the access token but keeps who the player is.
        Assert.NotEqual(tokens.AccessToken, refreshed.AccessToken);
        Assert.Equal((tokens.Nickname, tokens.Subject), (refreshed.Nickname, refreshed.Subject));
        Assert.NotNull(await ProfileClient.FetchAsync(refreshed.AccessToken));

        // After revoke, the refresh returns no tokens with fatal false, and the old access token
        // no longer reads a profile.
        await DalratroAuthClient.RevokeAsync(HubAccount.Desktop, refreshed);
        var (again, againFatal) = await DalratroAuthClient.RefreshAsync(HubAccount.Desktop, refreshed);
        Assert.Equal((null, false), (again, againFatal));
        Assert.Null(await ProfileClient.FetchAsync(refreshed.AccessToken));
    }

    [Fact]
    public async Task Profile_privacy_library_and_play_sessions_are_saved()
    {
        var hub = await StandIn.Get();
        var token = (await hub.SignInAsync("Dana")).AccessToken;
        Assert.True((await ProfileClient.FetchAsync(token))!.HasDefaultSettings);
        var saved = await ProfileClient.SaveSettingsAsync(token, "ninjawars", new ServerPrivacy("friends", false, true, false));
        Assert.Equal(("ninjawars", "friends", false), (saved!.Banner, saved.Privacy.Visibility, saved.Privacy.Playtime));
        Assert.Equal(ProfileUpload.Ok, await ProfileClient.SaveLibraryAsync(token, ["chibininja", "ninjawars"]));
        var end = new DateTimeOffset(2026, 3, 1, 20, 0, 0, TimeSpan.FromHours(3));
        // Two sessions of the same game add up to 3600 + 60 = 3660 seconds, and the later end, end
        // itself, becomes LastPlayedAt.
        Assert.Equal(ProfileUpload.Ok, await ProfileClient.SendSessionsAsync(token, [("chibininja", end, 3600), ("chibininja", end.AddHours(-2), 60)]));

        var profile = await ProfileClient.FetchAsync(token);
        Assert.Equal(["chibininja", "ninjawars"], profile!.Library);
        var fenix = Assert.Single(profile.Playtime);
        Assert.Equal((3660L, end), (fenix.Seconds, fenix.LastPlayedAt));

        // The server refuses a session under a minute, and a token it does not know.
        Assert.Equal(ProfileUpload.Rejected, await ProfileClient.SendSessionsAsync(token, [("chibininja", end, 59)]));
        Assert.Equal(ProfileUpload.Unauthorized, await ProfileClient.SendSessionsAsync("stale-token", [("chibininja", end, 600)]));
        // The refused 59-second session adds nothing, so the total stays at 3660.
        Assert.Equal(3660, (await ProfileClient.FetchAsync(token))!.Playtime.Single().Seconds);
    }

    [Fact]
    public async Task Friends_request_accept_presence_and_remove()
    {
        var hub = await StandIn.Get();
        var ann = (await hub.SignInAsync("Ann")).AccessToken;
        var bob = (await hub.SignInAsync("Bob")).AccessToken;
        var bobId = (await ProfileClient.FetchAsync(bob))!.PublicId;

        // A lowercase nickname still finds Bob; asking again by his public id finds the request
        // already pending.
        Assert.Equal(FriendAddResult.Outgoing, await FriendsClient.AddAsync(ann, null, "bob"));
        Assert.Equal(FriendAddResult.Exists, await FriendsClient.AddAsync(ann, bobId, null));
        var request = Assert.Single((await FriendsClient.FetchAsync(bob))!.Incoming);
        Assert.Equal("Ann", request.Player.Nickname);
        // Bob answering Ann's request with her public id makes them friends.
        Assert.Equal(FriendAddResult.Friend, await FriendsClient.AddAsync(bob, request.Player.PublicId, null));

        Assert.True(await FriendsClient.SetPresenceAsync(bob, "online", "ninjawars"));
        // The presence Bob sets shows on his entry in Ann's list.
        var friend = Assert.Single((await FriendsClient.FetchAsync(ann))!.Friends);
        Assert.Equal(("Bob", "online", "ninjawars"), (friend.Player.Nickname, friend.Presence?.State, friend.Presence?.Game));

        Assert.True(await FriendsClient.RemoveAsync(ann, bobId));
        Assert.Empty((await FriendsClient.FetchAsync(bob))!.Friends);
        // Removal takes effect on both sides, and a second removal of the same friend returns
        // false.
        Assert.False(await FriendsClient.RemoveAsync(ann, bobId));
        Assert.Equal(FriendAddResult.Self, await FriendsClient.AddAsync(ann, null, "Ann"));
        Assert.Equal(FriendAddResult.NotFound, await FriendsClient.AddAsync(ann, null, "Nobody"));
        Assert.Null(await FriendsClient.FetchAsync("stale-token"));
    }

    [Fact]
    public async Task Friend_requests_stop_at_fifty_pending_but_one_received_can_be_accepted()
    {
        var hub = await StandIn.Get();
        var asker = (await hub.SignInAsync("Asker")).AccessToken;
        // Each of fifty fresh players gets a pending request from Asker, which is exactly the cap.
        for (var i = 1; i <= 50; i++)
        {
            await hub.SignInAsync("Pal" + i);
            Assert.Equal(FriendAddResult.Outgoing, await FriendsClient.AddAsync(asker, null, "Pal" + i));
        }
        var last = (await hub.SignInAsync("Pal51")).AccessToken;
        Assert.Equal(FriendAddResult.Limit, await FriendsClient.AddAsync(asker, null, "Pal51"));
        // Pal51 asks first, so Asker's add to Pal51 accepts a received request and succeeds
        // despite the fifty pending.
        Assert.Equal(FriendAddResult.Outgoing, await FriendsClient.AddAsync(last, null, "Asker"));
        Assert.Equal(FriendAddResult.Friend, await FriendsClient.AddAsync(asker, null, "Pal51"));
    }

    [Fact]
    public async Task Public_profile_shows_what_its_owner_allows()
    {
        var hub = await StandIn.Get();
        var cleo = (await hub.SignInAsync("Cleo")).AccessToken;
        var cleoId = (await ProfileClient.FetchAsync(cleo))!.PublicId;
        await ProfileClient.SendSessionsAsync(cleo, [("chibininja", DateTimeOffset.UtcNow, 600)]);

        // hub.Friend is a separate signed-in account that sees Cleo as a stranger, with relation
        // "none"; under default settings her 600-second session shows.
        var seen = await FriendsClient.PublicProfileAsync(hub.Friend.AccessToken, cleoId);
        Assert.Equal(("Cleo", false, "none"), (seen!.Nickname, seen.Hidden, seen.Relation));
        Assert.Equal(600, Assert.Single(seen.Playtime).Seconds);

        // These settings hide the page: the profile reports Hidden and withholds playtime.
        await ProfileClient.SaveSettingsAsync(cleo, null, new ServerPrivacy("none", true, true, true));
        seen = await FriendsClient.PublicProfileAsync(hub.Friend.AccessToken, cleoId);
        Assert.True(seen!.Hidden);
        Assert.Null(seen.Playtime);
        Assert.Null(await FriendsClient.PublicProfileAsync(hub.Friend.AccessToken, "999999999999"));
    }
}
