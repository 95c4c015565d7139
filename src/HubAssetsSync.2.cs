using System.IO;
using System.Net.Http;

namespace Hub;

internal sealed class HubAssetsInfo
{
    public string Version { get; set; } = "";

    public string BaseUrl { get; set; } = "";
}

/// <summary>
/// Клиентский кэш статических ресурсов лаунчера.
/// </summary>
internal static class HubAssetsSync
{
    /// <summary>
    /// Относительные пути ресурсов, которые скачиваются в кэш.
    /// </summary>
    private static readonly string[] KnownRelativePaths =
    [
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
        "buttons/play.png",
    ];

    private static string CacheDir =>
        System.IO.Path.Combine(HubDataPaths.Local, "HubAssetsCache");

    private static string VersionFilePath =>
        System.IO.Path.Combine(CacheDir, "version.txt");

    /// <summary>
    /// Полный путь кэшированного файла по относительному пути ресурса.
    /// </summary>
    public static string ResolveCachedPath(string relativePath)
    {
        string local = System.IO.Path.Combine(CacheDir, relativePath);
        return local;
    }

    /// <summary>
    /// Скачивает ресурсы: при смене версии на сервере — все, иначе только те, которых
    /// нет на диске. Сбой загрузки одного файла не мешает остальным. Версия
    /// записывается, только если скачались все файлы; возвращается, записан ли
    /// хотя бы один файл.
    /// </summary>
    public static async Task<bool> EnsureUpToDateAsync(HubAssetsInfo assets, IProgress<(int Done, int Total)>? progress = null)
    {
        if (assets is null || string.IsNullOrWhiteSpace(assets.BaseUrl) || string.IsNullOrWhiteSpace(assets.Version))
        {
            return false;
        }

        string? cachedVersion = File.Exists(VersionFilePath)
            ? await File.ReadAllTextAsync(VersionFilePath)
            : null;
        // Any difference forces a full download, including a missing version file. The comparison
        // is exact, so a trailing newline in version.txt counts as a change.
        bool versionChanged = cachedVersion != assets.Version;
        string[] toDownload = versionChanged
            ? KnownRelativePaths
            : Array.FindAll(KnownRelativePaths, p => !File.Exists(ResolveCachedPath(p)));

        // Returns false when everything is already cached, so false does not by itself mean a
        // failure.
        if (toDownload.Length == 0)
        {
            return false;
        }

        Directory.CreateDirectory(CacheDir);

        string baseUrl = assets.BaseUrl.TrimEnd('/');
        using HttpClient http = new();
        bool anySucceeded = false;
        bool allSucceeded = true;
        int done = 0;
        foreach (string relativePath in toDownload)
        {
            try
            {
                byte[] data = await http.GetByteArrayAsync(baseUrl + "/" + relativePath);
                string destPath = ResolveCachedPath(relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);

                // Each file is written to a .tmp file beside the target and then moved. A crash
                // mid-write therefore never leaves a truncated file under the real name.
                string tmpPath = destPath + ".tmp";
                await File.WriteAllBytesAsync(tmpPath, data);
                File.Move(tmpPath, destPath, overwrite: true);
                anySucceeded = true;
            }
            catch
            {
                // Недостающий файл повторно качается при следующем запуске.
                allSucceeded = false;
            }
            finally
            {
                // Progress is reported for failed files too, so Done always reaches Total.
                done++;
                progress?.Report((done, toDownload.Length));
            }
        }

        if (anySucceeded && allSucceeded)
        {
            // The version is saved only when every download succeeds, so after a partial
            // success the next run fetches the full list again.
            await File.WriteAllTextAsync(VersionFilePath, assets.Version);
        }

        return anySucceeded;
    }
}
