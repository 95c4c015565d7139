using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace Hub;

internal static class ClientInfoClient
{
    private const string BootstrapUrl = "https://v0.launcher-host.example/clientinfo.php";

    /// <summary>
    /// Never returns null: a JSON "null" body yields an empty response with empty arrays. Network
    /// and parse errors reach the caller as exceptions.
    /// </summary>
    public static async Task<ClientInfoResponse> FetchAsync()
    {
        string json = await LoadJsonAsync();
        JsonSerializerOptions options = new()
        {
            PropertyNameCaseInsensitive = true
        };
        var info = JsonSerializer.Deserialize<ClientInfoResponse>(json, options) ?? new ClientInfoResponse();
        HubServices.Apply(info.Hub);
        return info;
    }

    /// <summary>
    /// Tries up to <paramref name="attempts"/> times, pausing one second more after each failure;
    /// the last failure reaches the caller.
    /// </summary>
    public static Task<ClientInfoResponse> FetchAsync(int attempts)
        => HubHttp.RetryAsync(() => FetchAsync(), attempts,
            Enumerable.Range(1, attempts).Select(s => TimeSpan.FromSeconds(s)).ToArray());

    /// <summary>
    /// Локальный файл <c>clientinfo-override.json</c> рядом с exe имеет приоритет над
    /// удалённым.
    /// </summary>
    private static async Task<string> LoadJsonAsync()
    {
        // Resolved against the executable's folder rather than the current directory, so a launch
        // from a shortcut still finds the override.
        string overridePath = Path.Combine(AppContext.BaseDirectory, "clientinfo-override.json");
        if (File.Exists(overridePath))
        {
            return await File.ReadAllTextAsync(overridePath);
        }

        using HttpClient http = new();
        return await http.GetStringAsync(BootstrapUrl);
    }
}
