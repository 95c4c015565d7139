/*
 * Keeps one encrypted file per issuer and client id holding the current tokens and profile. Save
 * serializes to JSON, encrypts it with ProtectedData for the current Windows user and writes it;
 * Load reverses those steps; Clear deletes the file. All three swallow exceptions, so a failed
 * write or an unreadable file just means Load reports no stored session.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Hub;

/// <summary>Persists the menu's CyroTec SSO session (access/refresh token + profile) between launcher
/// restarts. The tokens are encrypted with DPAPI (CurrentUser scope). Keyed by the SSO server+client_id,
/// so a different client configuration never reuses another's session file.</summary>
internal static class DalratroSessionStore
{
    private static string PathFor(DalratroSsoInfo cfg)
    {
        // The name is the first 16 hex characters of SHA-256 over issuer and client id, so the
        // same configuration always finds the same file.
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cfg.Issuer + "|" + cfg.ClientId))).Substring(0, 16);
        return Path.Combine(HubDataPaths.Local, "DalratroSession", key + ".bin");
    }

    private sealed class Stored
    {
        public string AccessToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        /// <summary>
        /// Stored as given; Load does not check expiry, so the caller must.
        /// </summary>
        public DateTimeOffset ExpiresAtUtc { get; set; }
        public string Nickname { get; set; }
        public string Subject { get; set; }
    }

    public static void Save(DalratroSsoInfo cfg, DalratroAuthClient.Tokens tokens)
    {
        try
        {
            Stored stored = new Stored
            {
                AccessToken = tokens.AccessToken,
                RefreshToken = tokens.RefreshToken,
                ExpiresAtUtc = tokens.ExpiresAtUtc,
                Nickname = tokens.Nickname,
                Subject = tokens.Subject,
            };
            byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(stored));
            string path = PathFor(cfg);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Overwrites any previous session file in full.
            File.WriteAllBytes(path, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
        }
        catch { }
    }

    public static DalratroAuthClient.Tokens Load(DalratroSsoInfo cfg)
    {
        try
        {
            string path = PathFor(cfg);
            if (!File.Exists(path))
                return null;
            // A file written by another user or damaged on disk fails to decrypt and throws, which
            // is caught and gives null.
            byte[] decrypted = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            Stored stored = JsonSerializer.Deserialize<Stored>(Encoding.UTF8.GetString(decrypted));
            // A blank access token counts as no session; null nickname or subject become "" below.
            if (stored == null || string.IsNullOrWhiteSpace(stored.AccessToken))
                return null;
            return new DalratroAuthClient.Tokens(stored.AccessToken, stored.RefreshToken, stored.ExpiresAtUtc, stored.Nickname ?? "", stored.Subject ?? "");
        }
        catch { return null; }
    }

    /// <summary>
    /// Does nothing when no file exists.
    /// </summary>
    public static void Clear(DalratroSsoInfo cfg)
    {
        try
        {
            string path = PathFor(cfg);
            if (File.Exists(path))
                File.Delete(path);
        }
        catch { }
    }
}
