using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Hub;

/// <summary>
/// Запрос статуса <c>auth.php action=status</c>.
/// Любой сбой и любой ответ вне формы дают null.
/// </summary>
internal static class GameStatusClient
{
    public static async Task<GameStatus?> FetchAsync(string statusUrl, string? accessToken)
    {
        try
        {
            using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(10) };
            // A missing token is sent as an empty string, so the field is always present.
            string body = JsonSerializer.Serialize(new { accessToken = accessToken ?? "" });
            using HttpResponseMessage response = await http.PostAsync(
                statusUrl,
                new StringContent(body, Encoding.UTF8, "application/json"));
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            StatusResponse? data = JsonSerializer.Deserialize<StatusResponse>(
                await response.Content.ReadAsStringAsync());
            // A missing or null servers list is treated as a malformed reply. An empty list passes
            // this check and evaluates to Closed.
            if (data?.Servers is null)
            {
                return null;
            }

            return new GameStatus(data.Authenticated, data.Tester, Evaluate(data));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Есть сервер в состоянии <c>open</c> — доступ открыт. Иначе при сервере в
    /// состоянии <c>technical</c> — технический доступ (отдельный для тестера).
    /// Иначе — закрыто.
    /// </summary>
    private static ServerAccess Evaluate(StatusResponse r)
    {
        // The null-forgiving operator relies on FetchAsync having already rejected a null Servers.
        // State matching is exact and case-sensitive.
        if (r.Servers!.Any(s => s.State == "open"))
        {
            return ServerAccess.Open;
        }

        if (r.Servers!.Any(s => s.State == "technical"))
        {
            // The tester flag only changes the result when no server is open.
            return r.Tester ? ServerAccess.TesterTechnical : ServerAccess.Technical;
        }

        return ServerAccess.Closed;
    }

    // Только то, что нужно клиенту: authenticated, tester и состояния серверов.
    private sealed class StatusResponse
    {
        [JsonPropertyName("authenticated")]
        public bool Authenticated { get; set; }

        [JsonPropertyName("tester")]
        public bool Tester { get; set; }

        [JsonPropertyName("servers")]
        public List<ServerState>? Servers { get; set; }
    }

    private sealed class ServerState
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("state")]
        public string State { get; set; } = "";
    }
}
