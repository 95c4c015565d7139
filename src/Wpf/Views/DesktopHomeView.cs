/*
 * Builds the launcher's home page in code and rebuilds all of it whenever any input changes. Each
 * setter stores one piece of state (locale, ordered projects, news feed, events, per-game status,
 * library keys, coming-soon flags, social links) and then calls Render. Render clears the single
 * body panel and appends the hero banner, new releases, game grid, events list and footer, always
 * in that order. Clicks never change this state; they raise events for the host to handle. One
 * dispatcher timer, hooked once, cycles the hero through the first five news items across
 * re-renders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Hub.Wpf.Views;

/// <summary>
/// Главная страница Dalratro Hub для WPF: новости, новинки, игры и события.
/// </summary>
internal sealed class DesktopHomeView : UserControl
{
    /// <summary>
    /// Locale passed to HubText.Pick and the theme helpers; until SetLocale is called, Russian text
    /// is shown.
    /// </summary>
    private string _locale = "ru";
    private Dictionary<string, string> _social = new();
    private NewsFeed _feed = new();
    private List<NewsItem> _events = [];
    private ProjectDisplayInfo[] _projects = Array.Empty<ProjectDisplayInfo>();
    /// <summary>
    /// Status line per project key; a key with no entry shows the localized "checking status"
    /// placeholder on its card.
    /// </summary>
    private readonly Dictionary<string, string> _statuses = new();
    /// <summary>
    /// Keys currently flagged as coming soon; passed as a bool to GameTheme.Badges for both the
    /// new-release cards and the grid cards.
    /// </summary>
    private readonly HashSet<string> _comingSoon = new();
    /// <summary>
    /// Replaced as a whole by SetLibrary; decides the "in library" badge and label versus the add
    /// button.
    /// </summary>
    private HashSet<string> _library = [];

    private readonly StackPanel _body;
    /// <summary>
    /// Recreated on every render, so ShowHeroNews and the timer always write to the latest banner;
    /// null before the first render, which makes ShowHeroNews return early.
    /// </summary>
    private HeroBanner? _hero;
    private StackPanel? _heroDots;
    /// <summary>
    /// Survives re-renders, so a data update keeps the same slide; ShowHeroNews wraps it into range
    /// and PlayClicked clamps it.
    /// </summary>
    private int _heroIndex;
    private readonly System.Windows.Threading.DispatcherTimer _heroTimer = new()
    {
        Interval = TimeSpan.FromSeconds(8)
    };
    /// <summary>
    /// Ensures the Tick handler is attached only once; re-attaching on each render would advance
    /// several slides per tick.
    /// </summary>
    private bool _heroTimerHooked;

    internal event Action<string>? GameSelected;
    internal event Action<string>? AddRequested;               // «+ В библиотеку» на карточке
    internal event Action<string>? EventSelected;
    /// <summary>
    /// Raised by the "My library" heading link and by the hero button when there is no news to
    /// open.
    /// </summary>
    internal event Action? LibraryRequested;
    internal event Action? EventsRequested;    // «Все →» у блока «События»
    internal event Action? AllNewsRequested;   // «Все →» у блока «Новости»
    internal event Action<string>? LinkRequested;

    internal DesktopHomeView()
    {
        // All sections go into this panel, capped at 1440 wide; horizontal scrolling is disabled,
        // so content is laid out to the viewport width.
        _body = new StackPanel { MaxWidth = 1440, Margin = new Thickness(40, 32, 40, 64) };
        ScrollViewer scroll = new()
        {
            Content = _body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Content = scroll;
    }

    /// <summary>
    /// Chooses one of the three translations by the current locale; the tuple overload below lets a
    /// stored triple be passed as one value.
    /// </summary>
    private string L(string ru, string en, string zh) => HubText.Pick(_locale, ru, en, zh);
    private string L((string Ru, string En, string Zh) t) => L(t.Ru, t.En, t.Zh);

    internal void SetLocale(string locale)
    {
        // Re-rendering is the only way text changes language, because every string is picked at
        // build time.
        _locale = locale;
        Render();
    }

    internal void SetProjects(ProjectDisplayInfo[] projects)
    {
        // Projects with an order from HubContent.Order sort by it; the rest get 10000 plus their
        // input index, so they follow in their original order. Example: inputs A, B, C where only
        // C has order 2 give ranks 10000, 10001, 2 and the result C, A, B.
        _projects = projects
            .Select((p, i) => (Project: p, Rank: HubContent.Order(p.Key) ?? 10000 + i))
            .OrderBy(x => x.Rank)
            .Select(x => x.Project)
            .ToArray();
        Render();
    }

    internal void SetSocialLinks(Dictionary<string, string> links)
    {
        // Copies the caller's dictionary with the default key comparer, so later changes to the
        // argument don't reach the footer and lookups in RenderFooter must match the names
        // exactly.
        _social = new Dictionary<string, string>(links);
        Render();
    }

    internal void SetFeed(NewsFeed feed)
    {
        _feed = feed;
        Render();
    }

    internal void SetEvents(IEnumerable<NewsItem> events)
    {
        // Materialized once; OpenItem tests membership in this list to tell an event from a news
        // item.
        _events = events.ToList();
        Render();
    }

    internal void SetStatus(string key, string status)
    {
        // A single status change still rebuilds the whole page.
        _statuses[key] = status;
        Render();
    }

    internal void SetLibrary(IEnumerable<string> keys)
    {
        _library = new HashSet<string>(keys);
        Render();
    }

    internal void SetComingSoon(string key, bool comingSoon)
    {
        // Add returns false when the key is already present and Remove returns false when it is
        // absent, so a call that changes nothing skips the re-render. Example: SetComingSoon(k,
        // true) twice renders only once.
        if (comingSoon ? !_comingSoon.Add(key) : !_comingSoon.Remove(key)) return;
        Render();
    }

    private string EventGame(NewsItem e)
    {
        // Takes the text before the first '·' of the tag, trimmed; a null tag becomes an empty
        // string. Example: tag "blade · pvp" yields "blade".
        string first = (e.Tag ?? "").Split('·')[0].Trim();
        var project = _projects.FirstOrDefault(p => string.Equals(p.Title, first, StringComparison.OrdinalIgnoreCase));
        // A match is recognized by a non-null Key; on a match the project's own title spelling is
        // returned ("blade" becomes "Blade"), otherwise the raw tag prefix.
        return project.Key == null ? first : project.Title;
    }

    private void Render()
    {
        // Every child is discarded, including the banner and dots, so handlers on old widgets
        // become unreachable along with them.
        _body.Children.Clear();
        RenderHero();
        RenderNew();
        // GAMES
        RenderGames();
        // The events block is built by BuildList in events mode and gets the same 32-pixel top gap
        // as the other sections.
        StackPanel ev = BuildList(L("События", "Events", "活动"), _events, true);
        ev.Margin = new Thickness(0, 32, 0, 0);
        _body.Children.Add(ev);
        RenderFooter();
    }

    /// <summary>
    /// Recomputed on every access from the current feed, so the timer, PlayClicked and ShowHeroNews
    /// always see at most the first five items as they are now.
    /// </summary>
    private List<NewsItem> HeroNews => _feed.News.Take(5).ToList();

    private void RenderHero()
    {
        _body.Children.Add(DesktopUi.Heading(L("Новости", "News", "新闻"), L("Все новости →", "All news →", "全部新闻 →"),
            () => AllNewsRequested?.Invoke()));
        _hero = new HeroBanner { Height = 440 };
        // Reads the news at click time: with none, the fallback slide's LIBRARY action goes to the
        // library; otherwise the current slide opens, with the index clamped in case the feed
        // shrank since it was shown.
        _hero.PlayClicked += () =>
        {
            var hero = HeroNews;
            if (hero.Count == 0) LibraryRequested?.Invoke();
            else OpenItem(hero[Math.Clamp(_heroIndex, 0, hero.Count - 1)]);
        };
        // A single-cell grid overlays the dot strip on the banner's bottom-right corner.
        Grid heroGrid = new();
        heroGrid.Children.Add(_hero);
        _heroDots = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 34, 34)
        };
        heroGrid.Children.Add(_heroDots);
        _body.Children.Add(heroGrid);
        if (!_heroTimerHooked)
        {
            _heroTimerHooked = true;
            _heroTimer.Tick += (_, _) =>
            {
                // Auto-advance is skipped while the control is hidden or has a single item;
                // ShowHeroNews wraps past the last item back to the first.
                if (IsVisible && HeroNews.Count > 1) ShowHeroNews(_heroIndex + 1);
            };
        }
        // Shows the remembered slide, then restarts the timer so the next advance comes a full 8
        // seconds after the render; it runs only with two or more items.
        ShowHeroNews(_heroIndex);
        _heroTimer.Stop();
        if (HeroNews.Count > 1) _heroTimer.Start();
    }

    private void ShowHeroNews(int index)
    {
        if (_hero == null || _heroDots == null) return;
        var items = HeroNews;
        _heroDots.Children.Clear();
        // With no news a fixed library slide is shown without dots, and _heroIndex is left
        // untouched.
        if (items.Count == 0)
        {
            _hero.SetContent(DesktopUi.Art("fenix-hero.jpg"),
                L("Твои игры. Один Hub.", "Your games. One Hub.", "你的游戏，一个 Hub。"),
                L("БИБЛИОТЕКА", "LIBRARY", "游戏库"));
            _hero.SetDescription(L("Мир ChibiNinja, события и новости — всё рядом. Выберите игру и продолжите приключение.", "The world of ChibiNinja, events and news. Choose a game and continue your adventure.", "ChibiNinja 世界、活动与新闻。选择游戏，继续冒险。"));
            _hero.SetEyebrow("DALRATRO HUB · CHIBININJA");
            return;
        }
        // The double modulo keeps the index in range even for negative input. Example: with 5
        // items, 5 gives 0 and -1 gives ((-1 % 5) + 5) % 5 = 4.
        _heroIndex = ((index % items.Count) + items.Count) % items.Count;
        var item = items[_heroIndex];
        _hero.SetContent(DesktopUi.Art("fenix-hero.jpg"), item.Title, L("ПОДРОБНЕЕ", "READ MORE", "阅读更多"));
        // A blank text or a lone "-" falls back to the item's date, so the description line is
        // never empty-looking.
        _hero.SetDescription(string.IsNullOrWhiteSpace(item.Text) || item.Text.Trim() == "-" ? item.Date : item.Text);
        // Produces "NEWS · tag · date", or "NEWS · date" when the tag is blank.
        _hero.SetEyebrow($"{L("НОВОСТЬ", "NEWS", "新闻")}{(string.IsNullOrWhiteSpace(item.Tag) ? "" : " · " + item.Tag)} · {item.Date}");
        _hero.SetRemoteImage(item.ImageUrl);
        // One dot per item; the one at _heroIndex is drawn in the lime accent.
        for (int i = 0; i < items.Count; i++)
        {
            // A per-iteration copy is required: the for-loop variable is shared by all closures
            // and would equal items.Count when clicked.
            int target = i;
            Border dot = new()
            {
                Width = 28,
                Height = 4,
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(6, 0, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = i == _heroIndex ? DesktopUi.Lime : DesktopUi.Brush("#4DFFFFFF")
            };
            // The transparent background makes the padded area hit-testable, so the click target
            // is taller than the 4-pixel dot.
            Border dotHitArea = new() { Background = Brushes.Transparent, Padding = new Thickness(0, 8, 0, 8), Child = dot, Cursor = System.Windows.Input.Cursors.Hand };
            // Clicking jumps to that slide and restarts the timer, giving a full interval before
            // the next automatic advance.
            dotHitArea.MouseLeftButtonUp += (_, _) => { ShowHeroNews(target); _heroTimer.Stop(); _heroTimer.Start(); };
            _heroDots.Children.Add(dotHitArea);
        }
    }

    // Игры, помеченные как новые (GameTheme.IsNew), — отдельный крупный блок перед «Играми».
    private void RenderNew()
    {
        // Only projects whose theme marks them new; when none are, the section and its heading are
        // omitted entirely.
        var newGames = _projects.Where(p => GameTheme.For(p.Key).IsNew).ToList();
        if (newGames.Count == 0) return;
        StackPanel block = new() { Margin = new Thickness(0, 32, 0, 0) };
        TextBlock heading = DesktopUi.Text(L("Новинки", "New releases", "新游戏"), 20, Brushes.White, true);
        heading.Margin = new Thickness(0, 0, 0, 16);
        block.Children.Add(heading);
        foreach (var project in newGames)
        {
            var theme = GameTheme.For(project.Key);
            bool inLibrary = _library.Contains(project.Key);
            // Fixed 240-pixel card split 1.25 : 1 between art on the left and text on the right.
            Grid grid = new() { Height = 240 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Арт на левой части карточки (ImageBrush с Stretch=UniformToFill, выравнивание по правому краю).
            Border art = new() { CornerRadius = new CornerRadius(11, 0, 0, 11) };
            ImageBrush artBrush = new(theme.HeroImage) { Stretch = Stretch.UniformToFill, AlignmentX = System.Windows.Media.AlignmentX.Right };
            art.Background = artBrush;
            // Плавная маска — без неё слой просто обрывается твёрдым
            // вертикальным краем, виден как жёсткая полоса.
            LinearGradientBrush artMask = new(new GradientStopCollection(), 0);
            artMask.GradientStops.Add(new GradientStop(Colors.White, 0));
            artMask.GradientStops.Add(new GradientStop(Colors.White, 0.62));
            artMask.GradientStops.Add(new GradientStop(Color.FromArgb(112, 255, 255, 255), 0.84));
            artMask.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
            art.OpacityMask = artMask;
            grid.Children.Add(art);
            StackPanel info = new() { Margin = new Thickness(28, 24, 28, 24), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            info.Children.Add(DesktopUi.Badges(theme.Badges(_locale, _comingSoon.Contains(project.Key))));
            // A theme logo replaces the text title when present; either one is the last child
            // before the tagline step.
            if (theme.LogoImage != null)
            {
                info.Children.Add(DesktopUi.Smooth(new System.Windows.Controls.Image
                {
                    Source = theme.LogoImage,
                    Height = 70,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    Margin = new Thickness(0, 2, 0, 8)
                }));
            }
            else
            {
                TextBlock title = DesktopUi.Text(project.Title, 26, Brushes.White, true);
                title.Margin = new Thickness(0, 2, 0, 8);
                info.Children.Add(title);
            }
            string? tagline = theme.TaglineText(_locale);
            if (!string.IsNullOrEmpty(tagline))
            {
                TextBlock taglineText = DesktopUi.Text(tagline, 15, DesktopUi.Brush("#DFE3EA"), false);
                taglineText.Margin = new Thickness(0, 0, 0, 18);
                info.Children.Add(taglineText);
            }
            else
            {
                // Слоган ещё не переведён/заполнен — сдвигаем блок действий ближе к логотипу,
                // но оставляем чуть больше воздуха, чтобы не было ощущения «обрезанного» блока.
                info.Children[info.Children.Count - 1].SetValue(FrameworkElement.MarginProperty, new Thickness(0, 2, 0, 18));
            }
            StackPanel actions = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // Copied into a local so the click lambdas capture this card's key.
            string key = project.Key;
            Button about = new()
            {
                Content = L("Об игре", "About the game", "关于游戏"),
                Style = (System.Windows.Style)FindResource(theme.PlayStyle),
                Height = 42,
                MinWidth = 150,
                FontSize = 14
            };
            about.Click += (_, _) => GameSelected?.Invoke(key);
            actions.Children.Add(about);
            // Projects already in the library get a green label instead of the add button, so
            // AddRequested is only offered for missing games.
            if (inLibrary)
            {
                TextBlock inLibraryText = DesktopUi.Text(L("✓ В библиотеке", "✓ In library", "✓ 已在游戏库"), 13, DesktopUi.Brush("#3DD68C"), false);
                inLibraryText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                inLibraryText.Margin = new Thickness(16, 0, 0, 0);
                actions.Children.Add(inLibraryText);
            }
            else
            {
                Button add = new()
                {
                    Content = L("+ В библиотеку", "+ Add to library", "+ 加入游戏库"),
                    Style = (System.Windows.Style)FindResource("GameLinkButtonStyle"),
                    Foreground = theme.AccentBrush,
                    BorderBrush = theme.AccentBrush,
                    Height = 42,
                    Padding = new Thickness(18, 0, 18, 0),
                    Margin = new Thickness(12, 0, 0, 0),
                    FontSize = 14
                };
                add.Click += (_, _) => AddRequested?.Invoke(key);
                actions.Children.Add(add);
            }
            info.Children.Add(actions);
            Grid.SetColumn(info, 1);
            grid.Children.Add(info);
            // Border uses the accent at alpha 102; the background runs horizontally from the
            // accent at alpha 20 into the theme's panel color.
            Border card = new()
            {
                Child = grid,
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 12),
                BorderBrush = theme.AccentAlpha(102),
                Background = new LinearGradientBrush(theme.AccentAlpha(20).Color, theme.PanelBrush.Color, 0)
            };
            block.Children.Add(card);
        }
        _body.Children.Add(block);
    }

    private void RenderGames()
    {
        StackPanel games = new() { Margin = new Thickness(0, 32, 0, 0) };
        games.Children.Add(DesktopUi.Heading(L("Игры", "Games", "游戏"), L("Моя библиотека →", "My library →", "我的游戏库 →"), () => LibraryRequested?.Invoke()));
        // Three equal columns; the -8 side margins cancel each card's 8-pixel margin so the outer
        // cards line up with the other sections.
        System.Windows.Controls.Primitives.UniformGrid wrap = new() { Columns = 3, Margin = new Thickness(-8, 0, -8, 0) };
        foreach (var project in _projects)
        {
            var theme = GameTheme.For(project.Key);
            string key = project.Key;
            StackPanel card = new();
            Grid header = new() { Height = 164 };
            Border bg = new() { Background = new ImageBrush(DesktopUi.CardImage(project.Key)) { Stretch = Stretch.UniformToFill }, CornerRadius = new CornerRadius(12, 12, 0, 0) };
            header.Children.Add(bg);
            List<(string Text, Color Color)> headerBadges = new();
            // The library badge, when present, always comes before the theme's own badges.
            if (_library.Contains(project.Key)) headerBadges.Add((L("✓ В БИБЛИОТЕКЕ", "✓ IN LIBRARY", "✓ 已在游戏库"), theme.Accent));
            headerBadges.AddRange(theme.Badges(_locale, _comingSoon.Contains(project.Key)));
            WrapPanel badges = DesktopUi.Badges(headerBadges);
            badges.Margin = new Thickness(12, 12, 12, 0);
            badges.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            header.Children.Add(badges);
            card.Children.Add(header);
            Grid body = new() { Margin = new Thickness(16) };
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
            body.ColumnDefinitions.Add(new ColumnDefinition());
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            body.Children.Add(DesktopUi.Icon(project.Key, 40));
            StackPanel text = new() { VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
            text.Children.Add(DesktopUi.Text(project.Title, 16, Brushes.White, true));
            text.Children.Add(DesktopUi.Text(_statuses.GetValueOrDefault(project.Key) ?? L("Проверка статуса…", "Checking status…", "检查状态…"), 12, DesktopUi.Muted));
            Grid.SetColumn(text, 1);
            body.Children.Add(text);
            // The button raises GameSelected itself; the card's click handler below skips clicks
            // that land inside it so the event isn't raised twice.
            Button more = new() { Content = L("Об игре", "About", "关于"), Style = (System.Windows.Style)FindResource("GameLinkButtonStyle"), Foreground = theme.AccentBrush, BorderBrush = theme.AccentAlpha(176), Padding = new Thickness(14, 7, 14, 8), FontSize = 13, MinWidth = 88, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            more.Click += (_, _) => GameSelected?.Invoke(key);
            Grid.SetColumn(more, 2);
            body.Children.Add(more);
            card.Children.Add(body);
            Border border = DesktopUi.Card(card, new Thickness(0));
            border.Margin = new Thickness(8, 0, 8, 0);
            border.Cursor = Cursors.Hand;
            // OriginalSource is the innermost element hit, which may be a Run inside the button,
            // hence FindButton's walk up the tree.
            border.MouseLeftButtonUp += (_, e) =>
            {
                // Клик по карточке открывает игру, кроме кликов по кнопкам внутри неё.
                if (e.OriginalSource is DependencyObject src && FindButton(src) == null)
                    GameSelected?.Invoke(key);
            };
            // У ChibiReborn — собственная голубая палитра карточки.
            if (project.Key == "ChibiReborn")
            {
                border.Background = DesktopUi.Brush("#071B2D");
                border.BorderBrush = DesktopUi.Brush("#437E94");
            }
            wrap.Children.Add(border);
        }
        // With no projects the grid is dropped and a message explains why: HubContent.Loaded
        // distinguishes an empty published list from a failed load.
        if (_projects.Length == 0)
        {
            TextBlock empty = DesktopUi.Text(HubContent.Loaded
                    ? L("Игры появятся здесь, как только их опубликуют на сайте Dalratro Hub.", "Games will appear here once they are published on the Dalratro Hub website.", "游戏在 Dalratro Hub 网站发布后将显示在这里。")
                    : L("Не удалось загрузить список игр: нет связи с сайтом Dalratro Hub. Hub повторит попытку сам.", "Couldn't load the game list: the Dalratro Hub website can't be reached. Hub will retry on its own.", "无法加载游戏列表：无法连接 Dalratro Hub 网站。Hub 会自动重试。"),
                15, DesktopUi.Muted, false);
            empty.Margin = new Thickness(8, 0, 8, 0);
            games.Children.Add(empty);
            _body.Children.Add(games);
            return;
        }
        games.Children.Add(wrap);
        _body.Children.Add(games);
    }

    private void RenderFooter()
    {
        // Static caption docked left; the icon panel fills the remaining space and aligns right.
        TextBlock copy = DesktopUi.Text("Dalratro Hub " + HubVersion.Current + "  ·  © Altezo", 12, DesktopUi.Muted);
        DockPanel footer = new() { Margin = new Thickness(0, 36, 0, 0) };
        copy.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        DockPanel.SetDock(copy, Dock.Left);
        footer.Children.Add(copy);
        StackPanel icons = new() { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        (string Name, string File)[] links = { ("Web", "sait.png"), ("Vk", "vk.png"), ("Telegram", "telegram.png"), ("Discord", "discord.png"), ("Youtube", "yt.png") };
        foreach (var link in links)
        {
            // Only links whose exact name is a key with a non-blank URL get a button, so absent
            // networks leave no gap.
            if (_social.TryGetValue(link.Name, out string? url) && !string.IsNullOrWhiteSpace(url))
            {
                // The foreach variable is fresh per iteration, so each lambda keeps its own URL.
                Button b = DesktopUi.Button("", () => LinkRequested?.Invoke(url), false);
                b.Content = new System.Windows.Controls.Image { Source = ResourceImages.TryLoad("icons/" + link.File), Width = 28, Height = 28 };
                b.ToolTip = link.Name;
                b.Width = 40;
                b.Height = 40;
                b.Padding = new Thickness(6);
                b.Margin = new Thickness(4, 0, 0, 0);
                icons.Children.Add(b);
            }
        }
        footer.Children.Add(icons);
        _body.Children.Add(footer);
    }

    private StackPanel BuildList(string title, IEnumerable<NewsItem> items, bool events)
    {
        StackPanel outer = new();
        // The "All →" target depends on the mode: events open the events page, otherwise the full
        // news list.
        outer.Children.Add(DesktopUi.Heading(title, L("Все →", "All →", "全部 →"), () => { if (events) EventsRequested?.Invoke(); else AllNewsRequested?.Invoke(); }));
        StackPanel list = new();
        // At most three items are listed; the rest are reachable through "All →".
        foreach (var item in items.Take(3))
        {
            Grid row = new() { Margin = new Thickness(0, 6, 0, 6) };
            // Events use a 64-pixel thumbnail column and 48-pixel images; news rows use 120 and
            // 70.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(events ? 64 : 120) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            System.Windows.Controls.Image image = new() { Height = events ? 48 : 70, Stretch = Stretch.UniformToFill, Source = DesktopUi.Art(events ? "fenix.png" : "fenix-hero.jpg"), Margin = new Thickness(0, 0, 16, 0) };
            // Картинка из поля image подгружается поверх заглушки.
            Hub.Wpf.RemoteImages.Into(image, item.ImageUrl, 0, 5242880);
            row.Children.Add(image);
            StackPanel text = new() { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            if (events)
            {
                // Shows the game resolved from the tag, upper-cased, followed by the localized
                // "live" marker.
                TextBlock live = DesktopUi.Text(EventGame(item).ToUpperInvariant() + " · " + L("ИДЁТ", "LIVE", "进行中"), 11, DesktopUi.Lime, true);
                live.Margin = new Thickness(0, 0, 0, 3);
                text.Children.Add(live);
            }
            text.Children.Add(DesktopUi.Text(item.Title, 14, Brushes.White, true));
            // Events show their text under the title, news items their date.
            TextBlock detail = DesktopUi.Text(events ? item.Text : item.Date, 12, DesktopUi.Muted);
            detail.Margin = new Thickness(0, 6, 0, 0);
            text.Children.Add(detail);
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            // The whole row is the button's content, so a click anywhere on it goes through
            // OpenItem.
            Button b = DesktopUi.Button("", () => OpenItem(item), false);
            b.Content = row;
            b.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
            b.Padding = new Thickness(0, 4, 0, 4);
            list.Children.Add(b);
        }
        // An empty source leaves the list without rows, and a mode-specific hint is shown inside
        // the card instead.
        if (list.Children.Count == 0) list.Children.Add(DesktopUi.Text(events ? L("Сейчас событий нет — анонсы появятся в новостях.", "No events right now — announcements appear in the news.", "暂无活动——公告将在新闻中发布。") : L("Новости пока недоступны", "News is currently unavailable", "新闻暂不可用"), 13, DesktopUi.Muted));
        outer.Children.Add(DesktopUi.Card(list));
        return outer;
    }

    // Ближайший Button-предок: по визуальному дереву, а для элементов вне его (например, Run
    // в TextBlock) — по логическому.
    private static Button? FindButton(DependencyObject? d)
    {
        // Checks the starting element itself first, then each parent; returns null once the chain
        // reaches the root without finding a Button.
        for (DependencyObject? current = d; current != null;
             current = current is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                 ? System.Windows.Media.VisualTreeHelper.GetParent(current)
                 : System.Windows.LogicalTreeHelper.GetParent(current))
        {
            if (current is Button button) return button;
        }
        return null;
    }

    private void OpenItem(NewsItem item)
    {
        // Items found in the stored events list raise EventSelected with their Id; anything else,
        // such as a hero news item, raises LinkRequested with its Url.
        if (_events.Contains(item)) EventSelected?.Invoke(item.Id);
        else LinkRequested?.Invoke(item.Url);
    }
}
