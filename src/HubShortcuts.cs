/*
 * Keeps the desktop and Start-menu shortcuts aimed at the executable that is running now.
 * EnsureOnStartup picks which of the two .lnk paths from Paths may be written: both on the first
 * run of a copy that is not installed, and afterwards only links that still exist. Write rewrites
 * a link through the WScript.Shell COM object unless it already targets this exe. A test copy uses
 * its own link name and its own initialized flag.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace Hub;

/// <summary>
/// Ярлыки Dalratro Hub — в Пуск и на рабочий стол.
/// Проверяются при каждом запуске, чтобы после обновления вели на текущий exe.
/// </summary>
internal static class HubShortcuts
{
    /// <summary>Проверочная копия — её ярлык отличается от рабочего.</summary>
    internal static bool IsTestCopy =>
        (Path.GetFileName(Environment.ProcessPath) ?? "").Contains("test", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Программа открыта из временной папки. Ярлык на такой exe не создаём:
    /// папку могут очистить, и ярлык перестанет работать.
    /// </summary>
    internal static bool IsTransientLocation
    {
        get
        {
            try
            {
                // A null ProcessPath becomes an empty string, which GetFullPath rejects, so the
                // catch reports the location as not transient.
                var exe = Path.GetFullPath(Environment.ProcessPath ?? "");
                string[] temps =
                {
                    Path.GetFullPath(Path.GetTempPath()),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp") + Path.DirectorySeparatorChar,
                };
                // Both prefixes end in a separator, so a sibling folder such as Temp2 beside Temp
                // does not count as temporary.
                return temps.Any(t => exe.StartsWith(t, StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }
    }

    static string Name => IsTestCopy ? "Dalratro Hub (тест)" : "Dalratro Hub";

    static IEnumerable<string> Paths()
    {
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Name + ".lnk");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Name + ".lnk");
    }

    /// <summary>При каждом запуске: новые больше не создаём — удалили, так и останется.</summary>
    public static void EnsureOnStartup()
    {
        try
        {
            var exe = HubInstall.LaunchPath;
            // The temporary-folder check applies only to copies that are not installed; an
            // installed copy may always refresh its links.
            if (exe == null || (!HubInstall.IsInstalled && IsTransientLocation)) return;

            // The flag is marked on every path past the early return unless an exception is thrown
            // first, so first is true for at most one completed run per kind of copy.
            var first = !HubLocalSettings.ShortcutsInitialized(IsTestCopy);
            if (first && HubInstall.IsInstalled)
            {
                // Установленная программа: ярлыки новые не создаём, только обновляем существующие.
                HubLocalSettings.MarkShortcutsInitialized(IsTestCopy);
                first = false;
            }

            foreach (var link in Paths())
            {
                // On the first run both links are created; later only links that already exist are
                // rewritten, so one the user deleted is not brought back.
                if (first || System.IO.File.Exists(link)) Write(link, exe);
            }

            if (first) HubLocalSettings.MarkShortcutsInitialized(IsTestCopy);
        }
        catch (Exception e) { HubLog.Write("shortcuts: " + e.Message); }
    }

    /// <summary>
    /// Через COM WScript.Shell. Ярлык, который уже ведёт на этот exe, не трогаем;
    /// рабочая папка — папка exe.
    /// </summary>
    static void Write(string link, string exe)
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType == null) return;
        dynamic shell = Activator.CreateInstance(shellType)!;
        try
        {
            if (System.IO.File.Exists(link))
            {
                var current = shell.CreateShortcut(link);
                // The comparison ignores case, as Windows paths do, and an up-to-date link is left
                // untouched along with its other properties.
                if (string.Equals((string)current.TargetPath, exe, StringComparison.OrdinalIgnoreCase)) return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(link)!);
            dynamic lnk = shell.CreateShortcut(link);
            lnk.TargetPath = exe;
            lnk.WorkingDirectory = Path.GetDirectoryName(exe)!;
            // The index after the comma selects the first icon stored in the exe.
            lnk.IconLocation = exe + ",0";
            lnk.Description = "Dalratro Hub";
            lnk.Save();
            HubLog.Write("shortcuts: " + link + " -> " + exe);
        }
        finally { Marshal.FinalReleaseComObject(shell); }
    }
}
