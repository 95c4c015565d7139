/*
 * Drives several parts of the launcher window: the notification popup and what opening a
 * notification leads to, the About and account menu entries, the lazily built profile page, a
 * background sync with the account site, the Reborn colour theme and the tray icon. Profile data
 * flows from local playtime, the saved library and inventory rewards through RefreshProfile into
 * the profile view, with _serverProfile layered on top once a sync succeeds. Syncs start through
 * ScheduleProfileSync, which keeps at most one running and reruns it if asked again meanwhile. The
 * tray icon is created once, rebuilds its menu on every opening and is disposed when the window
 * closes.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Hub.Wpf.Views;
using WpfMessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace Hub.Wpf;

public partial class MainWindow : Window
{
    private void OpenNotifyPopup()
    {
        AccountPopup.IsOpen = false;
        // Unread notifications go into the highlight set before they are marked seen, so the popup
        // still highlights them even though they no longer count as unread.
        var unread = _notifications.Where(IsUnread).ToList();
        _highlightedNotifications.Clear();
        foreach (var n in unread) _highlightedNotifications.Add(n.Key);
        MarkNotificationsSeen(unread);
        ShowBellBadge(0);
        RenderNotifyPopup();
        // The popup shares the account plaque's right edge.
        NotifyPopup.HorizontalOffset = AccountPlaque.ActualWidth - NotifyPopupFrame.Width;
        NotifyPopup.IsOpen = true;
    }

    /// <summary>
    /// Renders from the current notification list and highlight set; a click on an entry comes back
    /// through OpenNotification, and the About link through OpenAbout.
    /// </summary>
    private void RenderNotifyPopup() =>
        NotificationsPanel.Fill(NotifyPopupBody, _notifications, _highlightedNotifications,
            _currentLocale, Localize, OpenNotification, OpenAbout);

    private void OpenNotification(HubNotification n)
    {
        NotifyPopup.IsOpen = false;
        // An update opens the hub update prompt when one is available and the About window
        // otherwise; a game update shows the project only if that game is shown in the hub; an
        // event opens the events page; any other kind opens the notification's URL.
        switch (n.Kind)
        {
            case HubNotificationKind.Update:
                if (SelfUpdater.IsUpdateAvailable(_hubUpdate)) MaybePromptHubUpdate(true);
                else OpenAbout();
                return;
            case HubNotificationKind.GameUpdate:
                if (HubContent.IsShown(n.GameKey)) ShowProject(n.GameKey!);
                return;
            case HubNotificationKind.Event:
                OpenEventFromNotification(n.EventCode!);
                return;
            default:
                OpenExternalUrl(n.Url);
                return;
        }
    }

    private void OpenEventFromNotification(string code)
    {
        // A code that is not in the loaded event list is ignored, leaving the page unchanged.
        // _events is taken to be loaded by the time a notification can be opened.
        if (_events!.All(e => e.Code != code)) return;
        // The events section is switched to the all-games filter before the event opens, so the
        // event is reached whichever game it belongs to.
        _section = HubSection.Events;
        _eventsFilter = AllGamesKey;
        UpdateSectionTabs();
        NavRail.SetSelectedKey(AllGamesKey);
        BackgroundImage.Source = ResourceImages.TryLoad(HubBackgroundPath);
        OpenEvent(code);
    }

    private void AboutMenuItem_Click(object sender, RoutedEventArgs e) => OpenAbout();

    private void OpenAbout()
    {
        AccountPopup.IsOpen = false;
        NotifyPopup.IsOpen = false;
        // The dialog is modal; the exit callback is queued on the dispatcher rather than run
        // directly, so the hub exits only after that callback has returned.
        new AboutWindow(Localize, CheckHubUpdateAsync, () => Dispatcher.BeginInvoke(ExitHub))
        { Owner = this }.ShowDialog();
    }

    private void ProfileTab_Click(object sender, RoutedEventArgs e) => ShowProfile();

    // The account menu's Profile item opens the profile itself, whatever the nav is on.
    private void ProfileMenuItem_Click(object sender, RoutedEventArgs e)
    {
        AccountPopup.IsOpen = false;
        ShowProfile();
    }

    private void InventoryMenuItem_Click(object sender, RoutedEventArgs e)
    {
        AccountPopup.IsOpen = false;
        ShowInventory(AllGamesKey);
    }

    // The account menu's Wallet item opens the same top-up popup as the HCoin column.
    private void WalletMenuItem_Click(object sender, RoutedEventArgs e)
    {
        AccountPopup.IsOpen = false;
        HCoinAmountButton_Click(HCoinAmountButton, e);
    }

    private void SiteMenuItem_Click(object sender, RoutedEventArgs e)
    {
        AccountPopup.IsOpen = false;
        OpenExternalUrl("https://portal.example/account");
    }

    private ProfileView EnsureProfileView()
    {
        // Built once and reused; every later call returns the same view with its handlers already
        // attached, so the handlers are never added twice.
        if (_profileView != null) return _profileView;
        _profileView = new ProfileView();
        _profileView.SetLocale(_currentLocale);
        _profileView.LoginRequested += () =>
            AccountButton_Click(AccountButton, new RoutedEventArgs());
        _profileView.GameSelected += ShowProject;
        _profileView.HomeRequested += ShowHome;
        _profileView.TopUpRequested += OpenCurrencyTopUp;
        _profileView.SiteRequested += () =>
            OpenExternalUrl("https://portal.example/account");
        _profileView.PrivacyRequested += () => OpenSettings("privacy");
        _profileView.InventoryRequested += () => ShowInventory(AllGamesKey);
        _profileView.SettingsChanged += () => SaveProfileSettingsAsync();
        _profileView.SiteProfileRequested += () =>
        {
            if (_serverProfile != null) OpenExternalUrl(_serverProfile.Url);
        };
        // Turns a library key into its known project title, falling back to the key itself when no
        // known project has that key.
        _profileView.GameTitleOf = key =>
        {
            var index = Array.FindIndex(KnownProjects, p => p.Key == key);
            return index < 0 ? key : KnownProjects[index].Title;
        };
        _profileView.FriendsRequested += () => SetFriendsOpen(true);
        _profileView.PlayerRequested += ShowPlayerProfile;
        _profileView.FriendAddRequested += id => AddFriendAsync(id, null);
        _profileView.FriendRemoveRequested += id => RemoveFriendAsync(id);
        return _profileView;
    }

    private void ShowProfile()
    {
        // Reopening the profile while it is already the current section keeps the view as it is,
        // unless it shows another player; any other way in resets it to the player's own profile.
        var already = _section == HubSection.Profile;
        _section = HubSection.Profile;
        // Clearing both page keys and the nav selection means no game or store page counts as
        // current while the profile is shown.
        _currentPageKey = null;
        _storePageKey = null;
        UpdateSectionTabs();
        NavRail.SetSelectedKey(null);
        BackgroundImage.Source = ResourceImages.TryLoad(HubBackgroundPath);
        var view = EnsureProfileView();
        _otherProfileId = null;
        if (!already || view.ShowsOther) view.ShowOwn();
        RefreshProfile();
        SwitchPage(view, ProfilePageOrder);
        UpdateDesktopLayout();
        // The inventory and wallet balance are refreshed in the background after the page is
        // shown.
        RefreshInventoryAsync();
        RefreshPortalBalanceAsync();
    }

    // Total for a card: the larger of the hub's record and the site's
    // (_serverProfile is null while signed out).
    private TimeSpan ProfilePlaytime(string key)
    {
        var local = Playtime.Total(key);
        var slug = SiteSlug(key);
        // For example, 2 h recorded locally and 3 h on the site gives 3 h; a key with no site
        // slug, or a game missing from the site's list, uses the local figure.
        var server = slug == null ? null : _serverProfile?.Playtime
            .FirstOrDefault(p => p.Game == slug);
        return server != null && TimeSpan.FromSeconds(server.Seconds) > local
            ? TimeSpan.FromSeconds(server.Seconds) : local;
    }

    private void RefreshProfile()
    {
        // Does nothing until the profile view exists; rewards are empty until the inventory view
        // has loaded its event rewards.
        if (_profileView == null) return;
        var rewards = _inventoryView?.EventRewards?.Rewards ?? [];
        var loc = _currentLocale;
        var games = _library.Select(key => new ProfileGame
        {
            Key = key,
            Title = HubContent.DisplayTitle(key),
            Playtime = ProfilePlaytime(key),
            LastLaunch = HubLocalSettings.LastLaunch(key),
            Playing = Playtime.IsPlaying(key),
        }).ToList();
        // One achievement per event, with its best place, the goals rewarded, the number of
        // rewards from that event and the time of the latest one, newest events first.
        var achievements = rewards.GroupBy(r => r.Event.Code)
            .Select(g => new ProfileAchievement
            {
                Event = g.First().Event.Title.Get(loc),
                Detail = string.Join(" · ", g.Select(r => r.Goal.Title.Get(loc)).Where(t => t != "").Distinct()),
                Place = g.Min(r => r.Place),
                Rewards = g.Count(),
                When = g.Max(r => r.EarnedAt),
            })
            .OrderByDescending(a => a.When).ToList();
        _profileView.SetData(new ProfileData
        {
            SignedIn = _dalratroTokens != null,
            Name = AccountName,
            Tester = _access.Values.Any(s => s?.Tester == true),
            HCoin = HubCurrencyState.Format(Currency.HCoin),
            Games = games,
            EventsWithRewards = achievements.Count,
            Rewards = rewards.Count,
            Achievements = achievements,
            PublicUrl = _serverProfile?.Url,
            Friends = _friends,
        });
    }

    // The account site's slug for a library key and the other way round.
    private static string? SiteSlug(string key) => HubContent.Slugs(key).FirstOrDefault();
    /// <summary>
    /// The first known project whose site slugs include the given slug; null when none does.
    /// </summary>
    private static string? KeyOfSlug(string slug) => KnownProjects.Select(p => p.Key)
        .FirstOrDefault(key => HubContent.Slugs(key).Contains(slug));

    // A request that is already running answers once more instead of piling up.
    private void ScheduleProfileSync()
    {
        // Calls made while a sync runs only set the flag, so any number of them lead to a single
        // further pass instead of parallel requests.
        if (_profileSync is { IsCompleted: false })
        {
            _profileSyncAgain = true;
            return;
        }
        _profileSync = RunProfileSyncAsync();
    }

    private async Task RunProfileSyncAsync()
    {
        do
        {
            // The flag is cleared at the start of each pass, so a request arriving during the pass
            // causes exactly one more loop; a failing pass is logged and does not stop a requested
            // rerun.
            _profileSyncAgain = false;
            try { await SyncProfileOnceAsync(); }
            catch (Exception ex) { HubLog.Write("profile sync: " + ex.Message); }
        }
        while (_profileSyncAgain);
    }

    private async Task SyncProfileOnceAsync()
    {
        // Signing out clears the site card; a missing token or an unreachable site keeps the card
        // last fetched.
        if (_accountSso == null || _dalratroTokens == null) { _serverProfile = null; return; }
        var token = await GetAccountAccessTokenAsync();
        if (token == null) return;
        var server = await ProfileClient.FetchAsync(token);
        if (server == null) return; // unreachable or signed out: this time is skipped

        // One time only: the settings kept on this machine go to an account that
        // still has the defaults. Once that is done the local copy stops being read.
        if (!HubLocalSettings.ProfileSettingsMigrated)
        {
            var localPrivacy = HubLocalSettings.LoadProfilePrivacy();
            var localSlug = HubLocalSettings.ProfileBanner is { } localBanner
                ? SiteSlug(localBanner) : null;
            var local = new ServerPrivacy(localPrivacy.Who, localPrivacy.Playtime,
                localPrivacy.Online, localPrivacy.Characters);
            var migrated = true;
            // Local settings are pushed only when the account still has defaults and the local
            // side holds something different (a banner or other privacy). If that save fails the
            // migration stays unmarked and is retried next sync; an account that already has its
            // own settings is marked migrated without any upload, so the site wins.
            if (server.HasDefaultSettings && (localSlug != null || local != server.Privacy))
            {
                var saved = await ProfileClient.SaveSettingsAsync(token, localSlug, local);
                if (saved != null) server = saved;
                else migrated = false;
            }
            if (migrated) HubLocalSettings.MarkProfileSettingsMigrated();
        }

        // After migration the site's settings overwrite the local ones on every sync.
        if (HubLocalSettings.ProfileSettingsMigrated) MirrorProfileSettings(server);

        var changed = false;

        // Library: an empty local list takes the site's, otherwise the local list is sent.
        var mine = _librarySaved.Where(HubContent.IsShown)
            .Select(SiteSlug).OfType<string>().Distinct().ToList();
        // Only saved keys that are shown in the hub and have a site slug count, without duplicates
        // and in the saved order.
        if (mine.Count == 0 && server.Library.Count > 0)
        {
            // Only site entries the saved library lacks are adopted; nothing is sent and changed
            // stays false, since the site already holds this list.
            var adopted = server.Library.Select(KeyOfSlug).OfType<string>()
                .Where(k => !_librarySaved.Contains(k)).ToList();
            if (adopted.Count > 0)
            {
                _librarySaved.AddRange(adopted);
                SyncVisibleLibrary();
                LibraryChanged();
            }
        }
        else if (!mine.SequenceEqual(server.Library))
        {
            // SequenceEqual compares order too, so a local [a, b] against the site's [b, a] is
            // uploaded again.
            var result = await ProfileClient.SaveLibraryAsync(token, mine);
            if (result == ProfileUpload.Rejected) HubLog.Write("profile sync: library rejected");
            // Only an accepted upload triggers the refetch; a rejection is logged and a failure is
            // left for the next sync.
            changed |= result == ProfileUpload.Ok;
        }

        changed |= await SendPlaySessionsAsync(token);

        // The card is fetched once more so it shows what was just sent.
        if (changed) server = await ProfileClient.FetchAsync(token) ?? server;

        // A failed refetch keeps the earlier card rather than clearing it.
        _serverProfile = server;
        RefreshProfile();
    }

    // Sessions go in order, a chunk at a time; the upload mark moves past each chunk
    // unless the server could not be reached. Returns whether a report was accepted.
    private async Task<bool> SendPlaySessionsAsync(string token)
    {
        // Only sessions started after the stored upload mark are taken, oldest first, so the mark
        // can advance chunk by chunk.
        var now = DateTimeOffset.UtcNow;
        var oldest = now - ProfileClient.MaxSessionAge;
        var pending = HubLocalSettings.PlaySessions
            .Where(s => s.Start > HubLocalSettings.PlaytimeUploadedUntil)
            .OrderBy(s => s.Start).ToList();
        var sent = false;
        foreach (var chunk in pending.Chunk(100))
        {
            // Each session is capped at 12 hours (43200 s) and kept only with a site slug, at
            // least 60 s after the cap, and a start within MaxSessionAge and not in the future;
            // e.g. 50000 s is sent as 43200 s, and a 45 s session is dropped.
            var batch = chunk.Select(s => (Game: SiteSlug(s.Key),
                        Day: DateTimeOffset.FromUnixTimeSeconds(s.Start),
                        Seconds: Math.Min(s.Seconds, 12 * 3600L)))
                .Where(s => s.Game != null && s.Seconds >= 60 && s.Day >= oldest && s.Day <= now)
                .Select(s => (Game: s.Game!, s.Day, s.Seconds)).ToList();
            if (batch.Count > 0)
            {
                var result = await ProfileClient.SendSessionsAsync(token, batch);
                // Stopping here leaves the mark before this chunk, so the chunk is tried again on
                // the next sync.
                if (result is ProfileUpload.Unauthorized or ProfileUpload.Failed) break;
                if (result == ProfileUpload.Rejected)
                    HubLog.Write($"profile sync: {batch.Count} sessions rejected");
                else sent = true;
            }
            // The mark advances even for a rejected chunk or one whose sessions were all filtered
            // out, so those sessions are never offered again.
            HubLocalSettings.SavePlaytimeUploadedUntil(chunk.Max(s => s.Start));
        }
        return sent;
    }

    // The site's saved settings are copied to the local ones.
    private static void MirrorProfileSettings(ServerProfile server)
    {
        // The site's privacy values and banner replace the local ones; a banner slug with no known
        // project is stored as no banner.
        HubLocalSettings.SaveProfilePrivacy(new HubLocalSettings.ProfilePrivacy(
            server.Privacy.Visibility, server.Privacy.Playtime,
            server.Privacy.Online, server.Privacy.Characters));
        HubLocalSettings.SaveProfileBanner(server.Banner is { } slug ? KeyOfSlug(slug) : null);
    }

    // The local settings are sent whole; the rest only follows a save the server took.
    private async Task SaveProfileSettingsAsync()
    {
        var token = await GetAccountAccessTokenAsync();
        if (token == null) return;
        var privacy = HubLocalSettings.LoadProfilePrivacy();
        var banner = HubLocalSettings.ProfileBanner is { } key ? SiteSlug(key) : null;
        var saved = await ProfileClient.SaveSettingsAsync(token, banner,
            new ServerPrivacy(privacy.Who, privacy.Playtime, privacy.Online, privacy.Characters));
        // Nothing local changes when the save fails, and the migration is not marked.
        if (saved == null) { HubLog.Write("profile sync: settings not saved"); return; }
        // A successful save counts as the migration, so later syncs mirror the site instead of
        // pushing local settings.
        HubLocalSettings.MarkProfileSettingsMigrated();
        _serverProfile = saved;
        RefreshProfile();
    }

    private void ApplyRebornShell(bool active)
    {
        // Turning the theme off removes the window-level BrandLimeBrush override rather than
        // setting another colour.
        if (active) Resources["BrandLimeBrush"] = DesktopUi.Brush("#16E7EE");
        else Resources.Remove("BrandLimeBrush");
        BackgroundImage.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        BackgroundImage.OpacityMask = null;
        // Which Reborn background is used depends on whether that game's content comes from the
        // site.
        if (active)
            BackgroundImage.Source = HubContent.FromSite("ChibiReborn")
                ? DesktopUi.BackgroundImage("ChibiReborn")
                : DesktopUi.Art("Reborn/background-nomoon.png");
        TitleBarRoot.Background = DesktopUi.Brush(active ? "#ED071423" : "#0E1014");
        BottomBar.Background = DesktopUi.Brush(active ? "#ED071423" : "#0E1014");
        NavRail.SetRebornTheme(active);
        // Both tab foregrounds are reset first, so only the checked tab takes the accent when the
        // theme is on, and neither keeps it when it is off.
        LibraryTab.ClearValue(Control.ForegroundProperty);
        HomeTab.ClearValue(Control.ForegroundProperty);
        if (active) (LibraryTab.IsChecked == true ? LibraryTab : HomeTab).Foreground =
            DesktopUi.Brush("#16E7EE");
        _rebornShell = active;

        // The plaque and divider colours switch between the Reborn set and the default set; both
        // dividers are built from the same colour.
        GoldPlaque.BorderBrush = DesktopUi.Brush(active ? "#1F5566" : "#39481D");
        HCoinPlaque.Background = DesktopUi.Brush(active ? "#1416E7EE" : "#14BCFA06");
        HCoinPlaque.BorderBrush = DesktopUi.Brush(active ? "#7316E7EE" : "#73BCFA06");
        (HCoinDivider.Fill, TopUpDivider.Fill) = (DividerBrush(active
                ? Color.FromRgb(22, 231, 238) : Color.FromRgb(188, 250, 6)),
            DividerBrush(active ? Color.FromRgb(22, 231, 238) : Color.FromRgb(188, 250, 6)));
    }

    private void ApplyGamePageBackground(string? key)
    {
        // Opacity and blur are reset every time, so an earlier game's dimmed, blurred background
        // never carries over; no key and ChibiReborn keep whatever background the shell set.
        BackgroundImage.ClearValue(OpacityProperty);
        BackgroundImage.Effect = null;
        if (key == null || key == "ChibiReborn") return;
        BackgroundImage.Source = DesktopUi.BackgroundImage(key);
        BackgroundImage.Visibility = Visibility.Visible;
        // Other games get their own background at 30% opacity with a 28-pixel blur behind the
        // page.
        BackgroundImage.Opacity = 0.3;
        BackgroundImage.Effect = new BlurEffect { Radius = 28 };
    }

    private static LinearGradientBrush DividerBrush(Color c)
    {
        var stops = new GradientStopCollection();
        // A vertical fade: transparent at both ends, alpha 204 (80%) from 0.3 to 0.7 of the
        // height, with the colour's RGB unchanged.
        stops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 0));
        stops.Add(new GradientStop(Color.FromArgb(204, c.R, c.G, c.B), 0.3));
        stops.Add(new GradientStop(Color.FromArgb(204, c.R, c.G, c.B), 0.7));
        stops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1));
        return new LinearGradientBrush(stops, new Point(0, 0), new Point(0, 1));
    }

    internal void EnsureTrayIcon()
    {
        // Creates the icon only once; DisposeTrayIcon resets the field so a later call can create
        // it again.
        if (_trayIcon != null) return;

        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Renderer = new TrayMenuRenderer();
        menu.BackColor = TrayMenuRenderer.Back;
        menu.ForeColor = TrayMenuRenderer.Text;
        menu.ShowImageMargin = true;
        menu.ShowCheckMargin = false;
        menu.Padding = new System.Windows.Forms.Padding(0, 4, 0, 4);
        menu.DropShadowEnabled = true;
        menu.Font = new System.Drawing.Font("Segoe UI", 10F);
        menu.Opening += (_, e) =>
        {
            // The menu is rebuilt at every opening so it matches the current state, and the
            // opening is cancelled when it ends up empty.
            BuildTrayMenu(menu);
            e.Cancel = menu.Items.Count == 0;
        };

        // The icon is the running executable's associated icon, or none when the process path is
        // unknown.
        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = Environment.ProcessPath is { } exe
                ? System.Drawing.Icon.ExtractAssociatedIcon(exe) : null,
            Text = "CyroTec",
            Visible = true,
            ContextMenuStrip = menu,
        };
        // A single click opens the menu (see ShowTrayMenu) once the double-click
        // time has passed without a second click.
        _trayClickTimer = new System.Windows.Forms.Timer
        {
            Interval = Math.Max(System.Windows.Forms.SystemInformation.DoubleClickTime, 200),
        };
        _trayClickTimer.Tick += (_, _) =>
        {
            _trayClickTimer.Stop();
            ShowTrayMenu();
        };
        _trayIcon.MouseClick += (_, e) =>
        {
            // A left click only starts the timer; a double click stops it before it ticks, so the
            // menu stays closed and the window is shown instead.
            if (e.Button == System.Windows.Forms.MouseButtons.Left) _trayClickTimer.Start();
        };
        _trayIcon.MouseDoubleClick += (_, e) =>
        {
            if (e.Button != System.Windows.Forms.MouseButtons.Left) return;
            _trayClickTimer.Stop();
            ShowFromTray();
        };
        _trayIcon.BalloonTipClicked += (_, _) => TrayBalloon_Clicked();
        _trayCreated = true;
        // The icon, its menu and the timer are disposed when the window closes.
        Closed += (_, _) => DisposeTrayIcon();
    }

    // A left click opens the context menu too, through NotifyIcon's own routine
    // when it can be found, and at the cursor otherwise.
    private void ShowTrayMenu()
    {
        var menu = _trayIcon?.ContextMenuStrip;
        if (menu == null) return;
        // Looks up NotifyIcon's non-public ShowContextMenu by reflection; when it is absent or the
        // call throws, the menu opens at the cursor position instead.
        var show = typeof(System.Windows.Forms.NotifyIcon).GetMethod("ShowContextMenu",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        try
        {
            if (show != null)
            {
                show.Invoke(_trayIcon, null);
                return;
            }
        }
        catch (Exception ex)
        {
            HubLog.Write("tray menu via NotifyIcon failed", ex);
        }
        menu.Show(System.Windows.Forms.Cursor.Position);
    }

    private void DisposeTrayIcon()
    {
        _trayClickTimer?.Dispose();
        _trayClickTimer = null;
        if (_trayIcon != null)
        {
            // Menu images are disposed before the menu, then the icon itself; the flags are reset
            // so the tray can be created again.
            DisposeMenuImages(_trayIcon.ContextMenuStrip);
            _trayIcon.ContextMenuStrip?.Dispose();
            _trayIcon.Dispose();
        }
        _trayIcon = null;
        _trayCreated = false;
    }
}
