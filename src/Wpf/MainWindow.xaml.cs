/*
 * Builds the rows of the Downloads list from the window's download state and routes each row's
 * buttons to pause, cancel, resume or update work. It also drives the friends panel and turns the
 * account token into short-lived per-game access codes. DownloadEntries reads _activeDownloads,
 * _downloads, _installCancels, _gameUpdates and _downloadHistory. OnDownloadAction and the async
 * download methods change that state and then call RefreshDownloadsPage, so the list is rebuilt
 * from scratch each time. Friends data comes from a single-flight sync loop that a one-minute
 * timer, presence changes and panel actions can start, and its result feeds both the panel and the
 * title-bar badge. Game codes are cached per resource under _gameCodeLock, so concurrent callers
 * wait for one exchange instead of each requesting a code.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using ProjectView = Hub.Wpf.Views.ProjectView;

namespace Hub.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Records a finished or failed result with the local time. Once the list grows past
    /// HistoryLimit the record at index 0, the oldest, is dropped, so the list holds at most
    /// HistoryLimit records in oldest-first order.
    /// </summary>
    private void AddDownloadHistory(string key, string message, bool failed)
    {
        _downloadHistory.Add((key, message, failed, DateTime.Now));
        if (_downloadHistory.Count > HistoryLimit)
        {
            _downloadHistory.RemoveAt(0);
        }
    }

    /// <summary>Every project row in the Downloads list, in display order: anything in flight first, then
    /// partly downloaded installs, then an available update, then recently finished or failed downloads
    /// (see HubContent.IsShown for which games are shown at all).</summary>
    private List<Views.DownloadEntry> DownloadEntries()
    {
        var entries = new List<Views.DownloadEntry>();
        // Falls back to the raw key when no display info with a title matches it.
        string Title(string key) => ProjectDisplayInfos.FirstOrDefault(p => p.Key == key).Title ?? key;
        // Only the active, partial and update rows are limited to shown projects; the history rows
        // at the end are added for every recorded key.
        var visibleProjects = ProjectDisplayInfos.Where(p => HubContent.IsShown(p.Key)).ToList();
        foreach (var project in visibleProjects.Where(p => _activeDownloads.Contains(p.Key)))
        {
            // Progress can be missing before the first report arrives, and the row then shows the
            // preparing label with zero bytes.
            var progress = _downloads.TryGetValue(project.Key, out var current) ? current.Progress : null;
            var speed = DownloadSpeed(project.Key);
            // The ETA is the remaining bytes divided by the per-second speed, and it needs both a
            // known total above zero and a positive speed. For example, a total of 1,000,000,
            // 400,000 received and a speed of 20,000 gives 30 seconds.
            TimeSpan? eta = progress is { TotalBytes: > 0 } && speed > 0
                ? TimeSpan.FromSeconds((progress.TotalBytes.Value - progress.ReceivedBytes) / speed)
                : null;
            // Buttons appear only while a cancellation source is registered for the key. Pause is
            // offered for any kind, but cancel only for installed games.
            var actions = new List<string>();
            if (_installCancels.ContainsKey(project.Key))
            {
                actions.Add("pause");
                if (project.Kind == ProjectKind.Installed)
                {
                    actions.Add("cancel");
                }
            }
            entries.Add(new Views.DownloadEntry(
                project.Key,
                Title(project.Key),
                Views.DownloadEntryKind.Active,
                progress?.Label ?? Localize("Подготовка…", "Preparing…", "准备中…"),
                progress?.ReceivedBytes ?? 0,
                progress?.TotalBytes,
                progress?.Network == true ? speed : 0,
                eta is { TotalDays: < 2 } ? eta : null,
                actions));
        }
        // A partly downloaded install is offered for resuming: InstalledGames.PendingRelease keeps the
        // ready markers so the next download resumes. The action uses the normal install path.
        foreach (var project in visibleProjects.Where(p => p.Kind == ProjectKind.Installed && !_activeDownloads.Contains(p.Key)))
        {
            // Only installed games with a pending release get a resume row.
            if (InstalledGames.PendingRelease(project.Key) is not { } pendingRelease)
            {
                continue;
            }
            // Shows the client version when the latest known release is the pending one, and
            // otherwise the raw pending release id.
            var packageVersion = _installedLatest.TryGetValue(project.Key, out var latest) && latest.ReleaseId == pendingRelease
                ? latest.ClientVersion
                : pendingRelease;
            entries.Add(new Views.DownloadEntry(
                project.Key,
                Title(project.Key),
                Views.DownloadEntryKind.Partial,
                HubText.Format(_currentLocale,
                    "Версия {0} скачана не полностью", "Version {0} is partly downloaded", "版本 {0} 未下载完成", packageVersion),
                0,
                null,
                0,
                null,
                new[] { "resume", "cancel" }));
        }
        // Keys that already have a row are skipped. Active keys are excluded from both the partial
        // and update groups, and partial keys from the update group, so each game has at most one
        // row before the history.
        foreach (var project in visibleProjects
                .Where(p => _gameUpdates.ContainsKey(p.Key) && !_activeDownloads.Contains(p.Key))
                .Where(p => !entries.Any(e => e.Key == p.Key)))
        {
            // Parsed as (Flash or Installed) && not playing. While the game runs, the row still
            // appears with the close-the-game text but has no button.
            var actionable = project.Kind is ProjectKind.Flash or ProjectKind.Installed && !Playtime.IsPlaying(project.Key);
            entries.Add(new Views.DownloadEntry(
                project.Key,
                Title(project.Key),
                Views.DownloadEntryKind.Update,
                Playtime.IsPlaying(project.Key)
                    ? HubText.Format(_currentLocale, "Версия {0} — закройте игру, чтобы обновить", "Version {0} — close the game to update", "版本 {0} —— 请关闭游戏后更新", _gameUpdates[project.Key])
                    : HubText.Format(_currentLocale, "Доступна версия {0}", "Version {0} is available", "可用版本 {0}", _gameUpdates[project.Key]),
                0,
                null,
                0,
                null,
                actionable ? new[] { "update" } : Array.Empty<string>()));
        }
        // Walks the history backwards so the newest result comes first, and passes its timestamp
        // to the row.
        foreach (var record in _downloadHistory.AsEnumerable().Reverse())
        {
            entries.Add(new Views.DownloadEntry(
                record.Key, Title(record.Key), record.Failed ? Views.DownloadEntryKind.Failed : Views.DownloadEntryKind.Done, record.Message, 0, null, 0, null,
                Array.Empty<string>(), record.At));
        }
        return entries;
    }

    /// <summary>
    /// Action strings it does not know change nothing, but the list is still refreshed.
    /// </summary>
    private void OnDownloadAction(string key, string action)
    {
        switch (action)
        {
        // Pause only signals the running download's cancellation. Unlike cancel, it does not add
        // the key to _discardOnCancel.
        case "pause":
            if (_installCancels.TryGetValue(key, out var cancel))
            {
                cancel.Cancel();
            }
            break;
        case "cancel":
            CancelInstalledDownload(key);
            break;
        case "resume":
        case "update":
            var project = ProjectDisplayInfos.FirstOrDefault(p => p.Key == key);
            if (project.Kind == ProjectKind.Installed)
            {
                // Fire-and-forget is acceptable here because DownloadInstalledAsync catches its
                // own errors and refreshes the list when it finishes.
                _ = DownloadInstalledAsync(key);
            }
            else if (project.Kind == ProjectKind.Flash)
            {
                _ = UpdateFlashClientAsync(key);
            }
            break;
        }
        // Refreshes at once so the row reflects the new state; the async work refreshes again when
        // it completes.
        RefreshDownloadsPage();
    }

    /// <summary>Cancel an installed game's download from the Downloads list after confirmation: cancels the
    /// active download if any; with nothing in flight delete the downloaded data outright.</summary>
    private void CancelInstalledDownload(string key)
    {
        var name = ProjectDisplayInfos.FirstOrDefault(p => p.Key == key).Title ?? key;
        var confirm = MessageBox.Show(this,
            HubText.Format(_currentLocale, "Отменить загрузку {0}? Скачанное будет удалено.", "Cancel the {0} download? Downloaded data will be deleted.", "取消 {0} 的下载？已下载的数据将被删除。", name),
            "Dalratro Hub", MessageBoxButton.YesNo, MessageBoxImage.Question);
        // The prompt's answer is logged whether or not the user confirms.
        HubLog.Write($"downloads: cancel {key} prompt -> {confirm}");
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }
        // With a download in flight, the key goes into _discardOnCancel before the signal, so the
        // code that sees the cancellation can tell it apart from a pause. No history entry is
        // written on this path.
        if (_installCancels.TryGetValue(key, out var cancel))
        {
            _discardOnCancel.Add(key);
            cancel.Cancel();
            return;
        }
        // With nothing in flight, the pending data is deleted directly. Either success or the
        // error message goes into the history, the error marked as failed.
        try
        {
            InstalledGames.DiscardPending(key);
            AddDownloadHistory(key, Localize("Загрузка отменена", "Download cancelled", "下载已取消"), false);
        }
        catch (Exception error)
        {
            HubLog.Write($"installed {key}: discard failed", error);
            AddDownloadHistory(key, Localize("Не удалось удалить скачанное: ", "Could not delete downloaded data: ", "无法删除已下载的数据：") + error.Message, true);
        }
        RefreshInstalledView(key);
        RefreshDownloadsPage();
    }

    private async Task DownloadInstalledAsync(string key)
    {
        var project = ProjectDisplayInfos.FirstOrDefault(p => p.Key == key);
        // _launching.Add comes last, so the key is claimed only after the other checks pass. These
        // early returns happen before the try block, so there is nothing to release.
        if (project.Key is null || Playtime.IsPlaying(key) || _activeDownloads.Contains(key) || !_launching.Add(key))
        {
            return; // Unknown, running, already downloading or launching this title.
        }

        var view = _projectViews.TryGetValue(key, out var projectView) ? projectView : null;
        Action<string> setStatus = view is not null ? view.SetStatus : _ => { };
        view?.SetPlayEnabled(false);
        try
        {
            // A return from inside the try still runs the finally block, which releases _launching
            // and re-enables Play.
            if (!_projectInfo.TryGetValue(key, out var info) || !info.IsInstalledKind)
            {
                return;
            }
            // The status text is cleared only when the install reports it is up to date.
            if (await EnsureInstalledUpToDateAsync(project, info, setStatus))
            {
                setStatus("");
            }
            // Re-checks updates after the download so a handled update row drops out of the list.
            await CheckInstalledUpdatesAsync();
        }
        catch (Exception error)
        {
            HubLog.Write($"installed {key}: download from Downloads failed", error);
            AddDownloadHistory(key, Localize("Ошибка загрузки: ", "Download failed: ", "下载失败：") + error.Message, true);
        }
        finally
        {
            _launching.Remove(key);
            view?.SetPlayEnabled(true);
            RefreshDownloadsPage();
        }
    }

    /// <summary>
    /// Whether the panel is open is read from the layer's visibility, not from a separate flag.
    /// </summary>
    private bool FriendsOpen => FriendsLayer.Visibility == Visibility.Visible;

    private void FriendsButton_Click(object sender, RoutedEventArgs e)
    {
        SetFriendsOpen(!FriendsOpen);
    }

    private void FriendsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        AccountPopup.IsOpen = false;
        SetFriendsOpen(true);
    }

    /// <summary>Create the friends panel on first use and wire its requests to the window.</summary>
    private Views.FriendsPanelView EnsureFriendsView()
    {
        // The panel is created once and reused; its handlers are attached only on that first call,
        // so they never stack.
        if (_friendsView is not null)
        {
            return _friendsView;
        }
        _friendsView = new Views.FriendsPanelView
        {
            GameTitle = key =>
            {
                // Titles come from KnownProjects, with the key itself used when it is not listed
                // there.
                var index = Array.FindIndex(KnownProjects, p => p.Key == key);
                return index < 0 ? key : KnownProjects[index].Title;
            },
            GameKeyOfSlug = KeyOfSlug,
        };
        _friendsView.SetLocale(_currentLocale);
        _friendsView.SetAccount(AccountName, HubLocalSettings.PresenceStatus);
        _friendsView.SetData(_friends);
        _friendsView.HideRequested += () => SetFriendsOpen(false);
        _friendsView.ProfileRequested += () =>
        {
            SetFriendsOpen(false);
            ShowProfile();
        };
        _friendsView.PlayerProfileRequested += publicId =>
        {
            SetFriendsOpen(false);
            ShowPlayerProfile(publicId);
        };
        _friendsView.AddRequested += nickname => { _ = AddFriendAsync(null, nickname); };
        _friendsView.AcceptRequested += publicId => { _ = AddFriendAsync(publicId, null); };
        _friendsView.RemoveRequested += publicId => { _ = RemoveFriendAsync(publicId); };
        // The new status is saved locally and shown at once, and a sync then pushes it as
        // presence.
        _friendsView.StatusChanged += status =>
        {
            HubLocalSettings.SavePresenceStatus(status);
            _friendsView.SetAccount(AccountName, status);
            ScheduleFriendsSync();
        };
        FriendsPanelHost.Content = _friendsView;
        return _friendsView;
    }

    /// <summary>Show or hide the friends layer; it opens only for a signed-in account and hides the
    /// title-bar controls while open.</summary>
    private void SetFriendsOpen(bool open)
    {
        // Opening does nothing without account tokens, but closing is always allowed.
        if (open && _dalratroTokens == null)
        {
            return;
        }
        if (open)
        {
            AccountPopup.IsOpen = false;
            NotifyPopup.IsOpen = false;
            EnsureFriendsView();
            ScheduleFriendsSync();
        }
        FriendsLayer.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        // Hidden rather than Collapsed keeps the title-bar controls' space, so the layout does not
        // shift while the panel is open.
        var chrome = open ? Visibility.Hidden : Visibility.Visible;
        AccountPlaque.Visibility = chrome;
        SettingsButton.Visibility = chrome;
        MinimizeButton.Visibility = chrome;
        MaximizeButton.Visibility = chrome;
        CloseButton.Visibility = chrome;
        FriendsButton.Background = open ? new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)) : Brushes.Transparent;
        FriendsGlyph.Stroke = open ? (Brush)FindResource("BrandLimeBrush") : new SolidColorBrush(Color.FromRgb(201, 204, 210));
        FriendsLabel.Foreground = open ? Brushes.White : new SolidColorBrush(Color.FromRgb(201, 204, 210));
    }

    /// <summary>
    /// Returns true when area is the node itself or one of its ancestors. Visual nodes climb the
    /// visual tree and fall back to the logical parent when there is no visual one. Other nodes use
    /// only the logical tree.
    /// </summary>
    private static bool IsInside(DependencyObject? node, DependencyObject area)
    {
        while (node is not null)
        {
            if (node == area)
            {
                return true;
            }
            node = node is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        return false;
    }

    private void UpdateFriendsButton()
    {
        var signedIn = _dalratroTokens != null;
        FriendsButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        FriendsMenuItem.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        if (!signedIn && FriendsOpen)
        {
            SetFriendsOpen(false);
        }
        FriendsButton.ToolTip = null;
        FriendsLabel.Text = Localize("Друзья", "Friends", "好友");
        FriendsMenuItem.Content = Localize("Друзья", "Friends", "好友");
        // The badge counts incoming requests only, and counts none when signed out or before the
        // first fetch.
        var incoming = signedIn ? _friends?.Incoming.Count ?? 0 : 0;
        FriendsBadge.Visibility = incoming > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Counts above nine are capped. For example, 12 incoming requests show as "9+".
        FriendsBadgeText.Text = incoming > 9 ? "9+" : incoming.ToString();
        _friendsView?.SetLocale(_currentLocale);
        _friendsView?.SetAccount(AccountName, HubLocalSettings.PresenceStatus);
    }

    private void StartFriends()
    {
        // The timer is created once, so repeated calls to StartFriends never attach a second Tick
        // handler.
        if (_friendsTimer is null)
        {
            _friendsTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            _friendsTimer.Tick += (_, _) => ScheduleFriendsSync();
        }
        _friendsTimer.Start();
        // Syncs at once instead of waiting a full minute for the first tick.
        ScheduleFriendsSync();
    }

    private void StopFriends(DalratroAuthClient.Tokens? last)
    {
        _friendsTimer?.Stop();
        // Clearing _sentGame makes the next sign-in send presence again, even for the same game.
        _friends = null;
        _sentGame = null;
        _friendsView?.SetData(null);
        // Offline is sent only with tokens that are not expired. It is fire-and-forget with a
        // five-second limit.
        if (last is not null && !last.IsExpired)
        {
            _ = FriendsClient.SetPresenceAsync(last.AccessToken, "offline", null, TimeSpan.FromSeconds(5));
        }
        UpdateFriendsButton();
    }

    private void SendOfflineOnExit()
    {
        var tokens = _dalratroTokens;
        if (tokens is null || tokens.IsExpired)
        {
            return;
        }
        var token = tokens.AccessToken;
        try
        {
            // Runs on the thread pool so the blocking Wait does not hold up continuations that
            // would need the UI thread. The 2.5-second wait leaves a margin over the request's own
            // two-second limit.
            Task.Run(() => FriendsClient.SetPresenceAsync(token, "offline", null, TimeSpan.FromSeconds(2)))
                .Wait(TimeSpan.FromMilliseconds(2500));
        }
        catch
        {
            // Best effort while the window closes.
        }
    }

    private static string? CurrentGameSlug()
    {
        // Returns the slug of the first known project being played that has a slug; OfType drops
        // null slugs. It returns null when nothing is being played.
        return KnownProjects
            .Select(p => p.Key)
            .Where(Playtime.IsPlaying)
            .Select(SiteSlug)
            .OfType<string>()
            .FirstOrDefault();
    }

    private void OnPlaytimeChangedForFriends()
    {
        // A sync is triggered only when the game being played differs from the last one sent
        // successfully.
        if (_dalratroTokens == null || CurrentGameSlug() == _sentGame)
        {
            return;
        }
        ScheduleFriendsSync();
    }

    /// <summary>Start a friends sync, or ask the running one to go round once more.</summary>
    private void ScheduleFriendsSync()
    {
        // At most one sync runs at a time. Calls made during a run only set the flag, so three
        // calls during one pass lead to just one more pass.
        if (_friendsSync is { IsCompleted: false })
        {
            _friendsSyncAgain = true;
            return;
        }
        _friendsSync = RunFriendsSyncAsync();
    }

    private async Task RunFriendsSyncAsync()
    {
        do
        {
            // The flag is cleared before each pass, so any request that arrives during the pass
            // causes another pass. An error is logged and does not end the loop.
            _friendsSyncAgain = false;
            try
            {
                await SyncFriendsOnceAsync();
            }
            catch (Exception error)
            {
                HubLog.Write("friends sync: " + error.Message);
            }
        }
        while (_friendsSyncAgain);
    }

    private async Task SyncFriendsOnceAsync()
    {
        var token = await GetAccountAccessTokenAsync();
        if (token is null)
        {
            return;
        }
        var game = CurrentGameSlug();
        // _sentGame changes only when the server accepts the presence, so a failed send is tried
        // again on a later tick or a change in what is being played.
        if (await FriendsClient.SetPresenceAsync(token, HubLocalSettings.PresenceStatus, game, null))
        {
            _sentGame = game;
        }
        var friends = await FriendsClient.FetchAsync(token);
        // The result is discarded if the fetch failed or the user signed out meanwhile, so it
        // cannot overwrite the state StopFriends cleared.
        if (friends == null || _dalratroTokens == null)
        {
            return;
        }
        _friends = friends;
        _friendsView?.SetData(friends);
        UpdateFriendsButton();
        RefreshProfile();
    }

    /// <summary>
    /// A public id accepts an incoming request, while a nickname sends a new one. Without a token
    /// the result is Failed and no request is made.
    /// </summary>
    private async Task AddFriendAsync(string? publicId, string? nickname)
    {
        var token = await GetAccountAccessTokenAsync();
        var result = token is null
            ? FriendAddResult.Failed
            : await FriendsClient.AddAsync(token, publicId, nickname);
        // Only the nickname path shows a message. Its text uses the trimmed nickname, and only
        // Outgoing and Friend are shown as success.
        if (nickname is not null && _friendsView is { } view)
        {
            var name = nickname.Trim();
            var message = result switch
            {
                FriendAddResult.Outgoing => Localize("Заявка отправлена игроку " + name + ".", "Request sent to " + name + ".", "已向 " + name + " 发送请求。"),
                FriendAddResult.Friend => Localize("Вы с " + name + " теперь друзья.", "You and " + name + " are now friends.", "你和 " + name + " 已成为好友。"),
                FriendAddResult.NotFound => Localize("Игрока с таким ником нет.", "No player with this nickname.", "没有该昵称的玩家。"),
                FriendAddResult.Self => Localize("Это вы.", "That is you.", "这是你自己。"),
                FriendAddResult.Exists => Localize("Вы уже друзья или заявка уже отправлена.", "You are already friends or the request is already sent.", "你们已经是好友，或请求已发送。"),
                FriendAddResult.Limit => Localize("Достигнут предел: 50 заявок или 300 друзей.", "Limit reached: 50 pending requests or 300 friends.", "已达上限：50 个待处理请求或 300 位好友。"),
                _ => Localize("Не получилось. Проверьте связь и попробуйте ещё раз.", "Something went wrong. Check the connection and try again.", "操作失败，请检查网络后重试。"),
            };
            view.ShowMessage(message, result is FriendAddResult.Outgoing or FriendAddResult.Friend);
        }
        ScheduleFriendsSync();
        // If that player's profile is open, it is reloaded so its friend state is current.
        if (_otherProfileId != null && _otherProfileId == publicId)
        {
            await LoadPlayerProfileAsync(publicId);
        }
    }

    private async Task RemoveFriendAsync(string publicId)
    {
        var token = await GetAccountAccessTokenAsync();
        if (token is null || !await FriendsClient.RemoveAsync(token, publicId))
        {
            _friendsView?.ShowMessage(Localize("Не получилось. Проверьте связь и попробуйте ещё раз.", "Something went wrong. Check the connection and try again.", "操作失败，请检查网络后重试。"), false);
        }
        ScheduleFriendsSync();
        // Reloads the open profile of the removed player, whether or not the removal succeeded.
        if (_otherProfileId == publicId)
        {
            await LoadPlayerProfileAsync(publicId);
        }
    }

    private void ShowPlayerProfile(string publicId)
    {
        // The user's own id shows their own profile instead of the other-player view.
        if (_serverProfile?.PublicId == publicId)
        {
            ShowProfile();
            return;
        }
        ShowProfile();
        _otherProfileId = publicId;
        // The placeholder is shown before loading starts, and _otherProfileId lets the friend
        // actions reload this profile later.
        _profileView?.ShowOther(null, Localize("Загружаем профиль…", "Loading profile…", "正在加载资料…"));
        _ = LoadPlayerProfileAsync(publicId);
    }

    private Task<string?> GetChibiNinjaTokenAsync()
    {
        return GetGameAccessTokenAsync(FenixResource());
    }

    private string FenixResource()
    {
        // Uses the Fenix project's SSO audience when it is non-empty, and ChibiNinjaResource
        // otherwise.
        return _projectInfo.TryGetValue("Fenix", out var info) && info.Sso?.Audience is { Length: > 0 } audience
            ? audience
            : ChibiNinjaResource;
    }

    /// <summary>Exchange the account token for a short-lived game code on desktop accounts, reusing a recent
    /// code for the same resource and token; otherwise the account token itself is returned.</summary>
    private async Task<string?> GetGameAccessTokenAsync(string resource)
    {
        var token = await GetAccountAccessTokenAsync();
        // Accounts that are not desktop accounts, or that have no SSO info, get the account token
        // itself, and so does a null token.
        if (token is null || _accountSso is null || !HubAccount.IsDesktop(_accountSso))
        {
            return token;
        }
        // Serialises code exchanges so two launches for the same resource do not both request a
        // code.
        await _gameCodeLock.WaitAsync();
        try
        {
            // A cached code is reused only if it was issued for the same account token and is
            // younger than GameCodeReuse; a newer account token forces a fresh code.
            if (_gameCodes.TryGetValue(resource, out var cached)
                && cached.AccessToken == token
                && DateTime.UtcNow - cached.CreatedAt < GameCodeReuse)
            {
                return cached.Code;
            }
            var result = await GameLaunchClient.GetCodeAsync(token, resource);
            if (result.Status == GameLaunchClient.Status.Ok)
            {
                _gameCodes[resource] = (result.Code, token, DateTime.UtcNow);
                return result.Code;
            }
            HubLog.Write($"game code for {resource}: {result.Status}");
            // On Unauthorized, the account tokens are marked as expired by setting their expiry to
            // the Unix epoch. Either way, the account token is returned as the fallback.
            if (result.Status == GameLaunchClient.Status.Unauthorized && _dalratroTokens != null)
            {
                _dalratroTokens = _dalratroTokens with { ExpiresAtUtc = DateTimeOffset.UnixEpoch };
            }
            return token;
        }
        finally
        {
            // The lock is released on every path, including returns from inside the try block and
            // exceptions.
            _gameCodeLock.Release();
        }
    }

    private async Task<string?> StatusTokenAsync(DalratroSsoInfo sso, DalratroAuthClient.Tokens? gameTokens)
    {
        // Game-specific tokens that have not expired are used first.
        if (gameTokens is not null && !gameTokens.IsExpired)
        {
            return gameTokens.AccessToken;
        }
        // Without a desktop account, signed-in tokens and a non-blank audience, no status token is
        // available.
        if (_accountSso is null || !HubAccount.IsDesktop(_accountSso) || _dalratroTokens == null || string.IsNullOrWhiteSpace(sso.Audience))
        {
            return null;
        }
        var token = await GetGameAccessTokenAsync(sso.Audience);
        // Only a token starting with the hhl_ prefix is accepted; any other result from the
        // exchange gives null.
        return token is not null && token.StartsWith("hhl_", StringComparison.Ordinal) ? token : null;
    }

    private static string ReadyFile(string key)
    {
        // The path is <HubDataPaths.Local>/ready/<key>.txt.
        return Path.Combine(HubDataPaths.Local, "ready", key + ".txt");
    }
}
