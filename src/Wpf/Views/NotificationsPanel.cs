/*
 * Rebuilds the notification dropdown inside a given panel: a title, then either an empty-list note
 * or a scrollable column of clickable notification buttons, then a footer with a version label and
 * an About button. Fill clears the panel and calls Item for each notification. Both build their
 * text through the Text helper and share the frozen brushes and font. Clicks are passed back
 * through the open and about callbacks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Hub.Wpf.Views;

/// Содержимое панели колокольчика.
internal static class NotificationsPanel
{
    private const double ItemTextWidth = 290d;

    /// <summary>
    /// Frozen once at type load and shared by every element built here; a frozen brush can't be
    /// changed afterwards.
    /// </summary>
    private static readonly Brush Primary = Freeze("#FFDCDCDC");
    private static readonly Brush Secondary = Freeze("#FFA0A0A0");
    private static readonly Brush Lime = Freeze("#FFBCFA06");
    private static readonly Brush Line = Freeze("#1FFFFFFF");
    private static readonly Brush NewBackground = Freeze("#14BCFA06");
    private static readonly FontFamily Font = new("Segoe UI");

    /// <summary>
    /// The l callback is given the Russian, English and Chinese variants of each label; highlighted
    /// holds the keys of notifications drawn as new.
    /// </summary>
    public static void Fill(
        Panel body,
        IReadOnlyList<HubNotification> items,
        ISet<string> highlighted,
        string locale,
        Func<string, string, string, string> l,
        Action<HubNotification> open,
        Action about)
    {
        // Clearing first lets repeated calls rebuild the panel instead of appending a second copy.
        body.Children.Clear();
        body.Children.Add(Text(l("Уведомления", "Notifications", "通知"),
            13, Primary, FontWeights.Bold, new(12, 8, 12, 8)));
        body.Children.Add(Separator());

        if (items.Count == 0)
        {
            body.Children.Add(Text(l(
                "Пока уведомлений нет.",
                "No notifications yet.",
                "暂无通知。"),
                12, Secondary, FontWeights.Normal, new(12, 16, 12, 16)));
        }
        else
        {
            var list = new StackPanel();
            // An item is drawn as new when its Key is in highlighted.
            foreach (var n in items)
                list.Children.Add(Item(n, highlighted.Contains(n.Key), locale, open));
            // Capped at 400 high so a long list scrolls; horizontal scrolling is disabled so items
            // keep the dropdown's width.
            body.Children.Add(new ScrollViewer
            {
                Content = list,
                MaxHeight = 400,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Margin = new(0, 4, 0, 4),
            });
        }

        body.Children.Add(Separator());
        var footer = new DockPanel { Margin = new(0, 4, 0, 0) };
        var version = Text("v" + HubVersion.Current, 11, Secondary, FontWeights.Normal, new(0, 0, 12, 0));
        version.VerticalAlignment = VerticalAlignment.Center;
        // The version is docked right and added first, so the About button, added last, fills the
        // remaining width.
        DockPanel.SetDock(version, Dock.Right);
        footer.Children.Add(version);
        var aboutButton = new Button
        {
            Content = l("О приложении", "About", "关于"),
            Style = MenuItemStyle,
        };
        aboutButton.Click += (_, _) => about();
        footer.Children.Add(aboutButton);
        body.Children.Add(footer);
    }

    private static Button Item(HubNotification n, bool isNew, string locale, Action<HubNotification> open)
    {
        var line1 = new StackPanel { Orientation = Orientation.Horizontal };
        // Tag text is black for patch review and patch comment kinds and white for all others.
        bool darkTagText = n.Kind is HubNotificationKind.PatchReview or HubNotificationKind.PatchComment;
        line1.Children.Add(new Border
        {
            Background = Freeze(n.TagColor),
            CornerRadius = new(3),
            Padding = new(5, 1, 5, 2),
            Child = Text(n.Tag, 9.5,
                darkTagText ? Brushes.Black : Brushes.White, FontWeights.Bold, new(0)),
        });
        // The age label is left out entirely when FormatTime returns an empty string.
        var ago = n.FormatTime(locale);
        if (ago != "")
        {
            var agoText = Text(ago, 10.5, Secondary, FontWeights.Normal, new(8, 0, 0, 0));
            agoText.VerticalAlignment = VerticalAlignment.Center;
            line1.Children.Add(agoText);
        }

        var col = new StackPanel();
        col.Children.Add(line1);
        col.Children.Add(new TextBlock
        {
            Text = n.Title,
            FontFamily = Font,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 5, 0, 0),
        });
        if (n.Text != "")
        {
            // The text wraps but is capped at 30 high, so longer text is cut with an ellipsis.
            var sub = Text(n.Text, 11, Secondary, FontWeights.Normal, new(0, 2, 0, 0));
            sub.TextTrimming = TextTrimming.CharacterEllipsis;
            sub.MaxHeight = 30;
            col.Children.Add(sub);
        }

        // Column 0 holds the text and stretches; column 1 sizes to the new-item dot and stays
        // empty otherwise.
        var content = new Grid { Width = ItemTextWidth };
        content.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        content.Children.Add(col);
        if (isNew)
        {
            var dot = new Ellipse { Width = 7, Height = 7, Fill = Lime,
                VerticalAlignment = VerticalAlignment.Top, Margin = new(10, 5, 0, 0) };
            Grid.SetColumn(dot, 1);
            content.Children.Add(dot);
        }

        var button = new Button
        {
            Content = content,
            Style = MenuItemStyle,
        };
        button.Padding = new(12, 9, 12, 9);
        button.Background = isNew ? NewBackground : Brushes.Transparent;
        button.Click += (_, _) => open(n);
        return button;
    }

    /// <summary>
    /// Looked up on every access; FindResource throws if the application resources lack this key.
    /// </summary>
    private static Style MenuItemStyle =>
        (Style)Application.Current.FindResource("AccountMenuItemButtonStyle");

    private static TextBlock Text(string text, double size, Brush brush,
        FontWeight weight, Thickness margin) => new()
        {
            Text = text,
            FontFamily = Font,
            FontSize = size,
            Foreground = brush,
            FontWeight = weight,
            TextWrapping = TextWrapping.Wrap,
            Margin = margin,
        };

    private static Border Separator() => new()
    {
        Height = 1,
        Background = Line,
        Margin = new(6, 0, 6, 0),
    };

    /// <summary>
    /// Parses a color string and freezes the brush; Item also calls it with TagColor, so an
    /// unparsable tag color throws.
    /// </summary>
    private static SolidColorBrush Freeze(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}
