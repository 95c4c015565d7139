/*
 * StartSessionAsync posts the launcher token to the configured SessionUrl and maps the reply to a
 * Result in a fixed order. A transport failure gives Failed with the exception's type name. A 401
 * gives Unauthorized before the body is parsed, and a 403 gives Blocked with the server's reason.
 * Any other non-success status, or a missing ticket or launchKey, gives Failed with the numeric
 * status code. Errors while reading or parsing the body are swallowed, so the status code decides
 * the outcome.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Hub;

/// <summary>
/// Одноразовая сессия авторизации для запуска клиента игры: <c>sso-session.php</c>
/// меняет токен лаунчера на одноразовый тикет и launchKey.
/// </summary>
internal static class GameSsoClient
{
    internal enum Status
    {
        Ok,
        Unauthorized,
        Blocked,
        Failed
    }

    /// <summary>
    /// Fields that a status does not use stay as empty strings.
    /// </summary>
    internal sealed record Result(Status Status, string Ticket = "", string LaunchKey = "", string Reason = "");

    private sealed class SessionResponse
    {
        [JsonPropertyName("ticket")]
        public string? Ticket { get; set; }

        [JsonPropertyName("launchKey")]
        public string? LaunchKey { get; set; }

        [JsonPropertyName("reason")]
        public string? Reason { get; set; }
    }

    public static async Task<Result> StartSessionAsync(DalratroSsoInfo cfg, string accessToken)
    {
        // Declared outside the try so the response can be used and disposed after the request
        // block.
        HttpResponseMessage response;
        try
        {
            using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
            string body = JsonSerializer.Serialize(new { accessToken });
            response = await http.PostAsync(
                cfg.SessionUrl,
                new StringContent(body, Encoding.UTF8, "application/json"));
        }
        catch (Exception ex)
        {
            // Only the type name is reported, for example "TaskCanceledException" when the
            // 20-second timeout expires.
            return new Result(Status.Failed, Reason: ex.GetType().Name);
        }

        using (response)
        {
            string json = "";
            try
            {
                json = await response.Content.ReadAsStringAsync();
            }
            catch
            {
                // Ответ мог прийти без тела.
            }

            // Checked before parsing, so an Unauthorized result never carries a reason.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return new Result(Status.Unauthorized);
            }

            SessionResponse? data = null;
            try
            {
                // No options are passed here: only the exact keys in JsonPropertyName bind. An
                // empty body throws, which is caught, and data stays null.
                data = JsonSerializer.Deserialize<SessionResponse>(json);
            }
            catch
            {
                // Тело не распознано — причина останется кодом ответа.
            }

            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                // The reason is empty when the body is missing or has no reason.
                return new Result(Status.Blocked, Reason: data?.Reason ?? "");
            }

            if (!response.IsSuccessStatusCode
                || string.IsNullOrEmpty(data?.Ticket)
                || string.IsNullOrEmpty(data.LaunchKey))
            {
                // For example, a 200 reply with a ticket but no launchKey gives Reason "200".
                return new Result(Status.Failed, Reason: ((int)response.StatusCode).ToString());
            }

            return new Result(Status.Ok, data.Ticket, data.LaunchKey);
        }
    }
}
