/*
 * Requests a one-time game-launch code for a game resource, sending the resource as JSON and the
 * access token as a bearer header. HTTP statuses map to Unauthorized, Forbidden or Unsupported,
 * and other failures and malformed answers map to Failed. Only a body with status "ok" and a long
 * enough code yields Ok.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Hub;

/// <summary>
/// Получает у API одноразовый код входа игровой платформы: POST /game-launch { "game": Resource }
/// с токеном лаунчера.
/// </summary>
internal static class GameLaunchClient
{
    public enum Status { Ok, Unauthorized, Forbidden, Unsupported, Failed }

    internal sealed record Result(Status Status, string Code = "");

    private sealed class LaunchResponse
    {
        [JsonPropertyName("status")]
        public string? Status { get; set; }

        [JsonPropertyName("code")]
        public string? Code { get; set; }
    }

    /// <summary>
    /// One client is shared by all calls, so its fifteen-second timeout applies to every request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// gameResource — идентификатор ресурса игровой платформы; пустой — контур не поддерживается.
    /// </summary>
    public static async Task<Result> GetCodeAsync(string accessToken, string gameResource)
    {
        // A blank resource returns Unsupported without any network call.
        if (string.IsNullOrWhiteSpace(gameResource))
            return new Result(Status.Unsupported);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post,
                "https://portal.example/api/hub/v1/game-launch");
            request.Content = ProfileClient.JsonContent(JsonSerializer.Serialize(new { game = gameResource }));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await Http.SendAsync(request);
            switch (response.StatusCode)
            {
                case System.Net.HttpStatusCode.Unauthorized:
                    return new Result(Status.Unauthorized);
                case System.Net.HttpStatusCode.Forbidden:
                    return new Result(Status.Forbidden);
                // Both 404 and 400 mean the game is not supported here, and up to 200 characters
                // of the body are logged for diagnosis.
                case System.Net.HttpStatusCode.NotFound:
                case System.Net.HttpStatusCode.BadRequest:
                {
                    var detail = await response.Content.ReadAsStringAsync();
                    HubLog.Write($"game launch code: HTTP {(int)response.StatusCode} {(detail.Length > 200 ? detail[..200] : detail)}");
                    return new Result(Status.Unsupported);
                }
            }
            if (!response.IsSuccessStatusCode)
            {
                HubLog.Write("game launch code: HTTP " + (int)response.StatusCode);
                return new Result(Status.Failed);
            }

            var json = await response.Content.ReadAsStringAsync();
            var payload = JsonSerializer.Deserialize<LaunchResponse>(json);
            // A code of 10 characters or fewer is rejected as Failed, as is any status other than
            // the exact lowercase "ok".
            if (payload is null || payload.Status != "ok" || payload.Code is null || payload.Code.Length <= 10)
                return new Result(Status.Failed);
            return new Result(Status.Ok, payload.Code);
        }
        catch (Exception ex)
        {
            HubLog.Write("game launch code: " + ex.GetType().Name);
            return new Result(Status.Failed);
        }
    }
}
