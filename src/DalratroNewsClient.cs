/*
 * Downloads the site's news list, drops items tied only to games the hub does not show, and maps
 * each remaining item to a NewsItem with a localized title, category label, colour, Moscow-time
 * date and absolute links. FetchAsync and FetchArticleAsync each make one GET with a 15-second
 * timeout and turn any failure into null, so callers treat null as nothing to show. Both go
 * through ToNewsItem, which picks the interface-language translation and falls back to English;
 * the article fetch also keeps the raw body element. ArticleUrl builds the /news/{slug} path that
 * ArticleSlug reads back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Hub;

/// <summary>Лента новостей сайта.</summary>
internal static class DalratroNewsClient
{
    /// <summary>
    /// Base for every link built here, while ArticleSlug compares the host by its own literal, so
    /// the two must name the same site.
    /// </summary>
    private const string SiteUrl = "https://portal.example";

    public static async Task<NewsFeed?> FetchAsync(string locale)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            string json = await http.GetStringAsync(SiteUrl + "/api/news");
            var resp = JsonSerializer.Deserialize<NewsResponse>(json);
            if (resp?.Items == null) return null;

            var feed = new NewsFeed { AllNewsUrl = SiteUrl + "/news" };
            // A set gives constant-time lookups inside the filter below.
            var shown = HubContent.ShownSlugs().ToHashSet();
            foreach (var item in resp.Items)
            {
                var slugs = item.GameSlugs ?? new List<string>();
                // An item with no game slugs is site-wide and always kept; one with slugs stays
                // only if at least one is shown, e.g. ["a","b"] with shown {"b"} stays, while
                // ["a"] alone is skipped.
                if (slugs.Count > 0 && !slugs.Any(shown.Contains)) continue;
                feed.News.Add(ToNewsItem(item, locale));
            }
            return feed;
        }
        catch
        {
            // Network errors, the timeout and bad JSON all end here as null.
            return null;
        }
    }

    /// <summary>Слаг статьи по ссылке на сайт (/news/{slug}); иначе null.</summary>
    public static string? ArticleSlug(string url)
    {
        // Relative or malformed strings give null.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return null;
        if (!u.Host.Equals("portal.example", StringComparison.OrdinalIgnoreCase)) return null;
        // Trimming first means "/news/abc/" splits into ["news","abc"], while "/news" yields one
        // segment and is rejected by the check below.
        var segs = u.AbsolutePath.Trim('/').Split('/');
        // /news — лента; /news/{slug} — статья.
        if (segs.Length != 2 || segs[0] != "news" || segs[1] == "") return null;
        // Reverses the escaping done in ArticleUrl, so a slug containing spaces or slashes
        // round-trips.
        return Uri.UnescapeDataString(segs[1]);
    }

    /// <summary>Публичный адрес статьи на сайте (ссылка «перейти к источнику»).</summary>
    public static string ArticleUrl(string slug)
        => SiteUrl + "/news/" + Uri.EscapeDataString(slug);

    /// <summary>Прямой URL обложки по id: для фона статьи и каруселей.</summary>
    public static string MediaUrl(string mediaId)
        => SiteUrl + "/api/news/media/" + Uri.EscapeDataString(mediaId);

    /// <summary>Полная статья по слагу: карточка + состав на языке интерфейса.</summary>
    public static async Task<NewsArticle?> FetchArticleAsync(string slug, string locale)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            string json = await http.GetStringAsync(SiteUrl + "/api/news/" + Uri.EscapeDataString(slug));
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // GetProperty throws when "item" or "translations" is missing, and the catch turns
            // that into null.
            var item = root.GetProperty("item");
            string lang = HubLanguages.Content(locale);
            var translations = item.GetProperty("translations");
            JsonElement tr;
            // Состав по языку интерфейса; если перевода нет, берём английский.
            if (!translations.TryGetProperty(lang, out tr) || Str(tr, "title") == "")
                translations.TryGetProperty("en", out tr);

            // The same element is deserialized as a feed item so the article header gets exactly
            // the labels, date and links the feed shows.
            var head = ToNewsItem(item.Deserialize<DalratroNewsItem>()!, locale);
            var article = new NewsArticle { Head = head };
            // Clone is required because doc is disposed on return and would invalidate an element
            // still pointing into it; with no usable translation or no "body", Body stays default
            // (Undefined kind).
            article.Body = tr.ValueKind == JsonValueKind.Object && tr.TryGetProperty("body", out var body)
                ? body.Clone()
                : default;
            return article;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Non-objects, missing names and non-string values all give "", so a null or numeric title
    /// counts as missing and triggers the English fallback.
    /// </summary>
    private static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    private sealed class NewsResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("items")]
        public List<DalratroNewsItem> Items { get; set; } = null!;
    }

    private sealed class DalratroNewsItem
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("slug")]
        public string Slug { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("category")]
        public string Category { get; set; } = null!;

        [System.Text.Json.Serialization.JsonPropertyName("gameSlugs")]
        public List<string> GameSlugs { get; set; } = null!;

        [System.Text.Json.Serialization.JsonPropertyName("tags")]
        public List<string>? Tags { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("cover")]
        public string? Cover { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("publishedAt")]
        public string? PublishedAt { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("translations")]
        public Dictionary<string, DalratroNewsTranslation>? Translations { get; set; }
    }

    private sealed class DalratroNewsTranslation
    {
        [System.Text.Json.Serialization.JsonPropertyName("title")]
        public string? Title { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("summary")]
        public string? Summary { get; set; }
    }

    private static NewsItem ToNewsItem(DalratroNewsItem item, string locale)
    {
        var contentLocale = HubLanguages.Content(locale);
        DalratroNewsTranslation? tr = null;
        // A blank title counts as missing, so the English entry is tried; if that is absent too,
        // tr ends null and Title and Text become "".
        if (item.Translations != null
            && (!item.Translations.TryGetValue(contentLocale, out tr) || string.IsNullOrWhiteSpace(tr?.Title)))
        {
            item.Translations.TryGetValue("en", out tr);
        }

        // Ярлык и цвет — из словаря известных категорий на языке интерфейса;
        // неизвестные метки отбрасываются.
        var tags = (item.Tags ?? new List<string>())
            .Where(t => KnownTags.Any(k => k.code == t)).ToList();
        // With several known tags the first in KnownTags order wins, not the server's order:
        // ["blog","event"] gives event. The nullable cast makes FirstOrDefault yield null rather
        // than a tuple of null strings when nothing matches.
        var known = KnownTags.Where(k => tags.Contains(k.code))
            .Select(k => ((string code, string color, string ru, string en, string zh)?)k).FirstOrDefault();

        // With no known tag the label is the raw category upper-cased, the colour grey and
        // CategoryCode empty; an empty slug points Url at the feed page.
        return new NewsItem
        {
            Id = item.Id,
            Tags = tags,
            GameSlugs = item.GameSlugs ?? new List<string>(),
            CategoryCode = known?.code ?? "",
            Tag = known is { } k
                ? HubText.Content(locale, k.ru, k.en, k.zh)
                : (item.Category ?? "").ToUpperInvariant(),
            TagColor = known?.color ?? "#808080",
            Title = tr?.Title ?? "",
            Text = tr?.Summary ?? "",
            Date = FormatDate(item.PublishedAt, locale),
            PublishedAt = DateTimeOffset.TryParse(item.PublishedAt,
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d : null,
            Url = string.IsNullOrEmpty(item.Slug)
                ? SiteUrl + "/news"
                : SiteUrl + "/news/" + Uri.EscapeDataString(item.Slug),
            Slug = item.Slug,
            ImageUrl = Absolute(item.Cover),
            Kind = tags.Contains("update") ? PromoKind.PatchNote : PromoKind.News,
            SiteSlug = item.GameSlugs?.FirstOrDefault(),
        };
    }

    /// <summary>Публичные категории сайта: код с сервера, локализованный ярлык и цвет — здесь.</summary>
    private static readonly (string code, string color, string ru, string en, string zh)[] KnownTags =
    {
        ("maintenance", "#BE2D2D", "ТЕХНИЧЕСКИЕ РАБОТЫ", "MAINTENANCE", "维护"),
        ("event", "#783CAA", "ИВЕНТ", "EVENT", "活动"),
        ("update", "#328C5A", "ОБНОВЛЕНИЕ", "UPDATE", "更新"),
        ("blog", "#2E6DB4", "БЛОГ", "BLOG", "博客"),
    };

    // ── URL и даты ───────────────────────────────────────────────────────────

    private static string Absolute(string? path)
    {
        // Missing covers give "", which leaves ImageUrl empty.
        if (string.IsNullOrWhiteSpace(path)) return "";
        // Only absolute https addresses pass as-is; http and other schemes fall through and fail
        // the root-path test.
        if (Uri.TryCreate(path, UriKind.Absolute, out var abs) && abs.Scheme == Uri.UriSchemeHttps)
            return abs.ToString();
        // Только корневые пути сайта: защита от относительных и вырожденных адресов.
        return path.StartsWith('/') && !path.StartsWith("//") ? SiteUrl + path : "";
    }

    /// <summary>
    /// Дата публикации по московскому времени (UTC+3) в формате языка интерфейса;
    /// если разобрать не удалось — исходная строка.
    /// </summary>
    private static string FormatDate(string? publishedAt, string locale)
    {
        if (!DateTimeOffset.TryParse(publishedAt, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var dt))
            return publishedAt ?? "";

        // A fixed +3 offset, so 21:30 UTC shows as 00:30 on the next day.
        var moscow = dt.ToOffset(TimeSpan.FromHours(3));
        // The three formats follow the same ru, en, zh order as the category labels.
        string fmt = HubText.Pick(locale, "dd.MM.yyyy 'в' HH:mm", "dd.MM.yyyy 'at' HH:mm", "yyyy-MM-dd HH:mm");
        // Invariant culture keeps the separators fixed whatever the system locale is.
        return moscow.ToString(fmt, CultureInfo.InvariantCulture);
    }
}
