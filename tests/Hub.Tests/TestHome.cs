using System.Runtime.CompilerServices;

namespace Hub.Tests;

/// <summary>
/// Points the launcher's data folders (HOME, XDG_DATA_HOME, LOCALAPPDATA) at a fresh temporary
/// folder before any test runs, so no test reads or writes the user's own data.
/// </summary>
internal static class TestHome
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "hub-tests-" + Guid.NewGuid().ToString("N")[..8]);

    [ModuleInitializer]
    internal static void Init()
    {
        // GetFolderPath gives "" for a folder that does not exist, and the data would land in the working folder.
        Directory.CreateDirectory(Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(Root, "data"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Root, true); } catch { }
        };
    }
}
