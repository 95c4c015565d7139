/*
 * Keeps the launcher's machine-local preferences as one JSON object in a single file. No state is
 * cached: every getter rereads and deserializes the whole file through Load. Every change goes
 * through Update, which loads a fresh copy, applies a delegate to it and rewrites the entire file.
 * A missing or unreadable file reads as a default-valued object; a change to a file that can't be
 * read, or a failed write, is swallowed so the earlier file stays. Clamping and defaulting mostly happen on read (volume, presence,
 * privacy, download cap), so values that are out of range or absent still come back usable.
 */
using System.IO;
using System.Text.Json;

namespace Hub;

/// <summary>
/// Locale + per-project local settings, stored in the per-machine data folder (<see cref="HubDataPaths.Local"/>).
/// Picked by the user on this machine; not synced via login.
/// </summary>
internal static class HubLocalSettings
{
    /// <summary>HubSettings/settings.json inside the per-machine data folder.</summary>
    private static string SettingsFilePath =>
        Path.Combine(HubDataPaths.Local, "HubSettings", "settings.json");

    // ---- locale ----

    public static string LoadLocale(string defaultLocale)
    {
        var locale = Load().Locale;
        // A null, empty or whitespace-only stored locale all fall back to the caller's default.
        return string.IsNullOrWhiteSpace(locale) ? defaultLocale : locale!;
    }

    public static void SaveLocale(string locale) =>
        Update(s => s.Locale = locale);

    /// <summary>True once the user has explicitly confirmed a language, as opposed to the initial
    /// placeholder selection.</summary>
    public static bool LanguageChosen => Load().LanguageChosen;

    public static void MarkLanguageChosen() =>
        Update(s => s.LanguageChosen = true);

    /// <summary>The installer's language marker most recently applied to settings, or <c>null</c>.</summary>
    public static string? InstallLanguageApplied => Load().InstallLanguageApplied;

    /// <summary>
    /// The marker is stored even when no locale comes with it. A non-null locale replaces the
    /// current one and also counts as an explicit choice by setting LanguageChosen.
    /// </summary>
    public static void ApplyInstallLanguage(string marker, string? locale) => Update(s =>
    {
        s.InstallLanguageApplied = marker;
        if (locale is not null)
        {
            s.Locale = locale;
            s.LanguageChosen = true;
        }
    });

    // ---- first-run markers (message-box shown once) ----

    /// <summary>Whether the one-time "still running in the notification area" tray balloon has been shown.</summary>
    public static bool TrayHintShown => Load().TrayHintShown;

    public static void MarkTrayHintShown() => Update(s => s.TrayHintShown = true);

    /// <summary>Whether the one-time launch-at-login offer has been made.</summary>
    public static bool AutostartInitialized => Load().AutostartInitialized;

    public static void MarkAutostartInitialized() => Update(s => s.AutostartInitialized = true);

    /// <summary>Whether the Start-menu / desktop shortcuts have been laid down for this Test/Live copy (each
    /// copy keeps its own flag).</summary>
    public static bool ShortcutsInitialized(bool testCopy) =>
        testCopy ? Load().TestShortcutsInitialized : Load().ShortcutsInitialized;

    /// <summary>
    /// Live and Test copies set separate flags, so marking one leaves the other unset.
    /// </summary>
    public static void MarkShortcutsInitialized(bool testCopy) =>
        Update(s => { if (testCopy) s.TestShortcutsInitialized = true; else s.ShortcutsInitialized = true; });

    // ---- notifications (admin broadcasts as Windows toasts) ----

    public static List<string> LoadSeenNotifications() => Load().SeenNotifications ?? new List<string>();

    /// <summary>Seen notification keys — kept bounded (the newest 500) so the file doesn't grow forever.</summary>
    public static void SaveSeenNotifications(List<string> keys) => Update(s =>
        s.SeenNotifications = keys.Skip(Math.Max(0, keys.Count - 500)).ToList());

