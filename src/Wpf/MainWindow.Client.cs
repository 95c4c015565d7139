/*
 * Drives the hub's main window for events, inventory, language switching, startup sync and game
 * launch. The Show methods set the current section and game filter, then hand a page and a fill
 * callback to SwitchPage. Events are loaded once into _events and reused by the feed, the game
 * pages and the news items, and a change signature skips redundant feed rebuilds.
 * RefreshClientInfoAsync pulls server settings, may apply a self-update, then starts the
 * background refreshes. PlayAsync downloads and checks the game files, gets a session through the
 * sign-in retry loops, and starts the game launcher.
 */
using System.Diagnostics;
using System.Text.Json;
using Hub.Wpf.Views;

namespace Hub.Wpf;

public partial class MainWindow
{
    private void ShowInventory(string? railKey)
    {
        // A null rail key means "all games", so the same key serves the tab state, the rail
        // selection and the filter predicates below.
        var filter = railKey ?? AllGamesKey;
        _section = HubSection.Inventory;
        _eventsFilter = filter;
        UpdateSectionTabs();
        NavRail.SetSelectedKey(filter);
        var info = Array.Find(ProjectDisplayInfos, p => p.Key == filter);
        // Games with their own art show it, and every other key, including all games, falls back
        // to the shared hub background.
        BackgroundImage.Source = info.BackgroundArt ?? ResourceImages.TryLoad(HubBackgroundPath);

        // The view is created lazily and reused, so the filter is set again on every visit instead
        // of only once.
        var view = EnsureInventoryView();
        // The page order adds the game's offset to the section base, which presumably tells
        // SwitchPage how pages sit relative to each other. Under all games every reward and server
        // passes, and otherwise a reward passes only if the selected game's display info claims
        // it.
        SwitchPage(view, InventoryPageOrderBase + PageOrder(filter), () =>
            view.SetFilter(
                r => filter == AllGamesKey || Array.Exists(ProjectDisplayInfos, p => p.Key == filter && p.OwnsReward(r)),
                server => ServerInFilter(filter, server)));
        // The refresh is started but not awaited, so the page appears at once and fills in when
        // the data arrives.
        view.RefreshAsync();
    }

    private void ShowEvents(string? railKey)
    {
        var filter = railKey ?? AllGamesKey;
        _section = HubSection.Events;
        _eventsFilter = filter;
        UpdateSectionTabs();
        NavRail.SetSelectedKey(filter);
        var info = Array.Find(ProjectDisplayInfos, p => p.Key == filter);
        BackgroundImage.Source = info.BackgroundArt ?? ResourceImages.TryLoad(HubBackgroundPath);

        // The events section is built once. The click handler is attached only here, so it is not
        // added again on later visits.
        if (_eventsSection == null)
        {
            _eventsSection = new NewsSection(NewsSectionKind.Events);
            _eventsSection.SetLocale(_currentLocale);
            _eventsSection.ItemClicked += item => OpenEvent(item.Id);
        }
        // ApplyEventsFeed is handed over as the fill callback, so the page first shows whatever
        // _events already holds while RefreshEventsAsync loads newer data.
        SwitchPage(_eventsSection, EventsPageOrderBase + PageOrder(filter), ApplyEventsFeed);
        RefreshEventsAsync();
    }

    private void OpenEvent(string code)
    {
        // Events are looked up by code in the list loaded last. A code that is no longer there
        // does nothing.
        var summary = _events.FirstOrDefault(e => e.Code == code);
        if (summary == null)
        {
            return;
        }
        // The event page is created once and shared by all events. Its back button returns to the
        // events list with the filter that was active.
        if (_eventPage == null)
        {
            _eventPage = new EventPageView();
            _eventPage.SetTokenProvider(GetChibiNinjaTokenAsync);
            _eventPage.SetPortalUrlProvider(() => PortalUrl);
            _eventPage.BackRequested += () => ShowEvents(_eventsFilter);
        }
        var page = _eventPage;
        // The page is copied into a local so the callback works with this instance even after the
        // field changes.
        SwitchPage(page, EventPageOrder, () => page.Open(summary, EventProjectTitle(summary), _currentLocale));
    }

    /// <summary>
    /// While a load is still running, callers share its task, so rapid clicks do not start
    /// overlapping requests. A finished or faulted task is replaced by a new load.
    /// </summary>
    private Task RefreshEventsAsync() => _eventsLoading is { IsCompleted: false } running
        ? running
        : _eventsLoading = LoadEventsAsync();

