/*
 * Plain stand-ins for the game servers, one per game host: the status of its servers for the
 * player, a session for the launcher's token or for a one-time launch code from the portal (a
 * ticket and launch key for the desktop games; a play address and a session cookie for the web
 * game), and the portal's launch codes. A banned player is refused everywhere.
 */
namespace HubServer;

public sealed partial class HubStandIn
{
    private readonly Dictionary<string, (Player Player, string Resource)> _launchCodes = [];

    private static KeyValuePair<string, GameDef>? GameAt(HttpContext c)
        => Games.FirstOrDefault(g => g.Value.Host == c.Request.Host.Host) is { Key: not null } g ? g : null;

    private void MapGames(WebApplication app)
    {
        app.MapPost("/dalratro/status", async (HttpContext c) =>
        {
            if (GameAt(c) is not { } game) return Results.NotFound();
            var me = ByToken(Str(await BodyAsync(c), "accessToken"));
            return Json(new
            {
                authenticated = me != null, tester = me?.Tester ?? false,
                servers = game.Value.Servers.Select(s => new { id = s.Id, state = s.State }),
            });
        });

        app.MapPost("/dalratro/session", async (HttpContext c) =>
        {
            if (GameAt(c) is not { } game) return Results.NotFound();
            var body = await BodyAsync(c);
            var token = Str(body, "accessToken") ?? Str(body, "access_token");
            Player? me;
            lock (_gate)
                me = ByToken(token) ?? (token != null && _launchCodes.Remove(token, out var code) && code.Resource == game.Value.Resource ? code.Player : null);
            if (me == null) return Json(new { reason = "invalid_token", error = "invalid_token" }, 401);
            if (me.Banned) return Json(new { reason = "banned", error = "banned" }, 403);
            if (game.Value.Kind != "web") return Json(new { ticket = Random(16), launchKey = Random(16) });
            c.Response.Cookies.Append("reborn_session", Random(16), new CookieOptions { Secure = true, HttpOnly = true, Path = "/" });
            return Json(new { ok = true, playUrl = $"https://{game.Value.Host}/?app=hub&player={me.PublicId}" });
        });

        app.MapPost("/api/hub/v1/game-launch", async (HttpContext c) =>
        {
            if (Bearer(c) is not { } me) return Unauthorized();
            var resource = Str(await BodyAsync(c), "game");
            if (!Games.Values.Any(g => g.Resource == resource)) return Json(new { status = "unknown_game" }, 404);
            if (me.Banned) return Json(new { status = "forbidden" }, 403);
            var code = Random(20);
            lock (_gate) _launchCodes[code] = (me, resource!);
            return Json(new { status = "ok", code });
        });
    }
}
