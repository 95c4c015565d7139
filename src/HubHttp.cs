/*
 * The HTTP plumbing shared by the hub's downloaders: a client factory with the hub's user agent,
 * a retry loop with fixed pauses, a stream copy that fails when the peer goes silent, and a
 * download capped at a byte limit.
 */
using System.IO;
using System.Net.Http;

namespace Hub;

internal static class HubHttp
{
    /// <summary>
    /// A download that receives no byte for this long is treated as stalled and fails.
    /// </summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(45);

    /// <summary>
    /// A client with the given overall timeout. It follows the system proxy like any HttpClient.
    /// </summary>
    public static HttpClient Create(TimeSpan timeout)
    {
        var http = new HttpClient(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(20) })
        {
            Timeout = timeout,
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("DalratroHub/" + HubVersion.Current);
        return http;
    }

    /// <summary>
    /// Runs the action up to <paramref name="attempts"/> times. The pause after failure n is
    /// delays[n-1], or the last delay once the list runs out. The last failure is rethrown.
    /// </summary>
    public static async Task<T> RetryAsync<T>(Func<Task<T>> action, int attempts, TimeSpan[] delays)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await action();
            }
            catch when (attempt < attempts)
            {
                if (delays.Length > 0) await Task.Delay(delays[Math.Min(attempt - 1, delays.Length - 1)]);
            }
        }
    }

    /// <summary>
    /// Copies the whole stream and reports the bytes copied so far after each block. Throws
    /// TimeoutException when a read brings nothing for IdleTimeout. A throttled copy is a game
    /// download and keeps to the user's speed limit (DownloadThrottle).
    /// </summary>
    public static async Task CopyWithIdleTimeoutAsync(Stream source, Stream destination, Action<long> copied, bool throttled = false)
    {
        var buffer = new byte[81920];
        long total = 0;
        while (true)
        {
            int read;
            // A window per read, so time spent writing or throttled is not taken for silence.
            using (var idle = new CancellationTokenSource(IdleTimeout))
            {
                try
                {
                    read = await source.ReadAsync(buffer, idle.Token);
                }
                catch (OperationCanceledException) when (idle.IsCancellationRequested)
                {
                    throw new TimeoutException("no data for " + IdleTimeout.TotalSeconds + " s");
                }
            }
            if (read == 0) break;
            await destination.WriteAsync(buffer.AsMemory(0, read));
            total += read;
            copied(total);
            if (throttled) await DownloadThrottle.WaitAsync(read, CancellationToken.None);
        }
    }

    /// <summary>
    /// The body at <paramref name="url"/>; a declared or received length over <paramref name="limit"/>
    /// throws InvalidDataException.
    /// </summary>
    public static async Task<byte[]> GetLimitedAsync(HttpClient http, string url, long limit)
    {
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > limit) throw new InvalidDataException("too large: " + url);
        await using var stream = await response.Content.ReadAsStreamAsync();
        using var buffer = new MemoryStream();
        await CopyWithIdleTimeoutAsync(stream, buffer, total =>
        {
            if (total > limit) throw new InvalidDataException("too large: " + url);
        });
        return buffer.ToArray();
    }
}
