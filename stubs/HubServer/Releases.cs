/*
 * The installed game's releases (Battlecards) in the formats the launcher checks: a release
 * pointer signed with RSA-PKCS1-SHA256 by a 3072-bit key made at start (its public key is in the
 * client info under the game entry's keys), a manifest of files cut into chunks, and each chunk
 * gzipped at hub/chunks/{first two hex digits}/{sha256}.gz. The first release is built from a small
 * folder of generated files; PublishRelease builds the next one from changed files.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace HubServer;

public sealed partial class HubStandIn
{
    private const string Game = "battlecards", Channel = "live", KeyId = "release-2026";
    private const int ChunkBytes = 64 * 1024;

    private readonly RSA _releaseKey = RSA.Create(3072);
    private Dictionary<string, byte[]> _release = [];
    private long _sequence;

    private (string Id, string Pem) SeedReleases()
    {
        PublishRelease(new Dictionary<string, byte[]?>
        {
            ["Battlecards.exe"] = Bytes(150_000, 11),
            ["data/cards.bin"] = Bytes(5 * ChunkBytes + 1000, 12),
            ["data/lang/en.json"] = "{\"play\":\"Play\"}"u8.ToArray(),
            ["readme.txt"] = "Battlecards"u8.ToArray(),
        });
        return (KeyId, _releaseKey.ExportSubjectPublicKeyInfoPem());
    }

    /// <summary>
    /// Publishes the next release of the installed game: the current files with these changes
    /// (null removes a file). Returns its release id.
    /// </summary>
    public string PublishRelease(IReadOnlyDictionary<string, byte[]?> changes)
    {
        lock (_gate)
        {
            var files = new Dictionary<string, byte[]>(_release);
            foreach (var (path, data) in changes)
                if (data == null) files.Remove(path);
                else files[path] = data;
            var sequence = ++_sequence;
            var releaseId = $"REL-{sequence:D4}";
            var entries = files.OrderBy(f => f.Key, StringComparer.Ordinal).Select(f => new
            {
                path = f.Key, size = f.Value.Length, sha256 = Sha(f.Value),
                chunks = f.Value.Chunk(ChunkBytes).Select(piece =>
                {
                    var sha = Sha(piece);
                    var packed = _files.GetOrAdd($"/hub/chunks/{sha[..2]}/{sha}.gz", _ => Gzip(piece));
                    return new { sha256 = sha, size = piece.Length, packed = packed.Length };
                }).ToList(),
            }).ToList();
            var version = "1.0." + sequence;
            var manifest = JsonSerializer.SerializeToUtf8Bytes(new
            {
                schema = "battlecards-hub-manifest/1", release_id = releaseId, sequence, client_version = version,
                entrypoint = "Battlecards.exe", files = entries,
            });
            var manifestPath = $"/hub/{Game}/{Channel}/manifests/{releaseId}.json";
            _files[manifestPath] = manifest;
            var payload = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
            {
                ["schema"] = "battlecards-hub-latest/1", ["game_id"] = Game, ["platform"] = "windows-x86_64", ["channel"] = Channel,
                ["release_id"] = releaseId, ["sequence"] = sequence, ["client_version"] = version, ["minimum_client_version"] = "1.0.1",
                ["protocol_version"] = 1, ["manifest_url"] = Launcher + manifestPath, ["manifest_size"] = manifest.Length,
                ["manifest_sha256"] = Sha(manifest), ["notes_url"] = Portal + "/news/battlecards-" + releaseId.ToLowerInvariant(),
            });
            _files[$"/hub/{Game}/{Channel}/latest.json"] = JsonSerializer.SerializeToUtf8Bytes(new
            {
                schema_version = 1, key_id = KeyId, payload = Convert.ToBase64String(payload),
                signature = Convert.ToBase64String(_releaseKey.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
            });
            _release = files;
            return releaseId;
        }
    }
}
