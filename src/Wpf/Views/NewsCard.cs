/*
 * One card of the news or events list: the item's cover, tag, date, title and summary, built by
 * NewsTiles. A click raises ItemClicked with the item.
 */
using System.Windows;
using System.Windows.Controls;

namespace Hub.Wpf.Views;

internal sealed class NewsCard : UserControl
{
    public event Action<NewsItem>? ItemClicked;

    public void SetContent(NewsItem item)
    {
        var tile = NewsTiles.Tile(item, ProjectDisplayInfo.Locale, () => ItemClicked?.Invoke(item));
        tile.Margin = new Thickness(0, 0, 0, 12);
        Content = tile;
    }
}