    /// <summary>Where notification polling starts — the first call sets it to seven days ago.</summary>
    public static DateTimeOffset NotificationsSince()
    {
        // Zero is the long default and means never set. The first call stores seven days before
        // now and returns it, and later calls read the stored value back. The stored value is
        // truncated to whole seconds, so only the first return keeps sub-second precision.
        var t = Load().NotificationsSince;
        if (t > 0) return DateTimeOffset.FromUnixTimeSeconds(t);
        var now = DateTimeOffset.UtcNow.AddDays(-7);
        Update(s => s.NotificationsSince = now.ToUnixTimeSeconds());
        return now;
    }

    /// <summary>Last Hub launch of a project by this user.</summary>
    public static DateTimeOffset? LastLaunch(string projectKey)
    {
        // A null dictionary gives null and the comparison with true fails. A missing key or a
        // non-positive stored value also returns null.
        if (Load().LastLaunch?.TryGetValue(projectKey, out var t) == true && t > 0)
            return DateTimeOffset.FromUnixTimeSeconds(t);
        return null;
    }

    /// <summary>
    /// Creates the dictionary on first use and overwrites any earlier time for the key with the
    /// current UTC Unix seconds.
    /// </summary>
    public static void SaveLastLaunch(string projectKey) =>
        Update(s => (s.LastLaunch ??= new()) [projectKey] = DateTimeOffset.UtcNow.ToUnixTimeSeconds());

    // ---- app update (reject a version · remind me in N days) ----

    /// <summary>A version the user clicked "Reject" on.</summary>
    public static string? RejectedUpdateVersion => Load().RejectedUpdateVersion;

    public static void RejectUpdate(string version) => Update(s => s.RejectedUpdateVersion = version);

    /// <summary>
    /// The delegate changes nothing when no version is rejected, but Update still rewrites the
    /// file.
    /// </summary>
    public static void ClearRejectedUpdate() =>
        Update(s => { if (s.RejectedUpdateVersion is not null) s.RejectedUpdateVersion = null; });

    public static bool IsUpdatePromptSnoozed(string version)
    {
        var s = Load();
        // The snooze applies only to the exact stored version string, so any other version is not
        // snoozed. For example, with SnoozedUntil 1000, a current time of 999 returns true and
        // 1000 returns false.
        return s.UpdatePromptVersion == version
               && DateTimeOffset.UtcNow.ToUnixTimeSeconds() < s.UpdatePromptSnoozedUntil;
    }

    public static void SnoozeUpdatePrompt(string version, TimeSpan delay) => Update(s =>
    {
        s.UpdatePromptVersion = version;
        // A zero or negative delay yields a time not in the future, so IsUpdatePromptSnoozed
        // returns false at once.
        s.UpdatePromptSnoozedUntil = (DateTimeOffset.UtcNow + delay).ToUnixTimeSeconds();
    });

    // ---- media volume ----

    /// <summary>The shared media level the user last set — 60% unmuted until set.</summary>
    public static (double volume, bool muted) LoadMediaVolume()
    {
        var s = Load();
        // Volume is stored unclamped and clamped only here: a stored 1.4 reads as 1, -0.2 as 0,
        // and an absent value as 0.6.
        return (Math.Clamp(s.MediaVolume ?? 0.6, 0, 1), s.MediaMuted);
    }

    public static void SaveMediaVolume(double volume, bool muted) => Update(s =>
    {
        s.MediaVolume = volume;
        s.MediaMuted = muted;
    });

    // ---- playtime ----

    /// <summary>Seconds played per key.</summary>
    public static long PlaytimeSeconds(string key) =>
        Load().Playtime?.TryGetValue(key, out var s) == true ? s : 0;

    /// <summary>
    /// After ??= the dictionary exists, so GetValueOrDefault starts a new key at 0. For example,
    /// adding 120 and then 30 gives 150.
    /// </summary>
    public static void AddPlaytime(string key, long seconds) => Update(s =>
        (s.Playtime ??= new()) [key] = s.Playtime.GetValueOrDefault(key) + seconds);

    /// <summary>Play sessions in play order, bounded to the newest 500.</summary>
    public static void AddPlaySession(string key, long start, long seconds) => Update(s =>
    {
        (s.PlaySessions ??= new()).Add(new(key, start, seconds));
        // Sessions are appended in call order, so trimming from the front drops the oldest. With
        // 501 entries, only index 0 is removed.
        if (s.PlaySessions.Count > 500) s.PlaySessions.RemoveRange(0, s.PlaySessions.Count - 500);
    });

