/*
 * Sends the launcher token in a JSON body to the status endpoint and reads back whether the user
 * is signed in, whether they are a tester, and the state of each server. It then folds the server
 * states into one ServerAccess value. Any exception, non-success status or missing servers list
 * yields null, which callers get as the API being unavailable.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Hub;

/// <summary>Клиент статуса платформы: онлайн, права тестера и доступ к игре по стейтам серверов.</summary>
internal static class GameStatusClient
{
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

    /// <summary>POST statusUrl с токеном лаунчера. null — игровое API недоступно (fail-closed).</summary>
    public static async Task<GameStatus?> FetchAsync(string statusUrl, string accessToken)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // A null token is sent as an empty string rather than as JSON null.
            var body = JsonSerializer.Serialize(new { accessToken = accessToken ?? "" });
            using var response = await http.PostAsync(
                statusUrl, new StringContent(body, Encoding.UTF8, "application/json"));
            if (!response.IsSuccessStatusCode) return null;

            var json = await response.Content.ReadAsStringAsync();
            var payload = JsonSerializer.Deserialize<StatusResponse>(json);
            // An empty servers list still passes and evaluates to Closed; only a missing list
            // returns null.
            if (payload?.Servers is null) return null;

            return new GameStatus(payload.Authenticated, payload.Tester, Evaluate(payload));
        }
        catch
        {
            return null;
        }
    }

    // open → всем; technical → тестерам (остальным тех. работы); иначе сервера закрыты.
    private static ServerAccess Evaluate(StatusResponse r)
    {
        // One open server is enough for everyone: states ["technical", "open"] give Open whatever
        // the tester flag is.
        if (r.Servers!.Any(s => s.State == "open")) return ServerAccess.Open;
        if (r.Servers!.Any(s => s.State == "technical"))
            return r.Tester ? ServerAccess.TesterTechnical : ServerAccess.Technical;
        return ServerAccess.Closed;
    }
}
