/*
 * Loads a game's media list from its media.json, resolves relative URLs against the manifest's own
 * address and drops items whose main URL fails Allowed. GameMediaClient.Clean modifies each
 * GameMediaItem in place. A non-success status gives an empty list, and an exception is logged
 * before an empty list is returned.
 */
using System.Net.Http;
using System.Text.Json;

namespace Hub;

// Медиа-витрина страницы игры: media.json лежит в каталоге игры на медиа-сервере.
// Перед запросом ждет фоновую инициализацию HubServices (до 20 с). Если сервер или
// manifest недоступен, возвращается пустой список.
internal sealed class GameMediaItem
{
    public string Type { get; set; } = "image";
    public string Url { get; set; } = "";
    public string Thumb { get; set; } = "";
    public string Poster { get; set; } = "";
    public string Title { get; set; } = "";

    /// <summary>
    /// IsVideo ignores case. PosterOrThumb falls back to Thumb when Poster is blank, and Thumb may
    /// be empty too.
    /// </summary>
    public bool IsVideo => string.Equals(Type, "video", StringComparison.OrdinalIgnoreCase);
    public string PosterOrThumb => string.IsNullOrWhiteSpace(Poster) ? Thumb : Poster;
}

internal static class GameMediaClient
{
    private static readonly HttpClient _http = HubHttp.Create(TimeSpan.FromSeconds(20));
    private static readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };

    public static string BaseUrl => HubServices.MediaUrl;

    public static async Task<List<GameMediaItem>> FetchAsync(string gameKey)
    {
        // WhenAny lets the fetch go ahead after 20 s even if Ready never completes, using whatever
        // BaseUrl holds then. The Uri is built outside the try, so a malformed address throws to
        // the caller.
        await Task.WhenAny(HubServices.Ready, Task.Delay(TimeSpan.FromSeconds(20)));
        var manifest = new Uri(BaseUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(gameKey) + "/media.json");
        try
        {
            using var response = await _http.GetAsync(manifest);
            if (!response.IsSuccessStatusCode) return new List<GameMediaItem>();
            var raw = JsonSerializer.Deserialize<List<GameMediaItem>>(
                await response.Content.ReadAsStringAsync(), _json);
            return Clean(raw, manifest);
        }
        catch (Exception ex)
        {
            HubLog.Write("media: " + gameKey + ": " + ex.Message);
            return new List<GameMediaItem>();
        }
    }

    private static List<GameMediaItem> Clean(List<GameMediaItem>? items, Uri baseUri)
    {
        var list = new List<GameMediaItem>();
        foreach (var raw in items ?? new List<GameMediaItem>())
        {
            if (raw is null) continue;
            raw.Url = Resolve(raw.Url);
            raw.Thumb = Resolve(raw.Thumb);
            raw.Poster = Resolve(raw.Poster);
            if (!Allowed(raw.Url)) continue;
            // A disallowed thumb or poster is blanked, but the item is kept.
            if (raw.Thumb != "" && !Allowed(raw.Thumb)) raw.Thumb = "";
            if (raw.Poster != "" && !Allowed(raw.Poster)) raw.Poster = "";
            list.Add(raw);
        }
        return list;

        string Resolve(string? url)
        {
            if (string.IsNullOrWhiteSpace(url)) return "";
            // For a manifest at /g/media.json, the url "shots/1.png" resolves to /g/shots/1.png on
            // the same host, while an absolute url is kept as is.
            return baseUri != null && Uri.TryCreate(baseUri, url, out var abs) ? abs.AbsoluteUri : url;
        }
    }

    /// <summary>
    /// Accepts whatever HubContent.Allowed accepts, or any absolute https URL. An http URL, or a
    /// string that stayed relative, passes only through HubContent.Allowed.
    /// </summary>
    internal static bool Allowed(string url)
        => HubContent.Allowed(url)
            || (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps);
}
