/*
 * Posts the launcher's access token as JSON to the configured session URL and turns the HTTP
 * outcome into a Result. A 401 becomes Unauthorized, and a 403 becomes Blocked with the server's
 * reason. A 2xx carrying both ticket and launchKey becomes Ok, while everything else, including
 * transport exceptions, becomes Failed with a short reason string.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Hub;

/// <summary>Клиент SSO к платформе: открывает сессию игровой платформы по токену лаунчера.</summary>
internal static class GameSsoClient
{
    internal enum Status { Ok, Unauthorized, Blocked, Failed }

    /// <summary>
    /// Ticket and LaunchKey are filled only for Ok; Reason holds the server text for Blocked, or an
    /// exception type name or numeric status code for Failed.
    /// </summary>
    internal sealed record Result(Status Status, string Ticket = "", string LaunchKey = "", string Reason = "");

    private sealed class SessionResponse
    {
        [JsonPropertyName("ticket")]
        public string Ticket { get; set; } = "";
        [JsonPropertyName("launchKey")]
        public string LaunchKey { get; set; } = "";
        [JsonPropertyName("reason")]
        public string Reason { get; set; } = "";
    }

    /// <summary>POST SessionUrl с токеном лаунчера в теле. Ответ: { ticket, launchKey } (200), { reason } (403) или 401.</summary>
    public static async Task<Result> StartSessionAsync(DalratroSsoInfo cfg, string accessToken)
    {
        HttpResponseMessage response;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var body = JsonSerializer.Serialize(new { accessToken });
            response = await http.PostAsync(cfg.SessionUrl, new StringContent(body, Encoding.UTF8, "application/json"));
        }
        catch (Exception ex)
        {
            return new Result(Status.Failed, Reason: ex.GetType().Name);
        }

        using (response)
        {
            var json = "";
            // If reading the body fails, json stays empty, so the status code alone still decides
            // the result.
            try { json = await response.Content.ReadAsStringAsync(); }
            catch { }

            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return new Result(Status.Unauthorized);

            SessionResponse? sess = null;
            try { sess = JsonSerializer.Deserialize<SessionResponse>(json); }
            catch { }

            // Blocked is returned even when the 403 body is not valid JSON; the reason then falls
            // back to empty.
            if (response.StatusCode == HttpStatusCode.Forbidden)
                return new Result(Status.Blocked, Reason: sess?.Reason ?? "");

            // A 200 missing either field counts as Failed, with the status code as the reason,
            // e.g. "200".
            if (!response.IsSuccessStatusCode || string.IsNullOrEmpty(sess?.Ticket) || string.IsNullOrEmpty(sess.LaunchKey))
                return new Result(Status.Failed, Reason: ((int)response.StatusCode).ToString());

            return new Result(Status.Ok, sess.Ticket, sess.LaunchKey);
        }
    }
}
