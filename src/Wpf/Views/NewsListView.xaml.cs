/*
 * The page with all news: the newest item as the big featured card, the rest as a grid of tiles
 * (NewsTiles). A click raises NewsSelected with the item; the window opens its article.
 */
using System.Windows;
using System.Windows.Controls;

namespace Hub.Wpf.Views;

public partial class NewsListView : UserControl
{
    internal event Action? BackRequested;
    internal event Action<NewsItem>? NewsSelected;

    public NewsListView()
    {
        InitializeComponent();
    }

    internal void SetNews(IEnumerable<NewsItem> news, string locale)
    {
        var items = news.ToList();
        BackHost.Content = NewsTiles.BackButton(HubText.Pick(locale, "← Назад", "← Back", "← 返回"), () => BackRequested?.Invoke());
        TitleText.Text = HubText.Pick(locale, "Новости", "News", "新闻");
        EmptyText.Text = HubText.Pick(locale, "Новости пока недоступны", "News is currently unavailable", "新闻暂不可用");
        EmptyText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        FeaturedHost.Content = items.Count > 0 ? NewsTiles.Featured(items[0], locale, () => NewsSelected?.Invoke(items[0])) : null;
        TilesGrid.Children.Clear();
        foreach (var item in items.Skip(1))
        {
            var tile = NewsTiles.Tile(item, locale, () => NewsSelected?.Invoke(item));
            tile.Margin = new Thickness(5, 0, 5, 10);
            TilesGrid.Children.Add(tile);
        }
    }

    internal void ScrollToTop() => Scroll.ScrollToTop();
}
