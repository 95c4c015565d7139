/*
 * Carries the asset cache version and the base address files are fetched from.
 */
namespace Hub;

/// <summary>Конфигурация кэша ассетов хаба: версия и базовый адрес CDN.</summary>
internal sealed class HubAssetsInfo
{
    public string Version { get; set; } = "";
    public string BaseUrl { get; set; } = "";
}
