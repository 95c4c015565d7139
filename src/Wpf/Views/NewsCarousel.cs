/*
 * The carousel above the news or events list: one item at a time over its cover, with dots to pick
 * another, turning to the next item every few seconds. A click raises ItemClicked with the item.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Image = System.Windows.Controls.Image;

namespace Hub.Wpf.Views;

internal sealed class NewsCarousel : UserControl
{
    private const int MaxItems = 5;
    private readonly Grid _root = new() { ClipToBounds = true, Cursor = Cursors.Hand };
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(7) };
    private List<NewsItem> _items = [];
    private int _index;

    public event Action<NewsItem>? ItemClicked;

    public NewsCarousel()
    {
        Content = new Border { CornerRadius = new CornerRadius(14), Background = DesktopUi.Brush("#0E1218"), Child = _root };
        _root.MouseLeftButtonUp += (_, _) =>
        {
            if (_index < _items.Count) ItemClicked?.Invoke(_items[_index]);
        };
        _timer.Tick += (_, _) => Show((_index + 1) % Math.Max(1, _items.Count));
        Unloaded += (_, _) => _timer.Stop();
        Loaded += (_, _) => { if (_items.Count > 1) _timer.Start(); };
    }

    public void SetItems(List<NewsItem> items)
    {
        _items = items.Take(MaxItems).ToList();
        _timer.Stop();
        Show(0);
        if (_items.Count > 1 && IsLoaded) _timer.Start();
    }

    private void Show(int index)
    {
        _index = index;
        _root.Children.Clear();
        if (_index >= _items.Count) return;
        var item = _items[_index];
        var image = new Image { Stretch = Stretch.UniformToFill };
        RemoteImages.Into(image, item.ImageUrl, 1100, 5242880);
        _root.Children.Add(image);
        _root.Children.Add(new Border
        {
            Background = new LinearGradientBrush(Colors.Transparent, Color.FromArgb(0xE6, 0x0B, 0x0E, 0x13), 90),
        });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(28, 0, 28, 24) };
        if (!string.IsNullOrWhiteSpace(item.Tag))
            text.Children.Add(DesktopUi.Badge(item.Tag, NewsTiles.TagColor(item)));
        var title = DesktopUi.Text(item.Title, 24, Brushes.White, true);
        title.Margin = new Thickness(0, 10, 0, 0);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(title);
        var date = DesktopUi.Text(item.Date, 13, DesktopUi.Muted, false);
        date.Margin = new Thickness(0, 6, 0, 0);
        text.Children.Add(date);
        _root.Children.Add(text);

        var dots = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 24, 28),
        };
        for (var i = 0; i < _items.Count && _items.Count > 1; i++)
        {
            var target = i;
            var dot = new Border
            {
                Width = i == _index ? 22 : 8, Height = 8, CornerRadius = new CornerRadius(4), Margin = new Thickness(4, 0, 0, 0),
                Background = i == _index ? DesktopUi.Lime : DesktopUi.Brush("#66FFFFFF"),
            };
            dot.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                _timer.Stop();
                Show(target);
                _timer.Start();
            };
            dots.Children.Add(dot);
        }
        _root.Children.Add(dots);
    }
}
