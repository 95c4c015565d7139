/*
 * The store page of one game, for a game that may not be in the library yet: the media gallery,
 * the description, features and the game's news on the left; art, title, badges, the server status,
 * the action buttons, facts and tags on the right. Each setter stores its piece of state and
 * redraws what depends on it; Render redraws the copy from GameTheme and the display info, so a
 * locale or catalogue change is one call. Clicks only raise events; the window decides.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Hub.Wpf.Views;

public partial class GameStoreView : UserControl
{
    private readonly ProjectDisplayInfo _info;
    private readonly MediaGalleryView _gallery;
    private string _locale;
    private NewsFeed _feed = new();
    private bool _inLibrary;
    private bool _comingSoon;
    private bool _running;

    internal event Action? AddRequested;
    internal event Action? PlayRequested;
    internal event Action? CloseRequested;
    internal event Action? OpenLibraryRequested;
    internal event Action? HomeRequested;
    internal event Action? BackRequested;
    /// <summary>A news item's or another link's address, for the window to open.</summary>
    internal event Action<string>? LinkRequested;

    internal GameStoreView(ProjectDisplayInfo info, string locale)
    {
        InitializeComponent();
        _info = info;
        _locale = locale;
        _gallery = new MediaGalleryView(GameTheme.For(info.Key).AccentBrush);
        MediaHost.Content = _gallery;
        MediaHost.Visibility = Visibility.Collapsed;
        // A video keeps playing when its page is switched away, so the hidden page pauses it.
        IsVisibleChanged += (_, _) => { if (!IsVisible) _gallery.Pause(); };
        BackButton.Content = L("← Назад", "← Back", "← 返回");
        Render();
    }

    private string L(string ru, string en, string zh) => HubText.Pick(_locale, ru, en, zh);

    internal void SetLocale(string locale)
    {
        _locale = locale;
        Render();
    }

    internal void SetInLibrary(bool inLibrary)
    {
        _inLibrary = inLibrary;
        Render();
    }

    internal void SetComingSoon(bool comingSoon)
    {
        _comingSoon = comingSoon;
        Render();
    }

    /// <summary>While the game runs, Play gives way to Close.</summary>
    internal void SetRunning(bool running)
    {
        _running = running;
        ApplyButtons();
    }

    internal void SetFeed(NewsFeed feed)
    {
        _feed = feed;
        RenderNews();
    }

    internal void SetStatus(string text, Brush brush)
    {
        StatusText.Text = text;
        StatusDot.Fill = brush;
    }

    internal void SetMedia(List<GameMediaItem> media)
    {
        _gallery.SetItems(media);
        MediaHost.Visibility = media.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    internal void SetBackText(string text) => BackButton.Content = "← " + text;

    private void Render()
    {
        var theme = GameTheme.For(_info.Key);
        SideCard.Background = theme.SolidPanelBrush;
        SideCard.BorderBrush = theme.BorderBrush;
        HeroImage.Source = theme.HeroImage;
        EyebrowText.Text = theme.Eyebrow(_locale) ?? "";
        EyebrowText.Foreground = theme.AccentBrush;
        EyebrowText.Visibility = EyebrowText.Text == "" ? Visibility.Collapsed : Visibility.Visible;
        TitleText.Text = _info.Title;
        TaglineText.Text = theme.TaglineText(_locale);

        var badges = new List<(string, Color)>();
        if (_inLibrary) badges.Add((L("✓ В БИБЛИОТЕКЕ", "✓ IN LIBRARY", "✓ 已在游戏库"), theme.Accent));
        badges.AddRange(theme.Badges(_locale, _comingSoon));
        BadgesHost.Content = DesktopUi.Badges(badges);

        _gallery.Locale = _locale;
        _gallery.FailedText = L("Не удалось открыть видео.", "Could not open the video.", "无法打开视频。");
        HomeButton.Content = L("Главная", "Home", "首页");
        PlayButton.Style = (Style)FindResource(theme.PlayStyle);
        CloseButton.Content = L("ЗАКРЫТЬ", "CLOSE", "关闭");
        AddButton.Content = L("+ В библиотеку", "+ Add to library", "+ 加入游戏库");
        LibraryButton.Content = L("Открыть в библиотеке", "Open in library", "在游戏库中打开");
        ApplyButtons();

        // About the game and its features.
        var about = _info.Description(_locale).Trim();
        var features = GameTheme.NonEmpty(theme.Features, _locale).ToList();
        AboutTitle.Text = L("ОБ ИГРЕ", "ABOUT THE GAME", "关于游戏");
        AboutTitle.Visibility = about != "" || features.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        AboutText.Text = about;
        AboutText.Visibility = about != "" ? Visibility.Visible : Visibility.Collapsed;
        FeaturesPanel.Children.Clear();
        foreach (var f in features)
        {
            var line = DesktopUi.Text("•  " + L(f.Ru, f.En, f.Zh), 13.5, DesktopUi.Muted);
            line.Margin = new Thickness(0, 0, 0, 6);
            FeaturesPanel.Children.Add(line);
        }

        // Facts in two columns: label, value.
        FactsGrid.Children.Clear();
        FactsGrid.RowDefinitions.Clear();
        foreach (var (label, value) in theme.Facts(_locale) ?? [])
        {
            var row = FactsGrid.RowDefinitions.Count;
            FactsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var name = DesktopUi.Text(label, 12.5, DesktopUi.Muted);
            name.Margin = new Thickness(0, 0, 16, 6);
            var text = DesktopUi.Text(value, 12.5, Brushes.White);
            Grid.SetRow(name, row);
            Grid.SetRow(text, row);
            Grid.SetColumn(text, 1);
            FactsGrid.Children.Add(name);
            FactsGrid.Children.Add(text);
        }
        TagsHost.Content = DesktopUi.Badges(GameTheme.NonEmpty(theme.Tags, _locale)
            .Select(t => (L(t.Ru, t.En, t.Zh), Color.FromRgb(0x8F, 0x94, 0x9D))));

        RenderNews();
    }

    private void ApplyButtons()
    {
        PlayButton.Content = _comingSoon ? L("СКОРО", "COMING SOON", "即将推出") : L("ИГРАТЬ", "PLAY", "开始游戏");
        PlayButton.IsEnabled = !_comingSoon;
        PlayButton.Visibility = _running ? Visibility.Collapsed : Visibility.Visible;
        CloseButton.Visibility = _running ? Visibility.Visible : Visibility.Collapsed;
        AddButton.Visibility = _inLibrary ? Visibility.Collapsed : Visibility.Visible;
        LibraryButton.Visibility = _inLibrary ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>This game's latest news, never another project's; a click opens the item's link.</summary>
    private void RenderNews()
    {
        NewsTitle.Text = L("НОВОСТИ ИГРЫ", "GAME NEWS", "游戏新闻");
        NewsPanel.Children.Clear();
        var news = _feed.ForGame(HubContent.Slugs(_info.Key));
        if (news.Count == 0)
            NewsPanel.Children.Add(DesktopUi.Text(L("Публикаций пока нет.", "No posts yet.", "暂无发布内容。"), 14, DesktopUi.Muted));
        foreach (var n in news.Take(6))
        {
            var url = n.Url;
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 14), Background = Brushes.Transparent };
            row.Children.Add(DesktopUi.Text(n.Title, 15, Brushes.White, true));
            row.Children.Add(DesktopUi.Text(n.Date, 12.5, DesktopUi.Muted));
            if (!string.IsNullOrWhiteSpace(url))
            {
                row.Cursor = System.Windows.Input.Cursors.Hand;
                row.MouseLeftButtonUp += (_, _) => LinkRequested?.Invoke(url);
            }
            NewsPanel.Children.Add(row);
        }
    }

    private void BackButton_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke();
    private void HomeButton_Click(object sender, RoutedEventArgs e) => HomeRequested?.Invoke();
    private void PlayButton_Click(object sender, RoutedEventArgs e) => PlayRequested?.Invoke();
    private void CloseButton_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke();
    private void AddButton_Click(object sender, RoutedEventArgs e) => AddRequested?.Invoke();
    private void LibraryButton_Click(object sender, RoutedEventArgs e) => OpenLibraryRequested?.Invoke();
}
