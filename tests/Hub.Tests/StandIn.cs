/*
 * The stand-in for the portal's servers (stubs/HubServer), started once per test run inside the
 * test process. A test that needs a server awaits it, then calls the launcher's own clients as the
 * program does:
 *
 *     var hub = await StandIn.Get();
 *     var wallet = await WalletClient.FetchAsync(hub.Player.AccessToken);
 *
 * Every https address then reaches the stand-in: HttpClient.DefaultProxy (and HTTPS_PROXY for
 * child processes) names its proxy, and SSL_CERT_FILE names the certificate it writes; that one is
 * set by hub.runsettings before the test process starts, because OpenSSL reads it only then.
 *   hub.Info            the client info as ClientInfoClient fetched it; hub.Game("Fenix") is one entry
 *   hub.PortalUrl       the portal's base address (social "Portal")
 *   hub.Player/Friend   players Raven (a tester) and Sparrow, signed in through
 *                       DalratroAuthClient.LoginAsync and the browser stand-in (stubs/xdg-open)
 *   hub.CodeAsync(t, g) the launch code that the window sends in place of account token t to game
 *                       g's status and, for Fenix (the default), to the events and the portal
 *   hub.SignInAsync(n)  signs in player n the same way; a new name registers a fresh player with
 *                       1000 gold, 500 silver, 300 coupons and 40 points in the running event (two
 *                       rewards), so a test that moves money can start from a known state; "Outlaw"
 *                       is banned
 *   hub.Server          the stand-in itself: PublishRelease(...) publishes the next release of the
 *                       installed game (Battlecards), ChunkRequests counts chunk downloads,
 *                       Score(n, e, p) adds p points to player n in event e as its game server would
 */
using System.Net;
using HubServer;

namespace Hub.Tests;

internal sealed class StandIn
{
    private static readonly Lazy<Task<StandIn>> Shared = new(StartAsync);
    private static readonly SemaphoreSlim SignIns = new(1, 1);

    private StandIn(HubStandIn server, ClientInfoResponse info)
    {
        Server = server;
        Info = info;
    }

    public HubStandIn Server { get; }
    public ClientInfoResponse Info { get; }
    public DalratroAuthClient.Tokens Player { get; private set; } = null!;
    public DalratroAuthClient.Tokens Friend { get; private set; } = null!;
    public string PortalUrl => Info.Social["Portal"];

    public LauncherProjectInfo Game(string key) => Info.Launcher[key];

    public static Task<StandIn> Get() => Shared.Value;

    /// <summary>Signs a player in through the browser, as the launcher does.</summary>
    public async Task<DalratroAuthClient.Tokens> SignInAsync(string nickname)
    {
        await SignIns.WaitAsync();
        try
        {
            Environment.SetEnvironmentVariable("HUB_LOGIN", nickname);
            return await DalratroAuthClient.LoginAsync(HubAccount.Desktop)
                   ?? throw new InvalidOperationException("sign-in failed for " + nickname);
        }
        finally
        {
            Environment.SetEnvironmentVariable("HUB_LOGIN", null);
            SignIns.Release();
        }
    }

    /// <summary>
    /// A launch code for the game's audience, as the window's GetGameAccessTokenAsync gets it for a
    /// desktop account; its StatusTokenAsync sends only a code with the hhl_ prefix.
    /// </summary>
    public async Task<string> CodeAsync(string accessToken, string game = "Fenix")
    {
        var launch = await GameLaunchClient.GetCodeAsync(accessToken, Game(game).Sso.Audience);
        Assert.Equal(GameLaunchClient.Status.Ok, launch.Status);
        Assert.StartsWith("hhl_", launch.Code);
        return launch.Code;
    }

    private static async Task<StandIn> StartAsync()
    {
        var cert = Environment.GetEnvironmentVariable("SSL_CERT_FILE")
                   ?? throw new InvalidOperationException("SSL_CERT_FILE is not set: run the tests with hub.runsettings");
        var server = await HubStandIn.StartAsync(0, Path.GetFullPath(cert));
        Environment.SetEnvironmentVariable("HTTPS_PROXY", server.ProxyUrl);
        Environment.SetEnvironmentVariable("NO_PROXY", "127.0.0.1,localhost");
        HttpClient.DefaultProxy = new WebProxy(server.ProxyUrl, BypassOnLocal: true);

        // The browser stand-in goes first on PATH, where Process.Start looks for xdg-open.
        var browser = Path.GetDirectoryName(typeof(StandIn).Assembly.Location)!;
        while (!File.Exists(Path.Combine(browser, "stubs", "xdg-open", "xdg-open")))
            browser = Path.GetDirectoryName(browser) ?? throw new FileNotFoundException("stubs/xdg-open");
        browser = Path.Combine(browser, "stubs", "xdg-open");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(Path.Combine(browser, "xdg-open"), (UnixFileMode)0b111_101_101);
        Environment.SetEnvironmentVariable("PATH", browser + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

        var hub = new StandIn(server, await ClientInfoClient.FetchAsync());
        hub.Player = await hub.SignInAsync("Raven");
        hub.Friend = await hub.SignInAsync("Sparrow");
        return hub;
    }
}
