/*
 * Updates the Hub, first choosing a route: an installed Hub goes through FolderUpdater, and a
 * portable Hub that can migrate goes through HubMigration. Any other portable Hub downloads the
 * new exe, trying the .gz first, into a temporary file under UpdateDir. The file must pass size,
 * length, hash and version checks before it becomes the staged exe. The running exe is then copied
 * to a helper, which is started with --apply-update; that helper runs RunApplyUpdate, waits for
 * this process to exit, self-tests the staged exe and swaps it in, and rolls back from the backup
 * if the new Hub fails early. Rejected versions are stored through HubLocalSettings, and
 * LastFailure holds the reason for the most recent false result.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Windows;

namespace Hub;

internal static class SelfUpdater
{
    // Аргумент самопроверки. Новый файл запускается с ним и отвечает кодом 42, если хаб в таком виде жив.
    public const string SelfTestArgument = "--self-test";
    public const int SelfTestOk = 42;

    /// <summary>
    /// ProbeNewExe waits this long for the self-test process before killing its whole process tree
    /// and counting the test as failed.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(90);
    /// <summary>
    /// RunApplyUpdate rolls back only when the restarted Hub exits with a non-zero code inside this
    /// window; a Hub still running after 20 seconds is kept.
    /// </summary>
    internal static readonly TimeSpan StartWatch = TimeSpan.FromSeconds(20); // сколько следим за новым хабом после запуска

    /// <summary>
    /// Reset to None on each CheckAndApplyAsync call, so it stays None when no update was
    /// available; read it after a false result.
    /// </summary>
    public static HubUpdateFailure LastFailure { get; private set; }
    /// <summary>
    /// Holds the temporary download, the staged exe and the per-process helper copies.
    /// </summary>
    private static string UpdateDir => Path.Combine(HubDataPaths.Local, "HubUpdate");
    /// <summary>
    /// Holds the single Hub.exe.bak that RunApplyUpdate overwrites on each apply and restores from
    /// on rollback.
    /// </summary>
    private static string BackupDir => Path.Combine(HubDataPaths.Local, "HubBackup");

    /// <summary>
    /// Returns true once the update is handed off, not once it is installed. On the portable path
    /// the helper waits up to 30 seconds for this process to exit before replacing the exe.
    /// retryRejected skips the check against the stored rejected version.
    /// </summary>
    public static async Task<bool> CheckAndApplyAsync(HubUpdateInfo info, IProgress<LoadProgress>? progress, int step, int totalSteps, bool retryRejected = false)
    {
        LastFailure = HubUpdateFailure.None;
        if (!IsUpdateAvailable(info)) return false;
        // От этой версии уже отказались — повторяем только по явному запросу.
        if (!retryRejected && HubLocalSettings.RejectedUpdateVersion == info.Version)
        {
            LastFailure = HubUpdateFailure.Rejected;
            return false;
        }

        // Установленный хаб обновляется через FolderUpdater.
        if (HubInstall.IsInstalled)
        {
            // Applied clears any stored rejection, Rejected stores this version, and any other
            // result only sets LastFailure, so a later call tries again.
            var folder = await FolderUpdater.ApplyAsync(info, progress, step, totalSteps);
            if (folder.Applied) { HubLocalSettings.ClearRejectedUpdate(); return true; }
            if (folder.Rejected) RejectUpdate(info.Version, folder.Why);
            else LastFailure = folder.Why;
            return false;
        }

        if (HubMigration.CanMigrate(info))
        {
            var migration = await HubMigration.StartAsync(info, progress, step, totalSteps);
            if (migration.Handed) { HubLocalSettings.ClearRejectedUpdate(); return true; }
            if (migration.Reject) RejectUpdate(info.Version, migration.Failure);
            else LastFailure = migration.Failure;
            return false;
        }

        // Портативный хаб: качаем новый exe (сначала пробуем .gz) и заменяем себя через вспомогательную копию.
        try
        {
            progress?.Report(new LoadProgress("Загрузка обновления хаба...", step, totalSteps));
            Directory.CreateDirectory(UpdateDir);

            // Characters that are invalid in file names become underscores, so version "1.2/3"
            // stages as Hub-1.2_3.exe.
            var stagedPath = Path.Combine(UpdateDir, "Hub-" + SanitizeForFileName(info.Version) + ".exe");
            // Downloads land in .tmp, so an interrupted or failed download never sits at the
            // staged path.
            var tmpPath = stagedPath + ".tmp";
            long totalRead = 0;
            long? totalBytes = null; // ожидаемая длина, должна сойтись с длиной скачанного exe
            // The gzip helper returns the unpacked length, which is stored as both read and
            // expected length, so the length check below always passes for it and only the 1 MiB
            // minimum, hash and version checks apply.
            var gzip = await TryDownloadGzipAsync(info.Url + ".gz", tmpPath, progress, step, totalSteps);
            if (gzip.HasValue)
            {
                totalRead = gzip.Value;
                totalBytes = gzip.Value;
            }
            else
            {
                using var http = HubHttp.Create(TimeSpan.FromSeconds(30));
                using var response = await http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                // ContentLength is null when the server sends no length, and the length check
                // below is then skipped.
                totalBytes = response.Content.Headers.ContentLength;

                await using var contentStream = await response.Content.ReadAsStreamAsync();
                await using var fileStream = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None);
                // MinValue makes the first progress callback report at once.
                DateTime lastReport = DateTime.MinValue;
                await HubHttp.CopyWithIdleTimeoutAsync(contentStream, fileStream, read =>
                {
                    totalRead = read;
                    if ((DateTime.UtcNow - lastReport).TotalMilliseconds >= 150) // ~7 обновлений/с — для полосы хватит
                    {
                        lastReport = DateTime.UtcNow;
                        progress?.Report(new LoadProgress(FormatDownloadStatus(totalRead, totalBytes), step, totalSteps));
                    }
                });
            }

            // Anything under 1,048,576 bytes counts as a failed download; for example a 500 KB
            // file ends as Download and does not reject the version.
            if (totalRead < 1024 * 1024)
            {
                DeleteQuietly(tmpPath);
                LastFailure = HubUpdateFailure.Download;
                return false;
            }
            // With a Content-Length of 50,000,000 and 49,000,000 bytes read, this gives
            // Incomplete, which also leaves the version open for a retry.
            if (totalBytes.HasValue && totalRead != totalBytes.Value)
            {
                DeleteQuietly(tmpPath);
                LastFailure = HubUpdateFailure.Incomplete;
                return false;
            }

            // The hash is checked only when the update info carries one; a mismatch stores the
            // version as rejected.
            if (!string.IsNullOrWhiteSpace(info.Sha256))
            {
                progress?.Report(new LoadProgress("Проверка обновления...", step, totalSteps));
                var actualHash = await DownloadIntegrity.Sha256HexAsync(tmpPath);
                if (!DownloadIntegrity.HashMatches(info.Sha256, actualHash))
                {
                    RejectUpdate(info.Version, HubUpdateFailure.HashMismatch);
                    DeleteQuietly(tmpPath);
                    return false;
                }
            }

            // Версия в файле не совпала — отказ; нечитаемая версия (null) обновлению не мешает.
            if (DownloadIntegrity.VersionMatches(tmpPath, info.Version) == false)
            {
                RejectUpdate(info.Version, HubUpdateFailure.VersionMismatch);
                DeleteQuietly(tmpPath);
                return false;
            }

            // Passing totalRead as both values shows the bar at 100% before the install step.
            progress?.Report(new LoadProgress(FormatDownloadStatus(totalRead, totalRead), step, totalSteps));

            // Overwrite replaces a staged file left from an earlier attempt at the same version.
            File.Move(tmpPath, stagedPath, overwrite: true);

            var current = Environment.ProcessPath ?? throw new InvalidOperationException("Environment.ProcessPath недоступен.");
            // The helper runs from its own copy because RunApplyUpdate overwrites the current exe
            // while the helper is running; the process id in the name keeps copies from different
            // processes apart.
            var helperPath = Path.Combine(UpdateDir, $"updater-{Environment.ProcessId}.exe");
            File.Copy(current, helperPath, overwrite: true);

            progress?.Report(new LoadProgress("Установка обновления...", step, totalSteps));
            var start = new ProcessStartInfo(helperPath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            // The order must match what RunApplyUpdate reads: flag, this process id, staged path,
            // current path, then version.
            start.ArgumentList.Add("--apply-update");
            start.ArgumentList.Add(Environment.ProcessId.ToString());
            start.ArgumentList.Add(stagedPath);
            start.ArgumentList.Add(current);
            start.ArgumentList.Add(info.Version);
            // The returned process is not kept or watched; a successful start is all that is
            // needed to return true.
            Process.Start(start);

            HubLocalSettings.ClearRejectedUpdate();
            return true;
        }
        catch
        {
            // If an exception follows an already recorded failure, for example from the settings
            // write inside RejectUpdate, that failure is kept; otherwise the reason is Download.
            if (LastFailure == HubUpdateFailure.None) LastFailure = HubUpdateFailure.Download;
            return false;
        }
    }

    // Пробует скачать сжатый `{url}.gz` и распаковать его в exePath.
    // Возвращает длину распакованного файла или `null` — тогда качается обычный exe.
    private static async Task<long?> TryDownloadGzipAsync(string url, string exePath, IProgress<LoadProgress>? progress, int step, int totalSteps)
    {
        // exePath is the caller's .tmp path, so the archive is Hub-x.exe.tmp.gz; the finally block
        // deletes it on every exit.
        var gzPath = exePath + ".gz";
        try
        {
            long read = 0;
            long? length;
            using (var http = HubHttp.Create(TimeSpan.FromSeconds(30)))
            using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                // A non-success status, such as 404 when no .gz exists, returns null without
                // throwing, and the caller downloads the plain exe.
                if (!response.IsSuccessStatusCode)
                {
                    HubLog.Write($"update: {url} -> {(int)response.StatusCode}, downloading the plain exe");
                    return null;
                }
                // This is the compressed length, compared below with the compressed bytes actually
                // read.
                length = response.Content.Headers.ContentLength;
                await using var content = await response.Content.ReadAsStreamAsync();
                await using var file = new FileStream(gzPath, FileMode.Create, FileAccess.Write, FileShare.None);
                DateTime lastReport = DateTime.MinValue;
                await HubHttp.CopyWithIdleTimeoutAsync(content, file, r =>
                {
                    read = r;
                    if ((DateTime.UtcNow - lastReport).TotalMilliseconds >= 150)
                    {
                        lastReport = DateTime.UtcNow;
                        progress?.Report(new LoadProgress(FormatDownloadStatus(read, length), step, totalSteps));
                    }
                });
            }

            if (length.HasValue && read != length.Value)
            {
                // сервер отдал физически меньше Content-Length — возможен обрыв, лучше докачать полнотелый exe
                HubLog.Write($"update: .gz incomplete ({read} of {length}), downloading the plain exe");
                return null;
            }

            progress?.Report(new LoadProgress("Распаковка обновления...", step, totalSteps));
            // Unpacking starts only after the .gz file has been fully written and closed, and the
            // unpacked size read afterwards becomes the return value.
            await using (var file = new FileStream(gzPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            await using (var gzip = new GZipStream(file, CompressionMode.Decompress))
            await using (var output = new FileStream(exePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await gzip.CopyToAsync(output);
            }

            var unpacked = new FileInfo(exePath).Length;
            HubLog.Write($"update: downloaded .gz {read} bytes, unpacked {unpacked}");
            return unpacked;
        }
        catch (Exception error)
        {
            // любой сбой — качаем обычный exe
            HubLog.Write("update: .gz download failed, downloading the plain exe: " + error.Message);
            // Removes a partly unpacked exe before the caller downloads the plain file to the same
            // path.
            DeleteQuietly(exePath);
            return null;
        }
        finally
        {
            DeleteQuietly(gzPath);
        }
    }

    /// <summary>
    /// Stores the version so that later CheckAndApplyAsync calls skip it unless retryRejected is
    /// set, and records why.
    /// </summary>
    private static void RejectUpdate(string version, HubUpdateFailure failure)
    {
        LastFailure = failure;
        HubLocalSettings.RejectUpdate(version);
    }

    /// <summary>
    /// Errors such as a locked or access-denied file are swallowed, so cleanup never changes the
    /// outcome of the caller.
    /// </summary>
    private static void DeleteQuietly(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    // Запускает файл с аргументом самопроверки и ждёт ответа код 42.
    internal static bool ProbeNewExe(string path)
    {
        try
        {
            var start = new ProcessStartInfo(path)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            start.ArgumentList.Add(SelfTestArgument);

            using var process = Process.Start(start);
            if (process == null) return false;
            // On timeout the whole process tree is killed so that the self-test leaves no children
            // running.
            if (!process.WaitForExit((int)ProbeTimeout.TotalMilliseconds))
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                HubLog.Write("update: self-test timed out");
                return false;
            }
            HubLog.Write($"update: self-test exit code {process.ExitCode}");
            // Any exit code other than 42, including 0, fails the probe.
            return process.ExitCode == SelfTestOk;
        }
        catch (Exception error)
        {
            HubLog.Write("update: self-test failed to start: " + error.Message);
            return false;
        }
    }

    /// <summary>
    /// Runs inside the helper copy. With fewer than four arguments or a pid that does not parse, it
    /// returns without starting anything.
    /// </summary>
    public static void RunApplyUpdate(string[] args)
    {
        // args: --apply-update <pid> <новый exe> <текущий exe> [версия]
        if (args.Length < 4 || !int.TryParse(args[1], out var pid)) return;

        var stagedPath = args[2];
        var currentExe = args[3];

        // Without the optional version, a failed self-test or an early crash stores no rejection.
        var expectedVersion = args.Length > 4 ? args[4] : null;

        // Waits for the old Hub so its exe is no longer locked; if the staged file is gone,
        // nothing is restarted.
        WaitForOriginalProcessToExit(pid);
        if (!File.Exists(stagedPath)) return;

        // Не прошедший самопроверку exe отвергается, запускается текущий хаб.
        if (!ProbeNewExe(stagedPath))
        {
            HubLog.Write("update: new exe " + expectedVersion + " did not pass self-test, keeping the current Hub");
            if (expectedVersion != null) HubLocalSettings.RejectUpdate(expectedVersion);
            DeleteQuietly(stagedPath);
            StartQuietly(currentExe);
            return;
        }

        try
        {
            try
            {
                // Delete then copy leaves a backup of the exe that is being replaced, so a
                // rollback restores that exe.
                Directory.CreateDirectory(BackupDir);
                var backupPath = Path.Combine(BackupDir, "Hub.exe.bak");
                if (File.Exists(backupPath)) File.Delete(backupPath);
                File.Copy(currentExe, backupPath, overwrite: true);
            }
            catch
            {
                // без бэкапа всё равно обновляемся
            }

            // If this copy throws, the outer catch starts whatever file is at currentExe.
            File.Copy(stagedPath, currentExe, overwrite: true);
            try { File.Delete(stagedPath); } catch { }

            var restarted = Process.Start(currentExe);
            try
            {
                // Example: a new Hub that exits with code 1 after 3 seconds is rolled back, while
                // one that exits with 0, or is still running at 20 seconds, is kept.
                if (restarted != null && restarted.WaitForExit((int)StartWatch.TotalMilliseconds) && restarted.ExitCode != 0)
                {
                    HubLog.Write($"update: new Hub {expectedVersion} exited with code {restarted.ExitCode} right after start — rolling back");
                    if (expectedVersion != null) HubLocalSettings.RejectUpdate(expectedVersion);

                    var backupPath = Path.Combine(BackupDir, "Hub.exe.bak");
                    // When no backup exists, the new exe stays in place and nothing is started
                    // again.
                    if (File.Exists(backupPath))
                    {
                        File.Copy(backupPath, currentExe, overwrite: true);
                        StartQuietly(currentExe);
                    }
                }
            }
            finally
            {
                restarted?.Dispose();
            }
        }
        catch
        {
            // Last resort after any failure in the swap: try to start the Hub at its usual path.
            try { Process.Start(currentExe); } catch { }
        }
    }

    internal static void StartQuietly(string path)
    {
        try { Process.Start(path); }
        catch (Exception error) { HubLog.Write("update: could not start Hub: " + error.Message); }
    }

    /// <summary>
    /// Waits at most 30,000 ms and then returns even if the process is still alive; GetProcessById
    /// throws for a pid that no longer exists, which lands in the catch.
    /// </summary>
    internal static void WaitForOriginalProcessToExit(int pid)
    {
        try
        {
            var process = Process.GetProcessById(pid);
            if (!process.HasExited) process.WaitForExit(30000);
        }
        catch
        {
            // процесса уже нет — ждать нечего
        }
    }

    /// <summary>
    /// A portable Hub qualifies when it has a URL and a newer version, or when it can migrate to a
    /// version that is not older than its own and is either newer or not rejected. That means a
    /// same-version migration is offered until it is rejected. An installed Hub needs
    /// FolderUpdater.CanApply and a newer version.
    /// </summary>
    public static bool IsUpdateAvailable(HubUpdateInfo? info)
    {
        if (info == null || string.IsNullOrWhiteSpace(info.Version)) return false;

        if (!HubInstall.IsInstalled)
            return !string.IsNullOrWhiteSpace(info.Url) && IsNewerVersion(info.Version, HubVersion.Current)
                   || HubMigration.CanMigrate(info) && !IsNewerVersion(HubVersion.Current, info.Version) &&
                      (IsNewerVersion(info.Version, HubVersion.Current) ||
                       HubLocalSettings.RejectedUpdateVersion != info.Version);

        return FolderUpdater.CanApply(info) && IsNewerVersion(info.Version, HubVersion.Current);
    }

    /// <summary>
    /// If either string fails to parse, any difference counts as newer, in both directions.
    /// Otherwise the comparison is numeric: "1.10" is newer than "1.9".
    /// </summary>
    private static bool IsNewerVersion(string serverVersion, string localVersion)
    {
        if (!Version.TryParse(serverVersion, out var server) || !Version.TryParse(localVersion, out var local))
            return serverVersion != localVersion;
        return server > local;
    }

    /// <summary>
    /// Without a positive total only megabytes are shown; with 5,242,880 of 10,485,760 bytes it
    /// shows 5.0 of 10.0 MB and 50%, with the percent truncated to an integer.
    /// </summary>
    internal static string FormatDownloadStatus(long downloaded, long? total)
    {
        var downloadedMb = downloaded / 1024.0 / 1024.0;
        if (total is > 0)
        {
            var totalMb = total.Value / 1024.0 / 1024.0;
            var percent = (int)(downloaded * 100 / total.Value);
            return $"Загрузка обновления хаба... {downloadedMb:0.0}/{totalMb:0.0} МБ ({percent}%)";
        }

        return $"Загрузка обновления хаба... {downloadedMb:0.0} МБ";
    }

    private static string SanitizeForFileName(string value)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '_');
        return value;
    }

    // Удаляет оставшиеся updater-*.exe; занятые файлы пропускаются.
    public static void CleanupStaleHelpers()
    {
        try
        {
            if (!Directory.Exists(UpdateDir)) return;

            foreach (var path in Directory.EnumerateFiles(UpdateDir, "updater-*.exe"))
            {
                try { File.Delete(path); }
                catch { }
            }
        }
        catch
        {
        }
    }
}
