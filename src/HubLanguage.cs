/*
 * Turns a language code into the hub's language record, and picks a code from the Windows
 * interface culture or from the installer's argument. Every lookup falls back to the first entry,
 * so callers always get a usable record.
 */
namespace Hub;

// A hub language is data: a code, a name for the switcher, the content folder
// that holds its pages, and the culture used for formatting.
internal sealed record HubLanguage(string Code, string NativeName, string Content, string Culture);

internal static class HubLanguages
{
    /// <summary>
    /// Must stay a code in All; FromWindows also returns it for Ukrainian, Belarusian and Kazakh.
    /// </summary>
    public const string Default = "ru";

    // The first entry is the fallback for unknown codes.
    public static readonly IReadOnlyList<HubLanguage> All =
    [
        new("ru", "Русский",     "ru", "ru-RU"),
        new("en", "English",     "en", "en-US"),
        new("zh", "简体中文",      "zh-Hans", "zh-CN"),
        new("vi", "Tiếng Việt",  "en", "vi-VN"),
    ];

    /// <summary>
    /// Exact ordinal match, so "EN" counts as unknown.
    /// </summary>
    public static bool IsKnown(string code) => All.Any(l => l.Code == code);

    /// <summary>
    /// An unknown code such as "de" yields the Russian entry, because it is All[0].
    /// </summary>
    public static HubLanguage Get(string code) => All.FirstOrDefault(l => l.Code == code) ?? All[0];
    public static string Content(string code) => Get(code).Content;
    public static System.Globalization.CultureInfo Culture(string code) => System.Globalization.CultureInfo.GetCultureInfo(Get(code).Culture);

    // Follows CurrentUICulture. Traditional Chinese (Hant, TW, HK, MO) falls
    // back to English, other Chinese to Simplified. Russian, Ukrainian,
    // Belarusian and Kazakh map to Russian; other known codes stay; all
    // else is English.
    public static string FromWindows()
    {
        var ui = System.Globalization.CultureInfo.CurrentUICulture;
        var name = ui.Name;
        if (name.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
        {
            // "zh-Hant-TW" and "zh-HK" give "en"; "zh-CN" and "zh-SG" give "zh".
            return name.Contains("Hant", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("TW") || name.EndsWith("HK") || name.EndsWith("MO")
                ? "en" : "zh";
        }
        // "uk-UA" gives "uk", which maps to "ru"; "vi-VN" stays "vi"; "de-DE" becomes "en".
        var code = ui.TwoLetterISOLanguageName;
        return code is Default or "uk" or "be" or "kk" ? Default
            : IsKnown(code) ? code : "en";
    }

    // The language passed by the installer, or null when it is missing or unknown.
    public static string FromInstaller(string installer)
    {
        // " en " trims to "en"; a null argument stays null, and whitespace trims to empty, so both
        // return null.
        var code = installer?.Trim();
        return string.IsNullOrEmpty(code) ? null
            : IsKnown(code) ? code : null;
    }
}
