/*
 * Talks to the profile service over HTTPS with a bearer token. FetchAsync and SaveSettingsAsync
 * return the whole profile, while SaveLibraryAsync and SendSessionsAsync go through SendAsync and
 * return a ProfileUpload status. Every call builds its own HttpClient through Create and disposes
 * it when the request ends, so calls share no state beyond the static JSON options. Responses are
 * read into an Envelope of DTOs and passed to Map, which turns them into a ServerProfile or null.
 * Failures never escape these methods as exceptions; they become null or ProfileUpload.Failed.
 */
namespace Hub;

using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// This PC's server profile (…/u/…) as the server stores it: the public id, the banner, the privacy
/// toggles, the game library and the playtime per game.
/// </summary>
internal sealed record ServerProfile(string PublicId, string? Banner, ServerPrivacy Privacy, IReadOnlyList<string> Library, IReadOnlyList<ServerPlaytime> Playtime)
{
    public string Url => $"https://profiles.example/u/{PublicId}";

    /// <summary>
    /// True only when there is no banner, visibility is exactly "all" and all three toggles are on.
    /// A privacy toggle missing from the response arrives as false, which makes this false.
    /// </summary>
    public bool HasDefaultSettings => Banner is null && Privacy is { Visibility: "all", Playtime: true, Online: true, Characters: true };
}

/// <summary>
/// /api/profile: the settings row, the library mirror and the session upload. Both settings calls
/// return the whole profile so a screen can be redrawn from either one of them.
///
/// Sessions are game sessions - (game, end time, length in seconds).
/// </summary>
internal static class ProfileClient
{
    // The server takes up to 100 sessions per request.
    public const int SessionsPerRequest = 100;

    // Between a minute and 12 hours.
    public const long MinSessionSeconds = 60;
    /// <summary>
    /// 12 * 3600 is 43,200 seconds.
    /// </summary>
    public const long MaxSessionSeconds = 12 * 3600;
    public static readonly TimeSpan MaxSessionAge = TimeSpan.FromDays(360);

    /// <summary>
    /// Yields null in three cases: a non-success status, any exception (network error, the
    /// 30-second timeout, malformed JSON), or a body that Map rejects. Callers cannot tell these
    /// cases apart.
    /// </summary>
    public static async Task<ServerProfile?> FetchAsync(string accessToken)
    {
        try
        {
            using var http = Create(accessToken);
            using var response = await http.GetAsync("https://profiles.example/api/profile");
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            string text = await response.Content.ReadAsStringAsync();
            return Map(JsonSerializer.Deserialize<Envelope>(text, Json)?.Profile);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Sets the banner (a game key, or null for the default) and the privacy toggles.</summary>
    public static async Task<ServerProfile?> SaveSettingsAsync(string accessToken, string? banner, ServerPrivacy privacy)
    {
        // Serialized with default options, so the names stay as written and a null banner is sent
        // as an explicit "banner": null, which selects the default banner.
        string body = JsonSerializer.Serialize(new
        {
            banner,
            privacy = new { visibility = privacy.Visibility, playtime = privacy.Playtime, online = privacy.Online, characters = privacy.Characters },
        });
        try
        {
            using var http = Create(accessToken);
            using var request = new HttpRequestMessage(new HttpMethod("PATCH"), "https://profiles.example/api/profile") { Content = JsonContent(body) };
            using var response = await http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            string text = await response.Content.ReadAsStringAsync();
            return Map(JsonSerializer.Deserialize<Envelope>(text, Json)?.Profile);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Replaces the whole library mirror with this list.</summary>
    public static Task<ProfileUpload> SaveLibraryAsync(string accessToken, IReadOnlyList<string> games)
        => SendAsync(accessToken, HttpMethod.Put, "/api/profile/library", JsonSerializer.Serialize(new { games }));

    /// <summary>
    /// The Select is lazy and runs while the serializer writes the array. Each end time is
    /// converted to UTC and cut to whole seconds with a literal Z. For example, 14:30:15.7 at
    /// +02:00 is written as 12:30:15Z on the same UTC day.
    /// </summary>
    public static Task<ProfileUpload> SendSessionsAsync(string accessToken, IReadOnlyList<(string Game, DateTimeOffset EndedAt, long Seconds)> sessions)
        => SendAsync(accessToken, HttpMethod.Post, "/api/profile/playtime", JsonSerializer.Serialize(new
        {
            sessions = sessions.Select(s => new { game = s.Game, endedAt = s.EndedAt.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), seconds = s.Seconds }),
        }));

    /// <summary>
    /// Maps outcomes to ProfileUpload: any 2xx gives Ok, 401 gives Unauthorized, 400 gives
    /// Rejected. Every other status, such as 403, 429 or 500, and every exception including the
    /// timeout, gives Failed.
    /// </summary>
    private static async Task<ProfileUpload> SendAsync(string accessToken, HttpMethod method, string path, string body)
    {
        try
        {
            using var http = Create(accessToken);
            using var request = new HttpRequestMessage(method, "https://profiles.example" + path) { Content = JsonContent(body) };
            using var response = await http.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                return ProfileUpload.Ok;
            }
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return ProfileUpload.Unauthorized;
            }
            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                return ProfileUpload.Rejected;
            }
            return ProfileUpload.Failed;
        }
        catch
        {
            return ProfileUpload.Failed;
        }
    }

