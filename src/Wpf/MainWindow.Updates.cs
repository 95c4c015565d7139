/*
 * Builds the tray menu, keeps game and hub update state current, gates game launches on a critical
 * hub update, and wires up the main window when it is constructed. Two timers and window
 * activation drive RefreshLaunchInfoAsync and CheckInstalledUpdatesAsync. A successful clientinfo
 * fetch fills _projectInfo, and CheckGameUpdates compares it against installed files to fill
 * _gameUpdates and repaint notifications. MaybePromptHubUpdate reads _hubUpdate after a prompting
 * refresh, and PrepareLaunchAsync runs a quick refresh so that a pending critical hub update
 * blocks the launch. Tray clicks are queued onto the WPF dispatcher with BeginInvoke rather than
 * run inside the menu's click handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Hub.Wpf.Views;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfClipboard = System.Windows.Clipboard;
using WpfCursors = System.Windows.Input.Cursors;
using WpfDragDropEffects = System.Windows.DragDropEffects;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfRect = System.Windows.Rect;
using WpfUserControl = System.Windows.Controls.UserControl;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;
using WpfVisibility = System.Windows.Visibility;

namespace  Hub.Wpf
{
    public partial class MainWindow
    {
        /// <summary>
        /// Rebuilds the whole menu on every call. Old item images are disposed before Clear because
        /// the menu holds the GDI bitmaps made by TrayGameIcon, and Clear alone would drop them
        /// undisposed. Items are then added in order: up to five recent games, section shortcuts,
        /// account items, Settings and Exit.
        /// </summary>
        void BuildTrayMenu(System.Windows.Forms.ContextMenuStrip menu)
        {
            DisposeMenuImages(menu);
            menu.Items.Clear();
            // The scale comes from the menu's DPI against the 96 DPI baseline. At 144 DPI the
            // scale is 1.5, so icons are 36 px and the row padding is 0, 8, 18, 8 (Math.Round(7.5)
            // rounds to the even 8).
            var scale = menu.DeviceDpi / 96f;
            var iconSize = (int)Math.Round(24 * scale);
            // Keeps the menu's image size equal to the square canvas that TrayGameIcon draws for
            // each game row.
            menu.ImageScalingSize = new System.Drawing.Size(iconSize, iconSize);
            // More space between item rows than the Windows-Forms default.
            _trayItemPadding = new System.Windows.Forms.Padding(
                0, (int)Math.Round(5 * scale), (int)Math.Round(12 * scale), (int)Math.Round(5 * scale));

            foreach (ProjectDisplayInfo game in TrayGames())
            {
                // Reads the key now, so the click lambda captures only this string and not the
                // game object.
                var key = game.Key;
                var gameIcon = TrayGameIcon(game, iconSize);
                menu.Items.Add(TrayItem(game.Title, gameIcon, () => StartGameFromHome(key)));
            }
            // The separator is added only when at least one game row exists, so an empty library
            // does not start the menu with a separator.
            if (menu.Items.Count > 0)
            {
                menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            }
            // Each shortcut label goes through Localize with three variants. Events, Store and
            // Inventory open with the AllGamesKey filter rather than a single game.
            menu.Items.Add(TrayItem(Localize("\u0413\u043b\u0430\u0432\u043d\u0430\u044f", "Home", "\u4e3b\u9875"), null, () => ShowHome()));
            menu.Items.Add(TrayItem(Localize("\u0411\u0438\u0431\u043b\u0438\u043e\u0442\u0435\u043a\u0430", "Library", "\u6e38\u620f\u5e93"), null, () => OpenLibrary()));
            menu.Items.Add(TrayItem(Localize("\u0421\u043e\u0431\u044b\u0442\u0438\u044f", "Events", "\u6d3b\u52a8"), null, () => ShowEvents(AllGamesKey)));
            menu.Items.Add(TrayItem(Localize("\u041c\u0430\u0433\u0430\u0437\u0438\u043d", "Store", "\u5546\u5e97"), null, () => ShowStore(AllGamesKey)));
            menu.Items.Add(TrayItem(Localize("\u0418\u043d\u0432\u0435\u043d\u0442\u043e\u0440\u044c", "Inventory", "\u7269\u54c1\u680f"), null, () => ShowInventory(AllGamesKey)));
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            // Friends and Profile appear only while _dalratroTokens is set. Friends and Settings pass
            // keepFriends, so opening them does not close the friends panel first.
            if (_dalratroTokens != null)
            {
                menu.Items.Add(TrayItem(Localize("\u0414\u0440\u0443\u0437\u044c\u044f", "Friends", "\u597d\u53cb"), null, () => SetFriendsOpen(true), keepFriends: true));
                menu.Items.Add(TrayItem(Localize("\u041f\u0440\u043e\u0444\u0438\u043b\u044c", "Profile", "\u4e2a\u4eba\u8d44\u6599"), null, () => ShowProfile()));
            }
            // Reuses the window's own Settings click handler with SettingsMenuItem as the sender,
            // so the tray and the window take the same path.
            menu.Items.Add(TrayItem(Localize("\u041d\u0430\u0441\u0442\u0440\u043e\u0439\u043a\u0438", "Settings", "\u8bbe\u7f6e"), null, () => SettingsMenuItem_Click(SettingsMenuItem, new RoutedEventArgs()), keepFriends: true));
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            // Exit is built directly rather than through TrayItem, so it does not call
            // ShowFromTray before ExitHub. It still takes the shared row padding.
            var exit = new System.Windows.Forms.ToolStripMenuItem(Localize("\u0412\u044b\u0439\u0442\u0438 \u0438\u0437 Dalratro Hub", "Exit Dalratro Hub", "\u9000\u51fa Dalratro Hub"));
            exit.Padding = _trayItemPadding;
            exit.Click += (_, _) => Dispatcher.BeginInvoke(ExitHub);
            menu.Items.Add(exit);
        }

        /// <summary>
        /// Every item click runs three steps in order on the dispatcher: show the window from the
        /// tray, close the friends panel unless keepFriends is set, then run open. The section
        /// therefore opens in a window that is already visible. ImageScaling None leaves the icon
        /// TrayGameIcon drew at its own size.
        /// </summary>
        System.Windows.Forms.ToolStripMenuItem TrayItem(string text, System.Drawing.Image image, Action open, bool keepFriends = false)
        {
            var item = new System.Windows.Forms.ToolStripMenuItem(text, image);
            item.ImageScaling = System.Windows.Forms.ToolStripItemImageScaling.None;
            item.Padding = _trayItemPadding;
            item.Click += (_, _) => Dispatcher.BeginInvoke(() =>
            {
                ShowFromTray();
                if (!keepFriends)
                {
                    SetFriendsOpen(false);
                }
                open();
            });
            return item;
        }

        /// <summary>Library games that are shown and not coming soon, most recently
        /// played first, at most five.</summary>
        IEnumerable<ProjectDisplayInfo> TrayGames()
        {
            // Pairs each library key with its position so that ties keep library order. Keys
            // without a shown project are dropped first; each such lookup reads the recomputed
            // ProjectDisplayInfos property. Games never launched sort as DateTimeOffset.MinValue,
            // after any launched game. Example: library [a, b, c] where only c has a launch time
            // gives c, a, b.
            return _library
                .Select((key, index) => (key, index))
                .Where(g => ProjectDisplayInfos.Any(p => p.Key == g.key))
                .Select(g => (game: ProjectDisplayInfos.First(p => p.Key == g.key), g.index))
                .Where(g => !IsComingSoon(g.game))
                .OrderByDescending(g => HubLocalSettings.LastLaunch(g.game.Key) ?? DateTimeOffset.MinValue)
                .ThenBy(g => g.index)
                .Take(5)
                .Select(g => g.game);
        }

        /// <summary>The game's icon placed on a square so that every tray row
        /// has an icon slot; null when the game has no icon.</summary>
        static System.Drawing.Image TrayGameIcon(ProjectDisplayInfo game, int size)
        {
            // Only a BitmapSource is converted. A null icon or any other ImageSource gives a row
            // with no image.
            if (game.IconImage is not BitmapSource icon)
            {
                return null;
            }
            try
            {
                // System.Drawing cannot draw a WPF bitmap directly, so the icon is encoded to PNG
                // in memory and read back. The stream stays open until the method ends because a
                // GDI+ bitmap reads from its stream while it is alive.
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(icon));
                using var stream = new MemoryStream();
                encoder.Save(stream);
                // Rewinds after Save; otherwise the Bitmap constructor would start reading at the
                // end of the stream.
                stream.Position = 0;
                using var source = new System.Drawing.Bitmap(stream);
                // The canvas is not disposed here. It becomes the menu item's image, and
                // DisposeMenuImages releases it on the next rebuild.
                var canvas = new System.Drawing.Bitmap(size, size);
                using var graphics = System.Drawing.Graphics.FromImage(canvas);
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                // Fits the source inside the square, keeping its aspect ratio, and centres it.
                // Example: a 64x32 icon in a 36 px slot gives scale min(0.5625, 1.125) = 0.5625,
                // drawn at 36x18 with offset (0, 9).
                var scale = Math.Min((float)size / source.Width, (float)size / source.Height);
                var width = source.Width * scale;
                var height = source.Height * scale;
                graphics.DrawImage(source, (size - width) / 2, (size - height) / 2, width, height);
                return canvas;
            }
            catch (Exception ex)
            {
                // A failure is logged and the row gets no icon, so one bad image does not stop the
                // menu from being built.
                HubLog.Write($"tray icon for {game.Key} failed", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns early when the menu does not exist yet. Setting Image to null after Dispose
        /// keeps an item from holding a disposed bitmap until Clear runs.
        /// </summary>
        static void DisposeMenuImages(System.Windows.Forms.ContextMenuStrip menu)
        {
            if (menu == null)
            {
                return;
            }
            foreach (System.Windows.Forms.ToolStripItem item in menu.Items)
            {
                item.Image?.Dispose();
                item.Image = null;
            }
        }
        /// <summary>
        /// Sets up three triggers: a 10-minute timer refreshes clientinfo with prompting, a
        /// 3-minute timer re-checks installed files, and activation refreshes without prompting.
        /// Each call adds another set of handlers, so it should run once.
        /// </summary>
        void InitUpdates()
        {
            // The tick uses the default prompt: true, so a periodic refresh may open the hub
            // update dialog.
            _updatesTimer.Tick += (_, _) => RefreshLaunchInfoAsync();
            _updatesTimer.Start();
            // Quick re-check of files already on disk: a file uploaded without
            // a version bump has the same fingerprint and no update banner, so
            // the version signal alone would miss it.
            _installedTimer.Tick += (_, _) => CheckInstalledUpdatesAsync();
            _installedTimer.Start();
            Activated += (_, _) =>
            {
                // Throttled: activation after moving a window must not refetch
                // clientinfo on every focus gain, but a user who returns to the
                // hub still sees the update buttons right away.
                if (DateTime.UtcNow - _activationCheckAt < ActivationCheckGap)
                {
                    return;
                }
                // The stamp is taken before the fetch starts, so a failed fetch still holds off
                // the next activation check for the full gap.
                _activationCheckAt = DateTime.UtcNow;
                RefreshLaunchInfoAsync(prompt: false);
            };
        }

        /// <summary>
        /// Starts at construction time, so activations within ActivationCheckGap of startup also
        /// skip the refetch.
        /// </summary>
        DateTime _activationCheckAt = DateTime.UtcNow;

        /// <summary>
        /// Hub update versions whose prompt was already shown during this run.
        /// </summary>
        readonly HashSet<string> _shownHubPromptVersions = new();

        /// <summary>Pulls fresh clientinfo, repaints version hints and update buttons.
        /// True when it succeeded; callers that need fresh data must check it
        /// (launching from a stale cache could send a game out of date).</summary>
        async Task<bool> RefreshLaunchInfoAsync(bool prompt = true, bool quick = false)
        {
            ClientInfoResponse remote;
            try
            {
                // quick passes 1 instead of 3 to FetchAsync; PrepareLaunchAsync uses quick before
                // a launch.
                remote = await ClientInfoClient.FetchAsync(quick ? 1 : 3);
            }
            catch (Exception ex)
            {
                // Only the message is logged before returning false. Nothing below runs, so cached
                // project info, update flags and buttons keep their previous state.
                HubLog.Write("clientinfo refresh: " + ex.Message);
                return false;
            }
            // Only KnownProjects keys are read from the response, and a project missing from it
            // keeps its previous _projectInfo entry. SetBridgeProjectInfo always returns true, so
            // a view is updated whenever one exists for that key.
            if (remote.Launcher != null)
            {
                foreach (var project in KnownProjects)
                {
                    if (remote.Launcher.TryGetValue(project.Key, out var info)
                        && SetBridgeProjectInfo(project.Key, info)
                        && _projectViews.TryGetValue(project.Key, out var view))
                    {
                        view.SetClientInfo(info);
                    }
                }
            }
            // A flag set before this refresh (e.g. on the home screen at startup)
            // leaves the store section stale otherwise.
            ApplyComingSoon();
            ApplyRuntimeClientInfo(remote);
            // Re-detect installed games against the fresh fingerprints: the old
            // '?v=' still mirrored the cached value on the second launch.
            CheckGameUpdates();
            // Like CheckGameUpdates just above, this must follow the _projectInfo writes. It is
            // not awaited, so true can be returned before the installed-file check finishes.
            CheckInstalledUpdatesAsync();
            // Only timer refreshes prompt here. Activation and pre-launch refreshes pass prompt
            // false, and PrepareLaunchAsync opens the dialog itself when needed.
            if (prompt)
            {
                MaybePromptHubUpdate();
            }
            return true;
        }

        /// <summary>Games whose published fingerprint differs from the installed
        /// one. Independent of the `version` counter: a new upload without a
        /// counter bump must still mark the game as updatable.</summary>
        void CheckGameUpdates()
        {
            // Records whether any _gameUpdates entry was added, replaced or removed, so
            // notifications repaint only on a real change. Example: a recorded v1 followed by a
            // published v2 replaces the entry and sets changed, while seeing v2 again changes
            // nothing.
            var changed = false;
            foreach (var p in ProjectDisplayInfos.Where(p => p.Kind == ProjectKind.Flash))
            {
                string available = null;
                // A Flash game without stored project info counts as up to date, so any entry it
                // had is removed below.
                if (_projectInfo.TryGetValue(p.Key, out var info) && ProjectUpdater.IsUpdateAvailable(p.Key, info))
                {
                    available = info.ContentVersion;
                }
                if (available == null)
                {
                    // Remove returns false when the key was absent, so OR-ing its result in flags
                    // only real removals.
                    changed |= _gameUpdates.Remove(p.Key);
                }
                else if (!_gameUpdates.TryGetValue(p.Key, out var known) || known != available)
                {
                    _gameUpdates[p.Key] = available;
                    changed = true;
                    HubLog.Write($"game update available: {p.Key} {available}");
                }
                if (_projectViews.TryGetValue(p.Key, out var view))
                {
                    // Views are set on every pass, not only when changed is true.
                    view.SetUpdateAvailable(available != null);
                }
            }
            // Coming-soon flags arrive after launch info: forget games whose
            // section just closed so the tray is not animated by the stale entry.
            foreach (var key in _gameUpdates.Keys.Where(k => !HubContent.IsShown(k)).ToList())
            {
                // The keys are copied with ToList first, because removing from the dictionary
                // while enumerating its Keys would throw.
                changed |= _gameUpdates.Remove(key);
            }
            if (changed)
            {
                UpdateNotifications();
            }
        }

        /// <summary>A Hub fix that affects everyone: everyone sees it right away.</summary>
        bool CriticalHubUpdatePending => SelfUpdater.IsUpdateAvailable(_hubUpdate)
            && _hubUpdate.Critical;

        /// <summary>Shows a fresh update once per version during the current run,
        /// unless it is postponed for today. A version marked `critical` is
        /// shown every time.</summary>
        void MaybePromptHubUpdate(bool force = false)
        {
            // The flag blocks a second dialog while one is open. ShowDialog pumps messages, so
            // timer ticks and activation can call back in during the dialog.
            if (_hubPromptOpen || !SelfUpdater.IsUpdateAvailable(_hubUpdate))
            {
                return;
            }
            // Deferred until the hub is visible: launching a game hides it, and a
            // window opened into that gap lands behind the game.
            if (!IsVisible || WindowState == WindowState.Minimized)
            {
                // The skip is not recorded, so the next prompting refresh or forced call tries
                // again.
                return;
            }
            // Captured so the snooze below applies to the version that was shown, even if
            // _hubUpdate changes while the dialog is open.
            var update = _hubUpdate;
            // Critical updates and forced calls ignore the snooze. PrepareLaunchAsync forces the
            // call, so a postponed critical update still shows before a launch.
            if (!update.Critical && !force && (HubLocalSettings.IsUpdatePromptSnoozed(update.Version)
                || _shownHubPromptVersions.Contains(update.Version)))
            {
                return;
            }
            _hubPromptOpen = true;
            try
            {
                // The section popups would layer over the dialog.
                AccountPopup.IsOpen = false;
                NotifyPopup.IsOpen = false;
                // The dialog receives Localize, CheckHubUpdateAsync and an exit callback that
                // queues ExitHub on the dispatcher instead of calling it directly.
                var window = AboutWindow.Prompt(Localize, CheckHubUpdateAsync,
                    () => Dispatcher.BeginInvoke(ExitHub), update);
                window.Owner = this;
                window.ShowDialog();
                _shownHubPromptVersions.Add(update.Version);
                if (window.Postponed)
                {
                    // The snooze is keyed by this version, so a newer version is not covered by
                    // it.
                    HubLocalSettings.SnoozeUpdatePrompt(update.Version, UpdatePromptSnooze);
                }
            }
            finally
            {
                // Cleared in finally even if the dialog throws; otherwise no prompt could show
                // again during this run.
                _hubPromptOpen = false;
            }
        }

        /// <summary>Checks whether a critical Hub update appeared before a game
        /// launch. False means launching must be refused: the update was found
        /// and its dialog is being shown - otherwise the click is silently lost.</summary>
        async Task<bool> PrepareLaunchAsync(Action<string> setStatus)
        {
            setStatus(Localize("\u041f\u0440\u043e\u0432\u0435\u0440\u043a\u0430 \u043e\u0431\u043d\u043e\u0432\u043b\u0435\u043d\u0438\u0439\u2026", "Checking for updates…", "\u6b63\u5728\u68c0\u67e5\u66f4\u65b0\u2026"));
            // The refresh result is not checked. If the fetch fails, the check below uses whatever
            // _hubUpdate already holds.
            await RefreshLaunchInfoAsync(prompt: false, quick: true);
            // Only a critical update blocks the launch; a normal pending update lets the game
            // start.
            if (CriticalHubUpdatePending)
            {
                setStatus(Localize("\u0421\u043d\u0430\u0447\u0430\u043b\u0430 \u043e\u0431\u043d\u043e\u0432\u0438\u0442\u0435 Hub \u2014 \u0432\u044b\u0448\u043b\u0430 \u0432\u0430\u0436\u043d\u0430\u044f \u0432\u0435\u0440\u0441\u0438\u044f.", "Update Hub first — an important version is out.", "\u8bf7\u5148\u66f4\u65b0 Hub \u2014\u2014 \u91cd\u8981\u7248\u672c\u5df2\u53d1\u5e03\u3002"));
                MaybePromptHubUpdate(force: true);
                return false;
            }
            // Clears the caller's status text once the launch may go ahead.
            setStatus("");
            return true;
        }

        /// <summary>
        /// Recomputed on every read. Shown projects follow their HubContent order, and projects
        /// without one get 10000 plus their KnownProjects index, so they come after ordered ones
        /// and keep their relative order. Example: b with order 2 and a at index 0 with no order
        /// gives b, then a.
        /// </summary>
        static ProjectDisplayInfo[] ProjectDisplayInfos =>
            KnownProjects
                .Select((p, i) => (project: p, i))
                .Where(x => HubContent.IsShown(x.project.Key))
                .OrderBy(x => HubContent.Order(x.project.Key) ?? (10000 + x.i))
                .Select(x => x.project)
                .ToArray();

        /// <summary>
        /// Stores the info and always returns true, which lets RefreshLaunchInfoAsync chain it
        /// inside its condition.
        /// </summary>
        bool SetBridgeProjectInfo(string key, LauncherProjectInfo info)
        {
            _projectInfo[key] = info;
            return true;
        }

        /// <summary>
        /// Returns a new, empty dictionary, which _projectInfo starts from.
        /// </summary>
        static Dictionary<string, LauncherProjectInfo> BuiltinProjectInfo()
        {
            return new Dictionary<string, LauncherProjectInfo>();
        }

        readonly HashSet<string> _activeDownloads = new();
        readonly HashSet<string> _launching = new();
        readonly Dictionary<string, (ProjectDownloadProgress Progress, string activity)> _downloads = new();
        bool _headerNameShown = true;
        readonly List<(string Key, string Message, bool Failed, DateTime At)> _downloadHistory = new();
        // key -> (stamp, bytes done, activity) samples in the measured window
        readonly Dictionary<string, List<(long stamp, long done, string activity)>> _downloadSamples = new();
        // resource -> (code, the account token it was made for, when it was made)
        readonly Dictionary<string, (string Code, string AccessToken, DateTime CreatedAt)> _gameCodes = new();
        /// <summary>
        /// One slot, initially free, so at most one holder at a time.
        /// </summary>
        readonly SemaphoreSlim _gameCodeLock = new(1, 1);
        // key -> CTS of a running installation
        readonly Dictionary<string, CancellationTokenSource> _installCancels = new();
        readonly HashSet<string> _discardOnCancel = new();
        // key -> release resolved at the last version check
        readonly Dictionary<string, ReleasePointer> _installedLatest = new();
        readonly List<string> _librarySaved = new();
        readonly List<string> _library = new();
        readonly Dictionary<string, GameStoreView> _storeViews = new();
        List<HubNotice> _notices = new();
        List<HubNotification> _notifications = new();
        /// <summary>
        /// Loaded once, when the window is constructed.
        /// </summary>
        readonly List<string> _seenNotifications = HubLocalSettings.LoadSeenNotifications();
        // Announcements issued before the hub was installed are history:
        // they must not light the launcher.
        readonly DateTimeOffset _notificationsSince = HubLocalSettings.NotificationsSince();
        readonly HashSet<string> _announcedNotifications = new();
        readonly HashSet<string> _highlightedNotifications = new();
        readonly DateTime _startedAt = DateTime.UtcNow;
        /// <summary>
        /// Timer intervals: notifications every 30 minutes, clientinfo every 10, installed-file
        /// checks every 3.
        /// </summary>
        readonly DispatcherTimer _notificationsTimer = new() { Interval = TimeSpan.FromMinutes(30) };
        readonly DispatcherTimer _updatesTimer = new() { Interval = TimeSpan.FromMinutes(10) };
        readonly DispatcherTimer _installedTimer = new() { Interval = TimeSpan.FromMinutes(3) };
        /// <summary>
        /// Maps a game key to its available ContentVersion. CheckGameUpdates fills and prunes it,
        /// and a non-empty map makes playtime changes repaint notifications.
        /// </summary>
        readonly Dictionary<string, string> _gameUpdates = new();
        Dictionary<string, string> _socialLinks = new();
        readonly Dictionary<string, LauncherProjectInfo> _projectInfo = BuiltinProjectInfo();
        NewsFeed _currentFeed = new();
        /// <summary>
        /// Replaced in the constructor by StartupLocale before anything reads it.
        /// </summary>
        string _currentLocale = "ru";
        readonly DesktopHomeView _homeSection = new();
        readonly Dictionary<string, ProjectView> _projectViews = new();
        readonly DispatcherTimer _inventoryTimer = new() { Interval = TimeSpan.FromMinutes(5) };
        /// <summary>
        /// Drops to 2 minutes when no cached content exists and returns to 30 on each content
        /// change.
        /// </summary>
        readonly DispatcherTimer _contentTimer = new() { Interval = TimeSpan.FromMinutes(30) };
        string _eventsFilter = AllGamesKey;
        List<EventSummary> _events = new();
        string _eventsSignature = "";
        bool _wasMaximized = true;
        readonly Dictionary<string, GameStatus> _access = new();
        readonly Dictionary<string, DateTime> _accessFetchedAt = new();
        readonly Dictionary<string, DateTime> _revalidatedAt = new();
        readonly Dictionary<string, GameWalletPanel> _wallets = new();
        readonly Dictionary<string, Task<(DalratroAuthClient.Tokens tokens, bool transport)>> _refreshes = new();
        // (button, social link key)
        readonly List<(WpfButton button, string key)> _socialButtons = new();

        /// <summary>
        /// InitializeComponent must run before any named element is touched. The corner and
        /// maximized-bounds helpers wait for SourceInitialized because they need the window's
        /// native handle.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            HeaderLogo.Source = DesktopUi.Art("logo.png");
            RestoreWindowPlacement();
            SourceInitialized += (_, _) =>
            {
                WindowCornerHelper.EnableRoundedCorners(this);
                MaximizedBoundsHelper.Attach(this);
            };
            // The header tabs are refitted whenever the title bar, the right header area or any
            // tab changes size.
            TitleBarRoot.SizeChanged += (_, _) => FitHeaderTabs();
            HeaderRight.SizeChanged += (_, _) => FitHeaderTabs();
            foreach (ToggleButton tab in HeaderTabButtons)
            {
                tab.SizeChanged += (_, _) => FitHeaderTabs();
            }
            // A click outside the friends panel closes it.
            PreviewMouseDown += (_, e) =>
            {
                if (FriendsOpen)
                {
                    // Both the panel and its toggle button count as inside, so a click on the
                    // button is left to the button.
                    if (e.OriginalSource is DependencyObject source
                        && !IsInside(source, FriendsLayer) && !IsInside(source, FriendsButton))
                    {
                        SetFriendsOpen(false);
                    }
                }
            };
            BackgroundImage.Source = ResourceImages.TryLoad(HubBackgroundPath);
            TopUpCoinImage.Source = ResourceImages.TryLoad("icons/coin.png");
            ApplyNavRailImages(null);
            BuildSocialSidebar();
            // Set before ProjectDisplayInfo.Locale and UpdateTitleBarTexts, which use the locale.
            _currentLocale = StartupLocale();
            // The language offer is scheduled both on first render and on every activation.
            ContentRendered += (_, _) => ScheduleLanguageOffer();
            Activated += (_, _) => ScheduleLanguageOffer();
            ProjectDisplayInfo.Locale = _currentLocale;
            UpdateTitleBarTexts();
            // Cached content is loaded first, so ProjectDisplayInfos below already reflects it.
            // RefreshAsync then updates it, and Changed rebuilds the list and views on the
            // dispatcher.
            HubContent.LoadCached();
            HubContent.Changed += () => Dispatcher.BeginInvoke(() =>
            {
                // A content change restores the 30-minute interval that a missing cache had cut to
                // 2 minutes.
                _contentTimer.Interval = TimeSpan.FromMinutes(30);
                ApplyGameList();
                RerenderAll(_currentLocale);
                RefreshStoreMedia();
            });
            // Changed is subscribed before the first refresh starts, so an early completion still
            // reaches the handler.
            HubContent.RefreshAsync();
            // Without cached content the next attempt comes sooner.
            if (!HubContent.Loaded)
            {
                _contentTimer.Interval = TimeSpan.FromMinutes(2);
            }
            _contentTimer.Tick += (_, _) => HubContent.RefreshAsync();
            _contentTimer.Start();
            // The home section gets the game list and each game's status before the library and
            // playtime hooks are attached.
            _homeSection.SetProjects(ProjectDisplayInfos);
            foreach (ProjectDisplayInfo game in ProjectDisplayInfos)
            {
                UpdateHomeGameStatus(game);
            }
            InitLibrary();
            // Running launchers are tracked only for Flash-kind projects.
            Playtime.AttachRunningLaunchers(
                KnownProjects.Where(p => p.Kind == ProjectKind.Flash).Select(p => p.Key), Dispatcher);
            AttachRunningInstalled();
            ApplyDownloadLimit();
            Playtime.SessionFinished += () => Dispatcher.BeginInvoke(ScheduleProfileSync);
            // Pushes running state to every project and store view, then refreshes the profile and
            // friends. Notifications repaint only while some game update is pending.
            Playtime.Changed += () =>
            {
                foreach (var (key, view) in _projectViews)
                {
                    view.SetRunning(Playtime.IsPlaying(key));
                    view.RefreshActivity();
                }
                foreach (var (key, store) in _storeViews)
                {
                    store.SetRunning(Playtime.IsPlaying(key));
                }
                RefreshProfile();
                OnPlaytimeChangedForFriends();
                if (_gameUpdates.Count > 0)
                {
                    UpdateNotifications();
                }
            };
            _railLibraryMode = null;
            _homeSection.GameSelected += key => ShowStorePage(key, false);
            _homeSection.AddRequested += AddToLibrary;
            _homeSection.LibraryRequested += OpenLibrary;
            _homeSection.EventsRequested += () => ShowEvents(AllGamesKey);
            _homeSection.AllNewsRequested += ShowAllNews;
            _homeSection.EventSelected += OpenEvent;
            _homeSection.LinkRequested += OpenExternalUrl;
            _homeSection.SetLocale(_currentLocale);
            if (CurrencySplit)
            {
                InitCurrencySplit();
            }
            UpdateAccountButton();
            InitNotifications();
            UpdateSectionTabs();
            ShowHome();
            // Every 5 minutes this refreshes inventory, access, portal balance and the profile
            // sync.
            _inventoryTimer.Tick += (_, _) =>
            {
                RefreshInventoryAsync();
                RefreshAccessAsync(false);
                RefreshPortalBalanceAsync();
                ScheduleProfileSync();
            };
            _inventoryTimer.Start();
            // Assigned only after all wiring above, so code that reads Instance gets a fully built
            // window.
            Instance = this;
            Closing += MainWindow_Closing;
            // Marks the exit when the Windows session ends, so the closing handler can see it.
            WpfApplication.Current.SessionEnding += (_, _) => _exiting = true;
            StartSessionKeepAlive();
        }
    }
}
