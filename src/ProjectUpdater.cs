/*
 * Keeps the desktop client of a Flash game current in its project folder: the game content
 * (content.swf.enc) and the shell, a zip holding Launcher.exe and player.exe. A part is downloaded
 * when its published version differs from the one in version.json, or when forced. Each download
 * lands in a temporary file and is checked against the published SHA-256 before it replaces
 * anything, so a mismatch throws and leaves the old files in place. After a change the integrity
 * manifest is written again.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;

namespace Hub;

internal static class ProjectUpdater
{
    private const string ContentFile = "content.swf.enc";

    private static readonly HttpClient Http = HubHttp.Create(TimeSpan.FromSeconds(30));

    public static string ProjectDir(string key) => Path.Combine(HubDataPaths.Games, key);

    /// <summary>
    /// True when the client is on disk and the published content or shell version differs from
    /// the one in its version.json; a game never downloaded has nothing to update.
    /// </summary>
    public static bool IsUpdateAvailable(string key, LauncherProjectInfo info)
    {
        var dir = ProjectDir(key);
        if (!Directory.Exists(dir)) return false;
        var state = HubProjectState.Load(dir);
        return state.ContentVersion != info.ContentVersion || state.ShellVersion != info.ShellVersion;
    }

    public static async Task<UpdateResult> EnsureUpToDateAsync(string key, LauncherProjectInfo info, string locale,
        IProgress<string> status, IProgress<ProjectDownloadProgress> transfer, bool force)
    {
        var dir = ProjectDir(key);
        Directory.CreateDirectory(dir);
        var state = HubProjectState.Load(dir);
        var swf = Path.Combine(dir, ContentFile);
        var changed = false;

        if (force || state.ContentVersion != info.ContentVersion)
        {
            var label = HubText.Pick(locale, "Загрузка игры", "Downloading the game", "正在下载游戏");
            status.Report(label + "...");
            var file = await DownloadAsync(info.ContentUrl, info.ContentSha256, swf, label, locale, transfer);
            File.Move(file, swf, overwrite: true);
            // Saved per part, so a failed shell download does not fetch the content again.
            state.ContentVersion = info.ContentVersion;
            state.Save(dir);
            changed = true;
        }

        if (force || state.ShellVersion != info.ShellVersion)
        {
            var label = HubText.Pick(locale, "Загрузка клиента", "Downloading the client", "正在下载客户端");
            status.Report(label + "...");
            var zip = await DownloadAsync(info.ShellUrl, info.ShellSha256, Path.Combine(dir, "shell.zip"), label, locale, transfer);
            try
            {
                ZipFile.ExtractToDirectory(zip, dir, overwriteFiles: true);
            }
            finally
            {
                File.Delete(zip);
            }
            state.ShellVersion = info.ShellVersion;
            state.Save(dir);
            changed = true;
        }

        if (changed)
        {
            status.Report(HubText.Pick(locale, "Проверка файлов игры...", "Checking game files...", "正在检查游戏文件..."));
            await GameIntegrity.WriteAsync(key, dir);
        }
        return new UpdateResult(swf, Path.Combine(dir, "Launcher.exe"), Path.Combine(dir, "player.exe"), changed);
    }

    /// <summary>
    /// Downloads <paramref name="url"/> beside <paramref name="target"/> and returns the temporary
    /// file once its hash matches; a stalled peer or a wrong hash throws and deletes it.
    /// </summary>
    private static async Task<string> DownloadAsync(string url, string sha256, string target, string label, string locale,
        IProgress<ProjectDownloadProgress> transfer)
    {
        var temp = target + ".download";
        try
        {
            using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength;
                await using var source = await response.Content.ReadAsStreamAsync();
                await using var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None);
                transfer.Report(new ProjectDownloadProgress(label, 0, total));
                await HubHttp.CopyWithIdleTimeoutAsync(source, file,
                    received => transfer.Report(new ProjectDownloadProgress(label, received, total)), throttled: true);
            }
            if (!DownloadIntegrity.HashMatches(sha256, await DownloadIntegrity.Sha256HexAsync(temp)))
                throw new InvalidDataException(HubText.Pick(locale,
                    "Скачанный файл повреждён (контрольная сумма не совпала)",
                    "The downloaded file is damaged (checksum mismatch)",
                    "下载的文件已损坏（校验和不匹配）"));
            return temp;
        }
        catch
        {
            File.Delete(temp);
            throw;
        }
    }
}
