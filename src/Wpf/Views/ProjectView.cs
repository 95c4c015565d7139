/*
 * Builds and drives one game's page in code: a play button and its sticky copy, a server and
 * client status strip, a tabbed body and a side panel, all fed by the host through the Set*
 * methods. SetProject has to run first, because it assigns _info and the theme that almost every
 * other method reads. Every state setter (access, coming soon, running, update, enabled, download)
 * ends in ApplyPlayState, which works out one label, enabled flag and note and writes them to both
 * buttons. RenderBody rebuilds Body and Side from scratch whenever the tab, feed, events, account,
 * wallet or running state changes, and user actions leave the control only as events the host
 * handles.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Hub.Wpf.Views;

public partial class ProjectView : UserControl
{
    /// <summary>
    /// Assigned by SetProject; the page's methods that read _info.Key rely on that call having
    /// happened.
    /// </summary>
    private ProjectDisplayInfo _info = default;
    /// <summary>
    /// Optional client details from SetClientInfo; its ContentVersion feeds the client strip and is
    /// the fallback version in the update message.
    /// </summary>
    private LauncherProjectInfo? _clientInfo;
    /// <summary>
    /// Outranks server access: while true, the button reads "Coming soon", is disabled and the
    /// status dot is grey, whatever _access says.
    /// </summary>
    private bool _comingSoon;

    // Что разрешает заходить прямо сейчас — решает игровой сервер. Нужно знать
    // не только «закрыт / открыт», но и «я тестер или нет»: во время техработ
    // тестер заходит, обычный игрок — нет.
    private ServerAccess _access;
    /// <summary>
    /// Used only to pick between the two Technical messages in ApplyPlayState; it never enables the
    /// button on its own.
    /// </summary>
    private bool _authenticated;
    internal event Action? StorePageRequested;

    /// <summary>
    /// Matches the 90-pixel height of StickyBar in the markup; used for the body's minimum height,
    /// the sticky bar's show threshold and the action bar gradient.
    /// </summary>
    private const double StickyTop = 90;

    private static readonly Brush MutedText = DesktopUi.Brush("#A8B4C7");

    /// <summary>
    /// Empty means no account is known; the client panel then shows a dash.
    /// </summary>
    private string _accountName = "";

    /// <summary>
    /// Set by AttachWallet; while null, RenderSide shows a fixed wallet card with a link instead.
    /// </summary>
    private GameWalletPanel? _wallet;
    /// <summary>
    /// Last visibility applied to the sticky bar, so its animations only start when the state
    /// flips.
    /// </summary>
    private bool _stickyShown;

    public ProjectView()
    {
        InitializeComponent();
        // Both strips start on the overview tab, matching _tab's initial value.
        TabStrip.SetItems(GetTabs(), "overview");
        StickyTabs.SetItems(GetTabs(), "overview");
        // Picking a tab in either strip re-applies the item list to the other with the same code,
        // so both highlight the same tab, then the body is re-rendered for it.
        TabStrip.SelectionChanged += code => { StickyTabs.SetItems(GetTabs(), code); UpdateTabVisibility(code); };
        StickyTabs.SelectionChanged += code => { TabStrip.SetItems(GetTabs(), code); UpdateTabVisibility(code); };
        // Both buttons route to Play and share one enabled state, so the sticky button behaves
        // exactly like the main one.
        PlayButton.Click += (_, _) => Play();
        StickyPlay.Click += (_, _) => Play();
        // Keeps the body at least a viewport tall minus its bottom margin and the sticky bar, so
        // even a short tab can scroll far enough for the tabs to tuck under the bar; e.g. viewport
        // 800, margin 40, bar 90 gives a MinHeight of 670, and Math.Max keeps tiny windows at 0.
        PageScroll.SizeChanged += (_, _) => BodyGrid.MinHeight =
            Math.Max(0, PageScroll.ViewportHeight - BodyGrid.Margin.Bottom - StickyTop);
        PageScroll.ScrollChanged += (_, _) => UpdateStickyBar();
        // Any width change of the sticky grid re-runs the layout budget for its tab strip.
        StickyInner.SizeChanged += (_, _) => FitStickyBar();
        // The artwork is painted in the full width of the hero, so its content
        // has to be placed from the INSIDE content frame. How wide that frame
        // is depends on the window, and LayoutUpdated fires after every layout
        // pass, so the inset stays exactly aligned with the content instead of
        // with a fixed Padding guess.
        BodyGrid.LayoutUpdated += (_, _) =>
        {
            // Before load, or before the grid has a width, the measured position would be
            // meaningless.
            if (!IsLoaded || BodyGrid.ActualWidth <= 0) return;
            // The grid is centred by its MaxWidth, so its left edge moves with the window: for a
            // stack 1680 wide, 40 + (1680 − 80 − 1400) / 2 = 140.
            var left = BodyGrid.TranslatePoint(new Point(0, 0), PageStack).X;
            // LayoutUpdated fires after every pass; ignoring moves under half a pixel keeps
            // SetContentInset, and any layout it triggers, from running again on every pass.
            if (Math.Abs(left - _contentLeft) < 0.5) return;
            _contentLeft = left;
            Hero.SetContentInset(left);
        };
        UpdateTabVisibility("overview");
    }

    /// <summary>
    /// While the game runs a click means "close", and only when closing is allowed and not already
    /// under way; otherwise it is a launch request.
    /// </summary>
    private void Play()
    {
        if (_running)
        {
            if (_closable && !_closingNow) CloseClicked?.Invoke();
            return;
        }
        // Записываем только «заход», а не «любое нажатие»: клик по
        // выключенной кнопке — не вход.
        if (PlayButton.IsEnabled)
        {
            // Stores the launch time for this game and refreshes the label at once, so "Today,
            // HH:mm" shows without waiting for RefreshActivity.
            HubLocalSettings.SaveLastLaunch(_info.Key);
            UpdateLastLaunch();
        }
        // Raised for both Play and Update; the host decides what the click does.
        PlayClicked?.Invoke();
    }

    /// <summary>
    /// Shows the stored launch as today, yesterday or a short date by comparing calendar days, not
    /// elapsed hours: a launch at 23:50 seen at 00:10 the next day gives days = 1, so "Yesterday,
    /// 23:50".
    /// </summary>
    private void UpdateLastLaunch()
    {
        var last = _info.Key == null ? null : HubLocalSettings.LastLaunch(_info.Key);
        if (last is null)
        {
            LastLaunchText.Text = L("Ещё не запускали", "Never", "尚未启动");
            return;
        }
        var when = last.Value.LocalDateTime;
        // A stored time in the future gives a negative count and falls to the plain date branch.
        var days = (DateTime.Today - when.Date).Days;
        // English uses "MMM d"; other locales use "d MMM" with that locale's culture for month
        // names.
        LastLaunchText.Text = days switch
        {
            0 => L("Сегодня, ", "Today, ", "今天 ") + when.ToString("HH:mm"),
            1 => L("Вчера, ", "Yesterday, ", "昨天 ") + when.ToString("HH:mm"),
            _ => when.ToString(_locale == "en" ? "MMM d" : "d MMM", HubLanguages.Culture(_locale))
        };
    }

    private void UpdatePlaytime()
    {
        // Without a key there is nothing to look up, so the previous text stays.
        if (_info.Key == null) return;
        // Total playtime is formatted for the locale, with a "playing" marker appended while the
        // game is running.
        PlaytimeText.Text = Playtime.Format(Playtime.Total(_info.Key), _locale)
                          + (Playtime.IsPlaying(_info.Key) ? L(" · в игре", " · playing", " · 游戏中") : "");
    }

    /// <summary>
    /// Called by the host to refresh both activity labels, for example after a session ends.
    /// </summary>
    internal void RefreshActivity()
    {
        UpdateLastLaunch();
        UpdatePlaytime();
    }

    /// <summary>
    /// Rebuilds body and side, so disk size, version row and file actions reflect the client's
    /// current files.
    /// </summary>
    internal void RefreshClient()
    {
        RenderBody();
    }

    public event Action? PlayClicked;
    internal event Action? CloseClicked;

    /// <summary>
    /// Shared by the overview's event block and the events tab.
    /// </summary>
    private string NoEventsText => L("Сейчас событий нет — следите за анонсами в новостях.",
                                     "No events right now — watch the news for announcements.",
                                     "当前没有活动——请关注新闻公告。");

    /// <summary>
    /// A section as one raised panel. Same frame for every block so the
    /// page reads as one consistent surface, not a pile of loose rows.
    /// </summary>
    private Border MakePanel(UIElement content, double padding = 24)
        => new()
        {
            Background = _theme.PanelBrush,
            BorderBrush = _theme.BorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(padding),
            Child = content
        };

    /// <summary>
    /// Small grey bold heading for a block; top lets a later block open a gap above it.
    /// </summary>
    private static TextBlock BlockTitle(string text, double top = 0)
    {
        var title = DesktopUi.Text(text, 12, DesktopUi.Brush("#8F949D"), true);
        title.Margin = new Thickness(0, top, 0, 14);
        return title;
    }

    /// <summary>
    /// Large white heading used at the top of the patch notes and events tabs.
    /// </summary>
    private static TextBlock SectionTitle(string text)
    {
        var title = DesktopUi.Text(text, 20, Brushes.White, true);
        title.Margin = new Thickness(0, 0, 0, 12);
        return title;
    }

    /// The solid rule under a page's title.
    private Border Rule() => new()
    {
        Height = 2,
        Width = 44,
        HorizontalAlignment = HorizontalAlignment.Left,
        Background = _theme.RuleBrush,
        Margin = new Thickness(0, 0, 0, 20)
    };

    /// <summary>
    /// The style is looked up by key, so GameLinkButtonStyle has to exist in reachable resources or
    /// FindResource throws.
    /// </summary>
    private Button LinkButton(string text, Action onClick)
    {
        var b = new Button
        {
            Content = text,
            Style = (Style)FindResource("GameLinkButtonStyle"),
            Foreground = _theme.AccentBrush,
            BorderBrush = _theme.AccentAlpha(176)
        };
        b.Click += (_, _) => onClick();
        return b;
    }

    // ── List rows: one frame for every page block ──────────────────────────
    // Each item is a full-width row with a divider above it, so it reads as a
    // LINE of the block rather than a floating card. A thin bar under the text
    // shows progress when one is given.
    private Border ListRow(string title, string sub, Action? onClick, bool first, double progress = -1)
    {
        // Two columns: the text stretches, the second sizes to the chevron that only clickable
        // rows get.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel();
        text.Children.Add(DesktopUi.Text(title, 15, Brushes.White, true));
        // An empty subtitle adds no line, so the row stays one line high.
        if (sub != "")
        {
            var meta = DesktopUi.Text(sub, 12.5, MutedText, false);
            meta.Margin = new Thickness(0, 4, 0, 0);
            text.Children.Add(meta);
        }
        // The default −1 means no bar; any value is clamped into 0..1 when drawn.
        if (progress >= 0)
        {
            var track = new Grid { Height = 6, Margin = new Thickness(0, 10, 0, 0), Background = DesktopUi.Brush("#262A31") };
            track.Children.Add(new Border { Background = _theme.AccentBrush, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(3) });
            // The fill width is recomputed whenever the track resizes; a 300-pixel track with
            // progress 0.4 gets a 120-pixel fill.
            track.SizeChanged += (_, _) => ((Border)track.Children[0]).Width = track.ActualWidth * Math.Clamp(progress, 0, 1);
            text.Children.Add(track);
        }
        grid.Children.Add(text);

        if (onClick != null)
        {
            var chevron = DesktopUi.Text("›", 20, MutedText, false);
            chevron.VerticalAlignment = VerticalAlignment.Center;
            chevron.Margin = new Thickness(16, 0, 0, 0);
            Grid.SetColumn(chevron, 1);
            grid.Children.Add(chevron);
        }

        // The first row has no divider and only 2 pixels on top, so a block starts flush under its
        // title; later rows get a 1-pixel top rule and 14 pixels of padding.
        var row = new Border
        {
            Child = grid,
            Padding = new Thickness(0, first ? 2 : 14, 0, 14),
            Background = Brushes.Transparent,
            BorderBrush = DesktopUi.Brush("#12FFFFFF"),
            BorderThickness = new Thickness(0, first ? 0 : 1, 0, 0)
        };
        if (onClick != null)
        {
            row.Cursor = System.Windows.Input.Cursors.Hand;
            // The whole row, not just the text, takes the click because the transparent background
            // makes it hit-testable.
            row.MouseLeftButtonUp += (_, _) => onClick();
        }
        return row;
    }

    // ── Pages ───────────────────────────────────────────────────────────────
    private string _tab = "overview";
    /// <summary>
    /// Replaced by SetProject; every L call picks its text by this value.
    /// </summary>
    private string _locale = "ru";

    /// This game's news only, never another project's.
    private List<NewsItem> GameNews(bool patchOnly)
        => _feed.ForGame(HubContent.Slugs(_theme.Key), patchOnly);

    /// <summary>
    /// Returns early until a project with a key is set; unknown tab codes fall through to the
    /// overview.
    /// </summary>
    private void RenderBody()
    {
        if (_info.Key == null) return;
        var page = new StackPanel();
        if (_tab == "events")
            RenderEvents(page);
        else if (_tab == "patch")
            RenderPatchNotes(page);
        else
            RenderOverview(page);
        Body.Content = page;
        // The side panel is rebuilt on every render too, which is why the wallet panel has to be
        // detached from its old host first.
        Side.Content = RenderSide();
    }

    /// <summary>
    /// Overview layout: about and features, then up to four events, then up to four latest posts,
    /// each under its own title.
    /// </summary>
    private void RenderOverview(StackPanel body)
    {
        // Overview: about the game, its features, the current events and the
        // latest updates.
        var about = _info.Description(_locale).Trim();
        var features = GameTheme.NonEmpty(_theme.Features, _locale).ToList();
        // The "about" heading appears only when there is a description or at least one feature.
        if (about != "" || features.Count > 0)
            body.Children.Add(BlockTitle(L("ОБ ИГРЕ", "ABOUT THE GAME", "关于游戏"), 0));
        if (about != "")
        {
            var aboutText = DesktopUi.Text(about, 14.5, DesktopUi.Brush("#DFE3EA"), false);
            aboutText.LineHeight = 23;
            body.Children.Add(aboutText);
        }
        if (features.Count > 0)
        {
            // Two-column bullet grid of the game's features.
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(0, about != "" ? 14 : 0, 0, 0) };
            foreach (var f in features)
            {
                var cell = new DockPanel { Margin = new Thickness(0, 0, 18, 10) };
                cell.Children.Add(new Border
                {
                    Width = 7,
                    Height = 7,
                    CornerRadius = new CornerRadius(2),
                    Background = _theme.AccentBrush,
                    Margin = new Thickness(0, 6, 10, 0),
                    VerticalAlignment = VerticalAlignment.Top
                });
                // Each feature carries all three languages; L picks the one for the current
                // locale.
                cell.Children.Add(DesktopUi.Text(L(f.Ru, f.En, f.Zh), 13.5, MutedText, false));
                grid.Children.Add(cell);
            }
            body.Children.Add(grid);
        }
        // The events title gets a 30-pixel gap only when the about block put something above it.
        body.Children.Add(BlockTitle(L("СОБЫТИЯ ИГРЫ", "GAME EVENTS", "游戏活动"),
            body.Children.Count > 0 ? 30 : 0));
        if (_events.Count == 0)
            body.Children.Add(DesktopUi.Text(NoEventsText, 14, MutedText, false));
        // first resets for each block so every block's first row loses its divider.
        bool first = true;
        foreach (var ev in _events.Take(4))
        {
            // Copied into a local so each row's click raises the id of its own event.
            var code = ev.Id;
            body.Children.Add(ListRow(ev.Title, ev.Text, () => EventSelected?.Invoke(code), first));
            first = false;
        }
        body.Children.Add(BlockTitle(L("ПОСЛЕДНИЕ ОБНОВЛЕНИЯ", "LATEST UPDATES", "最新更新"), 30));
        var updates = GameNews(false);
        if (updates.Count == 0) body.Children.Add(DesktopUi.Text(L("Публикаций пока нет.", "No posts yet.", "暂无发布内容。"), 14, MutedText, false));
        first = true;
        foreach (var n in updates.Take(4))
        {
            // A blank URL leaves the row clickable but the click does nothing.
            var url = n.Url;
            body.Children.Add(ListRow(n.Title, n.Date, () => { if (!string.IsNullOrWhiteSpace(url)) LinkRequested?.Invoke(url); }, first));
            first = false;
        }
    }

    /// <summary>
    /// Shows up to twelve patch-note posts, newest order as returned by the feed.
    /// </summary>
    private void RenderPatchNotes(StackPanel body)
    {
        body.Children.Add(SectionTitle(L("Патч-ноуты", "Patch notes", "更新说明")));
        body.Children.Add(Rule());
        var patches = GameNews(true);
        if (patches.Count == 0)
            body.Children.Add(DesktopUi.Text(L("Патч-ноуты пока не опубликованы.", "Patch notes have not been published yet.", "更新说明尚未发布。"), 14, MutedText, false));
        bool first = true;
        foreach (var n in patches.Take(12))
        {
            var url = n.Url;
            body.Children.Add(ListRow(n.Title, n.Date, () => { if (!string.IsNullOrWhiteSpace(url)) LinkRequested?.Invoke(url); }, first));
            first = false;
        }
    }

    /// <summary>
    /// Lists every event with no cap, text and date joined in the subtitle, then a link to the full
    /// list.
    /// </summary>
    private void RenderEvents(StackPanel body)
    {
        body.Children.Add(SectionTitle(L("Идут сейчас", "Ongoing events", "正在进行")));
        body.Children.Add(Rule());
        if (_events.Count == 0)
            body.Children.Add(DesktopUi.Text(NoEventsText, 14, MutedText, false));
        bool first = true;
        foreach (var e in _events)
        {
            var code = e.Id;
            body.Children.Add(ListRow(e.Title, e.Text + "  ·  " + e.Date, () => EventSelected?.Invoke(code), first));
            first = false;
        }
        // Дальше — ссылка на полный список событий игры.
        var all = LinkButton(L("Все события игры →", "All game events →", "全部游戏活动 →"),
            () => EventsRequested?.Invoke());
        all.HorizontalAlignment = HorizontalAlignment.Left;
        all.Margin = new Thickness(0, 16, 0, 0);
        body.Children.Add(all);
    }
    /// <summary>
    /// All visible text passes through here with its three language variants.
    /// </summary>
    private string L(string ru, string en, string zh) => HubText.Pick(_locale, ru, en, zh);

    internal event Action? EventsRequested;
    internal event Action<string>? LinkRequested;
    /// A game event row was chosen.
    internal event Action<string>? EventSelected;
    /// <summary>
    /// Raised every time the events tab is selected, including re-selecting it.
    /// </summary>
    internal event Action? EventsTabOpened;

    /// <summary>
    /// Installed games report the size InstalledGames keeps; Flash clients sum every file under
    /// their folder in the games directory; other kinds return null so the row is omitted.
    /// 52,428,800 bytes / 1,048,576 shows "50 MB", rounded to whole megabytes.
    /// </summary>
    private string? ClientSize()
    {
        if (_info.Kind == ProjectKind.Installed)
        {
            if (!InstalledGames.IsInstalled(_info.Key)) return L("Не установлена", "Not installed", "未安装");
            return $"{InstalledGames.DiskBytes(_info.Key) / 1048576.0:0} {L("МБ", "MB", "MB")}";
        }
        if (_info.Kind != ProjectKind.Flash) return null;
        try
        {
            var dir = new DirectoryInfo(System.IO.Path.Combine(HubDataPaths.Games, _info.Key));
            if (!dir.Exists) return L("Не скачан", "Not downloaded", "未下载");
            // Walks all subfolders and adds up each file's length on every call.
            var bytes = dir.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            return $"{bytes / 1048576.0:0} {L("МБ", "MB", "MB")}";
        }
        catch { return null; }
    }

    /// <summary>
    /// Side panel order: store page card, wallet, then the client panel.
    /// </summary>
    private StackPanel RenderSide()
    {
        var host = new StackPanel();

        host.Children.Add(StorePageCard());

        if (_wallet != null)
        {
            // One panel instance per project: detach it from its previous
            // parent before placing it here.
            if (_wallet.Parent is Panel owner) owner.Children.Remove(_wallet);
            // NaN means automatic width, so the wallet stretches to the 360-pixel side column.
            _wallet.Width = double.NaN;
            _wallet.Margin = new Thickness(0, 0, 0, 16);
            host.Children.Add(_wallet);
        }
        else
        {
            // Fallback wallet card used while no wallet panel is attached; its button raises
            // LinkRequested with a fixed address.
            var wallet = new StackPanel();
            wallet.Children.Add(BlockTitle(L("КОШЕЛЁК DALRATRO", "DALRATRO WALLET", "DALRATRO 钱包")));
            var walletText = DesktopUi.Text(
                L("Покупки в этой игре — через кошелёк Dalratro на сайте.",
                  "Purchases in this game go through the Dalratro wallet on the website.",
                  "本游戏的购买通过 Dalratro 网站钱包进行。"), 14, MutedText, false);
            walletText.LineHeight = 22;
            wallet.Children.Add(walletText);
            var walletButton = LinkButton(L("Открыть кошелёк Dalratro",
                                            "Open Dalratro wallet",
                                            "打开 Dalratro 钱包"),
                                          () => LinkRequested?.Invoke("https://games-portal.example/coupons"));
            walletButton.Margin = new Thickness(0, 16, 0, 0);
            wallet.Children.Add(walletButton);
            var walletPanel = MakePanel(wallet);
            walletPanel.Margin = new Thickness(0, 0, 0, 16);
            host.Children.Add(walletPanel);
        }

        // Per-project client panel: the version, files on disk and client
        // actions on ONE raised panel.
        var client = new StackPanel();
        client.Children.Add(BlockTitle(L("КЛИЕНТ", "CLIENT", "客户端")));
        var clientInfo = new Grid();
        clientInfo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        clientInfo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var lines = new List<(string Key, string Value)>
        {
            // Web projects show how they launch; other kinds copy the version text already in
            // PlayClient, which UpdateMetadata fills during SetProject's ApplyPlayState before the
            // first render.
            _info.Kind == ProjectKind.Web
                ? (L("Запуск", "Launch", "启动"), L("В окне Hub, без установки", "Inside Hub, no installation", "Hub 窗口，无需安装"))
                : (L("Версия", "Version", "版本"), PlayClient.Text)
        };
        // A null size, from Web projects or a failed scan, drops the disk row.
        var size = ClientSize();
        if (size != null) lines.Add((L("На диске", "On disk", "磁盘占用"), size));
        lines.Add((L("Аккаунт", "Account", "账号"), _accountName == "" ? "—" : _accountName + " · Dalratro Hub"));
        // Each entry becomes one grid row: muted label on the left, bold right-aligned value
        // filling the rest.
        for (int r = 0; r < lines.Count; r++)
        {
            clientInfo.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var key = DesktopUi.Text(lines[r].Key, 13.5, MutedText, false);
            key.Margin = new Thickness(0, 0, 16, 10);
            Grid.SetRow(key, r);
            clientInfo.Children.Add(key);
            var val = DesktopUi.Text(lines[r].Value, 13.5, Brushes.White, true);
            val.TextAlignment = TextAlignment.Right;
            val.Margin = new Thickness(0, 0, 0, 10);
            Grid.SetRow(val, r);
            Grid.SetColumn(val, 1);
            clientInfo.Children.Add(val);
        }
        client.Children.Add(clientInfo);
        // Скачанные или установленные сборки (Flash/Installed) — проверить файлы
        // и удалить. Web-проект своих файлов не держит.
        bool officialInstalled = _info.Kind == ProjectKind.Flash
                                 ? Directory.Exists(System.IO.Path.Combine(HubDataPaths.Games, _info.Key))
                                 : _info.Kind == ProjectKind.Installed && InstalledGames.IsInstalled(_info.Key);
        if (officialInstalled)
        {
            // Read once per render; SetRunning re-renders on launch and exit, so the buttons
            // re-enable once the game closes.
            var idle = !Playtime.IsPlaying(_info.Key);
            // Пока игра запущена, её файлы трогать нельзя.
            var actions = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(-4, 6, -4, 8) };
            var verify = LinkButton(L("Проверить файлы", "Verify files", "检查文件"), () => VerifyFilesRequested?.Invoke());
            var uninstall = LinkButton(L("Удалить", "Uninstall", "卸载"), () => UninstallRequested?.Invoke());
            uninstall.Foreground = MutedText;
            uninstall.BorderBrush = DesktopUi.Brush("#40FFFFFF");
            foreach (var b in new[] { verify, uninstall })
            {
                b.Margin = new Thickness(4, 0, 4, 0);
                b.IsEnabled = idle;
                // The tooltip is only set while the actions are disabled, and null clears it
                // again.
                b.ToolTip = idle ? (object?)null : L("Недоступно, пока игра запущена",
                                                      "Unavailable while the game is running",
                                                      "游戏运行时不可用");
                actions.Children.Add(b);
            }
            client.Children.Add(actions);
        }
        // Removal is a plain underlined text link rather than a button, with a white hover colour.
        var remove = new TextBlock
        {
            Text = L("Убрать из библиотеки", "Remove from library", "从游戏库移除"),
            FontSize = 13,
            Foreground = MutedText,
            Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            TextDecorations = TextDecorations.Underline
        };
        remove.MouseEnter += (_, _) => remove.Foreground = Brushes.White;
        remove.MouseLeave += (_, _) => remove.Foreground = MutedText;
        remove.MouseLeftButtonUp += (_, _) => RemoveFromLibraryRequested?.Invoke();
        client.Children.Add(remove);
        host.Children.Add(MakePanel(client));
        return host;
    }

    /// Ведёт на страницу игры.
    private Border StorePageCard()
    {
        // Text on the left, arrow on the right, inside two borders: the outer paints the opaque
        // panel colour and the inner a translucent accent tint, so the tint blends over the panel
        // instead of the page.
        var text = new StackPanel();
        text.Children.Add(DesktopUi.Text(L("Страница игры", "Game page", "游戏页面"), 16, _theme.AccentBrush, true));
        var sub = DesktopUi.Text(L("Скриншоты, видео и описание",
                                   "Screenshots, videos and description",
                                   "截图、视频与介绍"), 13, DesktopUi.Brush("#DFE3EA"), false);
        sub.Margin = new Thickness(0, 4, 0, 0);
        text.Children.Add(sub);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(text);
        var arrow = DesktopUi.Text("→", 22, _theme.AccentBrush, true);
        arrow.VerticalAlignment = VerticalAlignment.Center;
        arrow.Margin = new Thickness(16, 0, 0, 0);
        Grid.SetColumn(arrow, 1);
        grid.Children.Add(arrow);
        // Hover nearly doubles the tint's alpha, 20 to 42, and leaving restores it.
        var normal = _theme.AccentAlpha(20);
        var hover = _theme.AccentAlpha(42);
        var tint = new Border
        {
            Padding = new Thickness(22, 18, 22, 18),
            CornerRadius = new CornerRadius(12),
            Background = normal,
            BorderBrush = _theme.AccentAlpha(140),
            BorderThickness = new Thickness(1),
            Child = grid
        };
        var card = new Border
        {
            CornerRadius = new CornerRadius(12),
            Background = _theme.PanelBrush,
            Child = tint,
            Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(0, 0, 0, 16)
        };
        card.MouseEnter += (_, _) => tint.Background = hover;
        card.MouseLeave += (_, _) => tint.Background = normal;
        card.MouseLeftButtonUp += (_, _) => StorePageRequested?.Invoke();
        return card;
    }

    /// <summary>
    /// Placeholder theme until ApplyTheme replaces it with the current project's.
    /// </summary>
    private GameTheme _theme = GameTheme.For("Fenix");

    internal event Action? RemoveFromLibraryRequested;
    internal event Action? VerifyFilesRequested;
    internal event Action? UninstallRequested;

    /// <summary>
    /// Re-renders so the client panel's account row shows the new name.
    /// </summary>
    internal void SetAccountName(string name)
    {
        _accountName = name;
        RenderBody();
    }

    /// <summary>
    /// Shared by the overview and events tabs; SetEvents replaces its contents.
    /// </summary>
    private readonly List<NewsItem> _events = [];
    private NewsFeed _feed = new();
    /// <summary>
    /// The host's veto on playing; true by default and ANDed with the server-derived state in
    /// ApplyPlayState.
    /// </summary>
    private bool _playRequested = true;

    /// <summary>
    /// Passing false keeps the note text, so a host toggle does not wipe an update or maintenance
    /// message.
    /// </summary>
    public void SetPlayEnabled(bool enabled)
    {
        _playRequested = enabled;
        ApplyPlayState(false);
    }

    public void SetStatus(string text)
    {
        // Setting Text replaces any inlines, including an earlier "What's new?" link, so
        // ApplyPlayState adds the link again after calling this.
        PlayNote.Text = text;
        PlayNote.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// A null progress restores the normal label through ApplyPlayState; otherwise only the label
    /// changes and the enabled state stays as it was.
    /// </summary>
    internal void SetDownloadProgress(ProjectDownloadProgress? progress)
    {
        if (progress is null)
        {
            ApplyPlayState(false);
            return;
        }

        // Whole percent by integer division: 512 of 2048 bytes gives " 25%"; an unknown or zero
        // total shows an ellipsis.
        var percent = progress.TotalBytes is > 0
            ? $" {progress.ReceivedBytes * 100 / progress.TotalBytes}%"
            : "…";
        SetPlayText(L("ОБНОВЛЕНИЕ", "UPDATING", "正在更新") + percent);
    }

    /// <summary>
    /// Both buttons always carry the same label.
    /// </summary>
    private void SetPlayText(string text)
    {
        PlayButton.Content = text;
        StickyPlay.Content = text;
    }

    /// <summary>
    /// Running, closable and closing are only ever set together by SetRunning.
    /// </summary>
    private bool _running;
    private bool _closable;
    private bool _closingNow;

    internal void SetRunning(bool running)
    {
        // Closable and closing can only be true while running with a known key, so stopping clears
        // both.
        bool closable = running && _info.Key != null && Playtime.CanClose(_info.Key);
        bool closing = running && _info.Key != null && Playtime.IsClosing(_info.Key);
        // Polling with unchanged values does nothing.
        if (_running == running && _closable == closable && _closingNow == closing) return;

        // Сайдбар перерисовываем только когда сама игра запустилась или
        // закрылась, а не при каждой смене «можно закрыть / закрывается».
        bool transition = _running != running;
        _running = running;
        _closable = closable;
        _closingNow = closing;
        // true so the note is refreshed, e.g. to the "close the game to update" message.
        ApplyPlayState(true);
        if (transition) { RenderBody(); }
    }

    /// <summary>
    /// Precedence: running beats coming soon, which beats server access; an available update then
    /// rewrites the label or note on top. updateNote false leaves PlayNote untouched.
    /// </summary>
    private void ApplyPlayState(bool updateNote)
    {
        (string Button, bool Enabled, string Message) state;
        if (_running)
        {
            // Closing shows a disabled "closing" label; running but not closable shows a disabled
            // "running" label; otherwise the button offers to close.
            state = _closingNow ? (L("ЗАКРЫВАЕТСЯ…", "CLOSING…", "正在关闭…"), false, "")
                  : !_closable ? (L("ЗАПУЩЕНО", "RUNNING", "运行中"), false, "")
                  : (L("ЗАКРЫТЬ", "CLOSE", "关闭"), true, "");
        }
        else if (_comingSoon)
        {
            state = (L("Скоро", "Coming soon", "敬请期待"), false, "");
        }
        else
        {
            // Technical and Closed disable the button with a reason; TesterTechnical allows play
            // with a tester note; Open and any other value allow play silently.
            state = _access switch
            {
                ServerAccess.Technical =>
                    (L("Тех. работы", "Maintenance", "维护中"), false,
                     _authenticated
                        ? L("Идут технические работы, вход временно закрыт.",
                            "Maintenance in progress, sign-in is temporarily closed.",
                            "正在维护，暂时无法进入。")
                        : L("Идут технические работы. Тестерам — войдите в аккаунт Dalratro Hub.",
                            "Maintenance in progress. Testers: sign in to your Dalratro Hub account.",
                            "正在维护。测试人员请登录 Dalratro Hub 账号。")),
                ServerAccess.TesterTechnical =>
                    (L("ИГРАТЬ", "PLAY", "开始游戏"), true,
                     L("Технические работы — вы входите как тестер.",
                       "Maintenance — you are entering as a tester.",
                       "维护中 —— 您以测试人员身份进入。")),
                ServerAccess.Closed =>
                    (L("Закрыт", "Closed", "已关闭"), false,
                     L("Сервер закрыт.", "The server is closed.", "服务器已关闭。")),
                _ =>
                    (L("ИГРАТЬ", "PLAY", "开始游戏"), true,
                     ""),
            };
        }

        // The version comes from the update call, else the client's content version, else nothing;
        // "1.4" becomes " 1.4" inside the message.
        if (_updateAvailable && !_comingSoon)
        {
            var version = (_updateVersion is { Length: > 0 } ? " " + _updateVersion
                           : (_clientInfo?.ContentVersion is { Length: > 0 } ? " " + _clientInfo.ContentVersion : ""));
            // Игра запущена — кнопка остаётся как есть, меняется только подсказка.
            if (_running)
            {
                state.Message = L("Вышла новая версия" + version + " — закройте игру, чтобы обновиться.",
                                  "Version" + version + " is out — close the game to update.",
                                  "新版本" + version + " 已发布 —— 请关闭游戏以更新。");
            }
            else if (state.Enabled)
            {
                // Играть разрешено — кнопка становится «Обновить».
                // Если нельзя играть — оставляем причину.
                state.Button = L("ОБНОВИТЬ", "UPDATE", "更新");
                state.Message = L("Доступна новая версия" + version + ". Нажмите «Обновить» — игра обновится и запустится.",
                                  "Version" + version + " is available. Press Update — the game will update and start.",
                                  "新版本" + version + " 可用。点击“更新”即可更新并启动游戏。");
            }
        }
        // The status strip and sticky status are refreshed on every pass, whatever updateNote
        // says.
        UpdateMetadata();
        SetPlayText(state.Button);
        // Кнопка активна, только если это разрешает и состояние сервера,
        // и вызывающий код (SetPlayEnabled).
        bool enabled = state.Enabled && _playRequested;
        PlayButton.IsEnabled = enabled;
        StickyPlay.IsEnabled = enabled;
        if (updateNote)
        {
            SetStatus(state.Message);
            // Ссылка «Что нового?» рядом с сообщением о доступном обновлении.
            if (_updateAvailable && _notesUrl is not null && state.Message.Length > 0
                && Uri.TryCreate(_notesUrl, UriKind.Absolute, out var notesUri))
            {
                var link = new Hyperlink(new Run(L("Что нового?", "What's new?", "更新内容")))
                {
                    NavigateUri = notesUri,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x8F, 0xC8, 0xFF))
                };
                link.RequestNavigate += (_, e) =>
                {
                    // UseShellExecute hands the address to the system's default handler; failures
                    // are only logged, and Handled stops further navigation handling.
                    try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
                    catch (Exception ex) { HubLog.Write("notes link failed: " + ex.Message); }
                    e.Handled = true;
                };
                // The space keeps the link apart from the message text.
                PlayNote.Inlines.Add(new Run(" "));
                PlayNote.Inlines.Add(link);
            }
        }
    }

    /// Status and client strip under the hero, and the sticky bar's status.
    private void UpdateMetadata()
    {
        // Status wording follows the same precedence as the button: coming soon first, then
        // access; with no known access, a project with a default web URL shows the sign-in text
        // and others show "status unavailable".
        var state = _comingSoon
            ? L("Скоро", "Coming soon", "敬请期待")
            : _access switch
            {
                ServerAccess.Open => L("Сервер открыт", "Server online", "服务器开放"),
                ServerAccess.Technical => L("Технические работы", "Maintenance", "维护中"),
                ServerAccess.TesterTechnical => L("Доступ тестера", "Tester access", "测试权限"),
                ServerAccess.Closed => L("Сервер закрыт", "Server closed", "服务器关闭"),
                _ => _info.DefaultWebUrl != null
                    ? L("Вход через Dalratro Hub", "Sign in with Dalratro Hub", "使用 Dalratro Hub 登录")
                    : L("Статус не получен", "Status unavailable", "状态不可用")
            };
        // Web projects show where they run; installed ones show the manifest's client version or
        // "not installed"; the rest show the client's content version or just "Windows".
        var installed = _info.Kind switch
        {
            ProjectKind.Web => L("В окне Hub", "Inside Hub", "Hub 窗口内"),
            ProjectKind.Installed => InstalledGames.CurrentManifest(_info.Key) is { } m
                ? L("Версия ", "Version ", "版本 ") + m.ClientVersion : L("Не установлена", "Not installed", "未安装"),
            _ => string.IsNullOrEmpty(_clientInfo?.ContentVersion)
                ? "Windows" : L("Версия ", "Version ", "版本 ") + _clientInfo.ContentVersion
        };
        var color = StatusColor();

        // The dot is rebuilt each time as an inline element centred on the text line, so it sits
        // in front of the status text.
        PlayStatus.Inlines.Clear();
        PlayStatus.Inlines.Add(new InlineUIContainer(new Ellipse
        {
            Width = 8,
            Height = 8,
            Fill = color,
            Margin = new Thickness(0, 0, 8, 1)
        })
        {
            BaselineAlignment = BaselineAlignment.Center
        });
        PlayStatus.Inlines.Add(new Run(state));
        PlayClient.Text = installed;
        StickyDot.Fill = color;
        StickyStatus.Text = state;
        // Listeners get exactly the text and colour shown in the strip.
        StatusChanged?.Invoke(state, color);
    }

    /// Raised each time the status strip is refreshed.
    internal event Action<string, Brush>? StatusChanged;

    /// <summary>
    /// Read back from the sticky bar's controls; grey until the first UpdateMetadata sets the dot's
    /// fill.
    /// </summary>
    internal (string Text, Brush Color) StatusSummary => (StickyStatus.Text, StickyDot.Fill ?? Brushes.Gray);

    /// <summary>
    /// Same cases and order as the status text in UpdateMetadata, so text and colour always
    /// describe the same state.
    /// </summary>
    private Brush StatusColor() => _comingSoon
        ? DesktopUi.Brush("#8F949D")
        : _access switch
        {
            ServerAccess.Open => DesktopUi.Brush("#3DD68C"),
            ServerAccess.TesterTechnical or ServerAccess.Technical => DesktopUi.Brush("#F5B53D"),
            ServerAccess.Closed => DesktopUi.Brush("#F0524D"),
            _ => _info.DefaultWebUrl != null ? _theme.AccentBrush : DesktopUi.Brush("#8F949D")
        };

    /// <summary>
    /// The new feed is used for both news blocks on the next render, which happens here.
    /// </summary>
    internal void SetFeed(NewsFeed feed)
    {
        _feed = feed;
        RenderBody();
    }

    internal void SetComingSoon(bool comingSoon)
    {
        // Repeated calls with the same value skip the refresh.
        if (comingSoon == _comingSoon) return;
        _comingSoon = comingSoon;
        ApplyPlayState(true);
    }

    /// Открыт ли сейчас запуск игры — решение сервера.
    internal void SetAccess(ServerAccess access, bool authenticated)
    {
        // Both the access level and the signed-in flag count as a change, since the flag alone
        // changes the maintenance message.
        if (access == _access && authenticated == _authenticated) return;
        _access = access;
        _authenticated = authenticated;
        ApplyPlayState(true);
    }

    /// <summary>
    /// The events and overview tabs are re-rendered here, since both show the event list.
    /// </summary>
    internal void SetEvents(IEnumerable<NewsItem> events)
    {
        _events.Clear();
        _events.AddRange(events);
        if (_tab == "events" || _tab == "overview") RenderBody();
    }
    private void UpdateTabVisibility(string code)
    {
        // Raised before the render so the host can load events as the tab opens.
        if (code == "events") EventsTabOpened?.Invoke();
        // Scrolls back before rendering, so the new tab's content starts just under the tab strip.
        KeepTabsInView();
        _tab = code;
        RenderBody();
    }

    /// Content's left edge inside the page, measured live, so the hero's
    /// blocks line up with the content column.
    private double _contentLeft = -1;

    /// <summary>
    /// Moves the outer page scroller back up to the action block when the page
    /// is scrolled past it; leaves the scroll alone otherwise.
    /// </summary>
    private void KeepTabsInView()
    {
        // Skipped until the action block has been laid out, since its offset would be meaningless.
        if (!IsLoaded || ActionBlock.ActualHeight <= 0) return;
        var tabOffset = ActionBlock.TranslatePoint(new Point(0, 0), PageStack).Y;
        // Only moves up: offset 420 with the page scrolled to 900 jumps to 420, while a scroll of
        // 300 is left alone.
        if (PageScroll.VerticalOffset > tabOffset)
            PageScroll.ScrollToVerticalOffset(Math.Max(0, tabOffset));
    }

    private void UpdateStickyBar()
    {
        // The threshold needs the tab surface's real height, so nothing happens before layout.
        if (!IsLoaded || TabSurface.ActualHeight <= 0) return;
        var tab = TabSurface.TranslatePoint(new Point(0, 0), PageScroll).Y;
        // Shows the bar once the tab strip's top rises above 90 minus its own height minus the
        // 24-pixel body margin, plus 4; a 50-pixel strip switches at y = 20.
        bool show = tab < StickyTop - TabSurface.ActualHeight - BodyGrid.Margin.Top + 4;
        if (show == _stickyShown) return;
        _stickyShown = show;

        var d = new Duration(TimeSpan.FromMilliseconds(160));
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // The bar is made visible before fading in and collapsed only after the fade-out, and only
        // if it was not shown again meanwhile.
        if (show) StickyBar.Visibility = Visibility.Visible;
        var fade = new DoubleAnimation(show ? 1 : 0, d) { EasingFunction = ease };
        if (!show) fade.Completed += (_, _) => { if (!_stickyShown) StickyBar.Visibility = Visibility.Collapsed; };
        StickyBar.BeginAnimation(OpacityProperty, fade);
        // Slides 12 pixels down while fading in and back up while fading out, over 160 ms.
        StickyShift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
            new DoubleAnimation(show ? 0 : -12, d) { EasingFunction = ease });
    }

    /// <summary>
    /// Budgets the sticky bar's width: below 1080 the status row hides, below 900 the play button
    /// narrows to 150, and the tab host gets what is left, clamped to 300..480. At w = 700 with a
    /// logo: 700 − 138 − 0 − 150 − 16 − 8 = 388.
    /// </summary>
    private void FitStickyBar()
    {
        var w = StickyInner.ActualWidth;
        if (w <= 0) return;
        bool collapseMeta = w < 1080;
        StickyStatusRow.Visibility = collapseMeta ? Visibility.Collapsed : Visibility.Visible;
        StickyPlay.MinWidth = w < 900 ? 150 : 190;
        // 138 is the logo's 110-pixel MaxWidth plus its 28-pixel margin; without a logo the
        // title's width, capped at 220, plus the same margin.
        double left = StickyLogo.Visibility == Visibility.Visible ? 138
            : Math.Min(StickyTitle.DesiredSize.Width, 220) + 28;
        double meta = collapseMeta ? 0 : StickyStatusRow.DesiredSize.Width + 16;
        double tabsMax = w - left - meta - StickyPlay.MinWidth - StickyTabsHost.Margin.Right - 8;
        StickyTabsHost.Width = Math.Clamp(tabsMax, 300, 480);
    }

    /// <summary>
    /// Applies the project's theme to every fixed part of the page and fills the localized labels;
    /// called only from SetProject, after _locale and _info are set.
    /// </summary>
    private void ApplyTheme()
    {
        _theme = GameTheme.For(_info.Key);
        var theme = _theme;
        Hero.SetGameTheme(theme, L(theme.Tagline.Ru, theme.Tagline.En, theme.Tagline.Zh));
        TabStrip.SetAccent(theme.AccentBrush);
        StickyTabs.SetAccent(theme.AccentBrush);
        ActionBlock.Background = theme.PanelBrush;
        ActionBlock.BorderBrush = theme.BorderBrush;
        // This constructor's third argument is an angle in degrees, so 90 makes a top-to-bottom
        // fade from the tinted accent to transparent.
        ActionBar.Background = new LinearGradientBrush(
            theme.AccentAlpha(34).Color, Color.FromArgb(0, 0, 0, 0), StickyTop);
        TabSurface.Background = DesktopUi.Brush("#38000000");
        TabSurface.BorderBrush = theme.BorderBrush;
        // The theme names its play button style by resource key; both buttons use the same one.
        PlayButton.Style = (Style)FindResource(theme.PlayStyle);
        MainPanel.Background = theme.PanelBrush;
        MainPanel.BorderBrush = theme.BorderBrush;
        StatusLabel.Text = L("СЕРВЕР", "SERVER", "服务器");
        ClientLabel.Text = _info.Kind == ProjectKind.Web
            ? L("ЗАПУСК", "LAUNCH", "启动") : L("КЛИЕНТ", "CLIENT", "客户端");
        LastLabel.Text = L("ПОСЛЕДНИЙ ЗАПУСК", "LAST PLAYED", "上次游玩");
        PlaytimeLabel.Text = L("ВРЕМЯ В ИГРЕ", "PLAYTIME", "游戏时长");
        UpdateLastLaunch();
        UpdatePlaytime();
        StickyBar.Background = theme.SolidPanelBrush;
        StickyBar.BorderBrush = theme.BorderBrush;
        // Gives the sticky content the body's max width and side margins, plus 8 pixels on the
        // right, so it lines up with the page column.
        StickyInner.MaxWidth = BodyGrid.MaxWidth;
        StickyInner.Margin = new Thickness(BodyGrid.Margin.Left, 0, BodyGrid.Margin.Right + 8, 0);
        StickyPlay.Style = (Style)FindResource(theme.PlayStyle);
        StickyTitle.Text = _info.Title;
        // The logo and the text title take turns; only one is visible.
        StickyLogo.Visibility = theme.LogoImage != null ? Visibility.Visible : Visibility.Collapsed;
        StickyTitle.Visibility = theme.LogoImage != null ? Visibility.Collapsed : Visibility.Visible;
        if (theme.LogoImage != null) StickyLogo.Source = theme.LogoImage;
    }
    /// <summary>
    /// Names are localized; the tags are fixed codes that RenderBody and UpdateTabVisibility switch
    /// on.
    /// </summary>
    private (string Name, string Tag)[] GetTabs() =>
    [
        (L("Обзор", "Overview", "概览"), "overview"),
        (L("Патч-ноуты", "Patch notes", "更新说明"), "patch"),
        (L("События", "Events", "活动"), "events")
    ];
    internal void SetProject(ProjectDisplayInfo info, string locale)
    {
        // Locale and info come first because the theme, labels and play state below all read them.
        _locale = locale;
        _info = info;
        Hero.SetContent(null, info.Title, "");
        var theme = GameTheme.For(info.Key);
        // A theme without its own eyebrow gets an empty one when it comes from the site, otherwise
        // a fixed label.
        Hero.SetEyebrow(theme.Eyebrow(locale) ?? (theme.FromSite ? "" : "CALLEZO"));
        ApplyTheme();
        ApplyPlayState(true);
        // Switching projects always returns both tab strips and the body to the overview.
        TabStrip.SetItems(GetTabs(), "overview");
        StickyTabs.SetItems(GetTabs(), "overview");
        UpdateTabVisibility("overview");
    }
    /// <summary>
    /// Keeps the wallet panel and re-renders so it replaces the fallback card in the side panel.
    /// </summary>
    internal void AttachWallet(GameWalletPanel wallet)
    {
        _wallet = wallet;
        RenderBody();
    }
    /// <summary>
    /// Only the status strip refreshes here; the side panel's version row copies PlayClient on the
    /// next render.
    /// </summary>
    internal void SetClientInfo(LauncherProjectInfo info)
    {
        _clientInfo = info;
        UpdateMetadata();
    }

    private bool _updateAvailable;
    private string? _updateVersion;
    private string? _notesUrl;
    internal void SetUpdateAvailable(bool available, string? version = null, string? notesUrl = null)
    {
        // Identical calls are ignored so the note and its link are not rebuilt needlessly.
        if (_updateAvailable == available && _updateVersion == version && _notesUrl == notesUrl) return;
        _updateAvailable = available;
        // Turning the update off also drops its version and notes link.
        _updateVersion = available ? version : null;
        _notesUrl = available ? notesUrl : null;
        ApplyPlayState(true);
    }
    /// <summary>
    /// Tester maintenance counts as playable; running state, updates and the host's veto are not
    /// considered.
    /// </summary>
    internal bool CanPlay => !_comingSoon && _access is not (ServerAccess.Technical or ServerAccess.Closed);
    /// <summary>
    /// Any state other than Closed yields the maintenance text.
    /// </summary>
    internal string BlockedNote => _access == ServerAccess.Closed
        ? L("Сервер закрыт.", "The server is closed.", "服务器已关闭。")
        : L("Идут технические работы, вход временно закрыт.",
            "Maintenance in progress, sign-in is temporarily closed.",
            "正在维护，暂时无法进入。");
}
