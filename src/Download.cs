/*
 * Holds the outcome of a project update and download progress, formatted for display.
 */
namespace Hub;

internal sealed record UpdateResult(
    string SwfPath, string? LauncherPath, string? PlayerPath, bool AnythingChanged);

/// Progress reported while downloading a project's files.
internal sealed record ProjectDownloadProgress(
    string Label, long ReceivedBytes, long? TotalBytes, bool Network = true)
{
    /// <summary>
    /// With a positive total, 5,242,880 of 10,485,760 bytes gives "5.0 / 10.0 MB · 50%"
    /// (whole-number percent). A null or zero total shows only the bytes received.
    /// </summary>
    public string Format() => TotalBytes is > 0
        ? $"{ReceivedBytes / 1_048_576.0:0.0} / {TotalBytes.Value / 1_048_576.0:0.0} MB · {ReceivedBytes * 100 / TotalBytes.Value}%"
        : $"{ReceivedBytes / 1_048_576.0:0.0} MB";
}
