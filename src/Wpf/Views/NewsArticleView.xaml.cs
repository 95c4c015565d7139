/*
 * One news article read inside the hub: cover, tag and date, title and the body, with the other
 * news beside it. The body is the site's raw JSON: a string is shown as paragraphs, an array (or
 * an object with "blocks") as one block per entry, where a block is a string or an object with a
 * "type" (heading, image, link or button, list; anything else is a paragraph of its "text"). A block
 * of unknown shape falls back to its text. Links and the site address go back to the window.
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
        switch (body.ValueKind)
        {
            case JsonValueKind.String:
                foreach (var part in (body.GetString() ?? "").Split("\n\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    BodyPanel.Children.Add(Paragraph(part));
                break;
            case JsonValueKind.Array:
                foreach (var block in body.EnumerateArray())
                    Block(block);
                break;
            case JsonValueKind.Object:
                if (body.TryGetProperty("blocks", out var blocks) && blocks.ValueKind == JsonValueKind.Array)
                    RenderBody(blocks);
                else
                    Block(body);
                break;
        }
    }

    private void Block(JsonElement block)
    {
        if (block.ValueKind != JsonValueKind.Object)
        {
            var plain = block.ValueKind == JsonValueKind.String ? block.GetString() : block.GetRawText();
            if (!string.IsNullOrWhiteSpace(plain)) BodyPanel.Children.Add(Paragraph(plain));
            return;
        }
        var text = Str(block, "text") ?? Str(block, "content");
        var url = Absolute(Str(block, "url") ?? Str(block, "src") ?? Str(block, "href"));
        switch (Str(block, "type"))
        {
            case "heading" or "header" or "h1" or "h2" or "h3":
                var heading = DesktopUi.Text(text ?? "", 20, Brushes.White, true);
                heading.Margin = new Thickness(0, 12, 0, 10);
                BodyPanel.Children.Add(heading);
                return;
            case "image" when url != null:
                var image = new Image { Stretch = Stretch.Uniform, MaxHeight = 520, Margin = new Thickness(0, 6, 0, 6) };
                RemoteImages.Into(image, url, 1400, 10485760);
                BodyPanel.Children.Add(image);
                if ((Str(block, "caption") ?? text) is { } caption)
                    BodyPanel.Children.Add(Paragraph(caption, DesktopUi.Muted));
                return;
            case "link" or "button" when url != null:
                var link = new Button
                {
                    Content = text ?? url,
                    Style = (Style)FindResource("GameLinkButtonStyle"),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(14, 7, 14, 8),
                    Margin = new Thickness(0, 0, 0, 14),
                };
                link.Click += (_, _) => LinkRequested?.Invoke(url);
                BodyPanel.Children.Add(link);
                return;
            case "list" when block.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array:
                foreach (var item in items.EnumerateArray())
                {
                    var line = item.ValueKind == JsonValueKind.String ? item.GetString() : Str(item, "text") ?? item.GetRawText();
                    BodyPanel.Children.Add(Paragraph("•  " + line));
                }
                return;
        }
        BodyPanel.Children.Add(Paragraph(text ?? block.GetRawText()));
    }

    private static TextBlock Paragraph(string text, Brush? color = null)
    {
        var paragraph = DesktopUi.Text(text, 15, color ?? DesktopUi.Brush("#DFE3EA"));
        paragraph.LineHeight = 25;
        paragraph.Margin = new Thickness(0, 0, 0, 14);
        return paragraph;
    }

    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>A site-relative address is taken relative to the article's own page.</summary>
    private string? Absolute(string? url)
        => string.IsNullOrWhiteSpace(url) ? null
            : Uri.TryCreate(url, UriKind.Absolute, out var abs) ? abs.AbsoluteUri
            : Uri.TryCreate(_head.Url, UriKind.Absolute, out var page) ? new Uri(page, url).AbsoluteUri : null;

    private void BrowserButton_Click(object sender, RoutedEventArgs e) => OpenInBrowserRequested?.Invoke(_head.Url);
    private void AllNewsButton_Click(object sender, RoutedEventArgs e) => AllNewsRequested?.Invoke();
}
