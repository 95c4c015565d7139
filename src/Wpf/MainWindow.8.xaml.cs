/*
 * Main window of a desktop hub that lists game projects, shows news, events, a store and an
 * inventory, manages one shared account sign-in, and launches games. The static catalogue
 * ProjectDisplayInfos fixes project order, nav rail items and page positions, while
 * RefreshClientInfoAsync fills _projectInfo from the server; until then, access checks, sign-in
 * and Play do nothing for any project. Navigation goes through the Show* methods, which set
 * _section and the filter, then call SwitchPage to slide the new page in vertically. Tokens live
 * in DalratroSessionStore per provider, and every change passes through StoreDalratroTokens, which
 * updates the account button, balance and access. A five-minute timer, window reactivation and
 * sign-in changes trigger the background refreshes of access, balances and inventory.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Hub.Wpf.Views;

namespace Hub.Wpf;

public partial class MainWindow : Window
{
    /// <summary>
    /// Sentinel key for the "all games" nav item and for the section filter that matches
    /// everything. It never equals a project Key, so PageOrder maps it to 1 and ServerInFilter and
    /// the store, inventory and event filters treat it as match-all.
    /// </summary>
    private const string AllGamesKey = "__allgames__";
    /// <summary>
    /// Fallback background and hero image, used wherever a project-specific image fails to load.
    /// </summary>
    private const string HubBackgroundPath = "background/hub/bg.jpg";
    /// <summary>
    /// Order matters here. PageOrder uses the array index, so the first project gets page order 2
    /// and the second gets 3. The nav rail lists projects in this order, and InitAccount takes the
    /// account configuration from the first project whose SSO settings are complete. EventsServer
    /// links a project to event server codes in ServerInFilter. A true comingSoon flag stays in
    /// force until the server supplies complete sign-in for the project and clears the flag (see
    /// IsComingSoon).
    /// </summary>
    private static readonly ProjectDisplayInfo[] ProjectDisplayInfos =
    [
        new(
            "Fenix",
            ProjectKind.Flash,
            "Феникс",
            "Ф",
            "background/projects/Fenix/hero.jpg",
            "background/projects/Fenix/bg.jpg",
            "Феникс — возрождённый сервер ChibiNinja: классический мир на новом сервере, вход через аккаунт Dalratro Hub.",
            "Phoenix — the reborn ChibiNinja server: the classic world on a new server, sign in with your Dalratro Hub account.",
            "凤凰 —— 重生的 ChibiNinja 服务器：经典世界来到新服务器，使用 Dalratro Hub 账号登录。",
            comingSoon: false,
            icon: "icons/projects/fenix.png",
            iconSize: 48,
            eventsServer: "chibininja",
            portalServer: "fenix"),
        new(
            "NinjaWars",
            ProjectKind.Web,
            "NinjaWars",
            "NW",
            "background/projects/NinjaWars/hero.jpg",
            "background/projects/NinjaWars/bg.jpg",
            "Отдельная игра во вселенной ChibiNinja. Скоро здесь.",
            "A separate game in the ChibiNinja universe. Coming soon.",
            "ChibiNinja 世界观下的独立游戏。敬请期待。",
            comingSoon: true,
            icon: "icons/projects/ninjawars.png",
            iconSize: 38,
            eventsServer: "ninjawars",
            portalServer: null),
    ];

    /// <summary>
    /// Holds null on the home page, AllGamesKey on the all-games page, or a project key. Only
    /// home-section pages set it, and SectionFilter carries it into the other sections.
    /// </summary>
    private string _currentPageKey;
    private Views.AllGamesView? _allGamesView;

    /// <summary>
    /// Server-side launcher data keyed by project Key, written only by RefreshClientInfoAsync. It
    /// is empty before that call succeeds.
    /// </summary>
    private readonly Dictionary<string, LauncherProjectInfo> _projectInfo = new();
    /// <summary>
    /// Links keyed by name: the sidebar keys plus "Portal" and "TopUp". The whole dictionary is
    /// replaced when the server response includes it.
    /// </summary>
    private Dictionary<string, string> _socialLinks = new();
    private NewsFeed _currentFeed = new();
    /// <summary>
    /// Starts at "ru" and is replaced in the constructor by the saved locale. Localize treats any
    /// value other than "en" or "zh" as Russian.
    /// </summary>
    private string _currentLocale = "ru";
    private readonly NewsSection _homeSection = new();
    /// <summary>
    /// Project pages are created on first visit and then reused, so their status and button state
    /// survive navigation. ApplyComingSoon and locale changes update every cached view.
    /// </summary>
    private readonly Dictionary<string, ProjectView> _projectViews = new();
    /// <summary>
    /// Each tick refreshes inventory, server access and portal balances. The returned tasks are
    /// discarded.
    /// </summary>
    private readonly DispatcherTimer _inventoryTimer = new() { Interval = TimeSpan.FromMinutes(5) };

    /// <summary>
    /// Decides how NavRail_PageSelected routes a rail click. In Events, Store and Inventory, a rail
    /// click changes the filter instead of leaving the section.
    /// </summary>
    private HubSection _section = HubSection.Home;
    /// <summary>
    /// Filter shared by the Events, Store and Inventory sections: a project key or AllGamesKey.
    /// </summary>
    private string _eventsFilter = AllGamesKey;
    private InventoryView? _inventoryView;
    private StoreView? _storeView;
    /// <summary>
    /// Count shown in brackets on the inventory tab. It is updated through
    /// InventoryView.AvailableChanged.
    /// </summary>
    private int _inventoryAvailable;
    private NewsSection? _eventsSection;
    private EventPageView? _eventPage;
    /// <summary>
    /// Latest event list from the server. OpenEvent looks up summaries here by code.
    /// </summary>
    private List<EventSummary> _events = [];
    /// <summary>
    /// Joined key fields of the last applied list, so the feed is rebuilt only when something
    /// visible changed.
    /// </summary>
    private string _eventsSignature = "";
    /// <summary>
    /// Task of the current event load. RefreshEventsAsync returns it while it runs, so overlapping
    /// calls share one request.
    /// </summary>
    private Task? _eventsLoading;
    /// <summary>
    /// Configuration of the account provider. Null means sign-in is unavailable, and the account
    /// button then shows a notice.
    /// </summary>
    private DalratroSsoInfo? _accountSso;
    /// <summary>
    /// In-memory tokens for _accountSso. Null means signed out. The account button, balance display
    /// and event loading read them.
    /// </summary>
    private DalratroAuthClient.Tokens? _dalratroTokens;
    private PortalBalance? _portalBalance;
    /// <summary>
    /// Last fetched server status per project. A null value means the fetch returned nothing, which
    /// views show as Unknown access.
    /// </summary>
    private readonly Dictionary<string, GameStatus?> _access = new();
    /// <summary>
    /// Time of the last access fetch per project, used by the 30-second throttle in
    /// RefreshAccessAsync.
    /// </summary>
    private readonly Dictionary<string, DateTime> _accessFetchedAt = new();
    /// <summary>
    /// Time of the last revalidation per provider key "Issuer|ClientId", used by the 30-minute
    /// throttle.
    /// </summary>
    private readonly Dictionary<string, DateTime> _revalidatedAt = new();
    /// <summary>
    /// In-flight refresh tasks per provider key. Completed entries stay in the dictionary and are
    /// replaced by the next refresh.
    /// </summary>
    private readonly Dictionary<string, Task<(DalratroAuthClient.Tokens? Tokens, bool ProviderDown)>> _refreshes = new();
    /// <summary>
    /// Sidebar buttons paired with their link keys, kept so tooltips can be re-localized.
    /// </summary>
    private readonly List<(Button Button, string Key)> _socialButtons = [];

    public MainWindow()
    {
        InitializeComponent();
        // Corner rounding is applied at SourceInitialized, once the native window handle exists.
        SourceInitialized += (_, _) => WindowCornerHelper.EnableRoundedCorners(this);
        BackgroundImage.Source = ResourceImages.TryLoad(HubBackgroundPath);
        TopUpCoinImage.Source = ResourceImages.TryLoad("icons/coin.png");
        ApplyNavRailImages();
        BuildSocialSidebar();

        // Язык читается до отметки переключателя: обработчик увидит тот же язык и ничего не сделает.
        _currentLocale = HubLocalSettings.LoadLocale(_currentLocale);
        (_currentLocale switch { "en" => LangEn, "zh" => LangZh, _ => LangRu }).IsChecked = true;
        // The home section gets the locale before ShowHome puts it on screen.
        _homeSection.SetLocale(_currentLocale);
        UpdateAccountButton();

        UpdateSectionTabs();
        // This is the first SwitchPage call. _pageShown is still false, so the page appears
        // without animation.
        ShowHome();

        // Refreshes run on the UI thread because DispatcherTimer ticks on the dispatcher.
        _inventoryTimer.Tick += (_, _) =>
        {
            RefreshInventoryAsync();
            RefreshAccessAsync();
            RefreshPortalBalanceAsync();
        };
        _inventoryTimer.Start();

        // Exposes this window statically. The assignment happens only after the constructor has
        // built the rest of the UI.
        Instance = this;
        Closing += MainWindow_Closing;
        // When the OS session ends, _exiting lets MainWindow_Closing allow the close without
        // showing the choice dialog.
        Application.Current.SessionEnding += (_, _) => _exiting = true;
        StartSessionKeepAlive();
    }

    /// <summary>
    /// Rebuilds the whole rail list. The all-games entry comes first, with a glyph and no image,
    /// followed by each project's icon or glyph. The rebuild runs again after a locale change,
    /// because tooltips are localized, and after an asset sync, because icon files may have
    /// changed. selectedKey keeps the current highlight.
    /// </summary>
    private void ApplyNavRailImages(string? selectedKey = null)
    {
        NavRail.SetLogo(ResourceImages.TryLoad("logo/logo.png"));
        var items = new List<(string Key, string Glyph, ImageSource? Image, double ImageSize, string Tooltip)>
        {
            (AllGamesKey, "☰", null, 0, Localize("Все игры", "All Games", "所有游戏")),
        };
        items.AddRange(ProjectDisplayInfos.Select(p =>
            (p.Key, p.IconGlyph, (ImageSource?)(p.IconImagePath != null ? ResourceImages.TryLoad(p.IconImagePath) : null),
                p.IconSize, p.Title)));
        NavRail.SetItems(items, selectedKey);
    }

    public static MainWindow? Instance { get; private set; }

    /// <summary>
    /// Once true, MainWindow_Closing stops intercepting closes.
    /// </summary>
    private bool _exiting;
    private System.Windows.Forms.NotifyIcon? _trayIcon;
    /// <summary>
    /// Mirrors whether _trayIcon exists. DisposeTrayIcon resets it.
    /// </summary>
    private bool _trayCreated;
    /// <summary>
    /// Limits the tray balloon to one display per run.
    /// </summary>
    private bool _trayBalloonShown;

    /// <summary>
    /// Any close that is not an exit or shutdown is cancelled and replaced by a choice dialog. A
    /// cancelled dialog leaves the window open. The chosen action is saved and preselected next
    /// time. Both outcomes are deferred with BeginInvoke because WPF throws if Close or Hide is
    /// called while the window is still inside its Closing event.
    /// </summary>
    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_exiting || Dispatcher.HasShutdownStarted)
        {
            return;
        }

        e.Cancel = true;
        var dialog = new CloseChoiceWindow(Localize, HubLocalSettings.CloseAction) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        HubLocalSettings.SaveCloseAction(dialog.Choice);
        // Only the exact value "exit" quits. Any other choice hides the window to the tray.
        if (dialog.Choice == "exit")
        {
            Dispatcher.BeginInvoke(ExitHub);
        }
        else
        {
            Dispatcher.BeginInvoke(() => HideToTray(true));
        }
    }

    /// <summary>
    /// Creates the icon or refreshes its texts, closes the account popup so it does not float
    /// without its window, then hides the window. The balloon asks the shell to show itself for
    /// 3000 ms.
    /// </summary>
    public void HideToTray(bool showBalloon)
    {
        EnsureTrayIcon();
        AccountPopup.IsOpen = false;
        Hide();
        if (showBalloon && !_trayBalloonShown)
        {
            _trayBalloonShown = true;
            _trayIcon!.ShowBalloonTip(3000, "Dalratro Hub",
                Localize("Hub работает в трее. Двойной клик по значку — открыть.",
                    "Hub keeps running in the tray. Double-click the icon to open it.",
                    "Hub 在托盘中运行。双击图标即可打开。"),
                System.Windows.Forms.ToolTipIcon.None);
        }
    }

    /// <summary>
    /// Restores a minimized window and activates it. Toggling Topmost to true and back to false
    /// brings the window to the front without leaving it pinned on top. Access and balance are
    /// refreshed because they may be stale after time in the tray, and access is still subject to
    /// its 30-second throttle.
    /// </summary>
    public void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
        Topmost = true;
        Topmost = false;
        _ = RefreshAccessAsync();
        _ = RefreshPortalBalanceAsync();
    }

    /// <summary>
    /// _exiting is set before Close so the Closing handler lets the close through. The tray icon is
    /// disposed before Shutdown so it does not linger in the notification area.
    /// </summary>
    private void ExitHub()
    {
        _exiting = true;
        if (_trayCreated)
        {
            DisposeTrayIcon();
        }

        Close();
        Application.Current.Shutdown();
    }

    // Явное Dispose убирает значок из трея до завершения приложения.
    private void DisposeTrayIcon()
    {
        _trayIcon?.Dispose();
        _trayIcon = null;
        _trayCreated = false;
    }

    /// <summary>
    /// Idempotent: later calls only re-localize the menu. The icon is taken from the running
    /// executable when its path is known. Both menu items are created with empty text and filled in
    /// by UpdateTrayTexts, which addresses them by index: 0 opens the window, 1 exits.
    /// </summary>
    private void EnsureTrayIcon()
    {
        if (_trayIcon != null)
        {
            UpdateTrayTexts();
            return;
        }

        var processPath = Environment.ProcessPath;
        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = processPath != null ? System.Drawing.Icon.ExtractAssociatedIcon(processPath) : null,
            Text = "Dalratro Hub",
            Visible = true,
            ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(),
        };
        _trayIcon.DoubleClick += (_, _) => ShowFromTray();
        _trayIcon.ContextMenuStrip.Items.Add("", null, (_, _) => ShowFromTray());
        _trayIcon.ContextMenuStrip.Items.Add("", null, (_, _) => ExitHub());
        _trayCreated = true;
        UpdateTrayTexts();
        Closed += (_, _) => _trayIcon?.Dispose();
    }

    /// <summary>
    /// Depends on the item order set in EnsureTrayIcon. Returns early when no tray menu exists yet.
    /// </summary>
    private void UpdateTrayTexts()
    {
        var menu = _trayIcon?.ContextMenuStrip;
        if (menu == null)
        {
            return;
        }

        menu.Items[0].Text = Localize("Открыть Dalratro Hub", "Open Dalratro Hub", "打开 Dalratro Hub");
        menu.Items[1].Text = Localize("Выйти", "Exit", "退出");
    }

    // Пока Hub открыт, сессия аккаунта освежается раз в 6 часов.
    private void StartSessionKeepAlive()
    {
        // The timer is local and is never stopped, so it ticks for the life of the process. Each
        // tick goes through RefreshDalratroAsync and so joins any refresh already running for this
        // provider.
        var keepAlive = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        keepAlive.Tick += async (_, _) =>
        {
            if (_accountSso != null && _dalratroTokens != null)
            {
                await RefreshDalratroAsync(_accountSso, _dalratroTokens);
            }
        };
        keepAlive.Start();
    }

    // Первый проект с настроенным SSO задаёт вход в аккаунт Dalratro Hub для всего хаба.
    private void InitAccount()
    {
        // Walks the catalogue in order. With the current catalogue, the first project is checked
        // before the second, and projects missing from _projectInfo yield null.
        _accountSso = ProjectDisplayInfos
            .Select(p => _projectInfo.TryGetValue(p.Key, out var info) ? info.Sso : null)
            .FirstOrDefault(s => s is { IsComplete: true });

        // The account session is read from disk, so a sign-in from an earlier run is restored
        // without the browser.
        _dalratroTokens = _accountSso != null ? DalratroSessionStore.Load(_accountSso) : null;

        // The button is updated before any refresh, so a stored nickname shows immediately even
        // while an expired session is being renewed.
        UpdateAccountButton();
        if (_accountSso != null && _dalratroTokens is { IsExpired: true })
        {
            _ = RefreshDalratroAsync(_accountSso, _dalratroTokens);
        }

        // Forced so the first status check ignores the 30-second throttle.
        _ = RefreshAccessAsync(force: true);
    }

    // Галочка и кнопки проектов зависят от статуса конкретного игрового сервера: у разных
    // серверов один access-токен Dalratro Hub получает разные статусы. Повторный опрос — не чаще раза в 30 секунд.
    private async Task RefreshAccessAsync(bool force = false)
    {
        foreach (var info in ProjectDisplayInfos)
        {
            if (!_projectInfo.TryGetValue(info.Key, out var projectInfo) ||
                projectInfo.Sso is not { } cfg || string.IsNullOrWhiteSpace(cfg.StatusUrl))
            {
                continue;
            }

            if (!force && _accessFetchedAt.TryGetValue(info.Key, out var fetchedAt) &&
                DateTime.UtcNow - fetchedAt < TimeSpan.FromSeconds(30))
            {
                continue;
            }

            _accessFetchedAt[info.Key] = DateTime.UtcNow;
            // Tokens are read from the store for each project's own config, not from _dalratroTokens,
            // so every server is checked with its own session.
            var tokens = DalratroSessionStore.Load(cfg);
            // An expired token is not sent, so the server answers as for an anonymous visitor.
            var status = await GameStatusClient.FetchAsync(
                cfg.StatusUrl, tokens is { IsExpired: false } ? tokens.AccessToken : null);
            _access[info.Key] = status;
            if (_projectViews.TryGetValue(info.Key, out var projectView))
            {
                // A null status is shown as Unknown access and not signed in.
                projectView.SetAccess(status?.Access ?? ServerAccess.Unknown,
                    status?.Authenticated ?? false);
            }

            // Сервер отверг токен, хотя срок его не истёк: возможно, сессия отозвана.
            // Проверяем её через провайдера (см. RevalidateSessionAsync).
            if (status is { Authenticated: false } && tokens is { IsExpired: false })
            {
                _ = RevalidateSessionAsync(cfg, tokens);
            }
        }
    }

    // Не чаще раза в 30 мин на провайдер (cfg.Issuer + cfg.ClientId).
    // Проверка — обычное освежение сессии: подтверждённый отказ провайдера стирает её.
    private async Task RevalidateSessionAsync(DalratroSsoInfo cfg, DalratroAuthClient.Tokens tokens)
    {
        var key = cfg.Issuer + "|" + cfg.ClientId;
        if (_revalidatedAt.TryGetValue(key, out var at) && DateTime.UtcNow - at < TimeSpan.FromMinutes(30))
        {
            return;
        }

        _revalidatedAt[key] = DateTime.UtcNow;
        var (result, providerDown) = await RefreshDalratroAsync(cfg, tokens);
        // A provider outage (providerDown true) leaves the session alone. Only the account
        // configuration triggers the reloads. Other projects' sessions are cleared inside
        // RefreshDalratroCoreAsync without further UI work.
        if (result == null && !providerDown && IsAccountConfig(cfg))
        {
            // Сессия аккаунта отозвана: страница события и инвентарь перезагружаются уже без неё.
            _eventPage?.Reload();
            _ = RefreshInventoryAsync();
        }
    }

    /// <summary>
    /// Shows the login text when signed out, otherwise the nickname, or a fixed label when the
    /// nickname is empty.
    /// </summary>
    private void UpdateAccountButton()
    {
        AccountButton.Content = _dalratroTokens == null
            ? Localize("Войти", "Login", "登录")
            : string.IsNullOrEmpty(_dalratroTokens.Nickname) ? "Dalratro Hub" : _dalratroTokens.Nickname;
    }

    /// <summary>
    /// Re-localizes the popup and redraws balances, whose wallet names are also localized.
    /// </summary>
    private void UpdateAccountPopupTexts()
    {
        TransferMenuItem.Content = Localize("Перевод в игру", "Transfer to game", "转到游戏");
        SettingsMenuItem.Content = Localize("Настройки", "Settings", "设置");
        LogoutMenuItem.Content = Localize("Выйти", "Log out", "退出");
        AccountIdText.Text = Localize("Аккаунт Dalratro Hub", "Dalratro Hub account", "Dalratro Hub 账号");
        ShowPortalBalance();
    }

    /// <summary>
    /// Null when the server sent no "Portal" link or a blank one. Views and balance fetches then
    /// skip portal requests.
    /// </summary>
    private string? PortalUrl => _socialLinks.TryGetValue("Portal", out var url) && !string.IsNullOrWhiteSpace(url)
        ? url
        : null;

    // В плашке — золото портала; кнопка пополнения видна рядом, только когда
    // аккаунт зарегистрирован на портале и золото известно.
    private void ShowPortalBalance()
    {
        var balance = _dalratroTokens == null ? null : _portalBalance;
        var registered = balance?.Registered == true && balance.Gold != null;
        TopUpText.Text = balance is { Registered: true, Gold: { } gold }
            ? gold.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"))
            : Localize("Пополнение", "Top up", "充值");
        GoldAmountButton.ToolTip = registered
            ? Localize("Золото портала — открыть магазин", "Portal gold — open the store", "门户金币 — 打开商店")
            : Localize("Пополнить баланс портала", "Top up the portal balance", "充值门户余额");
        TopUpButton.ToolTip = Localize("Пополнить золото", "Top up gold", "充值金币");
        TopUpButton.Visibility = TopUpDivider.Visibility =
            registered ? Visibility.Visible : Visibility.Collapsed;

        // Silver is the wallet with code "silver". It is null when that wallet is missing or the
        // account is unregistered, and the pill is then collapsed.
        var silver = balance is { Registered: true }
            ? balance.Wallets.FirstOrDefault(w => w.Code == "silver")?.Balance
            : null;
        SilverText.Text = silver is { } silverBalance
            ? silverBalance.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"))
            : "";
        SilverPill.Visibility = silver != null ? Visibility.Visible : Visibility.Collapsed;
        SilverPill.ToolTip = Localize("Серебро портала — выдаётся за события, тратится в магазине",
            "Portal silver — earned in events, spent in the store", "门户银币——通过活动获得，可在商店使用");

        // В попапе аккаунта — все кошельки с подписями.
        var wallets = balance is { Registered: true }
            ? string.Join("\n", balance.Wallets.Select(w =>
                $"{StoreView.WalletName(w.Code, w.Name, _currentLocale)}: {w.Balance:N0}"))
            : "";
        AccountBalanceText.Text = wallets == ""
            ? ""
            : Localize("Баланс портала", "Portal balance", "门户余额") + "\n" + wallets;
        AccountBalanceText.Visibility = wallets == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    // Балансы кошельков запрашиваются у портала с access-токеном аккаунта.
    private async Task RefreshPortalBalanceAsync()
    {
        var token = await GetAccountAccessTokenAsync();
        var url = PortalUrl;
        var fresh = token != null && url != null
            ? await PortalClient.FetchBalanceAsync(url, token)
            : null;
        // Неуспех не стирает показанные балансы — следующий опрос попробует снова;
        // без входа балансы сбрасываются.
        if (fresh != null || token == null)
        {
            _portalBalance = fresh;
        }

        ShowPortalBalance();
    }

    // Access-токен аккаунта; истёкший сначала освежается.
    private async Task<string?> GetAccountAccessTokenAsync()
    {
        if (_accountSso == null || _dalratroTokens == null)
        {
            return null;
        }

        if (!_dalratroTokens.IsExpired)
        {
            return _dalratroTokens.AccessToken;
        }

        // Goes through the shared refresh, so concurrent callers renew the token only once.
        var (refreshed, _) = await RefreshDalratroAsync(_accountSso, _dalratroTokens);
        return refreshed?.AccessToken;
    }

    /// <summary>
    /// Picks one of three literal translations. Every user-visible string in this window goes
    /// through here.
    /// </summary>
    private string Localize(string ru, string en, string zh) => _currentLocale switch
    {
        "en" => en,
        "zh" => zh,
        _ => ru,
    };

    /// <summary>
    /// Configs are matched by Issuer and ClientId, not by reference, because each project carries
    /// its own DalratroSsoInfo instance.
    /// </summary>
    private bool IsAccountConfig(DalratroSsoInfo cfg) =>
        _accountSso != null && cfg.Issuer == _accountSso.Issuer && cfg.ClientId == _accountSso.ClientId;

    /// <summary>
    /// Persists or clears one provider's session. For the account provider it also updates the
    /// in-memory tokens, the button and the portal balance. Every call forces an access re-check of
    /// all projects, because one provider's session can change statuses on several servers.
    /// </summary>
    private void StoreDalratroTokens(DalratroSsoInfo cfg, DalratroAuthClient.Tokens? tokens)
    {
        if (tokens == null)
        {
            DalratroSessionStore.Clear(cfg);
        }
        else
        {
            DalratroSessionStore.Save(cfg, tokens);
        }

        if (IsAccountConfig(cfg))
        {
            _dalratroTokens = tokens;
            UpdateAccountButton();
            _ = RefreshPortalBalanceAsync();
        }

        _ = RefreshAccessAsync(force: true);
    }

    /// <summary>
    /// Modal information box owned by this window.
    /// </summary>
    private void ShowNotice(string text)
    {
        MessageBox.Show(this, text, "Dalratro Hub", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Each entry carries a text label for when its icon fails to load, an icon path and a link
    /// key. key is copied into a local so each click handler captures its own value. Tooltips open
    /// to the left of the sidebar after 300 ms and are filled in by UpdateSocialToolTips.
    /// </summary>
    private void BuildSocialSidebar()
    {
        (string Label, string Icon, string Key)[] items =
        [
            ("🌐", "icons/sait.png", "Web"),
            ("VK", "icons/vk.png", "Vk"),
            ("💬", "icons/discord.png", "Discord"),
            ("✈", "icons/telegram.png", "Telegram"),
            ("▶", "icons/yt.png", "Youtube"),
        ];
        foreach (var item in items)
        {
            var glyph = ResourceImages.TryLoad(item.Icon);
            var key = item.Key;
            var button = new Button
            {
                Width = 48,
                Height = 48,
                Margin = new Thickness(0, 0, 0, 12),
                Style = (Style)FindResource("TitleBarIconButtonStyle"),
                Content = glyph != null
                    ? new Image
                    {
                        Source = glyph,
                        Width = 40,
                        Height = 40,
                        Stretch = Stretch.Uniform,
                    }
                    : new TextBlock { Text = item.Label, FontSize = 14 },
            };
            button.Click += (_, _) => OpenSocialLink(key);
            ToolTipService.SetPlacement(button, System.Windows.Controls.Primitives.PlacementMode.Left);
            ToolTipService.SetHorizontalOffset(button, -8);
            ToolTipService.SetInitialShowDelay(button, 300);
            SocialSidebar.Children.Add(button);
            _socialButtons.Add((button, key));
        }

        UpdateSocialToolTips();
    }

    // Подсказки живут не в XAML: их язык следует за селектором локали, как остальной хаб.
    private void UpdateSocialToolTips()
    {
        foreach (var (button, key) in _socialButtons)
        {
            // Brand names stay as they are in every language. An unknown key shows the key itself.
            button.ToolTip = key switch
            {
                "Web" => Localize("Сайт", "Website", "官网"),
                "Vk" => Localize("ВКонтакте", "VK", "VK"),
                "Discord" => "Discord",
                "Telegram" => "Telegram",
                "Youtube" => "YouTube",
                _ => key,
            };
        }
    }

    /// <summary>
    /// Does nothing when the server sent no link for this key.
    /// </summary>
    private void OpenSocialLink(string key)
    {
        if (_socialLinks.TryGetValue(key, out var url))
        {
            OpenExternalUrl(url);
        }
    }

    // UseShellExecute обязателен: без него Process.Start с http:// не открывает браузер.
    private static void OpenExternalUrl(string url)
    {
        // Blank links are ignored instead of starting a process with an empty target.
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
        {
            UseShellExecute = true,
        });
    }

    /// <summary>
    /// In Events, Store or Inventory, a rail click only re-filters the current section; a null key
    /// means all games there. In the home section the key picks the page: null is home, AllGamesKey
    /// is the game grid, anything else is a project page.
    /// </summary>
    private void NavRail_PageSelected(string? key)
    {
        if (_section == HubSection.Events)
        {
            ShowEvents(key);
        }
        else if (_section == HubSection.Store)
        {
            ShowStore(key);
        }
        else if (_section == HubSection.Inventory)
        {
            ShowInventory(key);
        }
        else if (key is null)
        {
            ShowHome();
        }
        else if (key == AllGamesKey)
        {
            ShowAllGames();
        }
        else
        {
            ShowProject(key);
        }
    }

    // Позиции страниц на оси переключения: Главная → игры → разделы; переход к большей
    // позиции листает вверх, к меньшей — вниз.
    private const int EventsPageOrderBase = 100;
    private const int StorePageOrderBase = 150; // между «Событиями» и инвентарём
    private const int InventoryPageOrderBase = 200;
    private const int EventPageOrder = 1000;

    /// <summary>
    /// An unknown key makes FindIndex return -1, which yields order 1, the same as all games.
    /// </summary>
    private int PageOrder(string? key) => key is null
        ? 0
        : key == AllGamesKey
            ? 1
            : 2 + Array.FindIndex(ProjectDisplayInfos, p => p.Key == key);

    // Прокрутка страницы на один экран по оси порядка. Старая страница уезжает
    // снимком, новая въезжает в PageHost. apply вносит содержимое страницы без
    // анимации, если страница та же. Без анимации, пока окно не на экране:
    // метрики ActualHeight недостоверны.
    private bool _pageShown;
    /// <summary>
    /// Order of the page on screen, compared with the next page's order to pick the slide
    /// direction.
    /// </summary>
    private int _shownOrder;

    /// <summary>
    /// When the same content and order are already shown, only apply runs, so the store can
    /// re-filter in place. A slide needs a prior page, a visible window and a real height;
    /// otherwise the content is swapped instantly. Equal orders with different content also swap
    /// instantly because Math.Sign gives 0.
    /// </summary>
    private void SwitchPage(UIElement content, int order, Action? apply = null)
    {
        if (_pageShown && ReferenceEquals(PageHost.Content, content) && order == _shownOrder)
        {
            apply?.Invoke();
            return;
        }

        var direction = _pageShown && IsVisible && PageArea.ActualHeight > 0
            ? Math.Sign(order - _shownOrder) : 0;
        _pageShown = true;
        _shownOrder = order;
        // Прерываем прокрутку: её концовка сбросила бы поставленные чуть ниже целевые.
        PageHostShift.BeginAnimation(TranslateTransform.YProperty, null);
        PageSnapshotShift.BeginAnimation(TranslateTransform.YProperty, null);
        // Any slide still in progress is stopped and the host reset, so the new transition starts
        // from a clean position.
        PageHostShift.Y = 0;
        PageSnapshot.Visibility = Visibility.Collapsed;
        // The slide also needs an existing UIElement in PageHost to capture. Without one, the
        // content is swapped without animation.
        if (direction != 0 && PageHost.Content is UIElement)
        {
            var width = PageHost.ActualWidth;
            var height = PageArea.ActualHeight;
            var dpi = VisualTreeHelper.GetDpi(this);
            // Pixel size is the layout size times the DPI scale. For example, 800 units at 150%
            // gives 1200 pixels. Math.Max keeps a zero-size host from creating an empty bitmap.
            var snapshot = new RenderTargetBitmap(
                Math.Max(1, (int)Math.Ceiling(width * dpi.DpiScaleX)),
                Math.Max(1, (int)Math.Ceiling(PageHost.ActualHeight * dpi.DpiScaleY)),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            snapshot.Render(PageHost);
            PageSnapshot.Source = snapshot;
            PageSnapshot.Width = width;
            PageSnapshot.Height = PageHost.ActualHeight;
            PageSnapshot.Visibility = Visibility.Visible;
            PageHost.Content = content;
            apply?.Invoke();
            var seconds = new Duration(TimeSpan.FromMilliseconds(320));
            var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
            // With direction +1 and height 600, the snapshot moves from 0 to -600, up and out,
            // while the host moves from 600 to 0, entering from below. Direction -1 mirrors this.
            var outgoing = new DoubleAnimation(0, -direction * height, seconds)
            {
                EasingFunction = easing,
            };
            // Снимок прячется, только если его не сменил более новый переход.
            outgoing.Completed += (_, _) =>
            {
                if (ReferenceEquals(PageSnapshot.Source, snapshot))
                {
                    PageSnapshot.Visibility = Visibility.Collapsed;
                }
            };
            PageSnapshotShift.BeginAnimation(TranslateTransform.YProperty, outgoing);
            PageHostShift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(
                direction * height, 0, seconds) { EasingFunction = easing });
            return;
        }

        PageHost.Content = content;
        apply?.Invoke();
    }

    /// <summary>
    /// Resets the section to Home and the page key to null, so SectionFilter later yields null,
    /// which the sections read as all games.
    /// </summary>
    private void ShowHome()
    {
        _section = HubSection.Home;
        _currentPageKey = null;
        UpdateSectionTabs();
        NavRail.SetSelectedKey(null);
        BackgroundImage.Source = ResourceImages.TryLoad(HubBackgroundPath);
        SwitchPage(_homeSection, PageOrder(null));
    }

    /// <summary>
    /// Keeps _section unchanged; this page is reached from the home section. The grid is built
    /// once, with an image loader that falls back to the hub background. Picking a game moves the
    /// rail highlight and opens that project's page.
    /// </summary>
    private void ShowAllGames()
    {
        _currentPageKey = AllGamesKey;
        BackgroundImage.Source = ResourceImages.TryLoad(HubBackgroundPath);
        if (_allGamesView == null)
        {
            _allGamesView = new Views.AllGamesView();
            _allGamesView.SetLocale(_currentLocale);
            _allGamesView.SetProjects(ProjectDisplayInfos,
                path => ResourceImages.TryLoad(path) ?? ResourceImages.TryLoad(HubBackgroundPath));
            _allGamesView.GameSelected += key =>
            {
                NavRail.SetSelectedKey(key);
                ShowProject(key);
            };
        }

        SwitchPage(_allGamesView, PageOrder(AllGamesKey));
    }

    /// <summary>
    /// The key must belong to the catalogue, since First throws otherwise. A new view gets the hero
    /// image, the coming-soon state, a Play handler chosen by project kind, and any access status
    /// cached before the view existed. Every visit asks for a throttled access refresh.
    /// </summary>
    private void ShowProject(string key)
    {
        _currentPageKey = key;
        var info = ProjectDisplayInfos.First(p => p.Key == key);
        BackgroundImage.Source = ResourceImages.TryLoad(info.BackgroundImagePath)
                                 ?? ResourceImages.TryLoad(HubBackgroundPath);
        if (!_projectViews.TryGetValue(key, out var view))
        {
            view = new ProjectView();
            view.SetProject(info, _currentLocale,
                ResourceImages.TryLoad(info.HeroImagePath) ?? ResourceImages.TryLoad(HubBackgroundPath));
            view.SetComingSoon(IsComingSoon(info));
            if (info.Kind == ProjectKind.Web)
            {
                view.PlayClicked += () => _ = PlayWebProjectAsync(info, view.SetPlayEnabled, view.SetStatus);
            }
            else
            {
                view.PlayClicked += () => _ = PlayAsync(key, view.SetPlayEnabled, view.SetStatus);
            }

            // The cache may hold a null status, which is shown as Unknown access and not signed
            // in.
            if (_access.TryGetValue(key, out var status))
            {
                view.SetAccess(status?.Access ?? ServerAccess.Unknown, status?.Authenticated ?? false);
            }

            _projectViews[key] = view;
        }

        SwitchPage(view, PageOrder(key));
        _ = RefreshAccessAsync();
    }

    // Проект с пометкой «Скоро» открывается, только когда сервер прислал для него
    // готовый вход и снял пометку.
    private bool IsComingSoon(ProjectDisplayInfo info)
    {
        if (!info.ComingSoon)
        {
            return false;
        }

        return !(_projectInfo.TryGetValue(info.Key, out var projectInfo) &&
                 projectInfo.Sso is { IsComplete: true })
               || projectInfo.ComingSoon;
    }

    /// <summary>
    /// Only views already created are updated. New views compute the state when ShowProject builds
    /// them.
    /// </summary>
    private void ApplyComingSoon()
    {
        foreach (var (key, view) in _projectViews)
        {
            view.SetComingSoon(IsComingSoon(ProjectDisplayInfos.First(p => p.Key == key)));
        }
    }

    /// <summary>
    /// When home is already showing, only the tab states are re-synced, restoring the check state
    /// the click may have toggled.
    /// </summary>
    private void HomeTab_Click(object sender, RoutedEventArgs e)
    {
        if (_section == HubSection.Home && _currentPageKey == null)
        {
            UpdateSectionTabs();
            return;
        }

        ShowHome();
        UpdateSectionTabs();
    }

    /// <summary>
    /// From home, the current page key becomes the filter: null, all games or a project. In other
    /// sections the shared filter is kept.
    /// </summary>
    private string SectionFilter => _section == HubSection.Home ? _currentPageKey : _eventsFilter;

    /// <summary>
    /// Switching to a section carries the current filter over. Clicking the active tab only
    /// re-syncs the check states.
    /// </summary>
    private void EventsTab_Click(object sender, RoutedEventArgs e)
    {
        if (_section != HubSection.Events)
        {
            ShowEvents(SectionFilter);
        }

        UpdateSectionTabs();
    }

    private void StoreTab_Click(object sender, RoutedEventArgs e)
    {
        if (_section != HubSection.Store)
        {
            ShowStore(SectionFilter);
        }

        UpdateSectionTabs();
    }

    private void InventoryTab_Click(object sender, RoutedEventArgs e)
    {
        if (_section != HubSection.Inventory)
        {
            ShowInventory(SectionFilter);
        }

        UpdateSectionTabs();
    }

    /// <summary>
    /// The inventory label gets a count suffix only when it is positive, for example "Inventory
    /// (3)". Leaving the store closes its drawer and hides the cart overlay. Store and Inventory
    /// also show a shading layer.
    /// </summary>
    private void UpdateSectionTabs()
    {
        HomeTab.Content = Localize("Главная", "Home", "首页");
        EventsTab.Content = Localize("События", "Events", "活动");
        StoreTab.Content = Localize("Магазин", "Store", "商店");
        InventoryTab.Content = Localize("Инвентарь", "Inventory", "背包")
                               + (_inventoryAvailable > 0 ? $" ({_inventoryAvailable})" : "");
        HomeTab.IsChecked = _section == HubSection.Home;
        EventsTab.IsChecked = _section == HubSection.Events;
        StoreTab.IsChecked = _section == HubSection.Store;
        InventoryTab.IsChecked = _section == HubSection.Inventory;
        SectionShade.Visibility = _section is HubSection.Store or HubSection.Inventory
            ? Visibility.Visible : Visibility.Collapsed;
        if (_section != HubSection.Store)
        {
            _storeView?.CloseDrawer();
        }

        // Оверлей корзины нужен только в магазине.
        OverlayHost.Visibility = _section == HubSection.Store ? Visibility.Visible : Visibility.Collapsed;
    }

    // Сервер подходит фильтру, если выбраны все игры или он — сервер событий выбранного проекта.
    private bool ServerInFilter(string filter, string server) =>
        filter == AllGamesKey || ProjectDisplayInfos.Any(p =>
            p.Key == filter && p.EventsServer != null && p.EventsServer == server);

    /// <summary>
    /// Created once and wired to the token and portal providers and the shared overlay. A purchase
    /// refreshes balance and inventory. The inventory request opens with the store's current
    /// filter.
    /// </summary>
    private StoreView EnsureStoreView()
    {
        if (_storeView != null)
        {
            return _storeView;
        }

        _storeView = new StoreView();
        _storeView.SetLocale(_currentLocale);
        _storeView.SetTokenProvider(GetAccountAccessTokenAsync);
        _storeView.SetPortalUrlProvider(() => PortalUrl);
        _storeView.SetOverlayHost(OverlayHost);
        _storeView.PurchaseCompleted += () =>
        {
            _ = RefreshPortalBalanceAsync();
            _ = RefreshInventoryAsync();
        };
        _storeView.OpenInventoryRequested += () => ShowInventory(_eventsFilter);
        return _storeView;
    }

    /// <summary>
    /// A null rail key becomes all games. The background falls back to the hub image when the
    /// filter is not a project or its image fails to load. With all games every product passes;
    /// otherwise a product must list at least one server in the filter. The store reloads its data
    /// on every visit.
    /// </summary>
    private void ShowStore(string? railKey)
    {
        var filter = railKey ?? AllGamesKey;
        _section = HubSection.Store;
        _eventsFilter = filter;
        UpdateSectionTabs();
        NavRail.SetSelectedKey(filter);

        var filterIndex = Array.FindIndex(ProjectDisplayInfos, p => p.Key == filter);
        BackgroundImage.Source = (filterIndex >= 0
                                      ? ResourceImages.TryLoad(ProjectDisplayInfos[filterIndex].BackgroundImagePath)
                                      : null)
                                 ?? ResourceImages.TryLoad(HubBackgroundPath);
        var view = EnsureStoreView();
        SwitchPage(view, StorePageOrderBase + PageOrder(filter), () =>
            view.SetFilter(p => filter == AllGamesKey ||
                                p.Servers.Any(s => ServerInFilter(filter, s.Code))));
        _ = view.RefreshAsync();
    }

    /// <summary>
    /// Created once, whether by the timer, a purchase or a visit. The resolver labels each reward
    /// with the title and icon of the first project that owns it, or the reward's own project name
    /// and no icon. Changes in the available count update the tab label.
    /// </summary>
    private InventoryView EnsureInventoryView()
    {
        if (_inventoryView != null)
        {
            return _inventoryView;
        }

        _inventoryView = new InventoryView();
        _inventoryView.SetLocale(_currentLocale);
        _inventoryView.SetTokenProvider(GetAccountAccessTokenAsync);
        _inventoryView.SetPortalUrlProvider(() => PortalUrl);
        _inventoryView.SetProjectResolver(reward =>
        {
            var index = Array.FindIndex(ProjectDisplayInfos, p => p.OwnsReward(reward));
            return index >= 0
                ? (ProjectDisplayInfos[index].Title,
                        (ImageSource?)(ProjectDisplayInfos[index].IconImagePath is { } icon
                            ? ResourceImages.TryLoad(icon)
                            : null))
                : (reward.Event.Project, null);
        });
        _inventoryView.AvailableChanged += count =>
        {
            _inventoryAvailable = count;
            UpdateSectionTabs();
        };
        return _inventoryView;
    }

    /// <summary>
    /// Also creates the inventory view, so the tab count is kept current even if the inventory is
    /// never opened. The store refreshes only if it already exists.
    /// </summary>
    private Task RefreshInventoryAsync() =>
        Task.WhenAll(EnsureInventoryView().RefreshAsync(), _storeView?.RefreshAsync() ?? Task.CompletedTask);

    /// <summary>
    /// Same filter rules as ShowStore. Rewards pass when the filtered project owns them, and
    /// servers pass through ServerInFilter.
    /// </summary>
    private void ShowInventory(string? railKey)
    {
        var filter = railKey ?? AllGamesKey;
        _section = HubSection.Inventory;
        _eventsFilter = filter;
        UpdateSectionTabs();
        NavRail.SetSelectedKey(filter);

        var filterIndex = Array.FindIndex(ProjectDisplayInfos, p => p.Key == filter);
        BackgroundImage.Source = (filterIndex >= 0
                                      ? ResourceImages.TryLoad(ProjectDisplayInfos[filterIndex].BackgroundImagePath)
                                      : null)
                                 ?? ResourceImages.TryLoad(HubBackgroundPath);
        var view = EnsureInventoryView();
        SwitchPage(view, InventoryPageOrderBase + PageOrder(filter), () =>
            view.SetFilter(
                r => filter == AllGamesKey ||
                     ProjectDisplayInfos.Any(p => p.Key == filter && p.OwnsReward(r)),
                server => ServerInFilter(filter, server)));
        _ = view.RefreshAsync();
    }

    /// <summary>
    /// The events list is created once, and clicking an item opens its event page. ApplyEventsFeed
    /// runs as the apply step, so the feed matches the new filter even when the page is already
    /// shown. A reload starts on every visit.
    /// </summary>
    private void ShowEvents(string? railKey)
    {
        var filter = railKey ?? AllGamesKey;
        _section = HubSection.Events;
        _eventsFilter = filter;
        UpdateSectionTabs();
        NavRail.SetSelectedKey(filter);

        var filterIndex = Array.FindIndex(ProjectDisplayInfos, p => p.Key == filter);
        BackgroundImage.Source = (filterIndex >= 0
                                      ? ResourceImages.TryLoad(ProjectDisplayInfos[filterIndex].BackgroundImagePath)
                                      : null)
                                 ?? ResourceImages.TryLoad(HubBackgroundPath);
        if (_eventsSection == null)
        {
            _eventsSection = new NewsSection(NewsSectionKind.Events);
            _eventsSection.SetLocale(_currentLocale);
            _eventsSection.ItemClicked += item => OpenEvent(item.Id);
        }

        SwitchPage(_eventsSection, EventsPageOrderBase + PageOrder(filter), ApplyEventsFeed);
        _ = RefreshEventsAsync();
    }

    /// <summary>
    /// Codes not in the current list are ignored. The event page is created once, and its back
    /// action returns to the events list with the current filter. Order 1000 is above every list
    /// page, so opening an event slides up and going back slides down.
    /// </summary>
    private void OpenEvent(string code)
    {
        var summary = _events.FirstOrDefault(e => e.Code == code);
        if (summary == null)
        {
            return;
        }

        if (_eventPage == null)
        {
            _eventPage = new EventPageView();
            _eventPage.SetTokenProvider(GetAccountAccessTokenAsync);
            _eventPage.SetPortalUrlProvider(() => PortalUrl);
            _eventPage.BackRequested += () => ShowEvents(_eventsFilter);
        }

        var page = _eventPage;
        SwitchPage(page, EventPageOrder, () => page.Open(summary, EventProjectTitle(summary), _currentLocale));
    }

    /// <summary>
    /// Returns the running load when one is in flight; otherwise starts a new one and stores it.
    /// </summary>
    private Task RefreshEventsAsync() =>
        _eventsLoading is { IsCompleted: false } inFlight ? inFlight : _eventsLoading = LoadEventsAsync();

    /// <summary>
    /// The token is sent only while unexpired. A null list, meaning the server is unreachable,
    /// keeps the previous feed and signature.
    /// </summary>
    private async Task LoadEventsAsync()
    {
        var list = await EventsClient.FetchListAsync(_dalratroTokens is { IsExpired: false }
            ? _dalratroTokens.AccessToken : null);
        if (list == null)
        {
            return; // сервер событий недоступен, оставляем прежнюю ленту
        }

        // The list is replaced even when the signature is unchanged, so OpenEvent uses the newest
        // summaries.
        _events = list;
        // The signature covers code, status, test flag, period, banner and titles in all three
        // languages. Changes to other fields do not rebuild the feed.
        var signature = string.Join("\n", list.Select(e =>
            $"{e.Code}|{e.Status}|{e.Testing}|{e.StartsAt}|{e.EndsAt}|{e.Banner}|{e.Title.Ru}|{e.Title.En}|{e.Title.Zh}"));
        if (signature == _eventsSignature)
        {
            return;
        }

        _eventsSignature = signature;
        // When another section is showing, the new list is applied by ShowEvents on the next
        // visit.
        if (_section == HubSection.Events)
        {
            ApplyEventsFeed();
        }
    }

    /// <summary>
    /// Does nothing until the events section exists. A project filter keeps only events the
    /// filtered project owns.
    /// </summary>
    private void ApplyEventsFeed()
    {
        if (_eventsSection == null)
        {
            return;
        }

        IEnumerable<EventSummary> visible = _eventsFilter == AllGamesKey
            ? _events
            : _events.Where(e => ProjectDisplayInfos.Any(p => p.Key == _eventsFilter && p.OwnsEvent(e)));
        _eventsSection.SetFeed(new NewsFeed { News = visible.Select(ToNewsItem).ToList() });
    }

    /// <summary>
    /// Falls back to the project name carried by the event itself when no catalogue project owns
    /// it.
    /// </summary>
    private string EventProjectTitle(EventSummary e)
    {
        var index = Array.FindIndex(ProjectDisplayInfos, p => p.OwnsEvent(e));
        return index >= 0 ? ProjectDisplayInfos[index].Title : e.Project;
    }

    /// <summary>
    /// Only status "active" counts as ongoing; any other status shows as finished. The tag is
    /// upper-cased, for example "TITLE · ONGOING · TEST", with green for ongoing and grey
    /// otherwise. Titles and texts follow the current locale, and the period carries a Moscow-time
    /// suffix.
    /// </summary>
    private NewsItem ToNewsItem(EventSummary e)
    {
        var ongoing = e.Status == "active";
        return new NewsItem
        {
            Id = e.Code,
            Tag = (EventProjectTitle(e) + " · " +
                   (ongoing ? Localize("ИДЁТ", "ONGOING", "进行中") : Localize("ЗАВЕРШЕНО", "FINISHED", "已结束")) +
                   (e.Testing ? Localize(" · ТЕСТ", " · TEST", " · 测试") : "")).ToUpperInvariant(),
            Tags = [e.Status],
            CategoryCode = e.Status,
            TagColor = ongoing ? "#3C8D2F" : "#5A5A5A",
            Title = e.Title.Get(_currentLocale),
            Text = ongoing
                ? Localize("До конца: ", "Ends in: ", "剩余：") + EventPageView.TimeLeft(e.EndsAt, _currentLocale)
                : Localize("Событие завершено — итоги во вкладке «Топы».",
                    "The event is over — see the results in \"Rankings\".", "活动已结束，结果见“排行榜”。"),
            Date = EventPageView.FormatPeriod(e) + Localize(" (МСК)", " (MSK)", "（莫斯科时间）"),
            Url = e.NewsUrl,
            ImageUrl = e.Banner,
        };
    }

    /// <summary>
    /// Lets the custom title bar drag the window while the left button is held.
    /// </summary>
    private void TitleBarRoot_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Goes through MainWindow_Closing, so the close choice dialog still applies.
        Close();
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    // Серебро ведёт в магазин с фильтром текущего раздела (с главной — все игры).
    private void SilverPill_Click(object sender, RoutedEventArgs e) =>
        ShowStore(_section == HubSection.Home ? null : _eventsFilter);

    // Золото зарегистрированного аккаунта ведёт в магазин, иначе — к пополнению.
    private void GoldAmountButton_Click(object sender, RoutedEventArgs e)
    {
        if (TopUpButton.Visibility == Visibility.Visible)
        {
            SilverPill_Click(sender, e);
        }
        else
        {
            TopUpButton_Click(sender, e);
        }
    }

    // Пополнение открывается во внешнем браузере: ссылка с сервера, иначе запасной адрес.
    private void TopUpButton_Click(object sender, RoutedEventArgs e)
    {
        if (_socialLinks.TryGetValue("TopUp", out var url) && !string.IsNullOrWhiteSpace(url))
        {
            OpenExternalUrl(url);
            return;
        }

        OpenExternalUrl("https://portal.example/coupons");
    }

    /// <summary>
    /// Returns early when the locale is unchanged, which makes the constructor's initial toggle
    /// harmless. Otherwise the new locale is saved and pushed to every view that exists, project
    /// pages get their texts and hero again, and the rail is rebuilt keeping the selection that
    /// SectionFilter gives. News is fetched again in the new language.
    /// </summary>
    private void LangToggle_Checked(object sender, RoutedEventArgs e)
    {
        var newLocale = Equals(sender, LangEn) ? "en" : Equals(sender, LangZh) ? "zh" : "ru";
        if (newLocale == _currentLocale)
        {
            return;
        }

        _currentLocale = newLocale;
        HubLocalSettings.SaveLocale(newLocale);
        _homeSection.SetLocale(newLocale);
        _allGamesView?.SetLocale(newLocale);
        _eventsSection?.SetLocale(newLocale);
        // Rebuilds event items so their tags and texts switch language.
        ApplyEventsFeed();
        _eventPage?.SetLocale(newLocale);
        _inventoryView?.SetLocale(newLocale);
        _storeView?.SetLocale(newLocale);
        UpdateSectionTabs();
        foreach (var (key, view) in _projectViews)
        {
            var info = ProjectDisplayInfos.First(p => p.Key == key);
            view.SetProject(info, newLocale, ResourceImages.TryLoad(info.HeroImagePath)
                                             ?? ResourceImages.TryLoad(HubBackgroundPath));
        }

        UpdateAccountButton();
        UpdateAccountPopupTexts();
        if (_trayCreated)
        {
            UpdateTrayTexts();
        }

        UpdateSocialToolTips();
        ApplyNavRailImages(SectionFilter);
        ShowPortalBalance(); // легенда кошельков следует выбранному языку
        _ = RefreshNewsAsync();
    }

    // Загружает данные клиента, при необходимости обновляет сам хаб (true — идёт обновление,
    // окно не нужно), затем оформление и новости. Прогресс — три шага.
    internal async Task<bool> RefreshClientInfoAsync(IProgress<LoadProgress>? progress = null)
    {
        var updating = false;
        try
        {
            progress?.Report(new("Получение данных с сервера...", 1, 3));
            var response = await ClientInfoClient.FetchAsync();
            // The assignment inside the condition records the update state for the finally block.
            if (updating = await SelfUpdater.CheckAndApplyAsync(response.HubUpdate, progress, 1, 3))
            {
                return true;
            }

            // Only catalogue projects are copied. Server entries for unknown keys are ignored, and
            // projects the response omits keep earlier data.
            foreach (var info in ProjectDisplayInfos)
            {
                if (response.Launcher is { } launcher && launcher.TryGetValue(info.Key, out var projectInfo))
                {
                    _projectInfo[info.Key] = projectInfo;
                }
            }

            if (response.Social != null)
            {
                _socialLinks = response.Social;
            }

            // Runs after _projectInfo is filled, because both coming-soon state and account
            // selection read it.
            ApplyComingSoon();
            InitAccount();
            _ = RefreshInventoryAsync();
            _ = RefreshPortalBalanceAsync();
            progress?.Report(new("Загрузка оформления...", 2, 3));
            // Reports asset counts inside step 2, for example "(3/10)".
            var assetsProgress = new Progress<(int Done, int Total)>(p =>
                progress?.Report(new($"Загрузка оформления... ({p.Done}/{p.Total})", 2, 3)));
            if (await HubAssetsSync.EnsureUpToDateAsync(response.HubAssets, assetsProgress))
            {
                // Rail images are rebuilt only when the sync reports changes, keeping the current
                // page's selection.
                ApplyNavRailImages(_currentPageKey);
            }

            progress?.Report(new("Загрузка новостей...", 3, 3));
            await RefreshNewsAsync();
        }
        catch
        {
            // ошибки загрузки не мешают показать хаб
        }
        finally
        {
            if (!updating)
            {
                progress?.Report(new("Готово", 3, 3));
            }
        }

        return false;
    }

    /// <summary>
    /// A null feed keeps the previous one on screen.
    /// </summary>
    private async Task RefreshNewsAsync()
    {
        var feed = await DalratroNewsClient.FetchAsync(_currentLocale);
        if (feed != null)
        {
            _currentFeed = feed;
            _homeSection.SetFeed(feed);
        }
    }

    /// <summary>
    /// An unknown project returns at once without disabling the button. Once disabled, the finally
    /// block re-enables the button on every path, including the early returns. The sequence is:
    /// status check, content update, optional game session, then launching the external launcher.
    /// </summary>
    private async Task PlayAsync(string key, Action<bool> setEnabled, Action<string> setStatus)
    {
        if (!_projectInfo.TryGetValue(key, out var info))
        {
            return;
        }

        setEnabled(false);
        try
        {
            // Перед запуском — свежий статус сервера: закрытый сервер не пускает в игру.
            if (!string.IsNullOrWhiteSpace(info.Sso?.StatusUrl) &&
                _projectViews.TryGetValue(key, out var projectView))
            {
                // Forced so the check reflects the server's current status, not a value up to 30
                // seconds old.
                await RefreshAccessAsync(force: true);
                if (!projectView.CanPlay)
                {
                    setStatus(projectView.BlockedNote);
                    return;
                }
            }

            var progress = new Progress<string>(setStatus);
            // Downloads or verifies game files and returns the launcher, content and player paths,
            // reporting progress through the status line.
            var result = await ProjectUpdater.EnsureUpToDateAsync(key, info, _currentLocale, progress);

            GameSsoClient.Result? session = null;
            if (info.Sso != null)
            {
                // On failure RunWithDalratroTokenAsync has already set the status text, so this
                // only stops.
                session = await AcquireGameSessionAsync(info.Sso, setStatus);
                if (session == null)
                {
                    return;
                }
            }

            // UseShellExecute must stay false, because redirecting standard input requires it.
            var startInfo = new System.Diagnostics.ProcessStartInfo(result.LauncherPath)
            {
                UseShellExecute = false,
            };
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
            startInfo.ArgumentList.Add("--lang");
            // The launcher takes upper-case language codes, and Chinese maps to "CH".
            startInfo.ArgumentList.Add(_currentLocale switch { "en" => "EN", "zh" => "CH", _ => "RU" });
            if (result.AnythingChanged)
            {
                startInfo.ArgumentList.Add("--contentChanged");
            }

            // The ticket travels on standard input, not the command line. The flag tells the
            // launcher to read it.
            if (session != null)
            {
                startInfo.ArgumentList.Add("--sso");
                startInfo.RedirectStandardInput = true;
            }

            var process = System.Diagnostics.Process.Start(startInfo);
            if (session != null && process != null)
            {
                var payload = System.Text.Json.JsonSerializer.Serialize(new
                {
                    ticket = session.Ticket,
                    launchKey = session.LaunchKey,
                    ticketUrl = info.Sso.TicketUrl,
                });
                // The JSON goes as a single line, and stdin is closed afterwards so the launcher
                // reads end of input after it.
                await process.StandardInput.WriteLineAsync(payload);
                process.StandardInput.Close();
            }

            setStatus(_currentLocale switch { "en" => "Launched", "zh" => "已启动", _ => "Запущено" });
        }
        catch (Exception ex)
        {
            // Any exception from update, sign-in or launch ends up as a localized error status.
            setStatus(_currentLocale switch
            {
                "en" => "Error: ",
                "zh" => "错误：",
                _ => "Ошибка: ",
            } + ex.Message);
        }
        finally
        {
            setEnabled(true);
        }
    }

    // Цикл входа в игру с токеном Dalratro Hub; его делят запуск flash-клиента и открытие web-игры.
    private async Task<TResult?> RunWithDalratroTokenAsync<TResult>(
        DalratroSsoInfo cfg, Action<string> setStatus, Func<string, Task<(GameSsoClient.Status Status, string Reason, TResult? Result)>> start)
        where TResult : class
    {
        if (!cfg.IsComplete)
        {
            setStatus(Localize("Вход в игру не настроен (clientinfo)",
                "Game sign-in is not configured", "游戏登录未配置"));
            return null;
        }

        var interactiveDone = false;
        var refreshTried = false;
        var tokens = DalratroSessionStore.Load(cfg);
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (tokens is { IsExpired: true })
            {
                var expiring = tokens;
                (tokens, var providerDown) = await RefreshDalratroAsync(cfg, expiring);
                // A confirmed refresh refusal (null, not providerDown) falls through to the
                // interactive login below.
                if (tokens == null && providerDown)
                {
                    // Провайдер недоступен: сессию не теряем и в браузер не отправляем.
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

                setStatus(Localize("Войдите в Dalratro Hub в браузере…",
                    "Sign in to Dalratro Hub in the browser…", "请在浏览器中登录 Dalratro Hub…"));
                tokens = await DalratroAuthClient.LoginAsync(cfg);
                interactiveDone = true;
                if (tokens == null)
                {
                    setStatus(Localize("Вход отменён", "Sign-in cancelled", "登录已取消"));
                    return null;
                }

                // Saved at once, so other projects and later launches reuse the fresh session.
                StoreDalratroTokens(cfg, tokens);
            }

            setStatus(Localize("Подключение к игре…", "Connecting to the game…", "正在连接游戏…"));
            var (status, reason, result) = await start(tokens.AccessToken);
            switch (status)
            {
                case GameSsoClient.Status.Ok:
                    return result;
                case GameSsoClient.Status.Unauthorized:
                    // Первый отказ: помечаем токен истёкшим, чтобы на следующем круге его освежить;
                    // повторный — входим заново через браузер.
                    if (!refreshTried)
                    {
                        refreshTried = true;
                        // Backdating ExpiresAtUtc to the Unix epoch makes IsExpired true, so the
                        // next round goes through RefreshDalratroAsync instead of reusing the
                        // rejected token.
                        tokens = tokens with { ExpiresAtUtc = DateTimeOffset.UnixEpoch };
                    }
                    else
                    {
                        tokens = null;
                    }

                    break;
                case GameSsoClient.Status.Blocked:
                    // The server's reason is appended when it gave one.
                    setStatus(Localize("Вход в игру запрещён", "Access to the game is denied", "禁止进入游戏")
                              + (string.IsNullOrEmpty(reason) ? "" : ": " + reason));
                    return null;
                // Any status other than Ok, Unauthorized or Blocked is reported as the server
                // being unreachable.
                default:
                    setStatus(Localize("Игровой сервер недоступен", "Game server is unavailable", "游戏服务器不可用"));
                    return null;
            }
        }

        setStatus(Localize("Не удалось войти в игру", "Could not sign in to the game", "无法登录游戏"));
        return null;
    }

    /// <summary>
    /// The flash launch needs a ticket endpoint, and without one this fails before any sign-in.
    /// Otherwise it wraps GameSsoClient.StartSessionAsync in the shared token loop.
    /// </summary>
    private Task<GameSsoClient.Result?> AcquireGameSessionAsync(DalratroSsoInfo cfg, Action<string> setStatus)
    {
        if (string.IsNullOrWhiteSpace(cfg.TicketUrl))
        {
            setStatus(Localize("Вход в игру не настроен (clientinfo)",
                "Game sign-in is not configured", "游戏登录未配置"));
            return Task.FromResult<GameSsoClient.Result?>(null);
        }

        return RunWithDalratroTokenAsync(cfg, setStatus, async token =>
        {
            var result = await GameSsoClient.StartSessionAsync(cfg, token);
            return (result.Status, result.Reason, (GameSsoClient.Result?)result);
        });
    }

    // Web-игра: при настроенном входе сервер выдаёт адрес игры и куки сессии для WebView2.
    private async Task PlayWebProjectAsync(ProjectDisplayInfo info, Action<bool> setEnabled, Action<string> setStatus)
    {
        _projectInfo.TryGetValue(info.Key, out var projectInfo);
        var cfg = projectInfo?.Sso;
        if (cfg is { IsComplete: true })
        {
            setEnabled(false);
            try
            {
                // RunWithDalratroTokenAsync сам спросит вход, если сессии нет.
                var result = await RunWithDalratroTokenAsync(cfg, setStatus, async token =>
                {
                    var session = await WebGameSsoClient.StartSessionAsync(cfg, token);
                    return (session.Status, session.Reason, (WebGameSsoClient.Result?)session);
                });
                if (result == null)
                {
                    return;
                }

                var window = new GameWebViewWindow(info.Title, result.PlayUrl, result.Cookies) { Owner = this };
                window.Show();
                setStatus("");
            }
            catch (Exception ex)
            {
                setStatus(Localize("Ошибка: ", "Error: ", "错误：") + ex.Message);
            }
            finally
            {
                setEnabled(true);
            }

            return;
        }

        // Без входа открываем адрес игры, только если это https.
        if (!Uri.TryCreate(projectInfo?.WebUrl ?? "", UriKind.Absolute, out var url) ||
            url.Scheme != Uri.UriSchemeHttps)
        {
            setStatus(Localize("Игра пока недоступна", "The game is not available yet", "游戏暂不可用"));
            return;
        }

        var fallback = new GameWebViewWindow(info.Title, url.AbsoluteUri, null) { Owner = this };
        fallback.Show();
        setStatus("");
    }

    // Тихое продление сессии. Результат — новая пара токенов (или null) и признак
    // недоступности провайдера; при подтверждённом отказе сессия стирается.
    private async Task<(DalratroAuthClient.Tokens? Tokens, bool ProviderDown)> RefreshDalratroAsync(
        DalratroSsoInfo cfg, DalratroAuthClient.Tokens tokens)
    {
        // Одновременные вызовы для одного провайдера ждут одну и ту же операцию:
        // refresh-токен нельзя тратить дважды.
        var key = cfg.Issuer + "|" + cfg.ClientId;
        if (_refreshes.TryGetValue(key, out var inFlight) && !inFlight.IsCompleted)
        {
            return await inFlight;
        }

        var task = RefreshDalratroCoreAsync(cfg, tokens);
        // The task is stored before the await, so callers arriving during the network request find
        // it in flight.
        _refreshes[key] = task;
        return await task;
    }

    /// <summary>
    /// Returns new tokens, or null with providerDown telling an outage apart from a refusal. Empty
    /// refresh tokens and confirmed refusals clear the stored session; an outage leaves it
    /// untouched.
    /// </summary>
    private async Task<(DalratroAuthClient.Tokens? Tokens, bool ProviderDown)> RefreshDalratroCoreAsync(
        DalratroSsoInfo cfg, DalratroAuthClient.Tokens tokens)
    {
        // A stored session with a different refresh token means the session was renewed elsewhere.
        // If it is still valid it is returned without a network call; if expired it replaces the
        // caller's tokens for the refresh.
        var onDisk = DalratroSessionStore.Load(cfg);
        if (onDisk != null && !string.IsNullOrEmpty(onDisk.RefreshToken) &&
            onDisk.RefreshToken != tokens.RefreshToken)
        {
            if (!onDisk.IsExpired)
            {
                return (onDisk, false); // другой процесс успел обновиться
            }

            tokens = onDisk;
        }

        // Without a refresh token the session cannot be renewed. It is cleared and reported as a
        // refusal, not an outage.
        if (string.IsNullOrEmpty(tokens.RefreshToken))
        {
            StoreDalratroTokens(cfg, null);
            return (null, false);
        }

        var (refreshed, providerDown) = await DalratroAuthClient.RefreshAsync(cfg, tokens);
        if (refreshed != null)
        {
            StoreDalratroTokens(cfg, refreshed);
        }
        else if (!providerDown)
        {
            // Подтверждённый отказ: сессии больше нет.
            StoreDalratroTokens(cfg, null);
        }

        return (refreshed, providerDown);
    }

    /// <summary>
    /// When signed in, the click toggles the popup and refreshes balances on opening. With no
    /// account configuration it shows a notice. Otherwise it runs the browser login with the button
    /// disabled. A cancelled login only restores the button label.
    /// </summary>
    private async void AccountButton_Click(object sender, RoutedEventArgs e)
    {
        if (_dalratroTokens != null)
        {
            var opening = !AccountPopup.IsOpen;
            AccountPopup.IsOpen = opening;
            if (opening)
            {
                // Балансы в попапе освежаются при каждом открытии.
                UpdateAccountPopupTexts();
                _ = RefreshPortalBalanceAsync();
            }

            return;
        }

        if (_accountSso == null)
        {
            ShowNotice(Localize(
                "Вход через Dalratro Hub сейчас недоступен: нет связи с сервером игры или вход ещё не настроен.",
                "Dalratro Hub sign-in is unavailable: the game server can't be reached or sign-in isn't configured yet.",
                "Dalratro Hub 登录暂不可用：无法连接游戏服务器或尚未配置登录。"));
            return;
        }

        AccountButton.IsEnabled = false;
        AccountButton.Content = Localize("Вход...", "Signing in...", "登录中...");
        try
        {
            var tokens = await DalratroAuthClient.LoginAsync(_accountSso);
            if (tokens != null)
            {
                // Saving goes through StoreDalratroTokens, which also updates the button, balance
                // and access.
                StoreDalratroTokens(_accountSso, tokens);
                _eventPage?.Reload(); // страница события перезагружается уже с аккаунтом
                _ = RefreshInventoryAsync();
            }
            else
            {
                UpdateAccountButton();
            }
        }
        finally
        {
            AccountButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Modal transfer dialog. Its completion callback refreshes the portal balance.
    /// </summary>
    private void TransferMenuItem_Click(object sender, RoutedEventArgs e)
    {
        AccountPopup.IsOpen = false;
        var window = new TransferWindow(GetAccountAccessTokenAsync,
            () => PortalUrl, Localize, () => _ = RefreshPortalBalanceAsync()) { Owner = this };
        window.ShowDialog();
    }

    /// <summary>
    /// Modal settings dialog owned by this window.
    /// </summary>
    private void SettingsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        AccountPopup.IsOpen = false;
        var window = new SettingsWindow { Owner = this };
        window.ShowDialog();
    }

    /// <summary>
    /// Every project with complete SSO has its session cleared, and each clear forces an access
    /// re-check. The in-memory account state is then reset directly, and the event page and
    /// inventory reload as anonymous.
    /// </summary>
    private void LogoutMenuItem_Click(object sender, RoutedEventArgs e)
    {
        AccountPopup.IsOpen = false;
        // Выход стирает сессии всех проектов с настроенным входом.
        var signedInConfigs = _projectInfo.Values
            .Select(p => p.Sso)
            .Where(s => s is { IsComplete: true })
            .Cast<DalratroSsoInfo>();
        foreach (var cfg in signedInConfigs)
        {
            StoreDalratroTokens(cfg, null);
        }

        _dalratroTokens = null;
        UpdateAccountButton();
        _portalBalance = null; // ответ про другой аккаунт устарел
        ShowPortalBalance();
        _eventPage?.Reload(); // страница события перезагружается без аккаунта
        _ = RefreshInventoryAsync();
    }

    /// <summary>
    /// Top-level sections matching the four tabs. Home covers the home page, the game grid and
    /// project pages.
    /// </summary>
    private enum HubSection
    {
        Home,
        Events,
        Store,
        Inventory,
    }
}
