/*
 * Holds an announcement as plain deserialized data, with per-language text maps and date strings.
 * Pick chooses a text for the interface language, and ParseTime turns a date string into a point
 * in time, or null if it is blank or unparsable.
 */
namespace Hub;

/// <summary>Объявление с текстами на нескольких языках и сроком показа.</summary>
internal sealed class HubNotice
{
    public string Id { get; set; } = "";
    public string? Date { get; set; }
    public string? Until { get; set; }
    public Dictionary<string, string>? Title { get; set; }
    public Dictionary<string, string>? Text { get; set; }
    public string? Url { get; set; }

    /// <summary>Текст на языке интерфейса, иначе русский, английский или любой непустой.</summary>
    public static string Pick(Dictionary<string, string>? texts, string locale)
    {
        // A null or empty map gives an empty string, never null.
        if (texts is null || texts.Count == 0) return "";
        // Only "ru" and "zh" map to their own keys; any other locale prefers EN. For example,
        // locale "zh" with a blank CH entry falls to RU, then EN, then any non-blank value.
        var preferred = locale switch { "ru" => "RU", "zh" => "CH", _ => "EN" };
        foreach (var key in new[] { preferred, "RU", "EN" })
        {
            // Keys match ignoring case and blank values are skipped. When nothing matches,
            // FirstOrDefault yields a default pair whose Value is null, which the next check
            // relies on.
            var value = texts.FirstOrDefault(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase)
                                                  && !string.IsNullOrWhiteSpace(p.Value)).Value;
            if (value is not null) return value.Trim();
        }
        return texts.Values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";
    }

    /// <summary>Время без смещения считается заданным в UTC+3; время со смещением берётся как есть.</summary>
    public static DateTimeOffset? ParseTime(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null
        : DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var dt)
            ? (dt.Kind == DateTimeKind.Unspecified ? new DateTimeOffset(dt, TimeSpan.FromHours(3))
               : DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.None, out var aware) ? aware : null)
        : null;
}
