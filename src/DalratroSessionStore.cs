/*
 * Keeps sign-in tokens between runs as JSON encrypted with Windows DPAPI for the current user, one
 * file per issuer and client pair. Save, Load and Clear derive the same path from the config, so
 * each config only sees its own file. Every failure is swallowed: Save leaves the session in
 * memory only, Load returns null so the user signs in again, and Clear leaves the file in place.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Hub;

/// <summary>
/// Сохранённая сессия между запусками. Токены лежат в HubDataPaths.Local\DalratroSession,
/// зашифрованные через DPAPI в рамках учётной записи текущего пользователя.
/// Имя файла — хеш издателя и идентификатора клиента.
/// </summary>
internal static class DalratroSessionStore
{
    private static string PathFor(DalratroSsoInfo cfg)
    {
        var keySeed = Encoding.UTF8.GetBytes(cfg.Issuer + "|" + cfg.ClientId);
        // The first 16 hex characters, eight bytes of the hash, name the file; the "|" keeps
        // issuer "ab" with client "c" apart from "a" with "bc".
        var tag = Convert.ToHexString(SHA256.HashData(keySeed)).Substring(0, 16);
        return System.IO.Path.Combine(HubDataPaths.Local, "DalratroSession", tag + ".bin");
    }

    public static void Save(DalratroSsoInfo cfg, DalratroAuthClient.Tokens tokens)
    {
        try
        {
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Stored
            {
                AccessToken = tokens.AccessToken,
                RefreshToken = tokens.RefreshToken,
                ExpiresAtUtc = tokens.ExpiresAtUtc,
                Nickname = tokens.Nickname,
                Subject = tokens.Subject,
            }));
            // Only the same Windows account can decrypt the file; for any other account Unprotect
            // fails and Load returns null.
            var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            var path = PathFor(cfg);
            // Creates the folder on the first save.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, protectedBytes);
        }
        catch
        {
            // Не дали запомнить — сессии хватит до закрытия Хаба.
        }
    }

    public static DalratroAuthClient.Tokens? Load(DalratroSsoInfo cfg)
    {
        try
        {
            var path = PathFor(cfg);
            if (!File.Exists(path)) return null;
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            var stored = JsonSerializer.Deserialize<Stored>(Encoding.UTF8.GetString(bytes));
            // A file without an access token counts as no session, even if a refresh token is
            // stored.
            if (string.IsNullOrWhiteSpace(stored?.AccessToken)) return null;
            return new DalratroAuthClient.Tokens(
                stored.AccessToken ?? "",
                stored.RefreshToken,
                stored.ExpiresAtUtc,
                stored.Nickname ?? "",
                stored.Subject ?? "");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Удаляет сохранённую сессию.</summary>
    public static void Clear(DalratroSsoInfo cfg)
    {
        try
        {
            var path = PathFor(cfg);
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Properties are serialized under these names, so renaming one makes existing files load with
    /// defaults, and an empty AccessToken then reads as no session.
    /// </summary>
    private sealed class Stored
    {
        public string AccessToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public DateTimeOffset ExpiresAtUtc { get; set; }
        public string? Nickname { get; set; }
        public string? Subject { get; set; }
    }
}
