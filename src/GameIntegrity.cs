/*
 * Records the size and SHA-256 of a fixed set of game files in a per-project manifest encrypted
 * for the current Windows user, then later compares the files on disk against it. CheckAsync can
 * only report Ok after WriteAsync has run on a good install. It reports Missing when no manifest
 * exists, and Mismatch with a reason at the first entry that differs. Each manifest is stored as
 * projectKey plus ".bin" in the given directory, or by default in an Integrity folder under
 * HubDataPaths.Local.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Hub;

// Компактный proof-of-install: SHA-256 ключевых файлов и DPAPI-защищенный локальный манифест.
// Он не заменяет сервер и не защищает от root-доступа, но внезапная порча файлов это ловит.
internal static class GameIntegrity
{
    /// <summary>
    /// Paths are relative to the project directory. A file absent at write time is left out of the
    /// manifest and is then never checked.
    /// </summary>
    private static readonly string[] TrackedFiles = { "Launcher.exe", "player.exe", "content.swf.enc" };

    private static string DefaultManifestDir => Path.Combine(HubDataPaths.Local, "Integrity");

    private static string ManifestPath(string projectKey, string? manifestDir)
        => Path.Combine(manifestDir ?? DefaultManifestDir, projectKey + ".bin");

    public static bool Exists(string projectKey, string? manifestDir = null)
        => File.Exists(ManifestPath(projectKey, manifestDir));

    public static async Task WriteAsync(string projectKey, string projectDir, string? manifestDir = null, CancellationToken token = default)
    {
        try
        {
            // Sorted keys give a fixed entry order in the JSON and a fixed check order later.
            var files = new SortedDictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            foreach (var rel in TrackedFiles)
            {
                var file = Path.Combine(projectDir, rel);
                if (!File.Exists(file)) continue;
                files[rel] = new Entry(new FileInfo(file).Length, await DownloadIntegrity.Sha256HexAsync(file, token));
            }

            var json = JsonSerializer.Serialize(new Manifest { Files = files });
            var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
            var path = ManifestPath(projectKey, manifestDir);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing a temp file and then moving it over the target means a failed write leaves
            // the previous manifest whole rather than truncated.
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, path, true);
        }
        catch
        {
            // Манифест не блокирует запуск, если профиль пользователя недоступен.
        }
    }

    public static async Task<(GameIntegrityStatus, string)> CheckAsync(string projectKey, string projectDir, string? manifestDir = null, CancellationToken token = default)
    {
        var path = ManifestPath(projectKey, manifestDir);
        if (!File.Exists(path)) return (GameIntegrityStatus.Missing, "");
        Manifest? manifest;
        try
        {
            // Decryption fails for another user or for altered bytes. That case is reported as
            // Mismatch, not as Missing.
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            manifest = JsonSerializer.Deserialize<Manifest>(Encoding.UTF8.GetString(bytes));
        }
        catch
        {
            return (GameIntegrityStatus.Mismatch, "манифест не читается");
        }

        // A manifest written when none of the tracked files existed has no entries and never
        // passes.
        if (manifest?.Files == null || manifest.Files.Count == 0)
            return (GameIntegrityStatus.Mismatch, "манифест пуст");

        foreach (var (name, expected) in manifest.Files)
        {
            var file = Path.Combine(projectDir, name);
            if (!File.Exists(file)) return (GameIntegrityStatus.Mismatch, "нет файла " + name);
            // Size is compared before hashing, so a changed length is caught without reading the
            // file.
            if (new FileInfo(file).Length != expected.Size)
                return (GameIntegrityStatus.Mismatch, "размер " + name + " не совпал");
            var hash = await DownloadIntegrity.Sha256HexAsync(file, token);
            if (!string.Equals(hash, expected.Sha256, StringComparison.OrdinalIgnoreCase))
                return (GameIntegrityStatus.Mismatch, "хэш " + name + " не совпал");
        }
        return (GameIntegrityStatus.Ok, "");
    }

    public static void Delete(string projectKey, string? manifestDir = null)
    {
        try
        {
            var path = ManifestPath(projectKey, manifestDir);
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    private sealed class Manifest
    {
        public SortedDictionary<string, Entry>? Files { get; set; }
    }

    private sealed class Entry
    {
        public Entry() { }
        public Entry(long size, string sha256) { Size = size; Sha256 = sha256; }
        public long Size { get; set; }
        public string Sha256 { get; set; } = "";
    }
}

internal enum GameIntegrityStatus
{
    Ok,
    /// <summary>No manifest was written for this game.</summary>
    Missing,
    Mismatch,
}