    /// <summary>
    /// Returns an empty list when nothing has been recorded yet.
    /// </summary>
    public static IReadOnlyList<PlaySession> PlaySessions => Load().PlaySessions ?? new();

    /// <summary>The point up to which the session history has been uploaded; it only moves forward.</summary>
    public static long PlaytimeUploadedUntil => Load().PlaytimeUploadedUntil;

    /// <summary>
    /// Math.Max keeps the mark from moving back. For example, with 500 stored, saving 300 leaves
    /// 500.
    /// </summary>
    public static void SavePlaytimeUploadedUntil(long start) =>
        Update(s => s.PlaytimeUploadedUntil = Math.Max(s.PlaytimeUploadedUntil, start));

    /// <summary>Whether the one-time local-to-server profile settings sync has run for this install.</summary>
    public static bool ProfileSettingsMigrated => Load().ProfileSettingsMigrated;

    public static void MarkProfileSettingsMigrated() => Update(s => s.ProfileSettingsMigrated = true);

    /// <summary>
    /// Null and any unrecognized stored string read as "online", while SavePresenceStatus stores
    /// whatever string it is given.
    /// </summary>
    public static string PresenceStatus => Load().PresenceStatus switch
    {
        "away" => "away",
        "invisible" => "invisible",
        _ => "online",
    };

    public static void SavePresenceStatus(string status) => Update(s => s.PresenceStatus = status);

    // ---- profile privacy ----

    /// <summary>Who may view the player's profile, plus per-section toggles. Defaults open.</summary>
    public static ProfilePrivacy LoadProfilePrivacy() =>
        Load().Privacy ?? new("all", true, true, true);

    public static void SaveProfilePrivacy(ProfilePrivacy privacy) => Update(s => s.Privacy = privacy);

    // ---- profile banner ----

    /// <summary>The collection card picked as the profile banner; null when none was picked.</summary>
    public static string? ProfileBanner => Load().ProfileBanner;

    /// <summary>
    /// Passing null clears the banner.
    /// </summary>
    public static void SaveProfileBanner(string? key) => Update(s => s.ProfileBanner = key);

    // ---- local library (what's installed on this machine) ----

    public static List<string> LoadLibrary() => Load().Library ?? new List<string>();

    /// <summary>
    /// Distinct drops duplicate keys and keeps the order of each key's first occurrence.
    /// </summary>
    public static void SaveLibrary(IEnumerable<string> keys) =>
        Update(s => s.Library = keys.Distinct().ToList());

    // ---- per-project install dir ----

    public static string? InstallDir(string key) =>
        Load().InstallDirs?.GetValueOrDefault(key);

    public static void SaveInstallDir(string key, string? dir) => Update(s =>
    {
        s.InstallDirs ??= new();
        // A null dir removes the key's entry; otherwise the entry is added or overwritten.
        if (dir is null) s.InstallDirs.Remove(key); else s.InstallDirs[key] = dir;
    });

    // ---- download speed limit ----

    /// <summary>Install/update download cap in KB/s; 0 = unlimited.</summary>
    public static int DownloadLimitKBps => Math.Max(0, Load().DownloadLimitKBps);

    /// <summary>
    /// Negative inputs are stored as 0 (unlimited). The getter clamps again so a negative value
    /// written into the file by hand also reads as 0.
    /// </summary>
    public static void SaveDownloadLimitKBps(int value) => Update(s => s.DownloadLimitKBps = Math.Max(0, value));

    /// <summary>Project keys that already got the "old install found" offer, so a declined offer doesn't
    /// nag again.</summary>
    public static bool LegacyOffered(string key) => Load().LegacyOffered?.Contains(key) == true;

    /// <summary>
    /// This is a list, so marking the same key twice appends it twice; LegacyOffered only checks
    /// for presence, so duplicates don't change its answer.
    /// </summary>
    public static void MarkLegacyOffered(string key) => Update(s => (s.LegacyOffered ??= new()).Add(key));

