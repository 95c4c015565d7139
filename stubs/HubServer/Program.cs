/*
 * Stand-in for the portal's servers that the Dalratro Hub launcher calls over HTTPS: the client
 * info, hub assets and media, news, events, friends and profiles, the portal's balance, transfer,
 * store and inventory, the coupon wallet, the game catalogue, the installed games' signed releases,
 * the Flash games' downloads and the hub's own updates. Sign-in (OIDC code + PKCE), the game
 * servers and billing are plain stand-ins: sign-in approves at once, the game servers hand out
 * sessions to any signed-in player who is not banned, and a top-up order stays unpaid forever.
 * State lives in memory. It listens on 127.0.0.1 only and is also an HTTPS proxy that tunnels
 * every host to its own TLS listener, whose self-signed certificate names all hosts; so a launcher
 * with HTTPS_PROXY, NO_PROXY and SSL_CERT_FILE set reaches it at its usual https addresses.
 *
 *     dotnet run --project stubs/HubServer [-- --port N] [--cert FILE]
 */
using HubServer;

var port = 0;
var cert = Path.Combine(Path.GetTempPath(), "hub-stand-in.pem");
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--cert") cert = Path.GetFullPath(args[i + 1]);
}

await using var hub = await HubStandIn.StartAsync(port, cert);
Console.WriteLine("Hub stand-in on " + hub.ProxyUrl + " (Ctrl+C stops it). Point a launcher at it with:");
Console.WriteLine("  HTTPS_PROXY=" + hub.ProxyUrl + " NO_PROXY=127.0.0.1,localhost SSL_CERT_FILE=" + hub.CertFile);
await hub.WaitForShutdownAsync();
