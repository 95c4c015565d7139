/*
 * Wraps the friends, presence and public-profile endpoints in static methods that each build an
 * HTTP client from the caller's access token, send one request and map the JSON reply into the
 * launcher's own records. Reply shapes are private DTOs, and the helpers Player, Presence and
 * Requests filter them. Entries whose public id is not exactly 12 characters long or whose
 * nickname is empty are dropped rather than passed on, and so is presence in any state other than
 * online or away. Apart from the serializer options, no state is shared between calls. Every
 * public method turns any exception into null, false or Failed, so callers never see a throw.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Hub;

// Сеть к серверу для друзей, пресенса и публичной страницы игрока.
// Токен входит в каждый запрос.
internal static class FriendsClient
{
    /// <summary>
    /// Case-insensitive matching also applies to the JsonPropertyName names, so fields still bind
    /// if the reply's casing differs.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Common base for friends and requests, so that Player validates both kinds through one
    /// method.
    /// </summary>
    private class PlayerDto
    {
        [JsonPropertyName("publicId")] public string? PublicId { get; set; }
        [JsonPropertyName("nickname")] public string? Nickname { get; set; }
    }

    private sealed class PresenceDto
    {
        [JsonPropertyName("state")] public string? State { get; set; }
        [JsonPropertyName("game")] public string? Game { get; set; }
    }

    /// <summary>
    /// Since is not nullable, so a reply without it yields default(DateTimeOffset) rather than a
    /// failure.
    /// </summary>
    private sealed class FriendDto : PlayerDto
    {
        [JsonPropertyName("since")] public DateTimeOffset Since { get; set; }
        [JsonPropertyName("presence")] public PresenceDto? Presence { get; set; }
    }

    private sealed class RequestDto : PlayerDto
    {
        [JsonPropertyName("at")] public DateTimeOffset At { get; set; }
    }

    private sealed class ListDto
    {
        [JsonPropertyName("friends")] public List<FriendDto>? Friends { get; set; }
        [JsonPropertyName("incoming")] public List<RequestDto>? Incoming { get; set; }
        [JsonPropertyName("outgoing")] public List<RequestDto>? Outgoing { get; set; }
    }

    private sealed class IssueDto { [JsonPropertyName("code")] public string? Code { get; set; } }

    /// <summary>
    /// Reply to an add: Relation is read on success, and only the first entry of Issues is read on
    /// failure.
    /// </summary>
    private sealed class ChangeDto
    {
        [JsonPropertyName("relation")] public string? Relation { get; set; }
        [JsonPropertyName("issues")] public List<IssueDto>? Issues { get; set; }
    }

    private sealed class PlaytimeDto
    {
        [JsonPropertyName("game")] public string? Game { get; set; }
        [JsonPropertyName("seconds")] public long Seconds { get; set; }
        [JsonPropertyName("lastPlayedAt")] public DateTimeOffset LastPlayedAt { get; set; }
    }

    private sealed class PublicDto
    {
        [JsonPropertyName("publicId")] public string? PublicId { get; set; }
        [JsonPropertyName("nickname")] public string? Nickname { get; set; }
        [JsonPropertyName("hidden")] public bool Hidden { get; set; }
        [JsonPropertyName("banner")] public string? Banner { get; set; }
        [JsonPropertyName("memberSince")] public string? MemberSince { get; set; }
        [JsonPropertyName("library")] public List<string>? Library { get; set; }
        /// <summary>
        /// Unlike Library, a missing Playtime is passed on as null rather than as an empty list.
        /// </summary>
        [JsonPropertyName("playtime")] public List<PlaytimeDto>? Playtime { get; set; }
        [JsonPropertyName("relation")] public string? Relation { get; set; }
        [JsonPropertyName("presence")] public PresenceDto? Presence { get; set; }
    }

    private sealed class ProfileEnvelope
    {
        [JsonPropertyName("profile")] public PublicDto? Profile { get; set; }
    }

    /// <summary>
    /// Returns null on a non-success status, on a JSON null body or on any exception, including a
    /// body that is not JSON. Missing arrays become empty lists, so an empty result means the
    /// server listed nobody.
    /// </summary>
    public static async Task<FriendsData?> FetchAsync(string accessToken)
    {
        try
        {
            using var http = ProfileClient.Create(accessToken);
            using var response = await http.GetAsync("https://hub.example/api/friends");
            if (!response.IsSuccessStatusCode) return null;
            var body = await response.Content.ReadAsStringAsync();
            var dto = JsonSerializer.Deserialize<ListDto>(body, Json);
            if (dto is null) return null;

            // A friend with publicId "abc" (3 characters) makes Player return null, so Select
            // yields null and OfType drops that entry.
            var friends = (dto.Friends ?? new List<FriendDto>())
                .Select(f => Player(f) is { } p ? new FriendEntry(p, f.Since, Presence(f.Presence)) : null)
                .OfType<FriendEntry>().ToList();
            return new FriendsData(friends, Requests(dto.Incoming), Requests(dto.Outgoing));
        }
        catch
        {
            return null;
        }
    }

    // Обращение "друг" уходит тем же POST, что и заявка: по никнейму или публичному номеру на выбор.
    public static async Task<FriendAddResult> AddAsync(string accessToken, string? publicId, string? nickname)
    {
        // publicId wins when both are given. When both are null, the body is {"nickname":null}.
        // The JSON keys come from the parameter names, so renaming them changes what is sent.
        var body = publicId is not null
            ? JsonSerializer.Serialize(new { publicId })
            : JsonSerializer.Serialize(new { nickname });
        try
        {
            using var http = ProfileClient.Create(accessToken);
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://hub.example/api/friends")
            {
                Content = ProfileClient.JsonContent(body)
            };
            using var response = await http.SendAsync(request);
            var json = await response.Content.ReadAsStringAsync();
            // 404 is checked before parsing, so it maps to NotFound whatever its body holds. On
            // any other status, a body that is not JSON throws and ends as Failed.
            if (response.StatusCode == HttpStatusCode.NotFound) return FriendAddResult.NotFound;
            var dto = JsonSerializer.Deserialize<ChangeDto>(json, Json);
            // Any success whose relation is not exactly "friend", including a missing relation,
            // counts as an outgoing request.
            if (response.IsSuccessStatusCode)
                return dto?.Relation == "friend" ? FriendAddResult.Friend : FriendAddResult.Outgoing;
            // No issues, or an unknown first code, gives Failed.
            var code = dto?.Issues?.FirstOrDefault()?.Code;
            return code switch
            {
                "self" => FriendAddResult.Self,
                "exists" => FriendAddResult.Exists,
                "limit" => FriendAddResult.Limit,
                _ => FriendAddResult.Failed
            };
        }
        catch
        {
            return FriendAddResult.Failed;
        }
    }

    public static async Task<bool> RemoveAsync(string accessToken, string publicId)
    {
        try
        {
            using var http = ProfileClient.Create(accessToken);
            // Escaping keeps the id a single path segment. Only a 2xx status returns true.
            using var response = await http.DeleteAsync("https://hub.example/api/friends/" + Uri.EscapeDataString(publicId));
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    // Пресенс: state и game уходят PUT-запросом; таймаут можно задать отдельно.
    public static async Task<bool> SetPresenceAsync(string accessToken, string state, string game, TimeSpan? timeout = null)
    {
        try
        {
            using var http = ProfileClient.Create(accessToken);
            // The timeout is set before the first send, because HttpClient rejects changes to
            // Timeout once it has started sending.
            if (timeout is not null) http.Timeout = timeout.Value;
            // The keys "state" and "game" come from the parameter names.
            var body = JsonSerializer.Serialize(new { state, game });
            using var request = new HttpRequestMessage(HttpMethod.Put, "https://hub.example/api/presence")
            {
                Content = ProfileClient.JsonContent(body)
            };
            using var response = await http.SendAsync(request);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    // Публичная страница чужого игрока по его 12-значному номеру.
    public static async Task<OtherProfile?> PublicProfileAsync(string accessToken, string publicId)
    {
        try
        {
            using var http = ProfileClient.Create(accessToken);
            using var response = await http.GetAsync("https://hub.example/api/profiles/" + Uri.EscapeDataString(publicId));
            if (!response.IsSuccessStatusCode) return null;
            var body = await response.Content.ReadAsStringAsync();
            var profile = JsonSerializer.Deserialize<ProfileEnvelope>(body, Json)?.Profile;
            var id = profile?.PublicId;
            // Applies the same rules as Player. A missing envelope, a missing profile or a bad id
            // all give null.
            if (id is null || id.Length != 12 || string.IsNullOrEmpty(profile!.Nickname)) return null;
            return new OtherProfile(
                id,
                profile.Nickname!,
                profile.Hidden,
                profile.Banner,
                profile.MemberSince,
                (profile.Library ?? new List<string>()).Where(g => !string.IsNullOrEmpty(g)).ToList(),
                profile.Playtime?.Where(t => !string.IsNullOrEmpty(t.Game))
                    .Select(t => new ServerPlaytime(t.Game!, t.Seconds, t.LastPlayedAt)).ToList(),
                profile.Relation ?? "none",
                Presence(profile.Presence));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Rejects a null id, an id whose length is not exactly 12 (11 or 13 both fail) and an empty
    /// nickname. It does not check which characters the id contains.
    /// </summary>
    private static FriendPlayer? Player(PlayerDto p)
    {
        var id = p.PublicId;
        var nick = p.Nickname;
        if (id is null || id.Length != 12 || string.IsNullOrEmpty(nick)) return null;
        return new FriendPlayer(id, nick);
    }

    /// <summary>
    /// The check is case-sensitive, so "Online" or "offline" both yield null. An empty game becomes
    /// null.
    /// </summary>
    private static FriendPresence? Presence(PresenceDto? p)
    {
        if (p is null || p.State is not ("online" or "away")) return null;
        return new FriendPresence(p.State, string.IsNullOrEmpty(p.Game) ? null : p.Game);
    }

    /// <summary>
    /// Applies the same filtering as the friends list in FetchAsync, for incoming and outgoing
    /// requests.
    /// </summary>
    private static List<FriendRequestEntry> Requests(List<RequestDto>? list)
        => (list ?? new List<RequestDto>())
            .Select(r => Player(r) is { } p ? new FriendRequestEntry(p, r.At) : null)
            .OfType<FriendRequestEntry>().ToList();
}
