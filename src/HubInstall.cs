/*
 * The installed layout of the hub: the install root holds the stable Hub.exe, hub-install.json
 * with the current and previous versions, and one app-{version} folder per version. A copy that
 * runs from an app-{version} folder beside hub-install.json is installed; any other is portable.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Hub;

internal static class HubInstall
{
    public const string StateFile = "hub-install.json";
    private const string AppUserModelId = "Dalratro.Hub";

    /// <summary>The install root, or null for a portable copy.</summary>
    public static string? Root => RootOf(AppContext.BaseDirectory);

    public static bool IsInstalled => Root != null;

    /// <summary>The version named by the running app-{version} folder; null for a portable copy.</summary>
    public static string? RunningVersion => Root == null ? null
        : Path.GetFileName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory))["app-".Length..];

    /// <summary>What a shortcut starts: the stable Hub.exe of an installation, else this exe.</summary>
    public static string? LaunchPath => Root is { } root ? Path.Combine(root, "Hub.exe") : Environment.ProcessPath;

    public static string VersionDir(string root, string version) => Path.Combine(root, "app-" + version);

    /// <summary>
    /// A version ends up in folder and file names, so only letters, digits, dots, dashes and
    /// underscores pass, starting with a letter or digit and not ending with a dot.
    /// </summary>
    public static bool IsSafeVersion(string? version)
        => version != null && Regex.IsMatch(version, @"^[0-9A-Za-z][0-9A-Za-z._-]{0,39}$") && !version.EndsWith('.');

    internal static string? RootOf(string baseDirectory)
    {
        var dir = Path.TrimEndingDirectorySeparator(baseDirectory);
        var name = Path.GetFileName(dir);
        var parent = Path.GetDirectoryName(dir);
        if (parent == null || !name.StartsWith("app-", StringComparison.OrdinalIgnoreCase)
            || !IsSafeVersion(name["app-".Length..]) || !File.Exists(Path.Combine(parent, StateFile)))
            return null;
        return parent;
    }

    /// <summary>The recorded versions; both null when the file is missing or unreadable.</summary>
    public static (string? Current, string? Previous) ReadState(string root)
    {
        try
        {
            var state = JsonSerializer.Deserialize<State>(File.ReadAllText(Path.Combine(root, StateFile)));
            return (Safe(state?.Current), Safe(state?.Previous));
        }
        catch
        {
            return (null, null);
        }

        static string? Safe(string? v) => IsSafeVersion(v) ? v : null;
    }

    /// <summary>Replaces the state file in one move, so a reader never sees half of it.</summary>
    public static void WriteState(string root, string current, string? previous)
    {
        var path = Path.Combine(root, StateFile);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(new State { Current = current, Previous = previous }));
        File.Move(path + ".tmp", path, true);
    }

    /// <summary>
    /// Gives every version folder's exe one taskbar identity, so pinning survives updates.
    /// </summary>
    public static void ApplyTaskbarIdentity()
    {
        if (!OperatingSystem.IsWindows()) return;
        try { SetCurrentProcessExplicitAppUserModelID(AppUserModelId); }
        catch (Exception e) { HubLog.Write("install: taskbar identity: " + e.Message); }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SetCurrentProcessExplicitAppUserModelID(string appId);

    private sealed class State
    {
        [System.Text.Json.Serialization.JsonPropertyName("current")] public string? Current { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("previous")] public string? Previous { get; set; }
    }
}
