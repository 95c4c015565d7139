/*
 * Starts the stand-in: a TLS listener and a plain HTTP listener (Kestrel, both on 127.0.0.1 with
 * free ports) behind one announced port that works as an HTTPS proxy. A CONNECT to any host is
 * tunnelled to the TLS listener; any other request goes on to the plain listener. The certificate
 * is self-signed for every host the launcher calls and is kept beside its PEM file, so a restart
 * keeps the certificate that a launcher already trusts.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace HubServer;

public sealed partial class HubStandIn : IAsyncDisposable
{
    /// <summary>Every host name that the launcher's code and the client info use.</summary>
    public static readonly string[] Hosts =
    [
        "v0.launcher-host.example", "portal.example", "auth.portal.example", "hub.example", "profiles.example",
        "news-portal.example", "fenix.example", "ninjawars.example", "s1.reborn.example", "battlecards.example",
    ];

    private readonly WebApplication _app;
    private readonly TcpListener _proxy;
    private int _tlsPort, _httpPort;
    private readonly object _gate = new();

    /// <summary>Files served as they are, by path: assets, media, art, chunks, manifests, updates.</summary>
    private readonly ConcurrentDictionary<string, byte[]> _files = new();

    private int _chunkRequests;

    /// <summary>The announced port: an HTTPS proxy for every host, and plain HTTP.</summary>
    public int Port { get; private set; }

    public string ProxyUrl => "http://127.0.0.1:" + Port;

    /// <summary>The PEM file of the certificate that a client must trust (SSL_CERT_FILE).</summary>
    public string CertFile { get; }

    /// <summary>How many release chunks have been downloaded so far.</summary>
    public int ChunkRequests => _chunkRequests;

    private HubStandIn(WebApplication app, int port, string certFile)
    {
        _app = app;
        CertFile = certFile;
        _proxy = new TcpListener(IPAddress.Loopback, port);
        Seed();
        MapContent(app);
        MapAccounts(app);
        MapMoney(app);
        MapGames(app);
    }

    /// <summary>Starts the stand-in; port 0 takes a free port.</summary>
    public static async Task<HubStandIn> StartAsync(int port, string certFile)
    {
        var cert = LoadOrCreateCertificate(certFile);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrelHttpsConfiguration();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(cert));
            k.Listen(IPAddress.Loopback, 0);
        });
        var app = builder.Build();
        // A body that is not the JSON or form the endpoint reads is a bad request, as on the portal.
        app.Use(async (c, next) =>
        {
            try { await next(c); }
            catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException or ArgumentException or NullReferenceException)
            {
                if (!c.Response.HasStarted) await Results.Json(new { status = "bad_request", error = "bad_request" }, statusCode: 400).ExecuteAsync(c);
            }
        });
        var hub = new HubStandIn(app, port, certFile);
        await app.StartAsync();
        var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses;
        int PortOf(string scheme) => new Uri(addresses.First(a => a.StartsWith(scheme + "://"))).Port;
        hub._tlsPort = PortOf("https");
        hub._httpPort = PortOf("http");
        hub._proxy.Start();
        hub.Port = ((IPEndPoint)hub._proxy.LocalEndpoint).Port;
        _ = hub.AcceptAsync();
        return hub;
    }

    /// <summary>Completes when the process is asked to stop (Ctrl+C, SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        _proxy.Stop();
        await _app.DisposeAsync();
    }

    /// <summary>Reuses the certificate kept beside the PEM file while it names every host.</summary>
    private static X509Certificate2 LoadOrCreateCertificate(string pemFile)
    {
        var pfxFile = pemFile + ".pfx";
        try
        {
            var kept = X509CertificateLoader.LoadPkcs12FromFile(pfxFile, null);
            if (kept.NotAfter > DateTime.Now.AddDays(1) && Hosts.All(h => kept.MatchesHostname(h)))
            {
                WriteAtomic(pemFile, Encoding.ASCII.GetBytes(kept.ExportCertificatePem()));
                return kept;
            }
        }
        catch (CryptographicException) { }
        catch (IOException) { }
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Dalratro Hub stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        foreach (var host in Hosts) names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
        var pfx = made.Export(X509ContentType.Pkcs12);
        Directory.CreateDirectory(Path.GetDirectoryName(pemFile)!);
        WriteAtomic(pfxFile, pfx);
        WriteAtomic(pemFile, Encoding.ASCII.GetBytes(made.ExportCertificatePem()));
        return X509CertificateLoader.LoadPkcs12(pfx, null);
    }

    private static void WriteAtomic(string path, byte[] data)
    {
        var temp = path + "." + Environment.ProcessId + ".tmp";
        File.WriteAllBytes(temp, data);
        File.Move(temp, path, true);
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _proxy.AcceptTcpClientAsync(); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { return; }
            _ = TunnelAsync(client);
        }
    }

    /// <summary>CONNECT host:port → the TLS listener; any other request → the plain listener.</summary>
    private async Task TunnelAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var inbound = client.GetStream();
                var head = new MemoryStream();
                var buffer = new byte[8192];
                int end;
                while ((end = head.GetBuffer().AsSpan(0, (int)head.Length).IndexOf("\r\n\r\n"u8)) < 0)
                {
                    var read = await inbound.ReadAsync(buffer);
                    if (read == 0 || head.Length > 65536) return;
                    head.Write(buffer, 0, read);
                }
                var bytes = head.ToArray();
                var connect = bytes.AsSpan().StartsWith("CONNECT "u8);
                using var upstream = new TcpClient();
                await upstream.ConnectAsync(IPAddress.Loopback, connect ? _tlsPort : _httpPort);
                var outbound = upstream.GetStream();
                if (connect)
                {
                    await inbound.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
                    await outbound.WriteAsync(bytes.AsMemory(end + 4));
                }
                else
                {
                    await outbound.WriteAsync(bytes);
                }
                await Task.WhenAny(inbound.CopyToAsync(outbound), outbound.CopyToAsync(inbound));
            }
            catch (IOException) { }
            catch (SocketException) { }
        }
    }

    // ---- helpers shared by the endpoints ------------------------------------------------------

    private static async Task<JsonNode> BodyAsync(HttpContext c)
        => JsonNode.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync()) ?? throw new JsonException("null body");

    private static string? Str(JsonNode? node, string name)
        => node?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static IResult Json(object body, int status = 200) => Results.Json(body, statusCode: status);

    private static string Random(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));

    private static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    private static long Unix(DateTimeOffset at) => at.ToUnixTimeSeconds();
}
