/*
 * Downloads the news list as JSON, drops posts aimed only at games outside the launcher's list,
 * and turns each remaining post into a NewsItem inside a NewsFeed. FetchAsync drives the flow and
 * calls ToNewsItem per post, which picks a translation and tag label and relies on FormatDate for
 * the date text and Absolute for the cover address. Any failure while downloading or parsing
 * yields null instead of an exception, so callers must treat null as "no feed".
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Hub;

/// <summary>New posts from the CyroTec site's news API: posts not targeted at some other game are added
/// to the launcher feed. Known tags give the news card its localized label and colour.</summary>
internal static class DalratroNewsClient
{
    private const string SiteUrl = "https://news-portal.example";  // covers are stored as root-relative paths
    // Posts that name only games other than these are skipped.
    private static readonly string[] HubGameSlugs = { "chibininja", "ninjawars" };

    // Known news tags with their card colour and localized label (ru/en/zh).
    private static readonly (string Code, string Color, string Ru, string En, string Zh)[] KnownTags =
    {
        ("maintenance", "#BE2D2D", "ТЕХНИЧЕСКИЕ РАБОТЫ", "MAINTENANCE", "维护"),
        ("event", "#783CAA", "ИВЕНТ", "EVENT", "活动"),
        ("update", "#328C5A", "ОБНОВЛЕНИЕ", "UPDATE", "更新"),
        ("blog", "#2E6DB4", "БЛОГ", "BLOG", "博客"),
    };

    /// <summary>
    /// Root of the JSON reply; when "items" is missing, Items stays null and FetchAsync returns
    /// null.
    /// </summary>
    private sealed class NewsResponse
    {
        [JsonPropertyName("items")] public List<DalratroNewsItem> Items { get; set; }
    }

    /// <summary>
    /// One post as sent by the API; Id and Slug default to empty, while the other fields stay null
    /// when absent and are handled in ToNewsItem.
    /// </summary>
    private sealed class DalratroNewsItem
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("slug")] public string Slug { get; set; } = "";
        [JsonPropertyName("category")] public string Category { get; set; }
        [JsonPropertyName("gameSlugs")] public List<string> GameSlugs { get; set; }
        [JsonPropertyName("tags")] public List<string> Tags { get; set; }
        [JsonPropertyName("cover")] public string Cover { get; set; }
        [JsonPropertyName("publishedAt")] public string PublishedAt { get; set; }
        [JsonPropertyName("translations")] public Dictionary<string, DalratroNewsTranslation> Translations { get; set; }
    }

    private sealed class DalratroNewsTranslation
    {
        [JsonPropertyName("title")] public string Title { get; set; }
        [JsonPropertyName("summary")] public string Summary { get; set; }
    }

    public static async Task<NewsFeed> FetchAsync(string locale)
    {
        try
        {
            using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };
            // A timeout, an error status or malformed JSON throws here and is caught below.
            DalratroNewsClient.NewsResponse resp = JsonSerializer.Deserialize<DalratroNewsClient.NewsResponse>(await http.GetStringAsync(
                "https://news-portal.example/api/news"));
            if (resp?.Items == null)
                return null;
            NewsFeed feed = new() { AllNewsUrl = "https://news-portal.example/news" };
            foreach (DalratroNewsClient.DalratroNewsItem it in resp.Items)
            {
                List<string> gameSlugs = it.GameSlugs ?? new List<string>();
                // Example: a post with gameSlugs ["ninjawars", "other"] is kept, ["other"] is
                // skipped, and an empty or missing list is kept as general news.
                if (gameSlugs.Count > 0 && !gameSlugs.Any(g => HubGameSlugs.Contains(g)))
                    continue;  // targeted at some other game entirely
                // Posts keep the order in which the API returned them.
                feed.News.Add(ToNewsItem(it, locale));
            }
            return feed;
        }
        catch
        {
            // Every exception ends here, so a partly built feed is never returned.
            return null;
        }
    }

    private static NewsItem ToNewsItem(DalratroNewsClient.DalratroNewsItem item, string locale)
    {
        // Maps the launcher locale to a translation key: "en" to "en", "zh" to "zh-Hans", anything
        // else, including null, to "ru".
        string i18n = locale == "en" ? "en" : locale == "zh" ? "zh-Hans" : "ru";
        DalratroNewsClient.DalratroNewsTranslation translation = null;
        // Falls back to English when the locale's entry is missing or has a blank title; if
        // English is missing too, translation is null and title and summary become empty.
        if (item.Translations != null && (!item.Translations.TryGetValue(i18n, out translation) || string.IsNullOrWhiteSpace(translation?.Title)))
            item.Translations.TryGetValue("en", out translation);
        // Only known tags are kept; the card shows the first of them in KnownTags order.
        List<string> tags = (item.Tags ?? new List<string>()).Where(t => KnownTags.Any(k => k.Code == t)).ToList();
        (string Code, string Color, string Ru, string En, string Zh)? tagInfo =
            KnownTags.Where(k => tags.Contains(k.Code)).Select(k => ((string Code, string Color, string Ru, string En, string Zh)?)k).FirstOrDefault();
        // CategoryCode is empty when the post has no known tag.
        NewsItem newsItem = new() { Id = item.Id, Tags = tags, CategoryCode = tagInfo?.Code ?? "" };
        // Example: tags ["blog", "update"] give the update entry, since it comes first in
        // KnownTags, so "en" shows "UPDATE"; with no known tag the raw category is upper-cased, or
        // empty if null.
        string tag = tagInfo != null
            ? locale == "en" ? tagInfo.Value.En : locale == "zh" ? tagInfo.Value.Zh : tagInfo.Value.Ru
            : (item.Category ?? "").ToUpperInvariant();
        newsItem.Tag = tag;
        // Grey is used when no known tag matched.
        newsItem.TagColor = tagInfo?.Color ?? "#808080";
        newsItem.Title = translation?.Title ?? "";
        newsItem.Text = translation?.Summary ?? "";
        newsItem.Date = DalratroNewsClient.FormatDate(item.PublishedAt, locale);
        // The slug is escaped so characters like '/' or spaces stay inside one path segment; a
        // post without a slug links to the news list.
        newsItem.Url = string.IsNullOrEmpty(item.Slug) ? "https://news-portal.example/news" : "https://news-portal.example/news/" + Uri.EscapeDataString(item.Slug);
        newsItem.ImageUrl = DalratroNewsClient.Absolute(item.Cover);
        return newsItem;
    }

    /// <summary>
    /// Absolute https addresses pass through unchanged; other absolute schemes, protocol-relative
    /// "//" paths and plain relative paths give "". Example: "/img/a.png" becomes SiteUrl +
    /// "/img/a.png".
    /// </summary>
    private static string Absolute(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "";
        Uri uri;
        if (Uri.TryCreate(path, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps)
            return uri.ToString();
        if (!path.StartsWith('/') || path.StartsWith("//"))
            return "";  // a relative path we can't resolve — drop it
        return SiteUrl + path;
    }

    private static string FormatDate(string publishedAt, string locale)
    {
        DateTimeOffset dt;
        // Text without an offset is read as UTC; unparseable or null input is returned raw, or as
        // "".
        if (!DateTimeOffset.TryParse(publishedAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out dt))
            return publishedAt ?? "";
        DateTimeOffset msk = dt.ToOffset(TimeSpan.FromHours(3));  // shown in Moscow time (UTC+3)
        string str = locale switch
        {
            "en" => "dd.MM.yyyy 'at' HH:mm",
            "zh" => "yyyy-MM-dd HH:mm",
            _ => "dd.MM.yyyy 'в' HH:mm",
        };
        // Invariant culture keeps digits and separators fixed whatever the user's system culture
        // is; e.g. 10:00 UTC is shown as 13:00.
        return msk.ToString(str, System.Globalization.CultureInfo.InvariantCulture);
    }
}
