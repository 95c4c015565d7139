/*
 * Builds the Home news and events UI in code. NewsTiles assembles cover-and-text cards and wraps
 * them in a shared rounded, hoverable chrome. NewsSection holds the current feed, filters it by
 * the tab strip's category code, rebuilds its card list, and collapses or restores the carousel
 * from wheel input. NewsTabStrip renders one toggle per tab and slides an underline beneath the
 * selected one. Data flows from SetFeed into _feed and through PopulateCards into NewsCard
 * controls, while tab clicks come back as SelectionChanged codes that set _selectedCategory and
 * start a faded rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Image = System.Windows.Controls.Image;

namespace Hub.Wpf.Views;

// Shared builders for the Home news/events tiles (one card per item + the big
// featured card) and the back link of the single-news page.
internal static class NewsTiles
{
    /// <summary>
    /// Every card shares Panel and Line. The hover handlers in Clickable swap in other brushes, and
    /// MouseLeave restores exactly these two.
    /// </summary>
    private static readonly Brush Panel = DesktopUi.Brush("#E6141820");
    private static readonly Brush Line = DesktopUi.Brush("#1FFFFFFF");
    private static readonly Brush Muted = DesktopUi.Brush("#9AA6B6");

    // Small bordered "← back" button used at the top of the in-hub news page.
    internal static Button BackButton(string text, Action back)
    {
        // The style is looked up in application resources at call time, so a running Application
        // must define GameLinkButtonStyle or FindResource throws.
        var button = new Button
        {
            Content = text,
            Style = (Style)System.Windows.Application.Current.FindResource("GameLinkButtonStyle"),
            Foreground = Brushes.White,
            BorderBrush = DesktopUi.Brush("#40FFFFFF"),
            Background = DesktopUi.Brush("#66000000"),
            Padding = new Thickness(14, 8, 16, 9),
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 22)
        };
        button.Click += (_, _) => back();
        return button;
    }

    // Grid card: cover above the text (the Home UI design). Un-fixed cover
    // height follows a 16:9 crop of the card width.
    internal static Border Tile(NewsItem n, string locale, Action open)
    {
        var panel = new StackPanel();

        // A height of 0 selects the width-driven 16:9 cover, and 600 is the decode width handed to
        // the image loader.
        var cover = Cover(n, 0, 600);
        panel.Children.Add(cover);

        var body = new StackPanel { Margin = new Thickness(20, 16, 20, 20) };
        body.Children.Add(Meta(n));
        var tileTitle = DesktopUi.Text(n.Title, 17, Brushes.White, true);
        tileTitle.Margin = new Thickness(0, 8, 0, 0);
        // A MaxHeight of 48 over a 23-unit line height leaves room for two lines (46), so longer
        // titles end in an ellipsis.
        tileTitle.MaxHeight = 48;
        tileTitle.TextTrimming = TextTrimming.CharacterEllipsis;
        tileTitle.LineHeight = 23;
        body.Children.Add(tileTitle);
        // An item whose text is blank or a lone "-" gets no body line, so its card is only cover,
        // meta and title.
        if (Summary(n) is { } tileText)
        {
            var tileBody = DesktopUi.Text(tileText, 13.5, Muted, false);
            tileBody.Margin = new Thickness(0, 8, 0, 0);
            // The same rule as the title: 42 / 21 gives exactly two lines of summary.
            tileBody.MaxHeight = 42;
            tileBody.LineHeight = 21;
            tileBody.TextTrimming = TextTrimming.CharacterEllipsis;
            body.Children.Add(tileBody);
        }
        panel.Children.Add(body);
        return Clickable(panel, open);
    }

    // The big "last news" card: cover on the left, text column on the right
    // (LATEST badge, tag, title, body, read link).
    internal static Border Featured(NewsItem n, string locale, Action open)
    {
        var grid = new Grid { MinHeight = 300 };
        // The cover stays in the default column 0 and the text goes to column 1; at 1.35 : 1 the
        // cover gets about 57% of the width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.35, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The fixed 300 becomes a MinHeight, so the cover stretches with a taller text column
        // instead of following 16:9.
        var cover = Cover(n, 300, 1100);
        grid.Children.Add(cover);

        var body = new StackPanel { Margin = new Thickness(32, 28, 32, 28), VerticalAlignment = VerticalAlignment.Center };
        var badge = new TextBlock
        {
            Text = HubText.Pick(locale, "ПОСЛЕДНЯЯ НОВОСТЬ", "LATEST", "最新"),
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = DesktopUi.Lime,
            Margin = new Thickness(0, 0, 0, 10)
        };
        body.Children.Add(badge);
        body.Children.Add(Meta(n));
        var title = DesktopUi.Text(n.Title, 26, Brushes.White, true);
        title.Margin = new Thickness(0, 10, 0, 0);
        title.LineHeight = 33;
        body.Children.Add(title);
        if (Summary(n) is { } text)
        {
            var summary = DesktopUi.Text(text, 15, DesktopUi.Brush("#C3CCD8"), false);
            summary.Margin = new Thickness(0, 12, 0, 0);
            summary.LineHeight = 24;
            // 96 / 24 caps the summary at four lines before it is trimmed.
            summary.MaxHeight = 96;
            summary.TextTrimming = TextTrimming.CharacterEllipsis;
            body.Children.Add(summary);
        }
        var more = DesktopUi.Text(HubText.Pick(locale, "Читать →", "Read →", "阅读 →"), 14, DesktopUi.Lime, true);
        more.Margin = new Thickness(0, 18, 0, 0);
        body.Children.Add(more);
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);

        var featured = Clickable(grid, open);
        featured.Margin = new Thickness(0, 0, 0, 10);
        return featured;
    }

    // The cover: a neutral tile background with the image cropped to fill.
    // Without a fixed height it follows 16:9 of the card width.
    private static Border Cover(NewsItem n, double height, int decodeWidth)
    {
        var coverGrid = new Grid { Background = DesktopUi.Brush("#0E1218") };
        // Without an image URL the cover is just the dark background grid, so the card layout
        // stays the same.
        if (!string.IsNullOrWhiteSpace(n.ImageUrl))
        {
            var image = new Image { Stretch = Stretch.UniformToFill };
            RemoteImages.Into(image, n.ImageUrl, decodeWidth, 5242880);
            coverGrid.Children.Add(image);
        }

        var cover = new Border { Child = coverGrid, ClipToBounds = true };
        // A positive height only sets a minimum. Otherwise the height is derived from the width,
        // so an actual width of 400 gives 400 * 9 / 16 = 225.
        if (height > 0)
            cover.MinHeight = height;
        else
            cover.SizeChanged += (_, e) =>
            {
                // Only width changes are handled, so the Height assignment, which changes only
                // height, does not trigger the computation again.
                if (e.WidthChanged)
                    cover.Height = Math.Round(cover.ActualWidth * 9 / 16);
            };
        return cover;
    }

    /// <summary>
    /// Builds the row above a title: an optional colored tag badge, then the date, wrapping when
    /// the card is narrow.
    /// </summary>
    private static UIElement Meta(NewsItem n)
    {
        var panel = new WrapPanel();
        if (!string.IsNullOrWhiteSpace(n.Tag))
        {
            var tag = DesktopUi.Badge(n.Tag, TagColor(n));
            tag.Margin = new Thickness(0, 0, 10, 0);
            panel.Children.Add(tag);
        }
        var date = DesktopUi.Text(n.Date, 12.5, Muted, false);
        date.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(date);
        return panel;
    }

    /// <summary>
    /// Lightens the tag color by 60 per channel, clamped at 255, and returns it fully opaque.
    /// #336699 becomes (111, 162, 213), a channel of 230 stops at 255, and the gray fallback
    /// becomes (188, 188, 188). A string ColorConverter cannot parse makes it throw.
    /// </summary>
    internal static Color TagColor(NewsItem n)
    {
        var raw = string.IsNullOrWhiteSpace(n.TagColor) ? "#808080" : n.TagColor;
        var c = (Color)ColorConverter.ConvertFromString(raw);
        const int lift = 60;
        return Color.FromRgb((byte)Math.Min(255, c.R + lift), (byte)Math.Min(255, c.G + lift), (byte)Math.Min(255, c.B + lift));
    }

    /// <summary>
    /// Returns trimmed text, or null for blank text or a lone dash, so callers can skip the whole
    /// summary block with a pattern match.
    /// </summary>
    private static string? Summary(NewsItem n) =>
        !string.IsNullOrWhiteSpace(n.Text) && n.Text.Trim() != "-" ? n.Text.Trim() : null;

    // Wraps content in the card chrome + a clip rounded like the border (so a
    // full-bleed cover is clipped) + click/hover.
    private static Border Clickable(UIElement content, Action open)
    {
        var card = new Border
        {
            Child = content,
            Background = Panel,
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Cursor = Cursors.Hand
        };
        // ClipToBounds on a Border clips to a square rectangle. A geometry with the same 14 radius
        // is rebuilt on every resize so a full-bleed cover stays inside the rounded corners.
        card.SizeChanged += (_, _) => card.Clip = new RectangleGeometry(new Rect(0, 0, card.ActualWidth, card.ActualHeight), 14, 14);
        card.MouseEnter += (_, _) =>
        {
            card.BorderBrush = DesktopUi.Brush("#80BCFA06");
            card.Background = DesktopUi.Brush("#F01A1F28");
        };
        card.MouseLeave += (_, _) =>
        {
            card.BorderBrush = Line;
            card.Background = Panel;
        };
        // The open callback fires on left button up anywhere inside the card, including over the
        // cover image.
        card.MouseLeftButtonUp += (_, _) => open();
        return card;
    }
}

public enum NewsSectionKind { News, Events }

public partial class NewsSection : System.Windows.Controls.UserControl
{
    /// <summary>
    /// These must equal the Carousel and Spacer heights in the XAML, because collapsing animates to
    /// 0 and restoring animates back to these values.
    /// </summary>
    private const double CarouselHeight = 287;
    private const double SpacerHeight = 20;

    /// <summary>
    /// The feed starts empty so PopulateCards can run before SetFeed. A null _selectedCategory is
    /// the unfiltered "All" tab, and _expanded being true means the carousel is collapsed.
    /// </summary>
    private NewsFeed _feed = new();
    private string? _selectedCategory;
    private bool _expanded;
    private string _locale = "ru";
    private string _allNewsUrl = "";
    private readonly NewsSectionKind _kind;

    /// <summary>
    /// Raised only for the events kind, because only then do the constructor and PopulateCards
    /// forward carousel and card clicks into it.
    /// </summary>
    internal event Action<NewsItem>? ItemClicked;

    // Parameterless ctor used when the control is created from XAML.
    public NewsSection() : this(NewsSectionKind.News)
    {
    }

    internal NewsSection(NewsSectionKind kind)
    {
        _kind = kind;
        InitializeComponent();
        if (kind == NewsSectionKind.Events)
        {
            AllNewsLink.Visibility = Visibility.Collapsed;
            Carousel.ItemClicked += item => ItemClicked?.Invoke(item);
        }
        // Tab labels use the default "ru" locale until SetLocale rebuilds them, and the null
        // selection checks the first, unfiltered tab.
        TabStrip.SetItems(GetCategoryTabs(), null);
        // A tab change stores the code and rebuilds with the fade, whereas SetFeed rebuilds
        // without it.
        TabStrip.SelectionChanged += code =>
        {
            _selectedCategory = code;
            RefreshCards(animate: true);
        };
    }

    internal void SetFeed(NewsFeed feed)
    {
        _feed = feed;
        _allNewsUrl = feed.AllNewsUrl;
        Carousel.SetItems(feed.News);
        // For events, an empty feed hides both the carousel and its spacer; the news kind always
        // keeps them visible.
        if (_kind == NewsSectionKind.Events)
            Carousel.Visibility = Spacer.Visibility = feed.News.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        RefreshCards(animate: false);
    }

    public void SetLocale(string locale)
    {
        _locale = locale;
        HeaderText.Text = _kind == NewsSectionKind.Events ? L("СОБЫТИЯ", "EVENTS", "活动") : L("НОВОСТИ", "NEWS", "新闻");
        AllNewsLink.Text = L("Все новости ›", "All news ›", "全部新闻 ›");
        // Passing the current selection keeps the same tab checked after its labels are recreated
        // in the new language.
        TabStrip.SetItems(GetCategoryTabs(), _selectedCategory);
    }

    private string L(string ru, string en, string zh) => HubText.Pick(_locale, ru, en, zh);

    private (string Label, string? Code)[] GetCategoryTabs()
    {
        // A null code is the "All" tab. Every other code is matched against each item's Tags in
        // PopulateCards.
        if (_kind != NewsSectionKind.Events)
            return
            [
                (L("Все", "All", "全部"), null),
                (L("Ивент", "Event", "活动"), "event"),
                (L("Блог", "Blog", "博客"), "blog"),
                (L("Тех.работы", "Maintenance", "维护"), "maintenance")
            ];

        return
        [
            (L("Все", "All", "全部"), null),
            (L("Идут", "Ongoing", "进行中"), "active"),
            (L("Завершены", "Finished", "已结束"), "finished")
        ];
    }

    private void RefreshCards(bool animate)
    {
        if (!animate)
        {
            PopulateCards();
            return;
        }

        // The cards fade out over 120 ms and are rebuilt in Completed while the panel is at
        // opacity 0, then fade in over 150 ms, so the old list never visibly swaps into the new
        // one.
        var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(120));
        fadeOut.Completed += (_, _) =>
        {
            PopulateCards();
            // This animation replaces the held fade-out on OpacityProperty; without it the panel
            // would stay at 0.
            CardsPanel.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)));
        };
        CardsPanel.BeginAnimation(OpacityProperty, fadeOut);
    }

    private void PopulateCards()
    {
        CardsPanel.Children.Clear();
        // A tab shows only items whose Tags contain its code.
        var items = _selectedCategory == null
            ? _feed.News
            : _feed.News.Where(i => i.Tags.Contains(_selectedCategory));
        foreach (var item in items)
        {
            var card = new NewsCard();
            if (_kind == NewsSectionKind.Events)
                card.ItemClicked += clicked => ItemClicked?.Invoke(clicked);
            card.SetContent(item);
            CardsPanel.Children.Add(card);
        }

        // Only the events list shows an empty-state message; an empty news filter leaves the panel
        // blank.
        if (_kind == NewsSectionKind.Events && CardsPanel.Children.Count == 0)
            CardsPanel.Children.Add(new TextBlock
            {
                Text = L("Сейчас здесь нет событий.", "No events here right now.", "目前没有活动。"),
                Foreground = (Brush)FindResource("TextSecondaryBrush"),
                FontFamily = (FontFamily)FindResource("UiFontFamily"),
                FontSize = 11,
                Margin = new Thickness(8, 12, 8, 0)
            });

        // Scrolling back to the top keeps a new filter from opening partway down the previous
        // list.
        CardsScroll.ScrollToTop();
    }

    private void Root_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Wheel turns that reach the root, for example over the header or tabs, collapse the
        // carousel on a negative Delta and restore it on a positive one.
        SetExpanded(e.Delta < 0);
    }

    private void CardsScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Inside the list, the first downward notch collapses the carousel instead of scrolling,
        // and an upward notch restores it only once the list is at the top. Any other notch
        // scrolls normally. Marking the event handled also keeps the bubbling MouseWheel from
        // reaching Root_MouseWheel.
        var scrollingDown = e.Delta < 0;
        if (scrollingDown && !_expanded)
        {
            SetExpanded(true);
            e.Handled = true;
        }
        else if (!scrollingDown && _expanded && CardsScroll.VerticalOffset <= 0)
        {
            SetExpanded(false);
            e.Handled = true;
        }
    }

    private void SetExpanded(bool expanded)
    {
        // The guard keeps repeated wheel notches from restarting the same 320 ms animation.
        if (_expanded == expanded) return;
        _expanded = expanded;

        var targetHeight = expanded ? 0.0 : CarouselHeight;
        var targetSpacer = expanded ? 0.0 : SpacerHeight;
        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
        var duration = TimeSpan.FromMilliseconds(320);

        // Starting from ActualHeight lets a reversal mid-animation continue from the current
        // height. The held end value then overrides the XAML Height until the next animation.
        Carousel.BeginAnimation(
            HeightProperty,
            new DoubleAnimation(Carousel.ActualHeight, targetHeight, duration) { EasingFunction = easing });
        Spacer.BeginAnimation(
            HeightProperty,
            new DoubleAnimation(Spacer.ActualHeight, targetSpacer, duration) { EasingFunction = easing });
    }

    private void AllNewsLink_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A blank URL does nothing. UseShellExecute must be true on .NET for a URL to open in the
        // default browser rather than be run as a file.
        if (!string.IsNullOrWhiteSpace(_allNewsUrl))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_allNewsUrl) { UseShellExecute = true });
    }
}

public partial class NewsTabStrip : System.Windows.Controls.UserControl
{
    /// <summary>
    /// _buttons and _items are parallel by index. SetItems rebuilds both together, and Select
    /// relies on that pairing.
    /// </summary>
    private readonly List<ToggleButton> _buttons = new();
    private (string Label, string? Code)[] _items = [];
    private string? _selected;
    /// <summary>
    /// Null gives the plain news look: lime, square corners, no inset and no glow.
    /// </summary>
    private System.Windows.Media.Brush? _accent;

    // Accent skin: accent-colored labels, inset underline with a glow.
    // Null = news style.
    internal void SetAccent(System.Windows.Media.Brush? accent)
    {
        _accent = accent;
        ApplyAccent();
        MoveUnderline(_selected, animate: false);
    }

    /// <summary>
    /// With an accent, the underline is narrowed by 24 on each side of its tab segment.
    /// </summary>
    private double UnderlineInset => _accent != null ? 24 : 0;

    private void ApplyAccent()
    {
        Underline.Background = _accent ?? (System.Windows.Media.Brush)FindResource("BrandLimeBrush");
        Underline.CornerRadius = new CornerRadius(_accent != null ? 1 : 0);
        // The glow needs a single Color, so only a SolidColorBrush accent gets the drop shadow;
        // any other brush draws without one.
        Underline.Effect = _accent is System.Windows.Media.SolidColorBrush accentColor
            ? new DropShadowEffect { Color = accentColor.Color, BlurRadius = 14, ShadowDepth = 0, Opacity = 0.95 }
            : null;

        foreach (var button in _buttons)
        {
            // Clearing the local values first lets NewsTabButtonStyle apply again once the accent
            // is removed. With an accent, the checked tab takes the accent color and the rest turn
            // white.
            button.ClearValue(Control.ForegroundProperty);
            button.ClearValue(Control.FontSizeProperty);
            button.ClearValue(Control.FontWeightProperty);
            if (_accent != null)
            {
                button.Foreground = button.IsChecked == true ? _accent : System.Windows.Media.Brushes.White;
                button.FontSize = 15;
                button.FontWeight = FontWeights.SemiBold;
            }
        }
    }

    public event Action<string?>? SelectionChanged;

    public NewsTabStrip()
    {
        InitializeComponent();
    }

    public void SetItems((string Label, string? Code)[] items, string? selected)
    {
        _items = items;
        _selected = selected;
        TabsPanel.Children.Clear();
        _buttons.Clear();
        foreach (var (label, code) in items)
        {
            var button = new ToggleButton
            {
                Content = label,
                Style = (Style)FindResource("NewsTabButtonStyle"),
                IsChecked = code == selected
            };
            var captured = code;
            button.Click += (_, _) => Select(captured);
            TabsPanel.Children.Add(button);
            _buttons.Add(button);
        }

        ApplyAccent();
        // This runs at Loaded priority because ActualWidth can still be 0 right after the buttons
        // are created, and MoveUnderline returns early in that case.
        Dispatcher.BeginInvoke(new Action(() => MoveUnderline(selected, animate: false)), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void Select(string? categoryCode)
    {
        // Clicking the already-active ToggleButton unchecks it, so the loop re-checks it and
        // returns without raising SelectionChanged.
        if (categoryCode == _selected)
        {
            for (var i = 0; i < _items.Length; i++)
                _buttons[i].IsChecked = _items[i].Code == _selected;
            return;
        }

        _selected = categoryCode;
        for (var i = 0; i < _items.Length; i++)
            _buttons[i].IsChecked = _items[i].Code == categoryCode;
        // Applied again so the accent foreground moves to the newly checked tab.
        ApplyAccent();
        MoveUnderline(categoryCode, animate: true);
        SelectionChanged?.Invoke(categoryCode);
    }

    private void MoveUnderline(string? categoryCode, bool animate)
    {
        if (_items.Length == 0 || ActualWidth <= 0) return;

        // A code not found among the tabs falls back to the first tab.
        var index = Array.FindIndex(_items, i => i.Code == categoryCode);
        if (index < 0) index = 0;

        var inset = UnderlineInset;
        // Each tab gets an equal share of the one-row UniformGrid. With ActualWidth 600, three
        // tabs and an accent, the segment is 600 / 3 - 48 = 152 and tab 2 starts at 400 + 24 =
        // 424. Without an accent it is 200 wide at 400, and Math.Max keeps very narrow tabs from
        // producing a negative width.
        var segmentWidth = Math.Max(0, ActualWidth / _items.Length - 2 * inset);
        var targetX = ActualWidth / _items.Length * index + inset;

        if (!animate)
        {
            UnderlineTransform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
            Underline.BeginAnimation(WidthProperty, null);
            UnderlineTransform.X = targetX;
            Underline.Width = segmentWidth;
            return;
        }

        var duration = new Duration(TimeSpan.FromMilliseconds(180));
        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
        UnderlineTransform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
            new DoubleAnimation(UnderlineTransform.X, targetX, duration) { EasingFunction = easing });
        Underline.BeginAnimation(WidthProperty,
            new DoubleAnimation(Underline.Width, segmentWidth, duration) { EasingFunction = easing });
    }

    private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Keeps the underline aligned with its tab while the strip resizes, without animation.
        MoveUnderline(_selected, animate: false);
    }
}