    private async Task LoadEventsAsync()
    {
        // A token is requested only when cached tokens exist and have not expired, and otherwise
        // null is passed to the list fetch.
        var token = _dalratroTokens is { IsExpired: false } ? await GetChibiNinjaTokenAsync() : null;
        var loaded = await EventsClient.FetchListAsync(token);
        // A null list leaves the previous events and all views untouched.
        if (loaded == null)
        {
            return;
        }
        _events = loaded;
        RefreshHomeEvents();
        // Game pages and notifications get the new data on every successful load, even when the
        // signature below matches.
        foreach (var (viewKey, view) in _projectViews)
        {
            var info = KnownProjects.FirstOrDefault(p => p.Key == viewKey);
            view.SetEvents(ProjectActiveEvents(info));
        }
        UpdateNotifications();

        // The signature joins the fields the feed displays, one event per line. For example, if
        // only an event's status changes from "active" to another value, the string differs and
        // the feed is rebuilt, while an identical reload stops at the comparison.
        var signature = string.Join("\n", loaded.Select(e =>
            $"{e.Code}|{e.Status}|{e.Testing}|{e.StartsAt}|{e.EndsAt}|{e.Banner}|{e.Title.Ru}|{e.Title.En}|{e.Title.Zh}"));
        if (signature == _eventsSignature)
        {
            return; // Ничего не изменилось — не перерисовываем ленту.
        }
        _eventsSignature = signature;
        // Outside the events section only the signature is stored. The feed is rebuilt from
        // _events the next time ShowEvents passes ApplyEventsFeed to SwitchPage.
        if (_section == HubSection.Events)
        {
            ApplyEventsFeed();
        }
    }

    private void ApplyEventsFeed()
    {
        if (_eventsSection == null)
        {
            return;
        }
        // Under all games every loaded event is shown, and otherwise only events that the selected
        // game's display info owns.
        var filtered = _eventsFilter == AllGamesKey
            ? _events
            : _events.Where(e => ProjectDisplayInfos.Any(p => p.Key == _eventsFilter && p.OwnsEvent(e)));
        _eventsSection.SetFeed(new NewsFeed { News = filtered.Select(ToNewsItem).ToList() });
    }

    /// <summary>
    /// Only "active" events owned by the game are kept. ToList makes the result a fixed list, so
    /// the view does not see later changes to _events.
    /// </summary>
    private IEnumerable<NewsItem> ProjectActiveEvents(ProjectDisplayInfo info) => _events
        .Where(e => e.Status == "active" && info.OwnsEvent(e))
        .Select(ToNewsItem)
        .ToList();

    private string EventProjectTitle(EventSummary e)
    {
        // The title comes from the first known project that owns the event, and the raw project
        // field is the fallback for unknown projects.
        var index = Array.FindIndex(KnownProjects, p => p.OwnsEvent(e));
        return index >= 0 ? KnownProjects[index].Title : e.Project;
    }

    private NewsItem ToNewsItem(EventSummary e)
    {
        var active = e.Status == "active";
        // For an active test event the tag reads like "TITLE · ONGOING · TEST" after
        // ToUpperInvariant, and a finished event shows FINISHED without TEST unless Testing is
        // set.
        var tag = EventProjectTitle(e) + " · " + (active ? Localize("ИДЁТ", "ONGOING", "进行中") : Localize("ЗАВЕРШЕНО", "FINISHED", "已结束"))
                                                + (e.Testing ? Localize(" · ТЕСТ", " · TEST", " · 测试") : "");
        // The status doubles as the category and the single tag, so views can filter on it. Active
        // and finished events get different tag colours and different body text: time left for an
        // active event, a pointer to the rankings for a finished one.
        return new NewsItem
        {
            Id = e.Code,
            Tag = tag.ToUpperInvariant(),
            Tags = new List<string> { e.Status },
            CategoryCode = e.Status,
            TagColor = active ? "#3C8D2F" : "#5A5A5A",
            Title = e.Title.Get(_currentLocale),
            Text = (active ? Localize("До конца: ", "Ends in: ", "剩余：") + EventPageView.TimeLeft(e.EndsAt, _currentLocale)
                           : Localize("Событие завершено — итоги во вкладке «Топы».", "The event is over — see the results in \"Rankings\".", "活动已结束，结果见“排行榜”。")),
            Date = EventPageView.FormatPeriod(e) + Localize(" (МСК)", " (MSK)", "（莫斯科时间）"),
            Url = e.NewsUrl,
            ImageUrl = e.Banner,
        };
    }

