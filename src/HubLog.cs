/*
 * Writes a timestamped diagnostic log, tagged with the process id, and never throws into its
 * caller. The log folder is chosen on first use. It is the profile logs folder if a probe file can
 * be written there, otherwise a fallback folder, and the profile failure is kept in ProfileError.
 * Write rotates the file past a size cap and appends under a lock. The environment diagnostics and
 * the global exception handlers all go through Write, so they write nothing when no folder was
 * found.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Hub;

/// <summary>Журнал запуска для диагностики.
/// Пишет в каталог <c>logs</c> профиля; если он недоступен, в <c>%TEMP%</c> или рядом с exe.
/// Ошибок наружу не бросает.</summary>
internal static class HubLog
{
    /// <summary>
    /// Serializes the size check, rotation and append between threads of this process. Other
    /// processes writing the same file are told apart only by the process id in each line.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// 1 MiB cap. Once hub.log is larger than this it is renamed to hub.log.1, replacing any older
    /// copy, so at most about two megabytes of log are kept.
    /// </summary>
    private const long MaxBytes = 1_048_576;
    private static string? _directory;
    /// <summary>
    /// Set even when Resolve returns null, so a failed search is never retried and every later
    /// Write is a no-op for the life of the process.
    /// </summary>
    private static bool _resolved;

    /// <summary>Почему каталог профиля не подошёл. После фолбэка причина иначе не видна.</summary>
    public static string? ProfileError { get; private set; }

    public static string? Directory
    {
        get
        {
            // Resolution runs on the first read of Directory, whether that read comes from Write,
            // LogPath or elsewhere.
            lock (Sync)
            {
                if (!_resolved)
                {
                    _directory = Resolve();
                    _resolved = true;
                }
                return _directory;
            }
        }
    }

    /// <summary>
    /// Null when no writable folder was found; Write checks this and drops the message.
    /// </summary>
    public static string? LogPath => Directory is { } d ? Path.Combine(d, "hub.log") : null;

    /// <summary>Дописывает строку; ошибки записи глотаются.</summary>
    public static void Write(string message)
    {
        try
        {
            var path = LogPath;
            if (path == null) return;
            lock (Sync)
            {
                // The size is checked before appending, so the active file can exceed the cap by
                // the one line written after the last check.
                if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                    File.Move(path, path + ".1", overwrite: true);
                File.AppendAllText(path,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.ProcessId}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // журнал не должен ронять Hub
        }
    }

    /// <summary>
    /// Puts the exception type and message on one line, with the stack trace on the lines after it.
    /// </summary>
    public static void Write(string message, Exception exception) =>
        Write($"{message}: {exception.GetType().Name}: {exception.Message}{Environment.NewLine}{exception.StackTrace}");

    /// <summary>Кто и с какими правами запущен и в какие каталоги удаётся писать.</summary>
    public static void WriteEnvironmentDiagnostics()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            Write($"diag: user={Environment.UserName} identity={identity.Name} " +
                  $"admin={principal.IsInRole(WindowsBuiltInRole.Administrator)} " +
                  $"process={Environment.ProcessId} cmd={Environment.CommandLine}");
            Write($"diag: LOCALAPPDATA={Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)} " +
                  $"TEMP={Path.GetTempPath()} exeDir={AppContext.BaseDirectory}");
            Write("diag: " + ProcessDiagnostics.Describe());
            // Group SIDs are read in their own try, so a failure here still leaves the user, path
            // and process lines above in the log.
            try
            {
                Write("diag: groups=" + string.Join(",",
                    identity.Groups.Select(g => g.Value)));
            }
            catch (Exception x) { Write("diag: groups unavailable: " + x.Message); }
        }
        catch (Exception ex) { Write("diag: identity unavailable", ex); }

        // Проверка записи в каждое место, начиная с профиля.
        (string Name, string Directory)[] places =
        [
            ("profile", HubDataPaths.Local),
            ("profileLogs", Path.Combine(HubDataPaths.Local, "logs")),
            ("userProfile", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)),
            ("desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
            ("temp", Path.GetTempPath()),
            ("windowsTemp", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp")),
            ("exeDir", AppContext.BaseDirectory),
            ("publicHub", HubDataPaths.LegacyPublic),
        ];
        // Each place is probed on its own: create the folder, write a probe file and delete it.
        // One failure does not stop the rest, and the process id in the probe name keeps
        // concurrent processes from colliding.
        foreach (var (name, dir) in places)
        {
            try
            {
                System.IO.Directory.CreateDirectory(dir);
                var probe = Path.Combine(dir, "probe-" + Environment.ProcessId + ".tmp");
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                Write($"diag: write {name} OK ({dir})");
            }
            catch (Exception ex) { Write($"diag: write {name} FAILED ({dir}): {ex.GetType().Name}: {ex.Message}"); }
        }
    }

    /// <summary>Исключения потоков в журнал, иначе Hub мог умирать молча.</summary>
    public static void InstallGlobalHandlers()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // ExceptionObject is not guaranteed to be an Exception, so the other case is logged
            // through its string form.
            if (e.ExceptionObject is Exception ex) Write("UnhandledException", ex);
            else Write("UnhandledException: " + e.ExceptionObject);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Write("UnobservedTaskException", e.Exception);
            // After logging, the task exception is marked observed so the runtime treats it as
            // handled.
            e.SetObserved();
        };
    }

    /// <summary>Первый каталог журнала, в который удаётся записать.</summary>
    private static string? Resolve()
    {
        // The profile logs folder is tried first. Its failure text is kept before the fallbacks
        // run, because a fallback success would otherwise hide it.
        try { return EnsureWritable(Path.Combine(HubDataPaths.Local, "logs")); }
        catch (Exception ex) { ProfileError = ex.GetType().Name + ": " + ex.Message; }

        // Запасные места, когда каталог профиля недоступен.
        foreach (var site in new[] { Path.Combine(Path.GetTempPath(), "DalratroHub-logs"), Path.Combine(AppContext.BaseDirectory, "logs") })
        {
            // Fallbacks are tried in order, a folder under TEMP and then logs beside the exe.
            // Their errors are discarded, and null means none could be written.
            try { return EnsureWritable(site); }
            catch { }
        }
        return null;
    }

    /// <summary>Сначала каталог, затем пробный файл: сам каталог может создаться и без прав записи.</summary>
    private static string EnsureWritable(string directory)
    {
        // Throws on any failure, which Resolve treats as unusable. The probe name here is fixed,
        // unlike the pid-named probes in the diagnostics.
        System.IO.Directory.CreateDirectory(directory);
        var probe = Path.Combine(directory, "probe.tmp");
        File.WriteAllText(probe, "ok");
        File.Delete(probe);
        return directory;
    }
}
