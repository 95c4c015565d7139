/*
 * Plain stand-ins for the game servers, one per game host: the status of its servers for the
 * player, a session for the launcher's token or for a one-time launch code from the portal (a
 * ticket and launch key for the desktop games; a play address and a session cookie for the web
 * games), and the portal's launch codes. A launch code lives two minutes (the launcher reuses one for
 * 90 s): the status, the events and the portal's money services take it as its player's token,
 * and a session uses it up. A banned player is refused everywhere.
 */
namespace HubServer;

public sealed partial class HubStandIn
{
    private readonly Dictionary<string, (Player Player, string Resource, DateTimeOffset Until)> _launchCodes = [];

    private static KeyValuePair<string, GameDef>? GameAt(HttpContext c)
        => Games.FirstOrDefault(g => g.Value.Host == c.Request.Host.Host) is { Key: not null } g ? g : null;

    /// <summary>The player of an account token or of an unexpired launch code, which stays usable.</summary>
    private Player? ByTokenOrCode(string? token)
    {
        lock (_gate)
            return ByToken(token) ?? (token != null && _launchCodes.TryGetValue(token, out var code) && code.Until > DateTimeOffset.UtcNow ? code.Player : null);
    }

    private void MapGames(WebApplication app)
    {
        app.MapPost("/dalratro/status", async (HttpContext c) =>
        {
            if (GameAt(c) is not { } game) return Results.NotFound();
            var me = ByTokenOrCode(Str(await BodyAsync(c), "accessToken"));
            return Json(new
            {
                authenticated = me != null, tester = me?.Tester ?? false,
                // A banned player finds every server closed.
                servers = game.Value.Servers.Select(s => new { id = s.Id, state = me?.Banned == true ? "closed" : s.State }),
            });
        });

        app.MapPost("/dalratro/session", async (HttpContext c) =>
        {
            if (GameAt(c) is not { } game) return Results.NotFound();
            var body = await BodyAsync(c);
            var token = Str(body, "accessToken") ?? Str(body, "access_token");
            Player? me;
            lock (_gate)
                me = ByToken(token) ?? (token != null && _launchCodes.Remove(token, out var code) && code.Resource == game.Value.Resource
                    && code.Until > DateTimeOffset.UtcNow ? code.Player : null);
            if (me == null) return Json(new { reason = "invalid_token", error = "invalid_token" }, 401);
            if (me.Banned) return Json(new { reason = "banned", error = "banned" }, 403);
            if (game.Value.Kind != "web") return Json(new { ticket = Random(16), launchKey = Random(16) });
            c.Response.Cookies.Append(game.Value.Resource + "_session", Random(16), new CookieOptions { Secure = true, HttpOnly = true, Path = "/" });
            return Json(new { ok = true, playUrl = $"https://{game.Value.Host}/?app=hub&player={me.PublicId}" });
        });

        app.MapPost("/api/hub/v1/game-launch", async (HttpContext c) =>
        {
            if (Bearer(c) is not { } me) return Unauthorized();
            var resource = Str(await BodyAsync(c), "game");
            if (!Games.Values.Any(g => g.Resource == resource)) return Json(new { status = "unknown_game" }, 404);
            if (me.Banned) return Json(new { status = "forbidden" }, 403);
            var code = "hhl_" + Random(20);
            lock (_gate) _launchCodes[code] = (me, resource!, DateTimeOffset.UtcNow.AddMinutes(2));
            return Json(new { status = "ok", code });
        });
    }
}
