/*
 * One news article read inside the hub: cover, tag and date, title and the body, with the other
 * news beside it. The body is the site's raw JSON: a string is shown as paragraphs, an array as one
 * paragraph per string or per block's "text", and a block with a "url" as a link. Links and the site
 * address go back to the window.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Image = System.Windows.Controls.Image;

namespace Hub.Wpf.Views;

public partial class NewsArticleView : UserControl
{
    private List<NewsItem> _feed = [];
    private NewsItem _head = new();
    private string _locale = "ru";

    internal event Action? BackRequested;
    /// <summary>A link in the body was clicked; the window decides where its address opens.</summary>
    internal event Action<string>? LinkRequested;
    /// <summary>The article's address on the site.</summary>
    internal event Action<string>? OpenInBrowserRequested;
    internal event Action? AllNewsRequested;
    internal event Action<NewsItem>? NewsSelected;

    public NewsArticleView()
    {
        InitializeComponent();
    }

    private string L(string ru, string en, string zh) => HubText.Pick(_locale, ru, en, zh);

    /// <summary>The news listed beside the article.</summary>
    internal void SetFeed(List<NewsItem> news) => _feed = news;

    internal void ShowLoading(NewsItem head, string locale)
    {
        ShowHead(head, locale);
        BodyPanel.Children.Add(Paragraph(L("Загрузка статьи…", "Loading the article…", "正在加载文章…"), DesktopUi.Muted));
    }

    internal void ShowFailed(NewsItem head, string locale)
    {
        ShowHead(head, locale);
        BodyPanel.Children.Add(Paragraph(L("Не удалось загрузить статью. Её можно открыть на сайте.",
            "Couldn't load the article. It can be opened on the website.", "无法加载文章，可在网站上打开。"), DesktopUi.Muted));
    }

    internal void ShowArticle(NewsArticle article, string locale)
    {
        ShowHead(article.Head, locale);
        RenderBody(article.Body);
        // No usable body: the summary from the feed is better than an empty page.
        if (BodyPanel.Children.Count == 0 && !string.IsNullOrWhiteSpace(article.Head.Text))
            BodyPanel.Children.Add(Paragraph(article.Head.Text.Trim()));
    }

    private void ShowHead(NewsItem head, string locale)
    {
        _head = head;
        _locale = locale;
        BackHost.Content = NewsTiles.BackButton(L("← Назад", "← Back", "← 返回"), () => BackRequested?.Invoke());
        // A fresh image per article, so a late cover of the previous one lands nowhere.
        var cover = new Image { Stretch = Stretch.UniformToFill };
        CoverBorder.Child = cover;
        CoverBorder.Visibility = string.IsNullOrWhiteSpace(head.ImageUrl) ? Visibility.Collapsed : Visibility.Visible;
        RemoteImages.Into(cover, head.ImageUrl, 1400, 5242880);
        MetaText.Text = string.Join(" · ", new[] { head.Tag, head.Date }.Where(s => !string.IsNullOrWhiteSpace(s)));
        TitleText.Text = head.Title;
        BrowserButton.Content = L("Открыть на сайте ↗", "Open on the website ↗", "在网站上打开 ↗");
        BrowserButton.Visibility = string.IsNullOrWhiteSpace(head.Url) ? Visibility.Collapsed : Visibility.Visible;
        BodyPanel.Children.Clear();
        RenderMore();
        Scroll.ScrollToTop();
    }

    private void RenderMore()
    {
        MoreTitle.Text = L("ДРУГИЕ НОВОСТИ", "MORE NEWS", "更多新闻");
        AllNewsButton.Content = L("Все новости →", "All news →", "全部新闻 →");
        MorePanel.Children.Clear();
        foreach (var item in _feed.Where(n => n.Slug != _head.Slug).Take(5))
        {
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 14), Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand };
            row.Children.Add(DesktopUi.Text(item.Title, 14, Brushes.White, true));
            row.Children.Add(DesktopUi.Text(item.Date, 12, DesktopUi.Muted));
            row.MouseLeftButtonUp += (_, _) => NewsSelected?.Invoke(item);
            MorePanel.Children.Add(row);
        }
    }

    private void RenderBody(JsonElement body)
    {
        if (body.ValueKind == JsonValueKind.String)
            foreach (var part in (body.GetString() ?? "").Split("\n\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                BodyPanel.Children.Add(Paragraph(part));
        else if (body.ValueKind == JsonValueKind.Array)
            foreach (var block in body.EnumerateArray())
            {
                var text = block.ValueKind == JsonValueKind.String ? block.GetString()
                    : block.ValueKind == JsonValueKind.Object && block.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
                if (block.ValueKind == JsonValueKind.Object && block.TryGetProperty("url", out var u)
                    && u.ValueKind == JsonValueKind.String && u.GetString() is { Length: > 0 } url)
                    BodyPanel.Children.Add(Link(string.IsNullOrWhiteSpace(text) ? url : text, url));
                else if (!string.IsNullOrWhiteSpace(text)) BodyPanel.Children.Add(Paragraph(text));
            }
    }

    private static TextBlock Paragraph(string text, Brush? color = null)
    {
        var paragraph = DesktopUi.Text(text, 15, color ?? DesktopUi.Brush("#DFE3EA"));
        paragraph.LineHeight = 25;
        paragraph.Margin = new Thickness(0, 0, 0, 14);
        return paragraph;
    }

    private TextBlock Link(string caption, string url)
    {
        var link = Paragraph(caption, DesktopUi.Lime);
        link.TextDecorations = TextDecorations.Underline;
        link.Cursor = System.Windows.Input.Cursors.Hand;
        link.MouseLeftButtonUp += (_, _) => LinkRequested?.Invoke(url);
        return link;
    }

    private void BrowserButton_Click(object sender, RoutedEventArgs e) => OpenInBrowserRequested?.Invoke(_head.Url);
    private void AllNewsButton_Click(object sender, RoutedEventArgs e) => AllNewsRequested?.Invoke();
}
