/*
 * Opens a game session for the embedded browser. It rejects a session URL that is not absolute
 * HTTPS, posts the access token (plus an optional locale) as JSON, and maps the HTTP status and
 * JSON body to a Result. Success means a same-host HTTPS play URL and at least one stored cookie.
 * Every failure returns a status with a short reason rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Hub
{
    /// <summary>
    /// Встроенная (WebView2) авторизация в игру: POST access_token на сервер игры, ответ — playUrl + сессионные куки.
    /// </summary>
    internal static class WebGameSsoClient
    {
        /// <summary>
        /// Only Ok results fill PlayUrl and Cookies; other statuses keep the defaults and may set
        /// Reason.
        /// </summary>
        internal sealed record Result(
            GameSsoClient.Status Status,
            string PlayUrl = "",
            IReadOnlyList<Cookie>? Cookies = null,
            string Reason = "");

        private sealed class SessionResponse
        {
            [JsonPropertyName("ok")] public bool Ok { get; set; }
            [JsonPropertyName("playUrl")] public string? PlayUrl { get; set; }
            [JsonPropertyName("error")] public string? Error { get; set; }
            [JsonPropertyName("reason")] public string? Reason { get; set; }
        }

        public static async Task<Result> StartSessionAsync(DalratroSsoInfo cfg, string accessToken, string? locale = null)
        {
            // A relative, malformed or plain-HTTP session URL fails before any request is sent.
            if (!Uri.TryCreate(cfg.SessionUrl, UriKind.Absolute, out var sessionUri) || sessionUri.Scheme != Uri.UriSchemeHttps)
                return new Result(GameSsoClient.Status.Failed, Reason: "session_url");

            // A fresh container per call, so the result holds only cookies set by this response.
            var jar = new CookieContainer();
            HttpResponseMessage response;
            try
            {
                using var handler = new HttpClientHandler
                {
                    CookieContainer = jar,
                    UseCookies = true,
                    AllowAutoRedirect = false, // любой 302 на сессии — признак ошибки, в браузер переходим только с play_url
                };
                using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
                // The game's language goes along when the caller names one.
                var request = locale is null
                    ? JsonSerializer.Serialize(new { access_token = accessToken })
                    : JsonSerializer.Serialize(new { access_token = accessToken, locale });
                response = await http.PostAsync(sessionUri, new StringContent(request, Encoding.UTF8, "application/json"));
            }
            catch (Exception ex)
            {
                // Network errors, the 20-second timeout and bad requests all become Failed, with
                // the exception type name as the reason.
                return new Result(GameSsoClient.Status.Failed, Reason: ex.GetType().Name);
            }

            using (response)
            {
                SessionResponse? parsed = null;
                // An empty or non-JSON body leaves parsed null. That makes a 2xx reply fail below.
                try { parsed = JsonSerializer.Deserialize<SessionResponse>(await response.Content.ReadAsStringAsync()); }
                catch { }

                // 401 and 403 are decided before the ok flag is read, so their body's ok value
                // does not matter.
                switch (response.StatusCode)
                {
                    case HttpStatusCode.Unauthorized:
                        return new Result(GameSsoClient.Status.Unauthorized);
                    case HttpStatusCode.Forbidden:
                        // Reason prefers reason, then error, then empty. A 403 with only an error
                        // field reports that error.
                        return new Result(GameSsoClient.Status.Blocked, Reason: parsed?.Reason ?? parsed?.Error ?? "");
                }

                // Any other non-2xx status, or a 2xx without ok: true, fails with the numeric
                // status. For example, 200 with ok false gives reason "200".
                if (!response.IsSuccessStatusCode || parsed?.Ok != true)
                    return new Result(GameSsoClient.Status.Failed, Reason: ((int)response.StatusCode).ToString());

                // Куки сессии передаются в WebView2 — разрешаем только свой HTTPS-хост.
                if (!Uri.TryCreate(parsed.PlayUrl, UriKind.Absolute, out var playUri) || playUri.Scheme != Uri.UriSchemeHttps
                    || !string.Equals(playUri.Host, sessionUri.Host, StringComparison.OrdinalIgnoreCase))
                {
                    return new Result(GameSsoClient.Status.Failed, Reason: "play_url");
                }

                var cookies = jar.GetCookies(sessionUri).Cast<Cookie>().ToList();
                if (cookies.Count == 0)
                    return new Result(GameSsoClient.Status.Failed, Reason: "no_session_cookie");

                return new Result(GameSsoClient.Status.Ok, playUri.AbsoluteUri, cookies);
            }
        }
    }
}
