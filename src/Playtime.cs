/*
 * Counts play time per game key. Start and TrackProcess open sessions, and a one-minute dispatcher
 * timer calls Accumulate, which credits elapsed seconds to HubLocalSettings and to each open
 * session. Stop credits one last time, records the session and removes it. Several sessions may
 * share a key but share one last-tick time, so the key is credited once per tick. Close runs each
 * session's close action; for processes that means asking the window to close, then killing the
 * tree. Process exits and close failures are marshalled back through the dispatcher, where the
 * timer also runs.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Threading;

namespace Hub;

internal static class Playtime
{
    // Seconds are added to HubLocalSettings with every tick and once more when a session stops. A
    // gap longer than MaxGap (machine asleep, hang) is dropped, not credited.
    static readonly TimeSpan Tick = TimeSpan.FromMinutes(1);
    static readonly TimeSpan MaxGap = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Open sessions by id. Ids come from _nextId and are never reused within a run.
    /// </summary>
    static readonly Dictionary<int, Session> _active = [];
    /// <summary>
    /// Close actions by session id. A session started without one has no entry and cannot be
    /// closed.
    /// </summary>
    static readonly Dictionary<int, Action> _closers = [];
    /// <summary>
    /// Keys whose close is in progress. A key is removed when its last session stops or when a
    /// close attempt throws.
    /// </summary>
    static readonly HashSet<string> _closing = [];
    /// <summary>
    /// One time per key, not per session, so overlapping sessions of one game are not counted twice
    /// in the stored total.
    /// </summary>
    static readonly Dictionary<string, DateTimeOffset> _lastTick = [];
    static DispatcherTimer? _timer;
    static int _nextId;

    public static event Action? Changed;
    public static bool IsPlaying(string key) => _active.Values.Any(s => s.Key == key);
    public static bool CanClose(string key) => _active.Any(a => a.Value.Key == key && _closers.ContainsKey(a.Key));
    public static bool IsClosing(string key) => _closing.Contains(key);

    /// <summary>Closes only the sessions that have a close action. A second call while one is in
    /// progress is ignored.</summary>
    public static void Close(string key)
    {
        // The closers are collected before _closing.Add, so a key with nothing to close is never
        // marked as closing. A failed Add means a close is already running.
        var closers = _active.Where(a => a.Value.Key == key && _closers.ContainsKey(a.Key)).Select(a => _closers[a.Key]).ToList();
        if (closers.Count == 0 || !_closing.Add(key)) return;
        HubLog.Write($"playtime: closing {key} ({closers.Count} session(s))");
        // Raised before the actions run, so listeners see IsClosing as true at once.
        Changed?.Invoke();
        foreach (var close in closers)
        {
            // Each action is guarded on its own, so one that throws does not stop the others.
            try { close(); }
            catch (Exception ex) { HubLog.Write("playtime: close " + key + " failed: " + ex.Message); }
        }
    }

    // Asks the main window to close and waits this long before killing the process tree.
    static readonly TimeSpan GracefulClose = TimeSpan.FromSeconds(5);

    static void CloseProcess(string key, Process process, Dispatcher dispatcher, bool graceful)
    {
        // Runs off the dispatcher thread, so the wait of up to GracefulClose does not block the
        // UI.
        Task.Run(async () =>
        {
            try
            {
                if (process.HasExited) return;
                // Without graceful, or when CloseMainWindow returns false (no main window),
                // nothing is awaited and the process is killed at once.
                var asked = graceful && process.CloseMainWindow();
                if (asked)
                    using (var wait = new CancellationTokenSource(GracefulClose))
                        try { await process.WaitForExitAsync(wait.Token); }
                        catch (OperationCanceledException) { }
                if (!process.HasExited)
                {
                    HubLog.Write($"playtime: pid {process.Id} {(asked ? $"did not close in {GracefulClose.TotalSeconds:0} s" : graceful ? "has no window" : "stop")}, killing");
                    process.Kill(entireProcessTree: true);
                }
            }
            catch (Exception ex)
            {
                HubLog.Write("playtime: close pid failed: " + ex.Message);
                // Clears the closing mark on the dispatcher thread so Close can be tried again.
                // The session itself stays active.
                dispatcher.BeginInvoke(new Action(() => { if (_closing.Remove(key)) Changed?.Invoke(); }));
            }
        });
    }

    /// <summary>
    /// Reads stored seconds, so a running session counts only up to its last tick.
    /// </summary>
    public static TimeSpan Total(string key) => TimeSpan.FromSeconds(HubLocalSettings.PlaytimeSeconds(key));
    public static TimeSpan TotalAll(IEnumerable<string> keys) => TimeSpan.FromSeconds(keys.Sum(HubLocalSettings.PlaytimeSeconds));

    public static int Start(string key, Action? close = null)
    {
        var id = ++_nextId;
        _active[id] = new Session { Key = key };
        if (close is not null) _closers[id] = close;
        // TryAdd keeps the existing time when the game already has a session, so a second session
        // does not restart the interval.
        _lastTick.TryAdd(key, DateTimeOffset.UtcNow);
        if (_timer is null)
        {
            _timer = new DispatcherTimer { Interval = Tick };
            _timer.Tick += (_, _) => Accumulate();
        }
        _timer.Start();
        HubLog.Write($"playtime: start {key} #{id}");
        Changed?.Invoke();
        return id;
    }

    public static void Stop(int id)
    {
        // An unknown or already stopped id is ignored, so a Stop from the Exited handler after an
        // explicit Stop does nothing.
        if (!_active.TryGetValue(id, out var session)) return;
        // Runs before removal so the time since the last tick is credited to this session too.
        Accumulate();
        _active.Remove(id);
        _closers.Remove(id);
        // Closing ends with the last session of the game, not with any sibling that already ended.
        if (!_active.Values.Any(s => s.Key == session.Key)) { _lastTick.Remove(session.Key); _closing.Remove(session.Key); }
        if (_active.Count == 0) _timer?.Stop();
        // Seconds holds only what Accumulate credited. Started was set when Start created the
        // session.
        HubLocalSettings.AddPlaySession(session.Key, session.Started.ToUnixTimeSeconds(), session.Seconds);
        HubLog.Write($"playtime: stop {session.Key} #{id}, {session.Seconds} s");
        Changed?.Invoke();
        SessionFinished?.Invoke();
    }

    /// <summary>Fired once per <see cref="Stop"/>, with <see cref="Changed"/> already sent.</summary>
    public static event Action? SessionFinished;

    public static void StopAll()
    {
        // The keys are copied because Stop removes entries from _active.
        foreach (var id in _active.Keys.ToList()) Stop(id);
    }

    /// <summary>Starts a session that lasts while the process lives. A process that has already
    /// exited stops its session at once.</summary>
    public static void TrackProcess(string key, Process process, Dispatcher dispatcher, bool graceful = true)
    {
        var id = Start(key, () => CloseProcess(key, process, dispatcher, graceful));
        try
        {
            process.EnableRaisingEvents = true;
            process.Exited += (_, _) => dispatcher.BeginInvoke(new Action(() => Stop(id)));
            // Checked after subscribing, so a process that exited earlier still ends its session.
            // If Exited also fires, that later Stop is a no-op.
            if (process.HasExited) Stop(id);
        }
        catch (Exception ex)
        {
            HubLog.Write("playtime: process watch failed: " + ex.Message);
            // A process that cannot be watched would never stop its session, so the session is
            // closed at once.
            Stop(id);
        }
    }

    /// <summary>Tracks Launcher processes that are already running, matched by the game folder
    /// they run from.</summary>
    public static void AttachRunningLaunchers(IEnumerable<string> keys, Dispatcher dispatcher)
    {
        foreach (var p in Process.GetProcessesByName("Launcher"))
        {
            try
            {
                // Reading MainModule can throw for some processes; the empty catch below skips
                // those.
                var file = p.MainModule?.FileName;
                if (file is null) continue;
                foreach (var key in keys)
                {
                    // The trailing separator keeps key "abc" from matching a launcher under folder
                    // "abcd".
                    var dir = Path.Combine(HubDataPaths.Games, key) + Path.DirectorySeparatorChar;
                    // IsPlaying turns true after the first match, so a second Launcher from the
                    // same folder is not tracked.
                    if (file.StartsWith(dir, StringComparison.OrdinalIgnoreCase) && !IsPlaying(key))
                    {
                        HubLog.Write($"playtime: resumed running {key} (pid {p.Id})");
                        TrackProcess(key, p, dispatcher);
                    }
                }
            }
            catch { }
        }
    }

    static void Accumulate()
    {
        var now = DateTimeOffset.UtcNow;
        var changed = false;
        foreach (var key in _active.Values.Select(s => s.Key).Distinct().ToList())
        {
            // A key without a last tick gets a gap of zero and is not credited.
            var last = _lastTick.TryGetValue(key, out var t) ? t : now;
            var gap = now - last;
            _lastTick[key] = now;
            // The tick time advances even when the gap is dropped. After a 10-minute sleep, 600 s
            // is over MaxGap and skipped, and the next tick counts normally from that point.
            if (gap <= TimeSpan.Zero || gap > MaxGap) continue;
            // Whole seconds only: a gap of 60.7 s adds 60.
            var seconds = (long)gap.TotalSeconds;
            if (seconds == 0) continue;
            HubLocalSettings.AddPlaytime(key, seconds);
            foreach (var s in _active.Values.Where(s => s.Key == key)) s.Seconds += seconds;
            changed = true;
        }
        if (changed) Changed?.Invoke();
    }

    // Under a minute shows "—".
    public static string Format(TimeSpan t, string locale)
    {
        // Examples: 45 minutes gives "45 min" in English. 1 h 20 min gives 1.333 hours, rounded to
        // 1.3: "1.3 h" in English, and "1,3" with the ru-RU culture for both Russian and Chinese.
        // Ten hours or more is truncated to whole hours, so 12.9 gives "12 h".
        if (t.TotalSeconds < 60) return "—";
        if (t.TotalHours < 1) return HubText.Pick(locale, $"{(int)t.TotalMinutes} мин", $"{(int)t.TotalMinutes} min", $"{(int)t.TotalMinutes} 分钟");
        var number = t.TotalHours < 10 ? Math.Round(t.TotalHours, 1).ToString(locale == "ru" || locale == "zh" ? System.Globalization.CultureInfo.GetCultureInfo("ru-RU")
                                                                     : locale == "en" ? System.Globalization.CultureInfo.InvariantCulture
                                                                     : HubLanguages.Culture(locale))
                              : ((int)t.TotalHours).ToString();
        return HubText.Pick(locale, $"{number} ч", $"{number} h", $"{number} 小时");
    }

    sealed class Session
    {
        public required string Key { get; init; }
        public DateTimeOffset Started { get; init; } = DateTimeOffset.UtcNow;
        public long Seconds { get; set; }
    }
}
