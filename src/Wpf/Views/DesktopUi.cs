/*
 * Supplies the launcher's shared WPF styling and artwork helpers. Per-game keys map to asset file
 * names, and those names resolve to images in one of three ways: a file under DesignAssets beside
 * the executable, the bundled pack resource, or site content from HubContent. The Transparent and
 * Blank fields are built once, frozen, and handed out whenever loading fails or site art is
 * absent. The builder methods return new, unparented elements for callers to place in their own
 * layouts.
 */
using System; using Hub.Core;
using System.Collections.Generic;
using System.IO;
using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media;
using System.Windows.Media.Imaging; using MediaBrush = System.Windows.Media.Brush;

namespace Hub.Wpf.Views;

internal static class DesktopUi
{
    internal static readonly MediaBrush Lime = Brush("#BCFA06");
    internal static readonly MediaBrush Muted = Brush("#8F949D");
    /// <summary>
    /// Static initializers run in textual order, so this image is ready before Art can return it
    /// from its catch block.
    /// </summary>
    private static readonly BitmapImage Transparent = MakeTransparent();
    internal static readonly ImageSource Blank = MakeBlank();
    /// <summary>
    /// Accepts "#RRGGBB" or "#AARRGGBB" text, and a malformed string throws. Each call returns a
    /// new, unfrozen brush.
    /// </summary>
    internal static MediaBrush Brush(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    internal static BitmapImage Art(string name)
    {
        // An asset on disk beside the installed files wins; otherwise the bundled pack is used,
        // and transparency if reading fails.
        try
        {
            if (ArtFile(name) is { } path)
            {
                // OnLoad decodes the whole file during EndInit, so the file is not held open
                // afterwards. Freezing makes the image immutable and usable from any thread.
                var loaded = new BitmapImage(); loaded.BeginInit(); loaded.CacheOption = BitmapCacheOption.OnLoad;
                loaded.UriSource = new Uri(path, UriKind.Absolute); loaded.EndInit(); loaded.Freeze(); return loaded;
            }
            // The pack image is not frozen, unlike the disk image above.
            return new BitmapImage(new Uri("pack://application:,,,/Hub;component/DesignAssets/" + name, UriKind.Absolute));
        }
        catch (IOException)
        {
            HubLog.Write($"design asset missing: {name}");
            return Transparent;
        }
    }
    // The same asset as a URI, preferring the file on disk over the bundled pack.
    internal static string ArtUri(string name) =>
        ArtFile(name) is { } path ? new Uri(path, UriKind.Absolute).AbsoluteUri : "pack://application:,,,/Hub;component/DesignAssets/" + name;

    /// <summary>
    /// Replacing '/' lets nested names such as "Reborn/background.png" match subfolders on disk. A
    /// path that does not exist yields null, which sends callers to the pack resource.
    /// </summary>
    private static string? ArtFile(string name) =>
        Path.Combine(AppContext.BaseDirectory, "DesignAssets", name.Replace('/', Path.DirectorySeparatorChar)) is { } local && File.Exists(local)
            ? local : null;
    private static BitmapImage MakeTransparent()
    {
        // A 1x1 clear PNG stands in for images that fail to load.
        var bytes = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAACXBIWXMAAAPoAAAD6AG1e1JrAAAADUlEQVQImWNgYGBgAAAABQABh6FO1AAAAABJRU5ErkJggg==");
        // The image reads from an in-memory stream, with the same load-then-freeze steps as a disk
        // asset.
        var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(bytes); image.EndInit(); image.Freeze(); return image;
    }
    /// <summary>
    /// Any key not listed falls to "teaser.png". For example, CardArt("Other") gives teaser.png,
    /// and BackgroundArt("NinjaWars") passes through this switch to give nw-bg.jpg.
    /// </summary>
    internal static string CardArt(string key) => key switch
    {
        "Fenix" => "fenix-bg.jpg",
        "NinjaWars" => "nw-bg.jpg",
        "ChibiReborn" => "Reborn/hero-banner-clean.png",
        _ => "teaser.png"
    };
    internal static string HeroArt(string key) => key switch
    {
        "Fenix" => "fenix-hero.jpg",
        "NinjaWars" => "nw-hero.jpg",
        "ChibiReborn" => "Reborn/hero-banner-clean.png",
        _ => "teaser.png"
    };
    // Reborn has its own background; the other games reuse their card art.
    internal static string BackgroundArt(string key) => key == "ChibiReborn" ? "Reborn/background.png" : CardArt(key);

    private static ImageSource MakeBlank()
    {
        // The two colours blend along a 90-degree gradient, and the brush is frozen so the one
        // instance can be shared.
        var brush = new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#1A1E24"), (Color)ColorConverter.ConvertFromString("#0B0C0F"), 90); brush.Freeze();
        // A 16 by 9 rectangle gives the drawing a 16:9 shape; as a DrawingImage it scales to
        // whatever size the host element gives it.
        var drawing = new GeometryDrawing(brush, null, new RectangleGeometry(new Rect(0, 0, 16, 9))); drawing.Freeze();
        var image = new DrawingImage(drawing); image.Freeze(); return image;
    }
    // A site game's own art, falling back to the gradient; the other games use the bundled art.
    internal static ImageSource CardImage(string key) => HubContent.FromSite(key) ? HubContent.Art(key, "capsule") ?? Blank : Art(CardArt(key));
    internal static ImageSource BackgroundImage(string key) => HubContent.FromSite(key) ? HubContent.Art(key, "background") ?? Blank : Art(BackgroundArt(key));
    /// <summary>
    /// Unlike the card and background lookups, the site branch here adds no Blank fallback.
    /// </summary>
    internal static ImageSource IconImage(string key) => HubContent.FromSite(key) ? HubContent.Art(key, "icon") : Art(key switch
    {
        "Fenix" => "fenix.png", "NinjaWars" => "ninjawars.png", "ChibiReborn" => "Reborn/game-icon.png", _ => "teaser.png"
    });
    /// <summary>
    /// Uniform stretch keeps the icon's aspect ratio inside the square of the given size, 40 by
    /// default.
    /// </summary>
    internal static Image Icon(string key, double size = 40) => Smooth(new Image { Source = IconImage(key), Width = size, Height = size, Stretch = Stretch.Uniform });
    internal static Image Smooth(Image image) { RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality); return image; }

