/*
 * The download state behind the Downloads page, the game pages' play buttons and the rail: each
 * report of a running download is kept with its recent byte samples (for the speed), shown on the
 * game's page and rail entry, and the page is redrawn; a finished download goes to the history.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Hub.Wpf.Views;

namespace Hub.Wpf;

public partial class MainWindow
{
    /// <summary>The span of samples the speed is measured over.</summary>
    private static readonly TimeSpan SpeedWindow = TimeSpan.FromSeconds(5);
    private long _downloadsPageDrawnAt;
    private DispatcherTimer? _downloadsRedraw;

    private void DownloadsButton_Click(object sender, RoutedEventArgs e) => ShowDownloads();

    private void ShowDownloads()
    {
        if (_downloadsView is null)
        {
            _downloadsView = new DownloadsView();
            _downloadsView.ActionRequested += OnDownloadAction;
        }
        _section = HubSection.Home;
        _currentPageKey = null;
        _storePageKey = null;
        UpdateSectionTabs();
        HomeTab.IsChecked = false;
        NavRail.SetSelectedKey(null);
        RefreshDownloadsPage();
        SwitchPage(_downloadsView, DownloadsPageOrder);
        UpdateDesktopLayout();
    }

    /// <summary>
    /// Redraws the Downloads page from the current state and the bottom bar's label. Unless
    /// <paramref name="now"/>, a redraw within a quarter second of the last one waits for its end,
    /// so a stream of progress reports draws at most four times a second.
    /// </summary>
    private void RefreshDownloadsPage(bool now = true)
    {
        var wait = TimeSpan.FromMilliseconds(250) - Stopwatch.GetElapsedTime(_downloadsPageDrawnAt);
        if (!now && wait > TimeSpan.Zero)
        {
            if (_downloadsRedraw is null)
            {
                _downloadsRedraw = new DispatcherTimer { Interval = wait };
                _downloadsRedraw.Tick += (_, _) => RefreshDownloadsPage();
                _downloadsRedraw.Start();
            }
            return;
        }
        _downloadsRedraw?.Stop();
        _downloadsRedraw = null;
        _downloadsPageDrawnAt = Stopwatch.GetTimestamp();
        _downloadsView?.SetEntries(DownloadEntries(), _currentLocale);
        UpdateDownloadsLabel();
    }

    private void UpdateDownloadsLabel()
    {
        var active = _activeDownloads.Count;
        DownloadsButton.Content = "⭳  " + (active > 0
            ? HubText.Format(_currentLocale, "Загрузки: {0}", "Downloads: {0}", "下载：{0}", active)
            : Localize("Загрузки", "Downloads", "下载"));
    }

    /// <summary>A progress report of a running download.</summary>
    private void UpdateDownload(string key, ProjectDownloadProgress progress)
    {
        // Samples of another activity (a check after a download, say) start a new measurement.
        if (!_downloads.TryGetValue(key, out var last) || last.activity != progress.Label
            || !_downloadSamples.TryGetValue(key, out var samples))
            _downloadSamples[key] = samples = new();
        _downloads[key] = (progress, progress.Label);
        var now = Stopwatch.GetTimestamp();
        samples.Add((now, progress.ReceivedBytes, progress.Label));
        samples.RemoveAll(s => Stopwatch.GetElapsedTime(s.stamp, now) > SpeedWindow);

        if (_projectViews.TryGetValue(key, out var view)) view.SetDownloadProgress(progress);
        NavRail.SetProgress(key, progress.TotalBytes is > 0
            ? $"{progress.ReceivedBytes * 100 / progress.TotalBytes}%"
            : "…");
        RefreshDownloadsPage(false);
    }

    /// <summary>Bytes per second over the last few seconds; 0 before two samples.</summary>
    private double DownloadSpeed(string key)
    {
        if (!_downloadSamples.TryGetValue(key, out var samples) || samples.Count < 2) return 0;
        var (first, last) = (samples[0], samples[^1]);
        var seconds = Stopwatch.GetElapsedTime(first.stamp, last.stamp).TotalSeconds;
        return seconds > 0 ? Math.Max(0, (last.done - first.done) / seconds) : 0;
    }

    /// <summary>Ends a download: its page and rail entry lose the progress, the history gets the result.</summary>
    private void FinishDownload(string key, string text, DownloadEnd end)
    {
        _downloads.Remove(key);
        _downloadSamples.Remove(key);
        if (_projectViews.TryGetValue(key, out var view)) view.SetDownloadProgress(null);
        NavRail.SetProgress(key, "");
        AddDownloadHistory(key, text, end == DownloadEnd.Failed);
        RefreshDownloadsPage();
    }

    /// <summary>The speed limit of game downloads, as the settings hold it.</summary>
    private static void ApplyDownloadLimit() => DownloadThrottle.Reload();

    /// <summary>Brings a desktop client up to the published version from the Downloads page.</summary>
    private async Task UpdateFlashClientAsync(string key)
    {
        if (Playtime.IsPlaying(key) || _activeDownloads.Contains(key) || !_projectInfo.TryGetValue(key, out var info))
            return;
        _activeDownloads.Add(key);
        var view = _projectViews.GetValueOrDefault(key);
        view?.SetPlayEnabled(false);
        RefreshDownloadsPage();
        try
        {
            await ProjectUpdater.EnsureUpToDateAsync(key, info, _currentLocale,
                new Progress<string>(s => view?.SetStatus(s)),
                new Progress<ProjectDownloadProgress>(p => UpdateDownload(key, p)), false);
            FinishDownload(key, Localize("Клиент обновлён", "Client updated", "客户端已更新"), DownloadEnd.Done);
            view?.SetStatus("");
        }
        catch (Exception ex)
        {
            HubLog.Write($"update {key} failed", ex);
            FinishDownload(key, Localize("Ошибка обновления: ", "Update failed: ", "更新失败：") + ex.Message, DownloadEnd.Failed);
        }
        finally
        {
            _activeDownloads.Remove(key);
            view?.SetPlayEnabled(true);
            view?.RefreshClient();
            CheckGameUpdates();
            RefreshDownloadsPage();
        }
    }
}
