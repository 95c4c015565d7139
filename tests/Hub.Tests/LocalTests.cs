using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Hub.Tests;

/// <summary>The launcher's jobs that need no server: settings, release checks, notices, the update feed.</summary>
public class LocalTests
{
    [Fact]
    public void Settings_survive_a_save_and_load()
    {
        // NinjaWars is saved twice, and the load is expected to return each name once, in
        // first-seen order.
        HubLocalSettings.SaveLibrary(["NinjaWars", "ChibiReborn", "NinjaWars"]);
        HubLocalSettings.SaveLocale("zh");
        var placement = new HubLocalSettings.WindowPlacement(true, 10, 20, 1280, 720);
        HubLocalSettings.SaveWindowPlacement(placement);

        Assert.Equal(["NinjaWars", "ChibiReborn"], HubLocalSettings.LoadLibrary());
        // The saved "zh" wins over the "ru" passed to the load.
        Assert.Equal("zh", HubLocalSettings.LoadLocale("ru"));
        Assert.Equal(placement, HubLocalSettings.LoadWindowPlacement());
    }

    [Fact]
    public void Release_pointer_needs_a_good_signature()
    {
        // A fresh key pair is made for each run, and the catalogue lists its public half under
        // "k1", the key id the envelope names.
        using var rsa = RSA.Create(3072);
        var catalog = new LauncherProjectInfo
        {
            GameId = "battlecards", Channel = "live",
            Keys = new() { ["k1"] = rsa.ExportSubjectPublicKeyInfoPem() },
        };
        // The payload is serialized once, and those same bytes are both signed and carried base64
        // in the envelope, so the check covers exactly what was signed.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["schema"] = InstalledGames.LatestSchema, ["game_id"] = "battlecards", ["platform"] = InstalledGames.Platform,
            ["channel"] = "live", ["release_id"] = "REL-0007", ["sequence"] = 7, ["client_version"] = "1.7",
            ["minimum_client_version"] = "1.0", ["protocol_version"] = 3, ["manifest_url"] = "https://cdn.example/m.json",
            ["manifest_size"] = 120, ["manifest_sha256"] = new string('a', 64),
        });
        byte[] Envelope(byte[] signature) => JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["schema_version"] = 1, ["key_id"] = "k1",
            ["payload"] = Convert.ToBase64String(payload), ["signature"] = Convert.ToBase64String(signature),
        });
        var signature = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        var pointer = InstalledGames.VerifyPointer(Envelope(signature), catalog);
        Assert.Equal(("REL-0007", 7L, "https://cdn.example/m.json"), (pointer.ReleaseId, pointer.Sequence, pointer.ManifestUrl));

        // Flipping one bit of the signature while the payload stays intact must make the check
        // fail on the signature alone.
        signature[10] ^= 1;
        var error = Assert.Throws<InstalledGameException>(() => InstalledGames.VerifyPointer(Envelope(signature), catalog));
        Assert.Contains("signature", error.Message);
    }

    [Fact]
    public void Install_plan_counts_only_the_chunks_the_folder_lacks()
    {
        const string key = "PlanGame";
        var dir = InstalledGames.InstallDir(key);
        string Sha(char c) => new(c, 64);
        static object File(string path, params (string Sha, int Size, long Packed)[] chunks) => new
        {
            path, size = chunks.Sum(c => c.Size), sha256 = new string('f', 64),
            chunks = chunks.Select(c => new { sha256 = c.Sha, size = c.Size, packed = c.Packed }),
        };
        byte[] Manifest(string release, params object[] files) => JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = InstalledGames.ManifestSchema, release_id = release, sequence = 1, client_version = "1",
            entrypoint = "game.exe", files,
        });

        // The current release holds chunk a; chunk b waits in the chunk cache.
        Directory.CreateDirectory(InstalledGames.VersionDir(dir, "REL-0001"));
        Directory.CreateDirectory(Path.Combine(dir, "manifests"));
        Directory.CreateDirectory(Path.Combine(dir, "chunks"));
        // The current release's manifest and hub-game.json naming it as Current are what let the
        // plan see chunk a as already present.
        System.IO.File.WriteAllBytes(Path.Combine(dir, "manifests", "REL-0001.json"), Manifest("REL-0001", File("game.exe", (Sha('a'), 100, 60))));
        System.IO.File.WriteAllText(Path.Combine(dir, "hub-game.json"), "{\"Current\":\"REL-0001\"}");
        // An empty file named by chunk b's hash counts as cached, so the plan goes by the file
        // name and not the contents.
        System.IO.File.WriteAllText(Path.Combine(dir, "chunks", Sha('b') + ".gz"), "");

        var next = InstalledGames.ParseManifest(Manifest("REL-0002",
            File("game.exe", (Sha('a'), 100, 60), (Sha('c'), 50, 30)),
            File("data.bin", (Sha('b'), 40, 20), (Sha('c'), 50, 30), (Sha('d'), 10, 7))));

        // Chunks a and b are on hand and c is listed twice, so only c and d are fetched, once
        // each, for 30 + 7 = 37 packed bytes; 250 is the full size of both files, 150 + 100.
        Assert.Equal((37L, 250L), InstalledGames.Plan(key, next));
    }

    [Fact]
    public void Notice_takes_the_text_of_the_users_language()
    {
        var texts = new Dictionary<string, string> { ["ru"] = " Привет ", ["EN"] = "Hello", ["CH"] = "你好" };
        // Uppercase keys still match: "zh" takes the "CH" text, "vi" has no entry and gets the
        // English one, and "ru" comes back trimmed.
        Assert.Equal("你好", HubNotice.Pick(texts, "zh"));
        Assert.Equal("Hello", HubNotice.Pick(texts, "vi"));
        Assert.Equal("Привет", HubNotice.Pick(texts, "ru"));
        texts["CH"] = " ";
        // With the Chinese text blank, "zh" is expected to get the Russian text and not the
        // English one.
        Assert.Equal("Привет", HubNotice.Pick(texts, "zh"));
    }

    /// <summary>
    /// Critical is read from a bool, a number (2 gives true), or a string compared trimmed and
    /// without case, and an object reads as false; Version is read every time, so an odd Critical
    /// does not spoil the rest.
    /// </summary>
    [Theory]
    [InlineData("true", true)]
    [InlineData("false", false)]
    [InlineData("2", true)]
    [InlineData("\" TRUE \"", true)]
    [InlineData("{\"a\":1}", false)]
    public void Update_feed_reads_critical_in_each_form(string critical, bool expected)
    {
        var info = JsonSerializer.Deserialize<HubUpdateInfo>(
            Encoding.UTF8.GetBytes("{\"Critical\":" + critical + ",\"Version\":\"1.0.30\"}"))!;
        Assert.Equal(expected, info.Critical);
        Assert.Equal("1.0.30", info.Version);
    }
}
