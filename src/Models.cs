/*
 * Holds the data shapes the launcher exchanges between its server calls, install logic and
 * screens. Release pointers and manifests bind fixed camelCase JSON names through System.Text.Json
 * attributes. Manifests nest files, and files nest chunks. The settings, client-info, news and
 * banner classes carry no name attributes, and most of their strings start empty. Collections and
 * nested objects without initializers stay null until assigned.
 */
using System.Text.Json.Serialization;

namespace Hub;

/// <summary>
/// Only a message constructor exists, so no inner exception can be attached.
/// </summary>
internal sealed class InstalledGameException : Exception
{
    public InstalledGameException(string message) : base(message)
    {
    }
}

/// <summary>
/// Carries the expected byte size and SHA-256 of the manifest next to its URL, plus the client and
/// protocol versions for this release.
/// </summary>
internal sealed record ReleasePointer(
    [property: JsonPropertyName("releaseId")] string ReleaseId,
    [property: JsonPropertyName("sequence")] long Sequence,
    [property: JsonPropertyName("clientVersion")] string ClientVersion,
    [property: JsonPropertyName("minimumClientVersion")] string MinimumClientVersion,
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("manifestUrl")] string ManifestUrl,
    [property: JsonPropertyName("manifestSize")] long ManifestSize,
    [property: JsonPropertyName("manifestSha256")] string ManifestSha256,
    [property: JsonPropertyName("notesUrl")] string NotesUrl);

/// <summary>
/// Raw is ignored by the serializer, so it comes out of deserialization as null and is never
/// written back; callers must supply the bytes themselves.
/// </summary>
internal sealed record ReleaseManifest(
    [property: JsonPropertyName("releaseId")] string ReleaseId,
    [property: JsonPropertyName("sequence")] long Sequence,
    [property: JsonPropertyName("clientVersion")] string ClientVersion,
    [property: JsonPropertyName("entrypoint")] string Entrypoint,
    [property: JsonPropertyName("files")] List<ManifestFile> Files,
    [property: JsonIgnore] byte[] Raw);

internal sealed record ManifestFile(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("chunks")] List<ManifestChunk> Chunks);

/// <summary>
/// Size is an int while Packed is a long, so the two values have different ranges.
/// </summary>
internal sealed record ManifestChunk(
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] int Size,
    [property: JsonPropertyName("packed")] long Packed);

/// <summary>
/// Current and Previous have no defaults and stay null until set; Bad starts as an empty list.
/// </summary>
internal sealed class InstalledState
{
    public string Current { get; set; }
    public string Previous { get; set; }
    public bool PendingReady { get; set; }
    public List<string> Bad { get; set; } = new();
}

internal sealed class LauncherProjectInfo
{
    public string AppName { get; set; } = "";
    public string CacheDomain { get; set; } = "";
    public string ApiUrl { get; set; } = "";
    public string ContentVersion { get; set; } = "";
    public string ContentUrl { get; set; } = "";
    public string ShellVersion { get; set; } = "";
    public string ShellUrl { get; set; } = "";
    public string ContentSha256 { get; set; } = "";
    public string ShellSha256 { get; set; } = "";
    public string WebUrl { get; set; } = "";
    public string WalletGame { get; set; } = "";
    /// <summary>
    /// Unlike the string properties, Sso, Keys, Args and BannedReleases have no initializer and are
    /// null when not supplied.
    /// </summary>
    public DalratroSsoInfo Sso { get; set; }
    public string Kind { get; set; } = "";
    public string GameId { get; set; } = "";
    public string LatestUrl { get; set; } = "";
    public string Channel { get; set; } = "";
    public string LaunchResource { get; set; } = "";
    public string MinHubVersion { get; set; } = "";
    public bool ComingSoon { get; set; }
    public string LegacyAppId { get; set; } = "";
    public Dictionary<string, string> Keys { get; set; }
    public List<string> Args { get; set; }
    public List<string> BannedReleases { get; set; }

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "Installed" does not count.
    /// </summary>
    public bool IsInstalledKind => Kind == "installed";
}

internal sealed class DalratroSsoInfo
{
    public string Issuer { get; set; } = "";
    public string AuthorizeUrl { get; set; } = "";
    public string TokenUrl { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string Audience { get; set; } = "";
    public string Scope { get; set; } = "";
    /// <summary>
    /// This default begins with '/', so it passes the last check in IsComplete unless it is
    /// overwritten.
    /// </summary>
    public string RedirectPath { get; set; } = "/callezo/callback";
    public string SessionUrl { get; set; } = "";
    public string TicketUrl { get; set; } = "";
    public string StatusUrl { get; set; } = "";

    /// <summary>
    /// A non-blank StatusUrl always wins. Otherwise the value is derived only from an https
    /// SessionUrl ending in /dalratro/session, matched case-insensitively, by swapping the last seven
    /// characters for "status". For example, ".../dalratro/session" becomes ".../dalratro/status", and
    /// ".../DALRATRO/SESSION" becomes ".../DALRATRO/status". Anything else yields an empty string.
    /// </summary>
    public string EffectiveStatusUrl
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(StatusUrl)) return StatusUrl;
            // Derive the status URL only from a trusted app-session endpoint and
            // never reuse a session path as a query URL.
            if (!SessionUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                !SessionUrl.EndsWith("/dalratro/session", StringComparison.OrdinalIgnoreCase)) return "";
            return SessionUrl[..^"session".Length] + "status";
        }
    }
    /// <summary>
    /// Issuer, Audience, Scope and StatusUrl are not required here.
    /// </summary>
    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(AuthorizeUrl) &&
        !string.IsNullOrWhiteSpace(TokenUrl) &&
        !string.IsNullOrWhiteSpace(ClientId) &&
        !string.IsNullOrWhiteSpace(SessionUrl) &&
        RedirectPath.StartsWith('/');
}

internal sealed class ClientInfoResponse
{
    /// <summary>
    /// Each launcher entry is keyed by a string. Every collection in this response is null when
    /// absent.
    /// </summary>
    public Dictionary<string, LauncherProjectInfo> Launcher { get; set; }
    public Dictionary<string, string> Social { get; set; }
    public HubAssetsInfo HubAssets { get; set; }
    public HubUpdateInfo HubUpdate { get; set; }
    public List<HubNotice> Notices { get; set; }
    public HubServicesInfo Hub { get; set; }
}

/// <summary>
/// Step and TotalSteps are not checked against each other.
/// </summary>
internal readonly record struct LoadProgress(string Text, int Step, int TotalSteps);

internal sealed class NewsItem
{
    public string Id { get; set; } = "";
    public string Tag { get; set; } = "";
    public List<string> Tags { get; set; } = new();
    public string CategoryCode { get; set; } = "";
    public List<string> GameSlugs { get; set; } = new();
    public string TagColor { get; set; } = "#808080";
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public string Date { get; set; } = "";
    public string Url { get; set; } = "";
    public string Slug { get; set; } = "";
    public string ImageUrl { get; set; } = "";
    /// <summary>
    /// PublishedAt is kept apart from the free-text Date string and may be null.
    /// </summary>
    public DateTimeOffset? PublishedAt { get; set; }
    public PromoKind Kind { get; set; }
    /// <summary>
    /// The site slug of the game the item belongs to; null for an item about the whole site.
    /// </summary>
    public string? SiteSlug { get; set; }
}

internal enum PromoKind
{
    News,
    PatchNote,
    Banner,
}

internal sealed class BannerItem
{
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public string ButtonText { get; set; } = "";
    public string Color { get; set; } = "#333333";
    public string Url { get; set; } = "";
    public string Slug { get; set; } = "";
}
