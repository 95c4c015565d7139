/*
 * Data shapes for load progress and for the client info reply: launcher settings per project keyed
 * by string, social links, hub asset and hub update info.
 */
using System.Net.Http;

namespace Hub;

/// <summary>
/// Progress text with the current step out of TotalSteps.
/// </summary>
internal readonly record struct LoadProgress(string Text, int Step, int TotalSteps);

internal sealed class LauncherProjectInfo
{
    public string AppName { get; set; } = "";
    public string CacheDomain { get; set; } = "";
    public string ApiUrl { get; set; } = "";
    public string ContentVersion { get; set; } = "";
    public string ContentUrl { get; set; } = "";
    public string ShellVersion { get; set; } = "";
    public string ShellUrl { get; set; } = "";
    public string WebUrl { get; set; } = "";
    /// <summary>
    /// Has no default, so it is null when the reply omits it.
    /// </summary>
    public DalratroSsoInfo Sso { get; set; }
    public bool ComingSoon { get; set; }
}

internal sealed class ClientInfoResponse
{
    public Dictionary<string, LauncherProjectInfo> Launcher { get; set; }
    public Dictionary<string, string> Social { get; set; }
    public HubAssetsInfo HubAssets { get; set; }
    public HubUpdateInfo HubUpdate { get; set; }
}
