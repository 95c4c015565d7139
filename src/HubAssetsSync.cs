/*
 * Keeps a fixed list of hub images in a local cache folder and refreshes them from BaseUrl.
 * EnsureUpToDateAsync compares the stored version.txt with the configured version. On a mismatch
 * it downloads every known file, otherwise only the missing ones, and it records the new version
 * once every download succeeds. ResolveCachedPath maps the same relative paths onto the cache
 * folder for readers.
 */
using System.IO;
using System.Net.Http;

namespace Hub;

/// <summary>
/// Локальный кэш ассетов хаба поверх BaseUrl с версионированием.
/// ResolveCachedPath даёт путь к файлу в кэше; фоновый EnsureUpToDateAsync
/// докачивает недостающее или всё при смене версии.
/// </summary>
internal static class HubAssetsSync
{
    /// <summary>
    /// Only these relative paths are ever downloaded; each string serves as both the URL suffix and
    /// the cache subpath.
    /// </summary>
    private static readonly string[] KnownRelativePaths =
    {
        "background/hub/bg.jpg",
        "background/projects/Fenix/bg.jpg",
        "background/projects/Fenix/hero.jpg",
        "background/projects/NinjaWars/bg.jpg",
        "background/projects/NinjaWars/hero.jpg",
        "logo/logo.png",
        "icons/projects/fenix.png",
        "icons/projects/ninjawars.png",
        "icons/sait.png",
        "icons/vk.png",
        "icons/telegram.png",
        "icons/yt.png",
        "icons/discord.png",
        "icons/coin.png",
        "icons/h-coin.png",
        "buttons/play.png",
    };

    private static string CacheDir => Path.Combine(HubDataPaths.Local, "HubAssetsCache");
    private static string VersionFilePath => Path.Combine(CacheDir, "version.txt");

    /// <summary>Локальный абсолютный путь для относительного пути ассета.</summary>
    public static string ResolveCachedPath(string relativePath) =>
        Path.Combine(CacheDir, relativePath);

    /// <summary>
    /// Докачивает файлы; записывает локальный version.txt, если скачались все файлы.
    /// Возвращает true, если что-то было скачано.
    /// </summary>
    public static async Task<bool> EnsureUpToDateAsync(HubAssetsInfo? assets, IProgress<(int done, int total)>? progress = null)
    {
        // Without both a base URL and a version, nothing is fetched and false is returned.
        if (assets is null || string.IsNullOrWhiteSpace(assets.BaseUrl) || string.IsNullOrWhiteSpace(assets.Version))
            return false;

        var localVersion = File.Exists(VersionFilePath)
            ? await File.ReadAllTextAsync(VersionFilePath)
            : null;
        // A missing version.txt gives null, which never equals a non-blank configured version, so
        // a first run downloads the full list.
        var needsUpdate = localVersion != assets.Version;

        // needsUpdate → полный список как safety net; иначе — только файлы, которых реально нет на диске.
        var toDownload = needsUpdate
            ? KnownRelativePaths
            : Array.FindAll(KnownRelativePaths, p => !File.Exists(ResolveCachedPath(p)));

        if (toDownload.Length == 0) return false;

        Directory.CreateDirectory(CacheDir);

        // Trimming the trailing slash avoids a double slash when the relative path is appended.
        var baseUrl = assets.BaseUrl.TrimEnd('/');

        using var http = HubHttp.Create(TimeSpan.FromSeconds(20));

        var anySucceeded = false;
        var allSucceeded = true;
        var done = 0;
        foreach (var relativePath in toDownload)
        {
            try
            {
                var url = $"{baseUrl}/{relativePath}";
                var bytes = await HubHttp.RetryAsync(
                    () => http.GetByteArrayAsync(url),
                    2,
                    new[] { TimeSpan.FromSeconds(1) });

                var destPath = ResolveCachedPath(relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
                // Writing to a .tmp file first means the cached path only ever holds a fully
                // downloaded file, and an old copy stays in place until the move replaces it.
                var tmpPath = destPath + ".tmp";
                await File.WriteAllBytesAsync(tmpPath, bytes);
                File.Move(tmpPath, destPath, overwrite: true);
                anySucceeded = true;
            }
            catch
            {
                allSucceeded = false;
                continue;
            }
            finally
            {
                // Counting in finally makes done reach the total even when files fail, so the last
                // report is always total/total.
                done++;
                progress?.Report((done, toDownload.Length));
            }
        }

        // The version is recorded only when every download succeeds: if version 2 arrives and 15
        // of 16 files download, version.txt keeps the old value and the next run fetches the full
        // list again.
        if (anySucceeded && allSucceeded)
        {
            await File.WriteAllTextAsync(VersionFilePath, assets.Version);
        }
        return anySucceeded;
    }
}
