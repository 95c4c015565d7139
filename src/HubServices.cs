/*
 * Addresses of the hub's own services, handed out by the client info's "hub" entry. Ready
 * completes once the client info has been read, so early callers can wait for the real address.
 */
namespace Hub;

internal sealed class HubServicesInfo
{
    public string MediaUrl { get; set; } = "";
}

internal static class HubServices
{
    private static readonly TaskCompletionSource ReadySource = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Base of the per-game media manifests; the client info may replace it.</summary>
    public static string MediaUrl { get; private set; } = "https://hub.example/media";

    public static Task Ready => ReadySource.Task;

    public static void Apply(HubServicesInfo? info)
    {
        if (!string.IsNullOrWhiteSpace(info?.MediaUrl)) MediaUrl = info.MediaUrl.Trim();
        ReadySource.TrySetResult();
    }
}