    /// <summary>
    /// A null color means the default light grey foreground. Text always wraps.
    /// </summary>
    internal static TextBlock Text(string text, double size = 14, MediaBrush? color = null, bool bold = false) => new()
    {
        Text = text, FontSize = size, Foreground = color ?? Brush("#D9DCE2"), TextWrapping = TextWrapping.Wrap,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal
    };
    internal static Border Badge(string text, Color color)
    {
        var border = new Border
        {
            Background = Brush("#B3000000"), BorderBrush = new SolidColorBrush(Color.FromArgb(153, color.R, color.G, color.B)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 3, 8, 4), Margin = new Thickness(0, 0, 6, 6)
        };
        border.Child = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(color) };
        return border;
    }
    internal static WrapPanel Badges(IEnumerable<(string Text, Color Color)> badges)
    {
        var panel = new WrapPanel();
        // Badges appear in enumeration order, and the WrapPanel moves them to a new line when the
        // width runs out.
        foreach (var (text, color) in badges) panel.Children.Add(Badge(text, color));
        return panel;
    }
    internal static Border Card(UIElement content, Thickness? padding = null) => new()
    {
        Background = Brush("#14171C"), BorderBrush = Brush("#25282E"), BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12), Padding = padding ?? new Thickness(20), Child = content
    };
    internal static Button Button(string label, Action action, bool primary = false)
    {
        var button = new Button
        {
            Content = label,
            Style = (Style)System.Windows.Application.Current.FindResource(primary ? "HeroPlayButtonStyle" : "AccountMenuItemButtonStyle"),
            Padding = new Thickness(16, 8, 16, 8), MinHeight = 34, FontSize = 13, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center
        };
        button.Click += (_, _) => action();
        return button;
    }
    internal static Grid Heading(string title, string link, Action action)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 16) };
        // The first column takes the remaining width for the title, and the Auto column sizes to
        // the link button at the right edge.
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var heading = Text(title, 20, System.Windows.Media.Brushes.White, true);
        heading.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(heading);
        var linkButton = Button(link, action);
        linkButton.Foreground = Lime;
        Grid.SetColumn(linkButton, 1);
        grid.Children.Add(linkButton);
        return grid;
    }
    // A toggle switch: a black ball on a lime track when on, a light ball on a dark grey track when off.
    internal static Border Switch(bool on, Action<bool> changed)
    {
        var ball = new Border
        {
            Width = 16, Height = 16, CornerRadius = new CornerRadius(8),
            Background = on ? System.Windows.Media.Brushes.Black : Brush("#C9CCD2"),
            HorizontalAlignment = on ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(3)
        };
        var track = new Border
        {
            Width = 40, Height = 22, CornerRadius = new CornerRadius(11),
            Background = on ? Lime : Brush("#3A3F47"),
            Child = ball, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center
        };
        // The handler passes the opposite of the captured on value and never changes the ball or
        // track itself, so the caller must build a new switch to show the new state.
        track.MouseLeftButtonUp += (_, _) => changed(!on);
        return track;
    }
}