    // ---- main window placement (remembered per machine) ----

    public static WindowPlacement? LoadWindowPlacement() => Load().Window;

    public static void SaveWindowPlacement(WindowPlacement placement) => Update(s => s.Window = placement);

    /// <summary>Last main-window placement.</summary>
    public sealed record WindowPlacement(
        bool Maximized, double Left, double Top, double Width, double Height);

    /// <summary>
    /// System.Text.Json binds positional records through their constructor, matching parameter
    /// names to the serialized property names.
    /// </summary>
    internal sealed record PlaySession(string Key, long Start, long Seconds);

    /// <summary>See <see cref="LoadProfilePrivacy"/>; <c>Who</c> is "all" | "friends" | "none".</summary>
    internal sealed record ProfilePrivacy(
        string Who = "all", bool Playtime = true, bool Online = true, bool Characters = true);

    /// <summary>
    /// This is the file's JSON shape under default serializer options, with property names as keys.
    /// Collections absent from the file stay null, which is why the accessors use ?? or ??=, and
    /// zero or false fields mean "not yet set".
    /// </summary>
    private sealed class StoredSettings
    {
        public string? Locale { get; set; } // BCP 47 code (e.g. "en-US"); null = default locale
        public bool LanguageChosen { get; set; }
        public string? InstallLanguageApplied { get; set; }
        public bool TrayHintShown { get; set; }
        public bool AutostartInitialized { get; set; }
        /// <summary>Shortcut flag of the Live copy; the Test copy uses <see cref="TestShortcutsInitialized"/>.</summary>
        public bool ShortcutsInitialized { get; set; }
        public bool TestShortcutsInitialized { get; set; }
        public List<string>? SeenNotifications { get; set; }
        /// <summary>
        /// Unix seconds; 0 means unset, see NotificationsSince.
        /// </summary>
        public long NotificationsSince { get; set; }
        public Dictionary<string, long>? LastLaunch { get; set; }
        public List<string>? Library { get; set; }
        public Dictionary<string, long>? Playtime { get; set; }
        public List<PlaySession>? PlaySessions { get; set; }
        public ProfilePrivacy? Privacy { get; set; }
        public string? ProfileBanner { get; set; }
        public long PlaytimeUploadedUntil { get; set; }
        public bool ProfileSettingsMigrated { get; set; }
        public string? PresenceStatus { get; set; }
        public double? MediaVolume { get; set; }
        public bool MediaMuted { get; set; }
        public string? RejectedUpdateVersion { get; set; }
        public string? UpdatePromptVersion { get; set; }
        /// <summary>
        /// Unix seconds, compared against the current time in IsUpdatePromptSnoozed.
        /// </summary>
        public long UpdatePromptSnoozedUntil { get; set; }
        public WindowPlacement? Window { get; set; }
        public Dictionary<string, string>? InstallDirs { get; set; }
        public List<string>? LegacyOffered { get; set; }
        public int DownloadLimitKBps { get; set; }
    }

    private static StoredSettings Load()
    {
        try
        {
            var path = SettingsFilePath;
            // A file containing the JSON literal null deserializes to null and is replaced by
            // defaults.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<StoredSettings>(File.ReadAllText(path)) ?? new StoredSettings()
                : new StoredSettings();
        }
        catch { return new StoredSettings(); }
    }

    private static StoredSettings Parse(string json)
    {
        try { return JsonSerializer.Deserialize<StoredSettings>(json) ?? new StoredSettings(); }
        catch (JsonException) { return new StoredSettings(); }
    }

    private static void Update(Action<StoredSettings> change)
    {
        try
        {
            // Reloading on every change applies the delegate to the latest file contents rather
            // than to an earlier snapshot.
            var path = SettingsFilePath;
            var s = File.Exists(path) ? Parse(File.ReadAllText(path)) : new StoredSettings();
            change(s);
            // The folder may not exist before the first write; creating an existing directory does
            // nothing.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(s));
        }
        catch
        {
            // best-effort; a failed write leaves the previous settings in place
        }
    }
}
