/*
 * Caps the speed of game downloads at the limit the user set in the settings (0 = no limit).
 * Every download shares one budget, so parallel downloads together stay under the cap.
 */
namespace Hub;

internal static class DownloadThrottle
{
    private static readonly object Gate = new();
    private static int _limitKBps = -1;
    private static DateTime _next = DateTime.MinValue;

    /// <summary>Reads the limit from HubLocalSettings again, after the settings changed.</summary>
    public static void Reload() => _limitKBps = HubLocalSettings.DownloadLimitKBps;

    /// <summary>
    /// Waits as long as <paramref name="bytes"/> take at the configured speed, counted from the
    /// end of the previous wait.
    /// </summary>
    public static async Task WaitAsync(int bytes, CancellationToken cancel)
    {
        if (_limitKBps < 0) Reload();
        var limit = _limitKBps;
        if (limit <= 0 || bytes <= 0) return;
        TimeSpan delay;
        lock (Gate)
        {
            var now = DateTime.UtcNow;
            if (_next < now) _next = now;
            _next += TimeSpan.FromSeconds(bytes / (limit * 1024.0));
            delay = _next - now;
        }
        if (delay > TimeSpan.Zero) await Task.Delay(delay, cancel);
    }
}
