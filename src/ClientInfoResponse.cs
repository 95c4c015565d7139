using System.Text.Json.Serialization;

namespace Hub;

#if CLIENT_INFO_V1
/// <summary>
/// Ответ <c>clientinfo.php</c>: проекты, ссылки и новости лаунчера.
/// </summary>
internal sealed class ClientInfoResponse
{
    [JsonPropertyName("contacts")]
    public ClientInfoContact[] Contacts { get; set; } = Array.Empty<ClientInfoContact>();

    [JsonPropertyName("projects")]
    public ClientInfoProject[] Projects { get; set; } = Array.Empty<ClientInfoProject>();

    [JsonPropertyName("news")]
    public LocalizedText[] News { get; set; } = Array.Empty<LocalizedText>();

    [JsonPropertyName("hubAssets")]
    public HubAssetsInfo? HubAssets { get; set; }
}
#endif

/// <summary>
/// Текст, который меняется от языка интерфейса лаунчера.
/// </summary>
internal sealed class LocalizedText
{
    public string Ru { get; set; } = "";

    public string En { get; set; } = "";

    public string Zh { get; set; } = "";

    /// <summary>
    /// Текст для интерфейсной локали лаунчера. Если для выбранного языка текст
    /// пустой, идёт русский.
    /// </summary>
    public string Get(string locale)
    {
        // Any locale other than exactly "en" or "zh" selects Ru, including "EN" or "en-US",
        // because matching is case-sensitive.
        string? chosen = locale switch
        {
            "en" => En,
            "zh" => Zh,
            _ => Ru
        };
        // A whitespace-only text counts as missing. For example, "en" with En = " " gives Ru. Ru
        // itself is returned even when it is empty.
        return !string.IsNullOrWhiteSpace(chosen) ? chosen : Ru;
    }
}