    /// <summary>
    /// StringContent with an encoding would otherwise send text/plain with a charset. Replacing the
    /// ContentType header makes the body plain application/json.
    /// </summary>
    internal static StringContent JsonContent(string body) => new(body, Encoding.UTF8) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } };

    /// <summary>
    /// The caller owns the returned client and must dispose it; every caller here does so with
    /// using. The 30-second timeout surfaces as an exception, which the callers' catch blocks turn
    /// into null or Failed.
    /// </summary>
    internal static HttpClient Create(string accessToken)
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return http;
    }

    private static ServerProfile? Map(ProfileDto? p)
    {
        // The public id must be exactly 12 characters and a privacy object must be present,
        // otherwise the whole profile is discarded.
        if (p?.PublicId is not { Length: 12 } || p.Privacy is null)
        {
            return null;
        }
        // A missing visibility becomes "all", and a missing library or playtime list becomes
        // empty. Blank library entries are dropped, so ["a", "", null] gives ["a"]. Playtime rows
        // with no game are dropped as well.
        return new ServerProfile(
            p.PublicId,
            p.Banner,
            new ServerPrivacy(p.Privacy.Visibility ?? "all", p.Privacy.Playtime, p.Privacy.Online, p.Privacy.Characters),
            (p.Library ?? []).Where(g => !string.IsNullOrEmpty(g)).ToList(),
            (p.Playtime ?? []).Where(t => !string.IsNullOrEmpty(t.Game)).Select(t => new ServerPlaytime(t.Game!, t.Seconds, t.LastPlayedAt)).ToList());
    }

    // ---- JSON ---------------------------------------------------------------

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The server wraps the profile in a "profile" property. If that property is absent, Profile
    /// stays null and Map returns null.
    /// </summary>
    private sealed class Envelope
    {
        [JsonPropertyName("profile")]
        public ProfileDto? Profile { get; set; }
    }

    private sealed class ProfileDto
    {
        [JsonPropertyName("publicId")]
        public string? PublicId { get; set; }

        [JsonPropertyName("banner")]
        public string? Banner { get; set; }

        [JsonPropertyName("privacy")]
        public PrivacyDto? Privacy { get; set; }

        [JsonPropertyName("library")]
        public List<string>? Library { get; set; }

        [JsonPropertyName("playtime")]
        public List<PlaytimeDto>? Playtime { get; set; }
    }

    /// <summary>
    /// Booleans absent from the JSON keep their default of false.
    /// </summary>
    private sealed class PrivacyDto
    {
        [JsonPropertyName("visibility")]
        public string? Visibility { get; set; }

        [JsonPropertyName("playtime")]
        public bool Playtime { get; set; }

        [JsonPropertyName("online")]
        public bool Online { get; set; }

        [JsonPropertyName("characters")]
        public bool Characters { get; set; }
    }

    /// <summary>
    /// Absent fields keep their defaults: Seconds becomes 0 and LastPlayedAt becomes
    /// default(DateTimeOffset).
    /// </summary>
    private sealed class PlaytimeDto
    {
        [JsonPropertyName("game")]
        public string? Game { get; set; }

        [JsonPropertyName("seconds")]
        public long Seconds { get; set; }

        [JsonPropertyName("lastPlayedAt")]
        public DateTimeOffset LastPlayedAt { get; set; }
    }
}

/// <summary>How a profile write ended: stored, the token refused, the data refused, or no answer.</summary>
internal enum ProfileUpload
{
    Ok,
    Unauthorized,
    Rejected,
    Failed,
}