    private void TitleBarRoot_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // WPF's DragMove needs the left button down, so other button states return before it is
        // called.
        if (e.ButtonState != System.Windows.Input.MouseButtonState.Pressed)
        {
            return;
        }
        // A double click on the title bar goes to the maximize button handler, and a single press
        // drags the window.
        if (e.ClickCount == 2)
        {
            MaximizeButton_Click(sender, e);
        }
        else
        {
            DragMove();
        }
    }

    private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e) => Close();
    private void MinimizeButton_Click(object sender, System.Windows.RoutedEventArgs e) => WindowState = System.Windows.WindowState.Minimized;

    /// <summary>
    /// On the games section the store opens unfiltered, and elsewhere it keeps the game filter in
    /// use.
    /// </summary>
    private void SilverPill_Click(object sender, System.Windows.RoutedEventArgs e) => ShowStore(_section == HubSection.Games ? null : _eventsFilter);

    private void GoldAmountButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // While the separate top-up button is visible, the gold amount opens the store. When that
        // button is hidden, the gold amount takes over its top-up action.
        if (TopUpButton.Visibility == System.Windows.Visibility.Visible)
        {
            SilverPill_Click(sender, e);
        }
        else
        {
            TopUpButton_Click(sender, e);
        }
    }

    private void TopUpButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The top-up link from server settings wins when it is present and not blank, and
        // otherwise a fixed coupon page opens.
        if (_socialLinks.TryGetValue("TopUp", out var url) && !string.IsNullOrWhiteSpace(url))
        {
            OpenExternalUrl(url);
            return;
        }
        OpenExternalUrl("https://portal.example/coupons"); // запасной путь — страница купонов
    }

    private void RerenderAll(string locale)
    {
        // The static locale is set and saved first, because the views rebuilt below read it while
        // rendering.
        ProjectDisplayInfo.Locale = locale;
        HubLocalSettings.SaveLocale(locale);
        _homeSection.SetLocale(locale);
        _allGamesView?.SetLocale(locale);
        _eventsSection?.SetLocale(locale);
        ApplyEventsFeed(); // без запроса к API — события уже загружены, пересобираются на новом языке
        RefreshHomeEvents();
        _eventPage?.SetLocale(locale);
        _inventoryView?.SetLocale(locale);
        _storeView?.SetLocale(locale);
        UpdateSectionTabs();
        foreach (var (key, view) in _projectViews)
        {
            // Every open game page is rebuilt with its project data in the new language.
            var info = KnownProjects.First(p => p.Key == key);
            view.SetProject(info, locale);
        }
        foreach (var view in _storeViews.Values)
        {
            view.SetLocale(locale);
        }
        _profileView?.SetLocale(locale);
        RefreshProfile();
        // These cached values are cleared so they are not reused with text in the old language.
        _emptyLibraryView = null;
        _railLibraryMode = null;
        UpdateAccountButton();
        UpdateAccountPopupTexts();
        UpdateSocialToolTips();
        ApplyNavRailImages(SectionFilter);
        foreach (var info in ProjectDisplayInfos)
        {
            UpdateHomeGameStatus(info);
        }
        ShowPortalBalance();
        // Wallets, the currency drawer and the second currency are refreshed only when the
        // currencies are shown split.
        if (CurrencySplit)
        {
            foreach (var wallet in _wallets.Values)
            {
                wallet.SetLocale(locale);
            }
            _currencyDrawer?.SetLocale(locale);
            ShowHCoin();
        }
        UpdateNotifications();
        // News is fetched again and not re-rendered, since the feed request takes the locale as a
        // parameter. The call is not awaited.
        RefreshNewsAsync();
    }

    /// <summary>
    /// Returns true only when a self-update has started, so the caller can stop normal startup. Any
    /// exception is logged and yields false.
    /// </summary>
    internal async Task<bool> RefreshClientInfoAsync(IProgress<LoadProgress>? progress = null)
    {
        var updating = false;
        try
        {
            // Progress is reported in three steps: settings, assets and news.
            progress?.Report(new LoadProgress("Получение данных с сервера...", 1, 3));
            var response = await ClientInfoClient.FetchAsync(3);
            updating = await SelfUpdater.CheckAndApplyAsync(
                response.HubUpdate,
                progress,
                1,
                3,
                false);
            // When an update is being applied, the rest of the settings are left alone and the
            // finally block skips the "done" report.
            if (updating)
            {
                return true;
            }

            // Launch settings are applied only for known projects that the response lists.
            foreach (var info in KnownProjects)
            {
                if (response.Launcher != null && response.Launcher.TryGetValue(info.Key, out var projectInfo))
                {
                    SetBridgeProjectInfo(info.Key, projectInfo);
                }
            }

            // Social links change only when the response carries them, and a missing section keeps
            // the earlier links.
            if (response.Social != null)
            {
                _socialLinks = response.Social;
                _homeSection.SetSocialLinks(_socialLinks);
            }

            ApplyComingSoon();
            // A local update override takes precedence over the server's update info.
            _hubUpdate = LoadHubUpdateOverride() ?? response.HubUpdate;
            _notices = response.Notices ?? new List<HubNotice>();
            // These refreshes depend on the settings just applied. Calls that return tasks are
            // started without awaiting, so they run alongside the asset and news steps.
            CheckGameUpdates();
            CheckInstalledUpdatesAsync();
            InitAccount();
            RefreshInventoryAsync();
            RefreshPortalBalanceAsync();
            RefreshEventsAsync();

            progress?.Report(new LoadProgress("Загрузка оформления...", 2, 3));
            // The asset sync's done and total counts are shown inside step 2. For example, 4 of 10
            // files gives "Загрузка оформления... (4/10)".
            var assetProgress = new Progress<(int Done, int Total)>(p =>
                progress?.Report(new LoadProgress(
                    $"Загрузка оформления... ({p.Done}/{p.Total})", 2, 3)));
            // Rail images are reapplied only when the sync reports a change.
            if (await HubAssetsSync.EnsureUpToDateAsync(response.HubAssets, assetProgress))
            {
                ApplyNavRailImages(_currentPageKey);
            }

            progress?.Report(new LoadProgress("Загрузка новостей...", 3, 3));
            await RefreshNewsAsync();
            return false;
        }
        catch (Exception ex)
        {
            HubLog.Write("RefreshClientInfoAsync failed", ex);
        }
        finally
        {
            if (!updating)
            {
                progress?.Report(new LoadProgress("Готово", 3, 3));
            }
        }
        return false;
    }

    private async Task RefreshNewsAsync()
    {
        // A null feed keeps the previous feed on every view.
        var feed = await DalratroNewsClient.FetchAsync(_currentLocale);
        if (feed == null)
        {
            return;
        }
        _currentFeed = feed;
        _homeSection.SetFeed(feed);
        foreach (var view in _projectViews.Values)
        {
            view.SetFeed(feed);
        }
        foreach (var view in _storeViews.Values)
        {
            view.SetFeed(feed);
        }
        UpdateNotifications();
    }

    private async Task PlayAsync(string key, Action<bool> setEnabled, Action<string> setStatus)
    {
        if (!_projectInfo.TryGetValue(key, out var info))
        {
            return;
        }
        // The key set blocks a second launch of the same game while one is in progress. The
        // finally block removes the key on every exit path.
        if (!_launching.Add(key))
        {
            return;
        }
        setEnabled(false);
        try
        {
            // If preparation fails, the method returns here and the finally block re-enables the
            // button.
            if (!await PrepareLaunchAsync(setStatus))
            {
                return;
            }

            // The project info is read again after the await so that the launch uses settings
            // stored in the meantime.
            if (_projectInfo.TryGetValue(key, out var projectInfo))
            {
                info = projectInfo;
            }

            // The access check runs only for projects with a status address and an open page.
            // CanPlay is read after a forced refresh.
            if (!string.IsNullOrWhiteSpace(info.Sso?.EffectiveStatusUrl)
                && _projectViews.TryGetValue(key, out var view))
            {
                await RefreshAccessAsync(true);
                if (!view.CanPlay)
                {
                    setStatus(view.BlockedNote);
                    return;
                }
            }

            var progress = new Progress<string>(setStatus);
            _activeDownloads.Add(key);
            var transfer = new Progress<ProjectDownloadProgress>(p => UpdateDownload(key, p));

            // The last argument is false for a normal update check. The download end is recorded
            // before the integrity check.
            var result = await ProjectUpdater.EnsureUpToDateAsync(key, info, _currentLocale, progress, transfer, false);
            FinishDownload(key, Localize("Клиент актуален", "Client is up to date", "客户端已是最新"), DownloadEnd.Done);
            CheckGameUpdates();
            var (integrity, integrityDetail) = await GameIntegrity.CheckAsync(
                key,
                ProjectUpdater.ProjectDir(key),
                null,
                CancellationToken.None);
            // On a mismatch the files are brought up to date again with the force flag set and
            // checked once more. Only a second mismatch stops the launch and shows the detail.
            if (integrity == GameIntegrityStatus.Mismatch)
            {
                setStatus(Localize("Проверка файлов игры...", "Checking game files...", "正在检查游戏文件..."));
                result = await ProjectUpdater.EnsureUpToDateAsync(key, info, _currentLocale, progress, transfer, true);
                (integrity, integrityDetail) = await GameIntegrity.CheckAsync(
                    key,
                    ProjectUpdater.ProjectDir(key),
                    null,
                    CancellationToken.None);
                if (integrity == GameIntegrityStatus.Mismatch)
                {
                    setStatus(Localize("Файлы игры не прошли проверку целостности", "Game files failed the integrity check", "游戏文件完整性校验失败") + ": " + integrityDetail);
                    return;
                }
            }

            GameSsoClient.Result? session = null;
            // Projects without sign-in settings launch without a session. For the others, a failed
            // sign-in stops the launch, and the retry loops have already set the status text.
            if (info.Sso != null)
            {
                session = await AcquireGameSessionAsync(info.Sso, setStatus);
                if (session == null)
                {
                    return;
                }
            }

            var startInfo = new ProcessStartInfo(result.LauncherPath) { UseShellExecute = false };
            startInfo.ArgumentList.Add("--swf");
            startInfo.ArgumentList.Add(result.SwfPath);
            startInfo.ArgumentList.Add("--player");
            startInfo.ArgumentList.Add(result.PlayerPath);
            startInfo.ArgumentList.Add("--apiUrl");
            startInfo.ArgumentList.Add(info.ApiUrl);
            startInfo.ArgumentList.Add("--cacheDomain");
            startInfo.ArgumentList.Add(info.CacheDomain);
            startInfo.ArgumentList.Add("--appName");
            startInfo.ArgumentList.Add(info.AppName);
            startInfo.ArgumentList.Add("--runDir");
            startInfo.ArgumentList.Add(HubDataPaths.Run);
            startInfo.ArgumentList.Add("--contentMustBeEncrypted");
            startInfo.ArgumentList.Add("--lang");
            // Locale codes map to the launcher's language codes. For example "zh" gives "CH", and
            // any locale other than "ru" or "zh" gives "EN".
            startInfo.ArgumentList.Add(_currentLocale switch
            {
                "ru" => "RU",
                "zh" => "CH",
                _ => "EN",
            });
            // The changed-content flag is passed only when the update step reports changes.
            if (result.AnythingChanged)
            {
                startInfo.ArgumentList.Add("--contentChanged");
            }
            // With a session, the launcher gets a flag and a redirected standard input. The ticket
            // goes through that input, not the argument list.
            if (session != null)
            {
                startInfo.ArgumentList.Add("--sso");
                startInfo.RedirectStandardInput = true;
            }

            var launcher = Process.Start(startInfo);
            // The last launch and playtime tracking are recorded only for a process that actually
            // started.
            if (launcher != null)
            {
                HubLocalSettings.SaveLastLaunch(key);
                Playtime.TrackProcess(key, launcher, Dispatcher, true);
            }
            if (session != null && launcher != null)
            {
                // The payload is one JSON line holding the ticket, the launch key and the ticket
                // address. Closing standard input marks the end of the data for the launcher.
                var payload = JsonSerializer.Serialize(new
                {
                    ticket = session.Ticket,
                    launchKey = session.LaunchKey,
                    ticketUrl = info.Sso.TicketUrl,
                });
                await launcher.StandardInput.WriteLineAsync(payload);
                launcher.StandardInput.Close();
            }
            setStatus("");
        }
        catch (Exception ex)
        {
            // Any failure in download, check or start is logged, marked as a failed download and
            // shown with the exception message.
            HubLog.Write("launch " + key + " failed", ex);
            FinishDownload(key, Localize("Ошибка загрузки или запуска", "Download or launch failed", "下载或启动失败"), DownloadEnd.Failed);
            setStatus(Localize("Ошибка: ", "Error: ", "错误：") + ex.Message);
        }
        finally
        {
            _activeDownloads.Remove(key);
            _launching.Remove(key);
            setEnabled(true);
        }
    }

    /// <summary>Сначала получаем access token аккаунта, затем короткоживущий код запуска.</summary>
    private async Task<TResult?> RunWithGameLaunchAsync<TResult>(
        DalratroSsoInfo cfg,
        Action<string> setStatus,
        Func<string, Task<(GameSsoClient.Status Status, string? Reason, TResult? Result)>> start) where TResult : class
    {
        // Incomplete sign-in settings end the attempt with a status and no network calls.
        if (!cfg.IsComplete)
        {
            setStatus(Localize("Вход в игру не настроен (clientinfo)", "Game sign-in is not configured", "游戏登录未配置"));
            return null;
        }

        var signedIn = false;
        var refreshed = false;
        var retriedCode = false;
        // Five rounds cover one browser sign-in, one forced refresh, clearing the stored tokens,
        // and one retry of the launch code. For example: no token, so sign in; then Unauthorized,
        // so the expiry is cleared; then the game rejects the code, so a new code is requested;
        // then Ok.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            var account = _accountSso ?? HubAccount.Desktop;
            var accessToken = await GetAccountAccessTokenAsync();
            if (accessToken == null)
            {
                // A browser sign-in is attempted only once. If no token exists after it, the loop
                // ends with the generic failure.
                if (signedIn)
                {
                    break; // после входа токена не оказалось — выходим с ошибкой
                }
                setStatus(Localize("Войдите в Dalratro Hub в браузере…", "Sign in to Dalratro Hub in the browser…", "请在浏览器中登录 Dalratro Hub…"));
                var login = await DalratroAuthClient.LoginAsync(account);
                signedIn = true;
                if (login == null)
                {
                    setStatus(Localize("Вход отменён", "Sign-in cancelled", "登录已取消"));
                    return null;
                }
                StoreDalratroTokens(account, login);
                continue;
            }

            setStatus(Localize("Подключение к игре…", "Connecting to the game…", "正在连接游戏…"));
            var launch = await GameLaunchClient.GetCodeAsync(accessToken, cfg.Audience);
            switch (launch.Status)
            {
                // When a launch code is not supported, the game's own token flow takes over for
                // the rest of the sign-in.
                case GameLaunchClient.Status.Unsupported:
                    HubLog.Write("game launch: no launch code, game client sign-in");
                    return await RunWithDalratroTokenAsync(cfg, setStatus, start);
                case GameLaunchClient.Status.Unauthorized:
                    // The first Unauthorized sets the cached expiry to the Unix epoch, so the
                    // tokens count as expired on the next round. A later Unauthorized clears the
                    // stored tokens instead.
                    if (!refreshed && _dalratroTokens != null)
                    {
                        refreshed = true;
                        _dalratroTokens = _dalratroTokens with { ExpiresAtUtc = DateTimeOffset.UnixEpoch };
                    }
                    else
                    {
                        StoreDalratroTokens(account, null);
                    }
                    continue;
                case GameLaunchClient.Status.Forbidden:
                    setStatus(Localize("Вход в игру запрещён", "Access to the game is denied", "禁止进入游戏"));
                    return null;
                case GameLaunchClient.Status.Failed:
                    setStatus(Localize("Нет связи с Dalratro Hub", "Cannot reach Dalratro Hub", "无法连接 Dalratro Hub"));
                    return null;
            }

            // The game session is started with the launch code. Only Unauthorized can lead to
            // another round, and only once.
            var (status, reason, result) = await start(launch.Code!);
            switch (status)
            {
                case GameSsoClient.Status.Ok:
                    return result;
                case GameSsoClient.Status.Unauthorized:
                    if (!retriedCode)
                    {
                        retriedCode = true; // код разово одноразовый — просим новый
                        continue;
                    }
                    HubLog.Write("game launch: game refused the launch code");
                    setStatus(Localize("Не удалось войти в игру", "Could not sign in to the game", "无法登录游戏"));
                    return null;
                case GameSsoClient.Status.Blocked:
                    setStatus(Localize("Вход в игру запрещён", "Access to the game is denied", "禁止进入游戏") + (string.IsNullOrEmpty(reason) ? "" : ": " + reason));
                    return null;
                default:
                    setStatus(Localize("Игровой сервер недоступен", "Game server is unavailable", "游戏服务器不可用"));
                    return null;
            }
        }

        setStatus(Localize("Не удалось войти в игру", "Could not sign in to the game", "无法登录游戏"));
        return null;
    }

    private async Task<TResult?> RunWithDalratroTokenAsync<TResult>(
        DalratroSsoInfo cfg,
        Action<string> setStatus,
        Func<string, Task<(GameSsoClient.Status Status, string? Reason, TResult? Result)>> start) where TResult : class
    {
        if (!cfg.IsComplete)
        {
            setStatus(Localize("Вход в игру не настроен (clientinfo)", "Game sign-in is not configured", "游戏登录未配置"));
            return null;
        }

        // Up to three rounds, with one browser sign-in and one forced refresh at most.
        var interactiveDone = false;
        var refreshTried = false;
        var tokens = DalratroSessionStore.Load(cfg);
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // Expired tokens are refreshed first. When the refresh gives no tokens without a
            // reachability failure, the code falls through to the browser sign-in.
            if (tokens is { IsExpired: true } expired)
            {
                var (fresh, unreachable) = await RefreshDalratroAsync(cfg, expired);
                tokens = fresh;
                if (tokens == null && unreachable)
                {
                    // Временный сбой сети/сервера — не повод заставлять человека вводить пароль заново.
                    setStatus(Localize("Нет связи с Dalratro Hub", "Cannot reach Dalratro Hub", "无法连接 Dalratro Hub"));
                    return null;
                }
            }
            if (tokens == null)
            {
                if (interactiveDone)
                {
                    break;
                }
                setStatus(Localize("Войдите в Dalratro Hub в браузере…", "Sign in to Dalratro Hub in the browser…", "请在浏览器中登录 Dalratro Hub…"));
                tokens = await DalratroAuthClient.LoginAsync(cfg);
                interactiveDone = true;
                if (tokens == null)
                {
                    setStatus(Localize("Вход отменён", "Sign-in cancelled", "登录已取消"));
                    return null;
                }
                // The stored tokens are kept, so later launches can use DalratroSessionStore.Load
                // without a new browser sign-in.
                StoreDalratroTokens(cfg, tokens);
            }

            setStatus(Localize("Подключение к игре…", "Connecting to the game…", "正在连接游戏…"));
            var (status, reason, result) = await start(tokens.AccessToken);
            switch (status)
            {
                case GameSsoClient.Status.Ok:
                    return result;
                case GameSsoClient.Status.Unauthorized:
                    // Токен могли отозвать в обход refresh_token — попробуем обновить ещё раз.
                    if (!refreshTried)
                    {
                        refreshTried = true;
                        tokens = tokens with { ExpiresAtUtc = DateTimeOffset.UnixEpoch };
                    }
                    else
                    {
                        tokens = null;
                    }
                    // This break only leaves the switch, so the loop goes on: the first time with
                    // tokens marked expired, and after that with none.
                    break;
                case GameSsoClient.Status.Blocked:
                    setStatus(Localize("Вход в игру запрещён", "Access to the game is denied", "禁止进入游戏") + (string.IsNullOrEmpty(reason) ? "" : ": " + reason));
                    return null;
                default:
                    setStatus(Localize("Игровой сервер недоступен", "Game server is unavailable", "游戏服务器不可用"));
                    return null;
            }
        }

        setStatus(Localize("Не удалось войти в игру", "Could not sign in to the game", "无法登录游戏"));
        return null;
    }

    private async Task<GameSsoClient.Result?> AcquireGameSessionAsync(
        DalratroSsoInfo cfg,
        Action<string> setStatus)
    {
        // A ticket address is required before any sign-in, because the launcher payload sends it
        // to the game.
        if (string.IsNullOrWhiteSpace(cfg.TicketUrl))
        {
            setStatus(Localize("Вход в игру не настроен (clientinfo)", "Game sign-in is not configured", "游戏登录未配置"));
            return null;
        }
        // The session call is adapted to the tuple the retry loop expects, so the loop can act on
        // the status and return the full result.
        return await RunWithGameLaunchAsync(cfg, setStatus, async accessToken =>
        {
            var result = await GameSsoClient.StartSessionAsync(cfg, accessToken);
            return (result.Status, result.Reason, result);
        });
    }
}
