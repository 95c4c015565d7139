/*
 * Maps the update feed JSON onto plain string properties, with the mandatory-update flag read
 * leniently by LooseBoolConverter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Hub;

/// <summary>Содержимое appcast.json.</summary>
internal sealed class HubUpdateInfo
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    /// <summary>Манифест обновления — JSON со списком файлов — и его хеш.</summary>
    public string Manifest { get; set; } = "";
    public string ManifestSha256 { get; set; } = "";

    /// <summary>Установочный пакет и его хеш.</summary>
    public string Installer { get; set; } = "";
    public string InstallerSha256 { get; set; } = "";

    /// <summary>Обязательное обновление. В appcast.json может прийти строкой «0»/«1»,
    /// поэтому читается через LooseBoolConverter.</summary>
    [JsonConverter(typeof(LooseBoolConverter))]
    public bool Critical { get; set; }
}

/// <summary>
/// bool из JSON: true/false, число (не ноль — истина) и строка «1» или «true»;
/// всё прочее — ложь.
/// </summary>
internal sealed class LooseBoolConverter : JsonConverter<bool>
{
    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.True:  return true;
            case JsonTokenType.False: return false;
            case JsonTokenType.Number:
                // Only whole numbers count: 2 or -1 give true, 0 gives false, and 1.5 fails
                // TryGetInt64 and gives false.
                return reader.TryGetInt64(out var n) && n != 0;
            case JsonTokenType.String:
                // Surrounding spaces are ignored, so " TRUE " and "1" are true, while "yes" or "0"
                // are false.
                var s = (reader.GetString() ?? "").Trim();
                return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
            default:
                // Skip moves the reader past a whole object or array so the rest of the document
                // still parses.
                reader.Skip(); // null, объект, массив — ложь
                return false;
        }
    }

    /// <summary>
    /// Always written as a JSON boolean, so a flag read from "1" is saved back as true.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
        => writer.WriteBooleanValue(value);
}

/// <summary>Why a hub update was not applied.</summary>
internal enum HubUpdateFailure
{
    None,
    Rejected,
    Download,
    Incomplete,
    HashMismatch,
    VersionMismatch,
    Manifest,
    SelfTest,
}
