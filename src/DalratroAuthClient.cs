using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Hub;

/// <summary>
/// OIDC-клиент для Hub (у Dalratro всегда PKCE + public client, без client_secret).
/// Вход идёт через системный браузер, а не через встроенный, как рекомендует OAuth 2.0 for Native Apps (RFC 8252).
/// Redirect — loopback http://127.0.0.1:{порт}{RedirectPath}.
///
/// Один <see cref="LoginAsync"/> — полный вход: поднимает одноразовый листенер на случайном порту, даёт URL на
/// authorization endpoint, ждёт callback, меняет code на токены. Возвращает null при отмене/таймауте/сбое.
/// </summary>
internal static class DalratroAuthClient
{
    /// <summary>Access JWT + refresh токен + время истечения access (UTC).</summary>
    internal sealed record Tokens(string AccessToken, string RefreshToken, DateTimeOffset ExpiresAtUtc,
        string Nickname = "", string Subject = "")
    {
        /// <summary>Истёк с запасом 30 с — чтобы не слать заведомо протухший токен.</summary>
        public bool IsExpired => DateTimeOffset.UtcNow + TimeSpan.FromSeconds(30) >= ExpiresAtUtc;
    }

    /// <summary>
    /// Carries only the claims RequestTokenAsync needs: nickname and subject for Tokens, and nonce
    /// for the login check.
    /// </summary>
    private sealed record IdClaims(string Nickname, string Subject, string Nonce);

