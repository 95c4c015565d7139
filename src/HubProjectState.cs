/*
 * Reads and writes the content and shell version strings as version.json in a project folder. A
 * missing, unreadable or invalid file loads as empty strings, and a failed save is dropped
 * silently, so callers never see an error.
 */
using System.IO;
using System.Text.Json;

namespace Hub;

/// <summary>Версии содержимого и оболочки проекта, хранимые в его <c>version.json</c>.</summary>
internal sealed class HubProjectState
{
    public string ContentVersion { get; set; } = "";

    public string ShellVersion { get; set; } = "";

    public static HubProjectState Load(string projectDir)
    {
        try
        {
            var path = FilePath(projectDir);
            // A file holding the JSON literal null deserializes to null and also falls back to a
            // new empty state.
            if (File.Exists(path) &&
                JsonSerializer.Deserialize<HubProjectState>(File.ReadAllText(path)) is { } s) return s;
        }
        catch { }
        return new HubProjectState();
    }

    public void Save(string projectDir)
    {
        try
        {
            File.WriteAllText(FilePath(projectDir), JsonSerializer.Serialize(this));
        }
        catch { }
    }

    private static string FilePath(string projectDir) => Path.Combine(projectDir, "version.json");
}
