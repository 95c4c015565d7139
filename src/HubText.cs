/*
 * Translates interface strings: Pick and Format return the given Russian, English or Chinese text
 * directly and send every other locale through Translate. Catalog builds each locale's map once
 * under a lock, merging the bundled resource and then the local file so local entries override
 * bundled ones, and splits keys into exact strings and numbered templates compiled to regexes.
 * Translate tries an exact hit, then templates longest first, and copies the captured pieces into
 * the translated text.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Hub;

/// <summary>
/// Текст интерфейса на нужном языке.
///
/// ru, en и zh передаются прямо в вызове. Прочие языки переводятся с английского по карте:
/// вшитый ресурс Hub.Lang.{язык}.json, поверх него — локальный файл HubSettings\lang\{язык}.json.
/// Ключ карты — исходный английский текст, слово в слово; строки без перевода остаются английскими.
///
/// Ключи с {0} {1} — шаблоны: английская строка разбирается по ним, и части подставляются
/// в перевод.
/// </summary>
internal static class HubText
{
    /// <summary>
    /// Built maps per locale, including empty ones for unknown locales; read and written only under
    /// Gate.
    /// </summary>
    private static readonly Dictionary<string, Lang> Langs = new();
    private static readonly object Gate = new();

    /// <summary>{0} {1} — шаблон перевода; сам шаблон — целиком в карте, части не склеиваются.</summary>
    private static readonly Regex Placeholder = new(@"\{(\d+)\}", RegexOptions.Compiled);

    /// <summary>
    /// Текст на нужном языке. Для языков кроме ru, en и zh английский текст
    /// переводится по карте.
    /// </summary>
    public static string Pick(string locale, string ru, string en, string zh)
        => locale switch
        {
            "ru" => ru,
            "en" => en,
            "zh" => zh,
            _ => Translate(locale, en),
        };

    /// <summary>Выбор из трёх текстов без карты: прочие языки получают английский.</summary>
    public static string Content(string locale, string ru, string en, string zh)
        => locale switch { "ru" => ru, "zh" => zh, _ => en };

    /// <summary>Pick и string.Format с культурой языка.</summary>
    public static string Format(string locale, string ru, string en, string zh, params object[] args)
        => string.Format(HubLanguages.Culture(locale), Pick(locale, ru, en, zh), args);

    /// <summary>
    /// Перевод английской строки: сперва точное совпадение, потом шаблоны — от длинных к коротким.
    /// Без совпадения строка остаётся английской.
    /// </summary>
    public static string Translate(string locale, string en)
    {
        var catalog = Catalog(locale);
        if (catalog.Exact.TryGetValue(en, out var hit)) return hit;

        foreach (var t in catalog.Templates)
        {
            var m = t.Pattern.Match(en);
            if (!m.Success) continue;
            // Example: the key "Saved {0} of {1}" becomes a pattern with two lazy groups between
            // its escaped literal parts; for "Saved 3 of 7" group 1 is 3 and group 2 is 7, so the
            // translation "{1}: {0}" yields "7: 3". Numbers are shifted by one because group 0 is
            // the whole match; a number with no group, such as {5}, stays as written.
            return Placeholder.Replace(t.Text, h =>
            {
                var i = int.Parse(h.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) + 1;
                return i < m.Groups.Count ? m.Groups[i].Value : h.Value;
            });
        }
        return en;
    }

    /// <summary>Сколько строк в карте языка: точных и шаблонов.</summary>
    public static int Count(string locale)
        => Catalog(locale).Exact.Count + Catalog(locale).Templates.Count;

    /// <summary>
    /// Карта языка: вшитый файл, потом локальные правки. Ключи с {номерами} становятся шаблонами;
    /// шаблон, где номера идут не по порядку с нуля, пропускается с записью в журнал.
    /// Шаблоны сортируются от длинных к коротким. Карта собирается один раз на язык.
    /// </summary>
    private static Lang Catalog(string locale)
    {
        lock (Gate)
        {
            // The lock is held across the file reads, so each locale is built once per process
            // even with several threads; later edits to the local file are not picked up.
            if (Langs.TryGetValue(locale, out var ready)) return ready;

            var raw = new Dictionary<string, string>(StringComparer.Ordinal);
            // An unknown locale reads no files and caches an empty map, so Translate returns the
            // English text unchanged.
            if (HubLanguages.IsKnown(locale))
            {
                using (var bundled = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("Hub.Lang." + locale + ".json"))
                {
                    if (bundled != null) Merge(raw, bundled, "вшитый");
                }

                var path = Path.Combine(HubDataPaths.Local, "HubSettings", "lang", locale + ".json");
                if (File.Exists(path))
                {
                    try { using (var file = File.OpenRead(path)) Merge(raw, file, path); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        HubLog.Write("Перевод " + path + " не прочитан: " + e.Message);
                    }
                }
            }

            var result = new Lang();
            foreach (var (key, text) in raw)
            {
                // Keys without placeholders are stored as they are and must match the English text
                // exactly, with ordinal comparison.
                if (!Placeholder.IsMatch(key)) { result.Exact[key] = text; continue; }

                var pattern = new System.Text.StringBuilder("^");
                var from = 0;
                var nums = new List<int>();
                foreach (Match m in Placeholder.Matches(key))
                {
                    // Each literal piece is escaped so characters such as a dot or bracket in the
                    // English text match themselves, and (.+?) needs at least one character per
                    // placeholder.
                    pattern.Append(Regex.Escape(key.Substring(from, m.Index - from))).Append("(.+?)");
                    nums.Add(int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));
                    from = m.Index + m.Length;
                }
                pattern.Append(Regex.Escape(key.Substring(from))).Append('$');

                // Numbers must read 0, 1, 2 in order: {0} then {1} passes, while {1} then {0} or a
                // repeated {0} is logged and dropped, because captures are taken by position.
                if (nums.Where((n, i) => n != i).Any())
                {
                    HubLog.Write($"Перевод {locale}: в английском шаблоне номера не по порядку — «{key}»");
                    continue;
                }
                result.Templates.Add(new Template(
                    new Regex(pattern.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant), text));
            }

            // Sorting by the length of the built regex lets a longer, more specific template win
            // over a shorter one that would also match.
            result.Templates.Sort((a, b) => b.Pattern.ToString().Length.CompareTo(a.Pattern.ToString().Length));
            Langs[locale] = result;
            return result;
        }
    }

    private static void Merge(Dictionary<string, string> catalog, Stream json, string source)
    {
        try
        {
            // The whole document is parsed before any entry is copied, so a malformed file adds
            // nothing and is only logged.
            foreach (var e in JsonSerializer.Deserialize<LangFile>(json)?.Strings ?? [])
            {
                // Entries with no English key or with blank text are skipped, so they cannot blank
                // out a bundled translation.
                if (string.IsNullOrEmpty(e.En) || string.IsNullOrWhiteSpace(e.Text)) continue;
                catalog[e.En] = e.Text;
            }
        }
        catch (JsonException e) { HubLog.Write("Перевод (" + source + ") не разобран: " + e.Message); }
    }

    private sealed class Lang
    {
        public readonly Dictionary<string, string> Exact = new(StringComparer.Ordinal);
        public readonly List<Template> Templates = new();
    }

    private sealed record Template(Regex Pattern, string Text);

    private sealed class LangFile
    {
        [JsonPropertyName("strings")] public List<LangEntry>? Strings { get; set; }
    }

    private sealed class LangEntry
    {
        [JsonPropertyName("en")] public string? En { get; set; }
        [JsonPropertyName("text")] public string? Text { get; set; }
    }
}