    /// <summary>Полный OIDC+PKCE в браузере.</summary>
    public static async Task<Tokens?> LoginAsync(DalratroSsoInfo cfg)
    {
        // 32 random bytes encode to 44 Base64 characters with one '=' pad, so the verifier is 43
        // characters, the minimum length PKCE allows.
        string codeVerifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        // S256 challenge: Base64url of the SHA-256 of the verifier's ASCII bytes; the verifier
        // itself is revealed only in the code exchange, tying it to this authorize request.
        string codeChallenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier)));
        // 16 bytes give 24 Base64 characters, or 22 once the two pad characters are trimmed.
        string state = Base64Url(RandomNumberGenerator.GetBytes(16)); // CSRF
        // RequestTokenAsync compares this value with the nonce claim of the returned ID token and
        // discards the tokens on a mismatch.
        string nonce = Base64Url(RandomNumberGenerator.GetBytes(16)); // в authorize и в id_token
        // Strict loopback FIRST. Loopback http://127.0.0.1 is an allowed native-client exception
        // (RFC 8252 §7.3); "http://localhost" is NOT — Google rejects it by default
        // (403 invalid_request "must end with a public top-level domain").
        (HttpListener listener, int port)? bound = StartLoopbackListener();
        // No port could be bound after the retries, so there is nowhere to receive the redirect.
        if (bound is null)
        {
            HubLog.Write("login: loopback listener failed to start");
            return null;
        }
        var (listener, port) = bound.Value;
        string redirectUri;

        try
        {
            // This exact string is sent again in the code exchange, because the token endpoint
            // requires redirect_uri to match the authorize request; the port is whatever the
            // listener got.
            redirectUri = $"http://127.0.0.1:{port}{cfg.RedirectPath}";
            HubLog.Write($"login: listening {redirectUri}");
            var query = new Dictionary<string, string>
            {
                ["client_id"] = cfg.ClientId,
                ["redirect_uri"] = redirectUri,
                ["response_type"] = "code",
                ["scope"] = cfg.Scope,
                ["code_challenge"] = codeChallenge,
                ["code_challenge_method"] = "S256",
                ["state"] = state,
                ["nonce"] = nonce,
                ["prompt"] = "login",
            };
            // audience is optional and is sent only when configured with a non-blank value.
            if (!string.IsNullOrWhiteSpace(cfg.Audience))
            {
                query["audience"] = cfg.Audience;
            }
            // Every key and value is percent-encoded, so a scope such as "openid profile" goes out
            // as openid%20profile.
            string authorizeUrl = cfg.AuthorizeUrl + "?" + string.Join('&',
                query.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));

            try
            {
                // UseShellExecute lets the OS open the URL in the default browser; without it,
                // Process.Start would try to run the URL as an executable.
                Process.Start(new ProcessStartInfo(authorizeUrl) { UseShellExecute = true });
                HubLog.Write("login: browser launch requested");
            }
            catch (Exception ex)
            {
                HubLog.Write("login: browser launch failed", ex);
                listener.Stop();
                return null;
            }

            // Ждём callback с code. Пролетающие не-callback-ы (favicon и т.п.) — в 404 и ждём дальше. Общий таймаут 5 минут.
            DateTimeOffset deadline = DateTimeOffset.UtcNow + TimeSpan.FromMinutes(5);
            // Assigned just before the only break out of the loop; every other exit returns.
            HttpListenerContext context = null!;
            while (true)
            {
                // Recomputed on each pass so that stray requests do not extend the five-minute
                // limit.
                TimeSpan remaining = deadline - DateTimeOffset.UtcNow;
                if (remaining <= TimeSpan.Zero)
                {
                    return null;
                }
                HttpListenerContext ctx;
                try
                {
                    Task<HttpListenerContext> getContextTask = listener.GetContextAsync();
                    // Races the next request against the remaining time; if the delay finishes
                    // first, login ends with null.
                    if (await Task.WhenAny(getContextTask, Task.Delay(remaining)) != getContextTask)
                    {
                        return null;
                    }
                    ctx = await getContextTask;
                }
                catch
                {
                    // GetContextAsync throws once the listener is stopped or closed, which also
                    // ends the login.
                    return null;
                }
                // Only a GET to the configured redirect path counts as the callback; its query
                // string is checked after the loop.
                if (ctx.Request.HttpMethod == "GET" && ctx.Request.Url?.AbsolutePath == cfg.RedirectPath)
                {
                    context = ctx;
                    break;
                }
                try
                {
                    // Any other request gets an empty 404, and errors while writing it are ignored
                    // so the wait goes on.
                    ctx.Response.StatusCode = 404;
                    ctx.Response.OutputStream.Close();
                }
                catch
                {
                }
            }
            string? authCode = context.Request.QueryString["code"];
            // The callback is accepted only with no error parameter, a code present, and a state
            // equal to the one sent; a provider error such as a cancelled sign-in takes the else
            // branch.
            bool authOk = context.Request.QueryString["error"] == null
                && authCode != null
                && context.Request.QueryString["state"] == state;
            Tokens? tokens = null;
            if (authOk)
            {
                var exchange = new Dictionary<string, string>
                {
                    ["grant_type"] = "authorization_code",
                    ["client_id"] = cfg.ClientId,
                    ["redirect_uri"] = redirectUri,
                    ["code_verifier"] = codeVerifier,
                    ["code"] = authCode!,
                };
                // The nonce is passed so the ID token can be checked; the Fatal flag is dropped,
                // and any failure simply leaves tokens null.
                tokens = (await RequestTokenAsync(cfg, exchange, null, nonce)).Tokens;
            }
            else
            {
                HubLog.Write($"login: callback rejected (error='{context.Request.QueryString["error"]}', code={authCode != null})");
            }
            HubLog.Write($"login: tokens {(tokens != null ? "received" : "NOT received")}");
            // The browser gets a result page before the listener stops; otherwise the tab would
            // show a connection error.
            RespondWithClosePage(context, tokens != null);
            listener.Stop();
            return tokens;
        }
        finally
        {
            ((IDisposable)listener)?.Dispose();
        }
    }

    /// <summary>Обмен refresh_token: {Tokens, Fatal}.</summary>
    public static Task<(Tokens? Tokens, bool Fatal)> RefreshAsync(DalratroSsoInfo cfg, Tokens previous)
    {
        // Refresh sends no code_verifier, and the null expectedNonce below skips the nonce
        // comparison.
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = previous.RefreshToken,
            ["client_id"] = cfg.ClientId,
        };
        // previous lets RequestTokenAsync keep the refresh token, nickname and subject when the
        // response omits them.
        return RequestTokenAsync(cfg, form, previous, null);
    }

    /// <summary>Отозвать refresh_token на провайдере (RFC 7009). Best-effort.</summary>
    public static async Task RevokeAsync(DalratroSsoInfo cfg, Tokens tokens)
    {
        // There is nothing to revoke without a refresh token, and a relative or malformed token
        // URL cannot yield a revoke address.
        if (string.IsNullOrEmpty(tokens.RefreshToken) || !Uri.TryCreate(cfg.TokenUrl, UriKind.Absolute, out var tokenUri))
        {
            return;
        }
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // Relative resolution replaces the last path segment: a token URL with path
            // /oauth/token becomes /oauth/revoke, while a path ending in a slash gets revoke
            // appended.
            using var resp = await http.PostAsync(new Uri(tokenUri, "revoke"),
                new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["token"] = tokens.RefreshToken,
                    ["token_type_hint"] = "refresh_token",
                    ["client_id"] = cfg.ClientId,
                }));
            // Only the status code is logged; a failing status is not reported to the caller.
            HubLog.Write($"logout: revoke {(int)resp.StatusCode}");
        }
        catch (Exception ex)
        {
            HubLog.Write("logout: revoke failed " + ex.GetType().Name);
        }
    }

    /// <summary>POST в token endpoint: {Tokens, Fatal} — Fatal = запрос до сервера не дошёл.</summary>
    private static async Task<(Tokens? Tokens, bool Fatal)> RequestTokenAsync(
        DalratroSsoInfo cfg, Dictionary<string, string> form, Tokens? previous, string? expectedNonce)
    {
        // Declared outside the try so that sending and body handling can follow different failure
        // rules.
        HttpResponseMessage resp;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            resp = await http.PostAsync(cfg.TokenUrl, new FormUrlEncodedContent(form));
        }
        catch
        {
            // Fatal is true only here, when the POST throws, for example on a network error or the
            // 20-second timeout; HTTP error statuses come back as non-fatal.
            return (null, Fatal: true);
        }
        using (resp)
        {
            try
            {
                if (!resp.IsSuccessStatusCode)
                {
                    // A non-success status, such as a rejected refresh token, is non-fatal because
                    // the server did answer.
                    return (null, false);
                }
                string json = await resp.Content.ReadAsStringAsync();
                var parsed = JsonSerializer.Deserialize<TokenResponse>(json);
                // A missing access_token stays at the default empty string and is rejected here.
                if (string.IsNullOrWhiteSpace(parsed?.AccessToken))
                {
                    return (null, false);
                }
                // null when id_token is absent or unreadable, and refresh responses may carry
                // none.
                IdClaims? claims = ReadIdToken(parsed.IdToken);
                // Only login passes expectedNonce, so the comparison applies there alone. Expiry
                // below is floored at 60 seconds: expires_in 3600 gives now plus one hour, and a
                // missing expires_in, read as 0, gives now plus 60 seconds.
                if (expectedNonce != null && claims is not null && claims.Nonce != expectedNonce)
                {
                    // Это наш же код на свежем листенере — mismatch = подстановка.
                    return (null, false);
                }
                // Refresh-ответ без id_token сохраняет ник и сабджект из исходного входа.
                return (new Tokens(
                    parsed.AccessToken,
                    string.IsNullOrEmpty(parsed.RefreshToken) ? previous?.RefreshToken ?? "" : parsed.RefreshToken,
                    DateTimeOffset.UtcNow.AddSeconds(Math.Max(parsed.ExpiresIn, 60)),
                    string.IsNullOrEmpty(claims?.Nickname) ? previous?.Nickname ?? "" : claims!.Nickname,
                    string.IsNullOrEmpty(claims?.Subject) ? previous?.Subject ?? "" : claims!.Subject), false);
            }
            catch
            {
                // Malformed JSON or a wrongly typed field ends in a non-fatal null.
                return (null, false);
            }
        }
    }

    /// <summary>Strict-loopback листенер на свободном порту, 5 попыток.</summary>
    private static (HttpListener Listener, int Port)? StartLoopbackListener()
    {
        // The port is picked by one socket and bound by another, so another process can take it in
        // between; each retry picks a new port.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            // Port 0 asks the OS for any free loopback port.
            var picker = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            picker.Start();
            int port = ((IPEndPoint)picker.LocalEndpoint).Port;
            // Stopped at once so that HttpListener can bind the same port.
            picker.Stop();
            var listener = new HttpListener();
            // The prefix uses the literal address and a trailing slash, matching the redirect URI
            // that LoginAsync builds from the same port.
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                listener.Start();
                return (listener, port);
            }
            catch
            {
                // Releases the failed listener before the next attempt.
                listener.Close();
            }
        }
        return null;
    }

    /// <summary>Страница в браузер после callback.</summary>
    private static void RespondWithClosePage(HttpListenerContext context, bool success)
    {
        // Both page variants are fixed text; nothing from the callback request is written into the
        // HTML.
        string title = success ? "Вход выполнен" : "Не удалось войти";
        string body = success
            ? "Готово — можно закрыть эту вкладку и вернуться в Hub."
            : "Что-то пошло не так. Закройте вкладку и попробуйте снова в Hub.";
        byte[] html = Encoding.UTF8.GetBytes(
            $"<html><head><meta charset=\"utf-8\"><title>{title}</title></head>" +
            $"<body style=\"font-family:sans-serif;text-align:center;padding-top:80px;\"><h2>{title}</h2><p>{body}</p></body></html>");
        try
        {
            context.Response.ContentType = "text/html; charset=utf-8";
            // The length comes from the encoded bytes, not the string, because UTF-8 uses several
            // bytes for Cyrillic characters.
            context.Response.ContentLength64 = html.Length;
            context.Response.OutputStream.Write(html, 0, html.Length);
            // Closing the stream completes the response; errors are ignored because the browser
            // may already have gone.
            context.Response.OutputStream.Close();
        }
        catch
        {
        }
    }

    /// <summary>Base64url без паддинга — для verifier/challenge/state.</summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Ник, subject и nonce из payload id_token, без проверки подписи. Отсутствующее или не строковое поле — пустая строка; неразборчивый id_token — null.</summary>
    private static IdClaims? ReadIdToken(string? idToken)
    {
        // A JWT is header, payload and signature joined by dots; any other shape, including a null
        // token, returns null.
        string[] segments = (idToken ?? "").Split('.');
        if (segments.Length != 3)
        {
            return null;
        }

        try
        {
            // Maps the Base64url alphabet back to standard Base64.
            string b64 = segments[1].Replace('-', '+').Replace('_', '/');
            // Pads the length to a multiple of four: a 22-character segment gets (4 - 2) % 4 = 2
            // '=' characters, and a 24-character one gets (4 - 0) % 4 = 0.
            b64 = b64.PadRight(b64.Length + ((4 - b64.Length % 4) % 4), '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(b64));
            string Claim(string name) =>
                doc.RootElement.TryGetProperty(name, out JsonElement value)
                && value.ValueKind == JsonValueKind.String
                    ? value.GetString() ?? ""
                    : "";
            return new IdClaims(Claim("nickname"), Claim("sub"), Claim("nonce"));
        }
        catch
        {
            // Invalid Base64 and invalid JSON both end here.
            return null;
        }
    }

    /// <summary>access_token/refresh_token/expires_in; id_token — ник (claims.nickname).</summary>
    private sealed class TokenResponse
    {
        /// <summary>
        /// Defaults to empty, so a response without the field fails the IsNullOrWhiteSpace check in
        /// RequestTokenAsync.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("access_token")]
        public string AccessToken { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("refresh_token")]
        public string? RefreshToken { get; set; }

        /// <summary>
        /// A missing expires_in deserializes to 0, which RequestTokenAsync raises to 60 seconds.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }

        /// <summary>
        /// Optional; when it is absent, RequestTokenAsync keeps the previous nickname and subject.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("id_token")]
        public string? IdToken { get; set; }
    }
}
