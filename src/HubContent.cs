/*
 * The game catalogue that the site publishes: which games the hub shows and in what order, their
 * names and copy per content language, stage, accent colours, site slugs, art and media. The last
 * catalogue read is kept under HubDataPaths.Local with its art, so a start without a connection
 * shows what was seen before. RefreshAsync fetches it again and raises Changed when it differs.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Hub;

internal static class HubContent
{
    private const string CatalogUrl = "https://portal.example/api/hub/v1/catalog";
    private const long MaxCatalogBytes = 2 * 1024 * 1024;
    private const long MaxArtBytes = 16 * 1024 * 1024;

    private static readonly HttpClient Http = HubHttp.Create(TimeSpan.FromSeconds(30));
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private static Catalog _catalog = new();
    private static string? _raw;

    private static string Dir => Path.Combine(HubDataPaths.Local, "HubContent");
    private static string CachePath => Path.Combine(Dir, "catalog.json");

    /// <summary>Raised after a refresh brought a catalogue that differs from the one in use.</summary>
    public static event Action? Changed;

    /// <summary>True once a catalogue, cached or fresh, has been read.</summary>
    public static bool Loaded { get; private set; }

    public static void LoadCached()
    {
        try
        {
            if (File.Exists(CachePath)) Use(File.ReadAllText(CachePath));
        }
        catch (Exception e)
        {
            HubLog.Write("content: cached catalogue unreadable: " + e.Message);
        }
    }

    /// <summary>Never throws: a failed refresh keeps the catalogue in use.</summary>
    public static async Task RefreshAsync()
    {
        try
        {
            var raw = Encoding.UTF8.GetString(await HubHttp.GetLimitedAsync(Http, CatalogUrl, MaxCatalogBytes));
            if (raw == _raw) return;
            var catalog = Use(raw);
            foreach (var art in catalog.Games.SelectMany(g => g.Art.Values))
                await DownloadArtAsync(art);
            Directory.CreateDirectory(Dir);
            File.WriteAllText(CachePath + ".tmp", raw);
            File.Move(CachePath + ".tmp", CachePath, true);
            Changed?.Invoke();
        }
        catch (Exception e)
        {
            HubLog.Write("content: refresh failed: " + e.Message);
        }
    }

    public static bool FromSite(string key) => Entry(key) != null;

    public static bool IsShown(string? key) => key != null && FromSite(key);

    public static int? Order(string key) => Entry(key)?.Order;

    public static IReadOnlyCollection<string> Slugs(string key) => Entry(key)?.Slugs ?? [];

    public static IEnumerable<string> ShownSlugs() => _catalog.Games.SelectMany(g => g.Slugs);

    public static ContentGame? Game(string key) => Entry(key);

    /// <summary>The copy in the content language of the locale, or null when the site has none.</summary>
    public static ContentText? Text(string key, string locale)
        => Entry(key)?.Text.GetValueOrDefault(HubLanguages.Content(locale));

    public static string? Name(string key, string locale) => Pick(key, locale, t => t.Name);

    public static string? About(string key, string locale) => Pick(key, locale, t => t.About);

    public static string? Currency(string key, string locale) => Pick(key, locale, t => t.Currency);

    /// <summary>The game's title in the hub's language, else its key.</summary>
    public static string DisplayTitle(string key)
        => Name(key, ProjectDisplayInfo.Locale) ?? Entry(key)?.Title ?? key;

    public static List<GameMediaItem>? Media(string key, string locale)
    {
        var text = Text(key, locale) is { Media.Count: > 0 } own ? own : Text(key, "en");
        return text?.Media?.Where(m => GameMediaClient.Allowed(m.Url)).ToList();
    }

    public static ContentArt? ArtInfo(string key, string kind)
        => Entry(key)?.Art.GetValueOrDefault(kind);

    /// <summary>The downloaded art of the game, or null when the site has none or it is not on disk yet.</summary>
    public static ImageSource? Art(string key, string kind)
    {
        if (ArtInfo(key, kind) is not { } art || !File.Exists(ArtPath(art.Url))) return null;
        // An address names one picture for good, so a decoded picture is kept by its address.
        lock (ArtImages.Loaded)
        {
            if (ArtImages.Loaded.TryGetValue(art.Url, out var cached)) return cached;
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(ArtPath(art.Url), UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();
                return ArtImages.Loaded[art.Url] = bitmap;
            }
            catch (Exception e)
            {
                HubLog.Write("content: art " + key + "/" + kind + ": " + e.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// True for an absolute http(s) address on a host the catalogue lists, or under one of them.
    /// </summary>
    public static bool Allowed(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
           && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
           && _catalog.Allow.Any(h => uri.Host.Equals(h, StringComparison.OrdinalIgnoreCase)
                                      || uri.Host.EndsWith("." + h, StringComparison.OrdinalIgnoreCase));

    private static ContentGame? Entry(string key) => _catalog.Games.FirstOrDefault(g => g.Key == key);

    private static string? Pick(string key, string locale, Func<ContentText, string?> field)
    {
        foreach (var language in new[] { locale, "en", "ru" })
            if (Text(key, language) is { } text && !string.IsNullOrWhiteSpace(field(text)))
                return field(text)!.Trim();
        return null;
    }

    private static Catalog Use(string raw)
    {
        var catalog = JsonSerializer.Deserialize<Catalog>(raw, Json) ?? new Catalog();
        catalog.Games.RemoveAll(g => string.IsNullOrWhiteSpace(g.Key));
        foreach (var art in catalog.Games.SelectMany(g => g.Art.Values))
            art.Url = Uri.TryCreate(new Uri(CatalogUrl), art.Url, out var abs) ? abs.AbsoluteUri : "";
        _catalog = catalog;
        _raw = raw;
        Loaded = true;
        return catalog;
    }

    private static string ArtPath(string url)
    {
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..16].ToLowerInvariant();
        return Path.Combine(Dir, "art", name + Path.GetExtension(new Uri(url).AbsolutePath));
    }

    private static async Task DownloadArtAsync(ContentArt art)
    {
        if (art.Url == "" || File.Exists(ArtPath(art.Url))) return;
        try
        {
            var bytes = await HubHttp.GetLimitedAsync(Http, art.Url, MaxArtBytes);
            Directory.CreateDirectory(Path.GetDirectoryName(ArtPath(art.Url))!);
            File.WriteAllBytes(ArtPath(art.Url), bytes);
        }
        catch (Exception e)
        {
            HubLog.Write("content: art " + art.Url + ": " + e.Message);
        }
    }

    /// <summary>Apart from the catalogue, so that reading it needs no imaging code.</summary>
    private static class ArtImages
    {
        public static readonly Dictionary<string, ImageSource> Loaded = new();
    }

    private sealed class Catalog
    {
        public List<string> Allow { get; set; } = [];
        public List<ContentGame> Games { get; set; } = [];
    }
}

/// <summary>One game of the site's catalogue.</summary>
internal sealed class ContentGame
{
    public string Key { get; set; } = "";
    public string? Title { get; set; }
    public List<string> Slugs { get; set; } = [];
    public int? Order { get; set; }
    /// <summary>"open_test", "closed_test", "coming_soon"; anything else is a released game.</summary>
    public string? Stage { get; set; }
    public bool? IsNew { get; set; }
    public ContentAccent? Accent { get; set; }
    public Dictionary<string, ContentArt> Art { get; set; } = [];
    /// <summary>Keyed by content language: "ru", "en", "zh-Hans".</summary>
    public Dictionary<string, ContentText> Text { get; set; } = [];
}

/// <summary>Colours as "#RRGGBB".</summary>
internal sealed class ContentAccent
{
    public string? Primary { get; set; }
    public string? Secondary { get; set; }
}

internal sealed class ContentArt
{
    public string Url { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
}

/// <summary>A game's copy in one language.</summary>
internal sealed class ContentText
{
    public string? Name { get; set; }
    public string? About { get; set; }
    public string? Currency { get; set; }
    public string Tagline { get; set; } = "";
    public string Genre { get; set; } = "";
    public List<string> Tags { get; set; } = [];
    public List<string> Features { get; set; } = [];
    public List<ContentFact> Facts { get; set; } = [];
    public List<GameMediaItem>? Media { get; set; }
}

internal sealed class ContentFact
{
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
}
