using System.IO;

namespace Hub;

/// <summary>
/// Папки данных лаунчера.
/// </summary>
internal static class HubDataPaths
{
    /// <summary>
    /// This folder name is shared by Local and Public. Changing it leaves the data already stored
    /// under the old name behind.
    /// </summary>
    public const string Name = "CalleZoFenixHub";

    /// <summary>
    /// Папка кэша под %LOCALAPPDATA%.
    /// </summary>
    public static string Local =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Name);

    /// <summary>
    /// Папка под %PUBLIC%, общая для всех пользователей системы; если %PUBLIC% не
    /// задана или не существует — под %LOCALAPPDATA%.
    /// </summary>
    public static string LegacyPublic
    {
        get
        {
            string? publicDir = Environment.GetEnvironmentVariable("PUBLIC");
            // The variable must name an existing directory. An empty or stale value falls back to
            // the per-user LocalApplicationData folder.
            string baseDir = !string.IsNullOrEmpty(publicDir) && Directory.Exists(publicDir)
                ? publicDir
                : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(baseDir, Name);
        }
    }

    /// <summary>
    /// Default folder of installed games, one subfolder per game key.
    /// </summary>
    public static string Games => Path.Combine(Local, "Games");

    /// <summary>
    /// Working folder handed to the desktop client at launch.
    /// </summary>
    public static string Run => Path.Combine(Local, "Run");
}
