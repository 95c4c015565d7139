/*
 * Moves a portable copy to an installed one across two processes. The running copy downloads the
 * installer to a temp file, checks its length and SHA-256, and renames it. It then copies its own
 * exe as a helper and starts that copy with the migrate arguments. The helper, in RunMigrate,
 * waits for the first process to exit, runs the installer silently unless an installation already
 * exists, and starts the installed Hub.exe. On failure it rejects the version and restarts the old
 * exe. TryHandOff lets a portable copy defer to an existing installation, which FindInstallation
 * finds through uninstall registry entries.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;

using System.Security.Principal;
using Microsoft.Win32;

namespace Hub;

/// <summary>Перевод портативного Hub в установленный: скачивание и проверка установщика,
/// тихая установка через отдельный хелпер и передача запуска установленной копии.</summary>
internal static class HubMigration
{
    /// <summary>
    /// Marks a helper run. RunMigrate expects it at index 0, followed by pid, setup path, version
    /// and old exe path in that order.
    /// </summary>
    public const string MigrateArgument = "--migrate";

    /// <summary>Ключ деинсталляции Inno-установщика (<c>AppId</c>+<c>_is1</c>);
    /// <see cref="FindInstallation"/> ищет его в HKCU и HKLM.</summary>
    private const string AppId = "{80934582-5375-4925-BE3E-CD626F637E05}_is1";

    /// <summary>
    /// Ten minutes, passed to WaitForExit as 600000 milliseconds.
    /// </summary>
    private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(10);

    /// <summary>Мигрировать можно только портативную, не тестовую копию, при https-адресе
    /// установщика и корректном SHA-256 в манифесте.</summary>
    public static bool CanMigrate(HubUpdateInfo info)
    {
        if (HubInstall.IsInstalled || HubShortcuts.IsTestCopy) return false;
        // An installed or test copy never migrates. Otherwise the URL must be absolute https and
        // the hash exactly 64 hex digits, so an http URL or a 63-character hash makes migration
        // unavailable.
        return Uri.TryCreate(info.Installer, UriKind.Absolute, out var installer)
               && IsAllowed(installer)
               && info.InstallerSha256?.Length == 64
               && info.InstallerSha256.All(Uri.IsHexDigit);
    }

    /// <summary>Качает установщик, проверяет SHA-256 и запускает хелпер — копию текущего exe
    /// с <see cref="MigrateArgument"/>. <c>Handed</c> означает, что процесс передан хелперу;
    /// <c>Reject</c> — что версию нужно отклонить.</summary>
    public static async Task<(bool Handed, HubUpdateFailure Failure, bool Reject)> StartAsync(
        HubUpdateInfo info, IProgress<LoadProgress>? progress,
        int step, int totalSteps)
    {
        string dir = Path.Combine(HubDataPaths.Local, "HubUpdate");
        // The version goes into the file name only if HubInstall.IsSafeVersion accepts it;
        // otherwise "unknown" is used.
        string setup = Path.Combine(dir, "DalratroHubSetup-" + Sanitize(info.Version) + ".exe");
        // The download goes to a .tmp name and is renamed only after the hash matches, so the
        // setup path never holds an unverified file.
        string tmp = setup + ".tmp";

        try
        {
        Directory.CreateDirectory(dir);
        long read = 0;
        DateTime lastReport = DateTime.MinValue;
        long? length;
        // Reading only the headers first lets the body be streamed to disk with progress instead
        // of being buffered whole.
        using (var http = HubHttp.Create(TimeSpan.FromSeconds(30)))
        using (var response = await http.GetAsync(info.Installer, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            length = response.Content.Headers.ContentLength;
            await using var content = await response.Content.ReadAsStreamAsync();
            await using var file = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None);
            // The callback receives the running byte count. Reports are throttled to one per 150
            // ms, so a fast download gives at most about seven a second.
            await HubHttp.CopyWithIdleTimeoutAsync(content, file, r =>
            {
                read = r;
                if ((DateTime.UtcNow - lastReport).TotalMilliseconds < 150) return;
                lastReport = DateTime.UtcNow;
                progress?.Report(new LoadProgress(SelfUpdater.FormatDownloadStatus(read, length), step, totalSteps));
            });
        }
        // Only checked when the server sent Content-Length. For example, 5,000,000 expected and
        // 4,200,000 read deletes the file and reports Incomplete without rejecting the version.
        if (length.HasValue && read != length.Value)
        {
            TryDelete(tmp);
            return (false, HubUpdateFailure.Incomplete, false);
        }

        progress?.Report(new LoadProgress("Проверка обновления...", step, totalSteps));
        // A hash mismatch is the only failure that sets Reject, since the whole file arrived but
        // differs from the manifest.
        if (!DownloadIntegrity.HashMatches(info.InstallerSha256,
                await DownloadIntegrity.Sha256HexAsync(tmp)))
        {
            HubLog.Write("migrate: installer SHA-256 mismatch");
            TryDelete(tmp);
            return (false, HubUpdateFailure.HashMismatch, true);
        }
        // Overwrite replaces a setup of the same version left by an earlier run.
        File.Move(tmp, setup, overwrite: true);

        // Хелпер — копия текущего exe, запущенная отдельным процессом.
        string self = Environment.ProcessPath ?? throw new InvalidOperationException("ProcessPath");
        // The helper name includes this process id, so helpers from different runs do not
        // overwrite each other.
        string helper = Path.Combine(dir, $"updater-{Environment.ProcessId}.exe");
        File.Copy(self, helper, overwrite: true);
        progress?.Report(new LoadProgress("Установка Hub...", step, totalSteps));
        var startInfo = new ProcessStartInfo(helper)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        // These five arguments, in this order, are what RunMigrate reads by index. The optional
        // flags after them are matched by value.
        startInfo.ArgumentList.Add(MigrateArgument);
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
        startInfo.ArgumentList.Add(setup);
        startInfo.ArgumentList.Add(info.Version);
        startInfo.ArgumentList.Add(self);
        if (Hub.Wpf.App.StartInTray) startInfo.ArgumentList.Add("--tray");
        if (HasDesktopShortcut()) startInfo.ArgumentList.Add("--desktop");
        // Автозапуск сохраняется после миграции.
        if (WindowsAutostart.IsEnabled()) startInfo.ArgumentList.Add("--autostart");
        // The helper is not awaited. It waits for this process id to exit before installing, so
        // Handed means this process is expected to end.
        Process.Start(startInfo)?.Dispose();

        HubLog.Write("migrate: installer " + info.Version + " verified, helper started");
        return (true, HubUpdateFailure.None, false);
        }
        catch (Exception ex)
        {
            // Any exception, such as an HTTP error, a file error or a missing ProcessPath, ends as
            // a Download failure without rejecting the version, and the partial temp file is
            // removed.
            HubLog.Write("migrate: " + ex.Message);
            TryDelete(tmp);
            return (false, HubUpdateFailure.Download, false);
        }
    }

    /// <summary>Аргументы: <c>--migrate &lt;pid&gt; &lt;setup.exe&gt; &lt;версия&gt; &lt;старый exe&gt; [--tray] [--desktop] [--autostart]</c>.
    /// Ждёт выхода исходного процесса; если установки нет, тихо ставит Hub в
    /// <c>%LocalAppData%\Programs\Dalratro Hub</c>, затем запускает установленный Hub.exe.
    /// При сбое отклоняет версию и снова запускает старый exe. Установщик затем удаляется.</summary>
    public static void RunMigrate(string[] args)
    {
        // Malformed arguments return before the try, so nothing is installed, the old exe is not
        // restarted and the setup file stays.
        if (args.Length < 5 || !int.TryParse(args[1], out int originalPid)) return;
        string setup = args[2], version = args[3], oldExe = args[4];
        // Everything after index 4 is treated as an unordered flag set.
        var argSet = new HashSet<string>(args.Skip(5));

        // Ждём, пока исходный процесс завершится.
        SelfUpdater.WaitForOriginalProcessToExit(originalPid);

        // Checked after the wait, so an installation made in the meantime is reused instead of
        // installing again.
        string? installed = FindInstallation();
        try
        {
        if (installed is null)
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "Dalratro Hub");
            // For example, --desktop and --autostart give "desktopicon,autostart". Neither gives
            // an empty list, passed as "/TASKS=" with nothing after it.
            string tasks = string.Join(",", new[]
            {
                argSet.Contains("--desktop") ? "desktopicon" : null,
                argSet.Contains("--autostart") ? "autostart" : null,
            }.Where(t => t is not null));
            var silentInstall = new ProcessStartInfo(setup) { UseShellExecute = false };
            foreach (string flag in new[]
            {
                "/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/CURRENTUSER", "/DIR=" + dir,
                "/TASKS=" + tasks,
                // Журнал установщика для разбора сбоев.
                "/LOG=" + Path.Combine(HubDataPaths.Local, "logs", "migrate-install.log"),
            }) silentInstall.ArgumentList.Add(flag);
            using (var inno = Process.Start(silentInstall))
            {
                // A failed start, a timeout and a non-zero exit code all count as failure. On
                // timeout HasExited is false, so the log shows "none" instead of an exit code.
                if (inno is null || !inno.WaitForExit((int)InstallTimeout.TotalMilliseconds) || inno.ExitCode != 0)
                {
                    HubLog.Write($"migrate: installer {version} failed (exit {(inno is null || !inno.HasExited ? "none" : inno.ExitCode)})");
                    Fail(version, oldExe);
                    return;
                }
            }

            // The registry entry and files are checked again, so an installer that exits with 0
            // but leaves no usable folder still fails.
            installed = FindInstallation();
            if (installed is null)
            {
                HubLog.Write("migrate: installer finished but the installation is not found");
                Fail(version, oldExe);
                return;
            }
            HubLog.Write("migrate: installed to " + installed);
        }
        else
        {
            HubLog.Write($"migrate: an installation already exists at {installed}, handing off");
        }

        // Only --tray is forwarded to the installed copy; the desktop and autostart flags were
        // given to the installer as tasks.
        var startInfo = new ProcessStartInfo(Path.Combine(installed, "Hub.exe"))
        {
            UseShellExecute = false,
            WorkingDirectory = installed,
        };
        if (argSet.Contains("--tray")) startInfo.ArgumentList.Add("--tray");
        Process.Start(startInfo)?.Dispose();
        }
        catch (Exception ex)
        {
            HubLog.Write("migrate: " + ex.Message);
            // The returns inside the try also pass through finally, so the setup file is deleted
            // on every path after the argument check, whether it succeeded or failed.
            Fail(version, oldExe);
        }
        finally
        {
            // Установщик больше не нужен.
            TryDelete(setup);
        }
    }

    /// <summary>Портативный старый Hub передаёт запуск установленному.
    /// Возвращает <c>false</c>, если установки нет и вход идёт дальше по однофайловой ветке.</summary>
    public static bool TryHandOff(string[] args)
    {
        // An installed or test copy never hands off and keeps running itself.
        if (HubInstall.IsInstalled || HubShortcuts.IsTestCopy) return false;
        string? installed = FindInstallation();
        if (installed is null) return false;
        try
        {
            var startInfo = new ProcessStartInfo(Path.Combine(installed, "Hub.exe"))
            {
                UseShellExecute = false,
                WorkingDirectory = installed,
            };
            // All arguments are forwarded unchanged, unlike the helper's start of the installed
            // copy, which passes only --tray.
            foreach (string arg in args) startInfo.ArgumentList.Add(arg);
            Process.Start(startInfo)?.Dispose();
            HubLog.Write("migrate: single-file Hub handed off to " + installed);
            return true;
        }
        catch (Exception ex)
        {
            HubLog.Write("migrate: hand-off failed, running this exe: " + ex.Message);
            // A failed start returns false, so the caller keeps running this exe.
            return false;
        }
    }

    /// <summary>Путь установки по записям деинсталляции в HKCU и HKLM. Подходит только каталог,
    /// где есть Hub.exe и маркер установки.</summary>
    internal static string? FindInstallation()
    {
        // HKCU is checked first, so a per-user installation wins over a machine-wide one. Errors
        // in one hive are ignored and the next hive is tried.
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                using var uninstall = baseKey.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppId);
                // A missing key, a non-string value or an empty string all skip this hive.
                if (uninstall?.GetValue("InstallLocation") is not string location || location.Length == 0)
                    continue;
                // The stored location is normalized. The trailing separator is trimmed on return
                // so callers can Path.Combine onto it.
                string dir = Path.GetFullPath(location);
                if (File.Exists(Path.Combine(dir, "Hub.exe")) &&
                    File.Exists(Path.Combine(dir, "hub-install.json")))
                    return Path.TrimEndingDirectorySeparator(dir);
            }
            catch { }
        }
        return null;
    }

    private static void Fail(string version, string oldExe)
    {
        // Rejection errors are ignored so the old exe is restarted regardless.
        try { HubLocalSettings.RejectUpdate(version); } catch { }
        SelfUpdater.StartQuietly(oldExe);
    }

    /// <summary>
    /// Only the current user's desktop folder is checked, for one fixed shortcut name.
    /// </summary>
    private static bool HasDesktopShortcut() =>
        File.Exists(Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.DesktopDirectory), "Dalratro Hub.lnk"));

    private static bool IsAllowed(Uri uri) => uri.Scheme == Uri.UriSchemeHttps;

    private static string Sanitize(string v) => HubInstall.IsSafeVersion(v) ? v : "unknown";

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }
}
