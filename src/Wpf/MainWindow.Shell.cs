/*
 * Runs the launcher window's shell logic: the nav rail, saved window placement, closing to the
 * tray, account sign-in and token refresh, per-game server access checks, and the coin and portal
 * balance displays. The signed-in state lives in _accountSso and _dalratroTokens. StoreDalratroTokens is
 * the single point that persists a token change and passes it on to the account button, portal
 * balance, friends and access checks. Every token refresh goes through RefreshDalratroAsync, which
 * merges concurrent callers that use the same issuer and client id. Access and portal balance are
 * fetched again whenever the window comes back from the tray.
 */
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Linq;
using Microsoft.Win32;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Hub.Wpf.Views;

namespace Hub.Wpf;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the nav rail from ProjectDisplayInfos as tuples of key, glyph, icon, icon size and
    /// title. In the Home section it lists only library games, under a count header and an
    /// add-games action. In other sections it puts an all-games entry first and lists every
    /// project, with null chrome texts.
    /// </summary>
    private void ApplyNavRailImages(string? selectedKey)
    {
        NavRail.SetLocale(_currentLocale);
        NavRail.SetLogo(ResourceImages.TryLoad("logo/logo.png"));
        var libraryMode = _section == HubSection.Home;
        var items = new List<(string, string, ImageSource?, double, string)>();
        if (!libraryMode)
        {
            items.Add((AllGamesKey, "☰", null, 0, Localize("Все игры", "All Games", "所有游戏")));
        }

        // The header count is _library.Count; for example, three library games give "MY GAMES ·
        // 3".
        NavRail.SetLibraryChrome(libraryMode ? Localize("МОИ ИГРЫ", "MY GAMES", "我的游戏") + " · " + _library.Count : null,
            libraryMode ? Localize("+ Добавить игры", "+ Add games", "+ 添加游戏") : null);
        items.AddRange(ProjectDisplayInfos
            .Where(p => !libraryMode || IsInLibrary(p.Key))
            .Select(p => (p.Key, p.IconGlyph, RailIcon(p), p.IconSize, p.Title)));

        NavRail.SetItems(items, selectedKey);
    }

    /// <summary>
    /// Static handle to the window; only this class can assign it.
    /// </summary>
    public static MainWindow? Instance { get; private set; }

    /// <summary>
    /// Wires a StateChanged handler that remembers the maximized state, then applies the saved
    /// normal bounds only when they still fall on the current virtual screen. When nothing is
    /// saved, or the saved state is maximized, the method returns early and the startup position
    /// stays as declared.
    /// </summary>
    private void RestoreWindowPlacement()
    {
        StateChanged += (_, _) =>
        {
            // Minimize is ignored so _wasMaximized keeps the state from before the minimize;
            // SaveWindowPlacement relies on this when the window is minimized.
            if (WindowState != WindowState.Minimized)
            {
                _wasMaximized = WindowState == WindowState.Maximized;
            }
        };

        var saved = HubLocalSettings.LoadWindowPlacement();
        if (saved is null || saved.Maximized)
        {
            return;
        }

        var virtualScreen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        // Size is raised to at least MinWidth/MinHeight, so a tiny saved size cannot shrink the
        // window below its limits.
        var wanted = new Rect(saved.Left, saved.Top, Math.Max(saved.Width, MinWidth), Math.Max(saved.Height, MinHeight));
        var visible = Rect.Intersect(virtualScreen, wanted);
        // Rejects bounds that are mostly off-screen and a top edge more than 4 units above the
        // virtual screen. For example, a 1000-wide window saved at Left = -900 on a screen
        // starting at 0 keeps only 100 visible, which is below 200, so the defaults are used.
        if (visible.IsEmpty || visible.Width < 200 || visible.Height < 100 || saved.Top < virtualScreen.Top - 4)
        {
            return;
        }

        // Manual is required; with any other startup location WPF positions the window itself and
        // ignores Left and Top.
        WindowStartupLocation = WindowStartupLocation.Manual;
        WindowState = WindowState.Normal;
        _wasMaximized = false;
        Left = wanted.Left;
        Top = wanted.Top;
        Width = wanted.Width;
        Height = wanted.Height;
    }

    /// <summary>
    /// Persists the maximized flag together with the normal bounds, so a maximized window reopens
    /// maximized and still knows where to restore to. A window minimized from the maximized state
    /// is saved as maximized through _wasMaximized.
    /// </summary>
    private void SaveWindowPlacement()
    {
        var maximized = WindowState == WindowState.Maximized ||
            (WindowState == WindowState.Minimized && _wasMaximized);
        var normal = RestoreBounds;
        // RestoreBounds is empty before the window has been shown; in that case the current
        // Left/Top/Width/Height are saved instead.
        if (normal.IsEmpty || normal.Width <= 0 || normal.Height <= 0)
        {
            normal = new Rect(Left, Top, Width, Height);
        }

        HubLocalSettings.SaveWindowPlacement(new HubLocalSettings.WindowPlacement(maximized,
            normal.Left, normal.Top, normal.Width, normal.Height));
    }

    /// <summary>
    /// Turns a user close into hiding to the tray. The close goes through only when _exiting is set
    /// by ExitHub, when the dispatcher is shutting down, or when the window is already hidden.
    /// </summary>
    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // A window that never loaded has no placement worth saving and closes normally.
        if (!IsLoaded)
        {
            return;
        }

        // Placement is saved before the exit checks, so a real exit also records it.
        SaveWindowPlacement();

        if (_exiting || Dispatcher.HasShutdownStarted || !IsVisible)
        {
            return;
        }

        e.Cancel = true;
        // Hiding is posted to run after Closing returns, because WPF does not allow changing
        // visibility while a window is closing.
        Dispatcher.BeginInvoke(new Action(() => HideToTray(showBalloon: true)));
    }

    /// <summary>
    /// Saves placement, makes sure the tray icon exists, closes the account and notification
    /// popups, then hides the window. The hint balloon appears only when showBalloon is set and
    /// TrayHintShown is still false; it is marked shown before it is displayed.
    /// </summary>
    public void HideToTray(bool showBalloon)
    {
        SaveWindowPlacement();
        EnsureTrayIcon();
        AccountPopup.IsOpen = false;
        NotifyPopup.IsOpen = false;
        Hide();
        if (showBalloon && !HubLocalSettings.TrayHintShown)
        {
            HubLocalSettings.MarkTrayHintShown();
            _trayBalloonOpensNotifications = false;
            _trayIcon.ShowBalloonTip(5000, "Dalratro Hub",
                Localize("Hub продолжает работать в трее. Двойной клик по значку — открыть, клик — меню и выход.",
                    "Hub keeps running in the tray. Double-click the icon to open it, click it for the menu and Exit.",
                    "Hub 在托盘中继续运行。双击图标打开，单击图标打开菜单或退出。"),
                System.Windows.Forms.ToolTipIcon.None);
        }
    }

    /// <summary>
    /// Shows and activates the window again, then refreshes access and portal balance, which may
    /// have gone stale while it sat in the tray. The update prompt is posted at ApplicationIdle
    /// priority, so it runs after the window has rendered.
    /// </summary>
    public void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
        // Setting Topmost on and then off brings the window in front of other windows without
        // leaving it pinned on top.
        Topmost = true;
        Topmost = false;

        // Access refresh is not forced here, so projects fetched in the last 30 seconds are
        // skipped.
        RefreshAccessAsync();
        RefreshPortalBalanceAsync();
        Dispatcher.BeginInvoke(new Action(() => MaybePromptHubUpdate(false)),
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Sets _exiting first so MainWindow_Closing lets Close go through instead of hiding to the
    /// tray. It then reports offline, disposes the tray icon if one was created, and shuts the
    /// application down.
    /// </summary>
    private void ExitHub()
    {
        _exiting = true;
        SendOfflineOnExit();
        if (_trayCreated)
        {
            DisposeTrayIcon();
        }

        Close();
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Refreshes the account session every six hours, so the tokens are rotated even when nothing
    /// else asks for an access token. The timer is never stopped; ticks do nothing while signed
    /// out.
    /// </summary>
    private void StartSessionKeepAlive()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        timer.Tick += async (_, _) =>
        {
            if (_accountSso is not null && _dalratroTokens is not null)
            {
                await RefreshDalratroAsync(_accountSso, _dalratroTokens);
            }
        };
        timer.Start();
    }

    private void InitAccount()
    {
        // Desktop account by default; a legacy client's session is used only when
        // there is no Desktop session and the legacy one is stored.
        var legacySso = KnownProjects
            .Select(p => _projectInfo.TryGetValue(p.Key, out var i) ? i.Sso : null)
            .FirstOrDefault(s => s is not null && s.IsComplete);
        // For example, with no saved Desktop session and a saved session for the first complete
        // project SSO, that client becomes the account. If neither is saved, Desktop is used, so a
        // later sign-in goes there.
        _accountSso = DalratroSessionStore.Load(HubAccount.Desktop) is null &&
                      legacySso is not null && DalratroSessionStore.Load(legacySso) is not null
            ? legacySso
            : HubAccount.Desktop;
        HubLog.Write("account: client " + (HubAccount.IsDesktop(_accountSso) ? "desktop" : "legacy"));
        _dalratroTokens = DalratroSessionStore.Load(_accountSso);
        UpdateAccountButton();
        // An expired access token is refreshed in the background, because the stored refresh token
        // may still be accepted.
        if (_accountSso is not null && _dalratroTokens is { IsExpired: true })
        {
            _ = RefreshDalratroAsync(_accountSso, _dalratroTokens);
        }

        // force skips the 30-second per-project throttle in RefreshAccessAsync.
        RefreshAccessAsync(force: true);

        // Profile sync and friends start here only for an existing session; on a first sign-in
        // StoreDalratroTokens starts them instead.
        if (_dalratroTokens is not null)
        {
            ScheduleProfileSync();
            StartFriends();
        }
    }

    /// <summary>
    /// Checks each project that has a status URL, one after another: it gets a status token,
    /// fetches the server access, stores it in _access, and pushes it to the project view and the
    /// home tile. Unless force is set, each project is fetched at most once per 30 seconds. For
    /// example, a call 10 s after the last fetch skips that project, and a call 31 s after it
    /// fetches again.
    /// </summary>
    private async Task RefreshAccessAsync(bool force = false)
    {
        foreach (var project in ProjectDisplayInfos)
        {
            if (!_projectInfo.TryGetValue(project.Key, out var cfg))
            {
                continue;
            }

            var sso = cfg.Sso;
            if (sso is null || string.IsNullOrWhiteSpace(sso.EffectiveStatusUrl))
            {
                continue;
            }

            if (!force && _accessFetchedAt.TryGetValue(project.Key, out var fetchedAt) &&
                DateTime.UtcNow - fetchedAt < TimeSpan.FromSeconds(30))
            {
                continue;
            }

            // Stamped before the awaits, so a second call that arrives during this fetch sees the
            // project as fresh and skips it.
            _accessFetchedAt[project.Key] = DateTime.UtcNow;
            var tokens = DalratroSessionStore.Load(sso);
            var url = sso.EffectiveStatusUrl;
            var statusToken = await StatusTokenAsync(sso, tokens);
            var status = await GameStatusClient.FetchAsync(url, statusToken);
            _access[project.Key] = status;
            if (_projectViews.TryGetValue(project.Key, out var view))
            {
                // A failed fetch gives a null status, which shows Unknown access and not
                // authenticated.
                view.SetAccess(status?.Access ?? ServerAccess.Unknown, status?.Authenticated ?? false);
            }

            UpdateHomeGameStatus(project);
            if (status is { Authenticated: false } && tokens is not null && !tokens.IsExpired)
            {
                // The server does not accept a session that is still alive locally:
                // revalidate it. Throttled, fire-and-forget.
                _ = RevalidateSessionAsync(sso, tokens);
            }
        }

        RefreshProfile();
    }

    /// <summary>
    /// Forces a refresh of a session the server no longer accepts, at most once per 30 minutes for
    /// each issuer and client id pair. When the refresh is rejected rather than failing in
    /// transport, the refresh path has already cleared the session, so for the account client the
    /// event page and inventory are reloaded.
    /// </summary>
    private async Task RevalidateSessionAsync(DalratroSsoInfo cfg, DalratroAuthClient.Tokens tokens)
    {
        var key = cfg.Issuer + "|" + cfg.ClientId;
        if (_revalidatedAt.TryGetValue(key, out var last) && DateTime.UtcNow - last < TimeSpan.FromMinutes(30))
        {
            return;
        }

        _revalidatedAt[key] = DateTime.UtcNow;
        var (fresh, transport) = await RefreshDalratroAsync(cfg, tokens);
        if (fresh is null && !transport && IsAccountConfig(cfg))
        {
            _eventPage?.Reload();
            RefreshInventoryAsync();
        }
    }

    /// <summary>
    /// Redraws everything that shows the signed-in name: the title-bar button, the avatar initial,
    /// every wallet panel and every project view. Without tokens it shows the login text and hides
    /// the avatar; with tokens but no nickname it shows the fallback name.
    /// </summary>
    private void UpdateAccountButton()
    {
        var name = _dalratroTokens is null
            ? Localize("Войти", "Login", "登录")
            : (string.IsNullOrEmpty(_dalratroTokens.Nickname) ? "Dalratro Hub" : _dalratroTokens.Nickname);
        AccountNameText.Text = name;
        AccountAvatar.Visibility = _dalratroTokens is null ? Visibility.Collapsed : Visibility.Visible;
        // Guarded against an empty name; for example, the nickname "wolf" gives the initial "W".
        AccountInitial.Text = name.Length > 0 ? char.ToUpperInvariant(name[0]).ToString() : "";
        foreach (var panel in _wallets.Values)
        {
            panel.Render();
        }
        foreach (var view in _projectViews.Values)
        {
            view.SetAccountName(_dalratroTokens is null ? "" : AccountName);
        }

        RefreshProfile();
        UpdateFriendsButton();
    }

    /// <summary>
    /// Created on first use and reused afterwards, so the drawer and every wallet panel share one
    /// state and its Changed event. Tokens, the portal URL and the localizer are passed as
    /// delegates, so the state always reads the current session.
    /// </summary>
    private HubCurrencyState Currency => _currencyState ??= new HubCurrencyState(
        GetAccountAccessTokenAsync, GetChibiNinjaTokenAsync, () => PortalUrl, Localize);

    private string AccountName => !string.IsNullOrEmpty(_dalratroTokens?.Nickname)
        ? _dalratroTokens!.Nickname!
        : "Dalratro Hub";

    private void InitCurrencySplit()
    {
        // H-coin (🔷) is the general amount; CalleZo gold is shown in the
        // portal-balance popup only, where the portal is already talked about.
        HCoinPlaque.Visibility = Visibility.Visible;
        GoldPlaque.Visibility = Visibility.Collapsed;
        TransferMenuItem.Visibility = Visibility.Collapsed;
        HCoinIcon.Content = CurrencyUi.Gem(16);
        // AttachWallet returns early while _currencyDrawer is null, so wallets can be attached
        // only after this point.
        _currencyDrawer = new CurrencyDrawer(CurrencyOverlay, Currency, () => AccountName, OpenExternalUrl);
        // Subscribed before the first ShowHCoin, so later balance changes also update the plaque.
        Currency.Changed += ShowHCoin;
        ShowHCoin();
    }

    /// <summary>
    /// Redraws the coin amount and its tooltips, and rebuilds the popup when it is open so its
    /// numbers follow the same state.
    /// </summary>
    private void ShowHCoin()
    {
        HCoinText.Text = HubCurrencyState.Format(Currency.HCoin);
        HCoinAmountButton.ToolTip = Localize("Общий кошелёк Dalratro", "Dalratro wallet", "Dalratro 通用钱包");
        HCoinTopUpButton.ToolTip = Localize("Пополнить H-coin", "Top up H-coin", "充值 H-coin");
        if (HCoinPopup.IsOpen)
        {
            BuildHCoinPopup();
        }

        RefreshProfile();
    }

    /// <summary>
    /// Fetches client info again to pick up the current top-up setting, then acts on the
    /// HCoinTopUpKey link. "hub" opens the in-app top-up, "soon" opens the coming-soon view, an
    /// absolute https link opens externally, and anything else opens the fixed coupons page. If the
    /// fetch fails, the previously known links are used.
    /// </summary>
    private async void OpenCurrencyTopUp()
    {
        HCoinPopup.IsOpen = false;
        try
        {
            var info = await ClientInfoClient.FetchAsync(3);
            if (info.Social is not null)
            {
                _socialLinks = info.Social;
                _homeSection.SetSocialLinks(_socialLinks);
            }
        }
        catch
        {
            // Socials are optional for this button; fall through to defaults.
        }

        // A missing key gives an empty link, which ends in the fixed coupons page.
        var link = _socialLinks.TryGetValue(HCoinTopUpKey, out var value) ? value.Trim() : "";
        if (link.Equals("hub", StringComparison.OrdinalIgnoreCase))
        {
            _currencyDrawer?.OpenTopUp();
        }
        else if (link.Equals("soon", StringComparison.OrdinalIgnoreCase))
        {
            _currencyDrawer?.OpenTopUpSoon();
        }
        else
        {
            // Only absolute https links are used; for example, an http link or a relative path
            // falls back to the coupons page.
            OpenExternalUrl(Uri.TryCreate(link, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
                ? link
                : "https://wallet-site.example/coupons");
        }
    }

    private void HCoinAmountButton_Click(object sender, RoutedEventArgs e)
    {
        // The popup is rebuilt each time it opens, so it shows the current balances.
        if (HCoinPopup.IsOpen)
        {
            HCoinPopup.IsOpen = false;
        }
        else
        {
            BuildHCoinPopup();
            HCoinPopup.IsOpen = true;
        }
    }

    private void HCoinTopUpButton_Click(object sender, RoutedEventArgs e) => OpenCurrencyTopUp();

    /// <summary>
    /// Clears and refills the popup with the coin total, portal gold, silver only when it has a
    /// value, a note on exchange rules, the top-up button and a history link. Amounts are formatted
    /// by HubCurrencyState.Format, and null amounts are passed to it unchanged.
    /// </summary>
    private void BuildHCoinPopup()
    {
        Panel body = HCoinPopupBody;
        body.Children.Clear();
        var t = new CurrencyText(_currentLocale);
        body.Children.Add(CurrencyUi.Label(t.L("ОБЩИЙ КОШЕЛЁК DALRATRO", "DALRATRO WALLET", "DALRATRO 通用钱包")));
        body.Children.Add(Line(CurrencyUi.Gem(16), "H-coin", Currency.HCoin));
        body.Children.Add(CurrencyUi.Separator());

        body.Children.Add(CurrencyUi.Label(t.L("ПОРТАЛ CALLEZO", "CALLEZO PORTAL", "CALLEZO 门户")));
        body.Children.Add(Line(CurrencyUi.Coin(20),
            t.L("Феникс — золото на портале", "Phoenix — gold on the portal", "凤凰 — 门户金币"), Currency.PortalGold));
        if (Currency.PortalSilver.HasValue)
        {
            body.Children.Add(Line(StoreUi.SilverCoin(18), t.L("Серебро за события", "Silver from events", "活动银币"),
                Currency.PortalSilver));
        }
        body.Children.Add(CurrencyUi.Fine(t.L(
            "Валюту игры покупают за H-coin на странице игры. Обратно в H-coin она не меняется, золото портала — только для CalleZo.",
            "Game currency is bought with H-coin on the game page. It can't be exchanged back to H-coin; portal gold is for CalleZo only.",
            "游戏货币在游戏页面用 H-coin 购买，不能换回 H-coin；门户金币仅限 CalleZo。")));

        var topUp = GameWalletPanel.MainButton(t.L("Пополнить H-coin", "Top up H-coin", "充值 H-coin"),
            OpenCurrencyTopUp);
        // The _rebornShell layout restyles the top-up button with its play-button style, height
        // and font size.
        if (_rebornShell)
        {
            topUp.Style = (Style)FindResource("RebornPlayButtonStyle");
            topUp.Height = 40;
            topUp.FontSize = 14;
        }

        body.Children.Add(topUp);
        var site = new Button
        {
            Style = (Style)FindResource("WalletLinkStyle"),
            Content = t.L("История операций ↗", "Transaction history ↗", "交易记录 ↗"),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        site.Click += (_, _) => OpenExternalUrl("https://wallet-site.example/coupons");
        body.Children.Add(site);

        // Each row docks the amount to the right before adding the icon and the label. DockPanel
        // lays out children in order, and the last child fills the remaining space.
        DockPanel Line(FrameworkElement icon, string label, long? amount)
        {
            var row = new DockPanel();
            var value = CurrencyUi.Plain(HubCurrencyState.Format(amount), 13, Brushes.White, FontWeights.Bold);
            DockPanel.SetDock(value, Dock.Right);
            row.Children.Add(value);
            icon.Margin = new Thickness(0, 0, 8, 0);
            row.Children.Add(icon);
            row.Children.Add(CurrencyUi.Plain(label, 13));
            return row;
        }
    }

    /// <summary>
    /// Gives a project view its own wallet panel only when the split is on, the project has a
    /// wallet, and the drawer exists. Buy, transfer and top-up requests go to the shared drawer.
    /// The panel is stored in _wallets under the project key, replacing any earlier panel, so
    /// UpdateAccountButton can render it again.
    /// </summary>
    private void AttachWallet(string key, ProjectView view)
    {
        if (!CurrencySplit || !HubCurrencyState.HasWallet(key) || _currencyDrawer is null)
        {
            return;
        }

        // Copied to a local so the handlers keep the drawer instance that exists now.
        var drawer = _currencyDrawer;
        var panel = new GameWalletPanel(key, Currency, () => AccountName);
        panel.SetLocale(_currentLocale);
        panel.BuyRequested += (amount, _) => drawer.OpenBuy(key, amount);
        panel.TransferRequested += drawer.OpenTransfer;
        panel.TopUpRequested += OpenCurrencyTopUp;
        panel.SiteRequested += () => OpenExternalUrl("https://wallet-site.example/coupons");
        _wallets[key] = panel;
        view.AttachWallet(panel);
    }

    private void UpdateTitleBarTexts()
    {
        SettingsButton.ToolTip = Localize("Настройки", "Settings", "设置");
        DownloadsButton.ToolTip = Localize("Загрузки", "Downloads", "下载");
        UpdateDownloadsLabel();
        MaximizeButton.ToolTip = Localize("Развернуть / восстановить", "Maximize / restore", "最大化 / 还原");
        if (_currentLocale is "ru" or "en" or "zh")
            (_currentLocale switch { "en" => LangEn, "zh" => LangZh, _ => LangRu }).IsChecked = true;
    }

    /// <summary>
    /// Applies the localized texts of the account menu and the title bar again, fills in the
    /// account name and initial, and redraws the portal balance.
    /// </summary>
    private void UpdateAccountPopupTexts()
    {
        TransferMenuItem.Content = Localize("Перевод в игру", "Transfer to game", "转到游戏");
        ProfileMenuItem.Content = Localize("Мой профиль", "My profile", "我的资料");
        InventoryMenuItem.Content = Localize("Инвентарь", "Inventory", "背包");
        WalletMenuItem.Content = Localize("Кошелёк H-coin", "H-coin wallet", "H-coin 钱包");
        SettingsMenuItem.Content = Localize("Настройки", "Settings", "设置");
        UpdateTitleBarTexts();
        AboutMenuItem.Content = Localize("О приложении", "About", "关于");
        SiteMenuItem.Content = Localize("Аккаунт на сайте Dalratro ↗", "Dalratro account on the website ↗", "Dalratro 网站账号 ↗");
        LogoutMenuItem.Content = Localize("Выйти", "Log out", "退出");

        AccountIdText.Text = Localize("Аккаунт Dalratro Hub", "Dalratro Hub account", "Dalratro Hub 账号");
        AccountMenuName.Text = AccountName;
        AccountMenuInitial.Text = AccountName.Length > 0 ? char.ToUpperInvariant(AccountName[0]).ToString() : "";
        ShowPortalBalance();
    }

    /// <summary>
    /// Reads the "Portal" link from the social links. A blank or missing link gives null, which
    /// makes RefreshPortalBalanceAsync skip the fetch.
    /// </summary>
    private string? PortalUrl =>
        _socialLinks.TryGetValue("Portal", out var u) && !string.IsNullOrWhiteSpace(u) ? u : null;

    /// <summary>
    /// A signed-out user sees no balance even when an older one is still cached. Gold and silver
    /// appear only for a registered portal account and use ru-RU digit grouping, so 1234567 is
    /// shown with a space between the groups.
    /// </summary>
    private void ShowPortalBalance()
    {
        var balance = _dalratroTokens is null ? null : _portalBalance;
        var hasGold = balance?.Registered == true && balance.Gold.HasValue;
        TopUpText.Text = balance?.Registered == true && balance.Gold is { } gold
            ? gold.ToString("N0", CultureInfo.GetCultureInfo("ru-RU"))
            : Localize("Пополнение", "Top up", "充值");
        GoldAmountButton.ToolTip = hasGold
            ? Localize("Золото портала — открыть магазин", "Portal gold — open the store", "门户金币 — 打开商店")
            : Localize("Пополнить баланс портала", "Top up the portal balance", "充值门户余额");
        TopUpButton.ToolTip = Localize("Пополнить золото", "Top up gold", "充值金币");
        // The top-up button and its divider appear only next to a known gold amount; otherwise the
        // amount button itself shows the top-up text.
        TopUpButton.Visibility = TopUpDivider.Visibility = hasGold ? Visibility.Visible : Visibility.Collapsed;

        var silver = balance?.Registered == true
            ? balance.Wallets.FirstOrDefault(w => w.Code == "silver")?.Balance
            : null;
        SilverText.Text = silver?.ToString("N0", CultureInfo.GetCultureInfo("ru-RU")) ?? "";
        SilverPlaque.Visibility = silver.HasValue ? Visibility.Visible : Visibility.Collapsed;
        SilverPill.ToolTip = Localize(
            "Серебро портала — выдаётся за события, тратится в магазине",
            "Portal silver — earned in events, spent in the store",
            "门户银币——通过活动获得，可在商店使用");

        var text = balance?.Registered == true
            ? string.Join("\n", balance.Wallets.Select(w =>
                $"{StoreView.WalletName(w.Code, w.Name, _currentLocale)}: {w.Balance:N0}"))
            : "";
        AccountBalanceText.Text = text == "" ? "" : Localize("Баланс портала", "Portal balance", "门户余额") + "\n" + text;
        // With the currency split on, this text list stays hidden and the values go to the shared
        // currency state instead.
        AccountBalanceText.Visibility = text == "" || CurrencySplit
            ? Visibility.Collapsed
            : Visibility.Visible;

        if (CurrencySplit)
        {
            Currency.SetPortal(_dalratroTokens is not null,
                balance?.Registered == true ? balance.Gold : null, silver);
        }
    }

    /// <summary>
    /// Gets the portal token and URL, fetches the balance, shows it, and then refreshes the shared
    /// wallet when the split is on.
    /// </summary>
    private async Task RefreshPortalBalanceAsync()
    {
        var token = await GetChibiNinjaTokenAsync();
        var url = PortalUrl;
        var balance = token is null || url is null ? null : await PortalClient.FetchBalanceAsync(url, token);
        // When a token exists but the fetch fails, the last known balance is kept. With no token
        // the balance is cleared, so signing out empties it.
        if (balance is not null || token is null)
        {
            _portalBalance = balance;
        }

        ShowPortalBalance();
        if (CurrencySplit)
        {
            await Currency.RefreshWalletAsync();
        }
    }

    /// <summary>
    /// Returns the current access token and refreshes it first when it has expired. It returns null
    /// when signed out or when the refresh yields no tokens.
    /// </summary>
    private async Task<string?> GetAccountAccessTokenAsync()
    {
        if (_accountSso is null || _dalratroTokens is null)
        {
            return null;
        }

        return _dalratroTokens.IsExpired
            ? (await RefreshDalratroAsync(_accountSso, _dalratroTokens)).Tokens?.AccessToken
            : _dalratroTokens.AccessToken;
    }

    private string Localize(string ru, string en, string zh) => HubText.Pick(_currentLocale, ru, en, zh);

    /// <summary>
    /// Matches by issuer and client id, the same pair used as the key for merging refreshes and for
    /// throttling revalidation.
    /// </summary>
    private bool IsAccountConfig(DalratroSsoInfo cfg) =>
        _accountSso is not null && cfg.Issuer == _accountSso.Issuer && cfg.ClientId == _accountSso.ClientId;

    /// <summary>
    /// Saves or clears the stored tokens for a config; only for the account client does it also
    /// update the in-memory session and the UI that depends on it. A sign-out forgets the server
    /// profile, stops friends with the previous tokens and switches a legacy account back to
    /// Desktop. A first sign-in starts profile sync and friends. Access is checked again with force
    /// in every case.
    /// </summary>
    private void StoreDalratroTokens(DalratroSsoInfo cfg, DalratroAuthClient.Tokens? tokens)
    {
        if (tokens is null)
        {
            DalratroSessionStore.Clear(cfg);
        }
        else
        {
            DalratroSessionStore.Save(cfg, tokens);
        }

        if (IsAccountConfig(cfg))
        {
            // Computed before _dalratroTokens is overwritten, so a token rotation on an already
            // signed-in session does not restart sync or friends.
            var wasSignedOut = _dalratroTokens is null && tokens is not null;
            var previous = _dalratroTokens;
            _dalratroTokens = tokens;
            UpdateAccountButton();
            _ = RefreshPortalBalanceAsync();
            if (tokens is null)
            {
                // The account session went away: forget the server profile, stop
                // friends and fall back to the Desktop client.
                _serverProfile = null;
                if (previous is not null)
                {
                    StopFriends(previous);
                }

                if (!HubAccount.IsDesktop(cfg))
                {
                    _accountSso = HubAccount.Desktop;
                }
            }
            else if (wasSignedOut)
            {
                ScheduleProfileSync();
                StartFriends();
            }
        }

        RefreshAccessAsync(force: true);
    }

    // Two tasks refreshing the same single-use refresh token at once would both fail
    // (whichever loses the race clears a valid session), so concurrent callers
    // coalesce onto one in-flight refresh. Also closes the cross-process gap: if
    // another Hub instance already rotated the token, adopt its session instead of
    // burning the refresh token ourselves.
    private Task<(DalratroAuthClient.Tokens? Tokens, bool Transport)> RefreshDalratroAsync(
        DalratroSsoInfo cfg, DalratroAuthClient.Tokens tokens)
    {
        // For example, a keep-alive tick and GetAccountAccessTokenAsync refreshing the same client
        // at the same moment both receive the same task.
        var key = cfg.Issuer + "|" + cfg.ClientId;
        // A completed entry is replaced, so each refresh after the previous one has finished sends
        // a new request.
        if (_refreshes.TryGetValue(key, out var inflight) && !inflight.IsCompleted)
        {
            return inflight;
        }

        var task = RefreshDalratroCoreAsync(cfg, tokens);
        _refreshes[key] = task;
        return task;
    }

    /// <summary>
    /// Reads the stored session first. If it holds a different refresh token, the session was
    /// already rotated: a live one is returned without a network call, and an expired one becomes
    /// the token to refresh.
    /// </summary>
    private async Task<(DalratroAuthClient.Tokens? Tokens, bool Transport)> RefreshDalratroCoreAsync(
        DalratroSsoInfo cfg, DalratroAuthClient.Tokens tokens)
    {
        var latest = DalratroSessionStore.Load(cfg);
        if (latest is not null && !string.IsNullOrEmpty(latest.RefreshToken) &&
            latest.RefreshToken != tokens.RefreshToken)
        {
            if (!latest.IsExpired)
            {
                return (latest, false);
            }

            tokens = latest;
        }

        // A session with no refresh token cannot be renewed, so it is cleared and (null, false) is
        // returned, which RevalidateSessionAsync treats as a rejection.
        if (string.IsNullOrEmpty(tokens.RefreshToken))
        {
            StoreDalratroTokens(cfg, null);
            return (null, false);
        }

        var (fresh, transport) = await DalratroAuthClient.RefreshAsync(cfg, tokens);
        if (fresh is not null)
        {
            StoreDalratroTokens(cfg, fresh);
        }
        else if (!transport)
        {
            // The server rejected the refresh token: this session is dead everywhere.
            StoreDalratroTokens(cfg, null);
        }
        // Transport failure (offline/timeout): keep the session so a later attempt
        // can succeed — the server still holds the refresh token.

        return (fresh, transport);
    }
}
