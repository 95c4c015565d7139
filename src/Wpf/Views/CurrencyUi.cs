/*
 * Builds the shared visual pieces of the currency views: frozen brushes and one font, three
 * currency marks, and small factories for styled TextBlocks, separators and icon-with-amount rows.
 * Brush and Shape turn ARGB hex strings into frozen brushes. Shape and Icon place path data on a
 * fixed-unit Canvas that a Viewbox scales to the requested pixel size. Rich joins strings, inlines
 * and elements into one wrapping TextBlock. Each factory returns a new element per call, while the
 * static brushes are shared by everything built here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Hub.Wpf.Views;

/// <summary>Shared chrome for the in-game currencies: palette, brushes, and the cups / hammers marks.</summary>
internal static class CurrencyUi
{
    public static readonly Brush Text = Brush("#FFDCDCDC");
    public static readonly Brush Muted = Brush("#FFA0A0A0");
    public static readonly Brush Lime = Brush("#FFBCFA06");
    public static readonly Brush Warn = Brush("#FFFFB4A1");
    public static readonly Brush Line = Brush("#1AFFFFFF");
    public static readonly FontFamily Font = new("Segoe UI");

    /// <summary>
    /// Freezing makes the brush unmodifiable, so one instance can be shared by many elements and
    /// read from any thread. An unparsable string throws, and for the static fields above that
    /// surfaces as a type initialization failure of the whole class.
    /// </summary>
    public static SolidColorBrush Brush(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>Flat-ruby H-coin, drawn from the site's own icon; the hand-made equivalent stays as a fallback.</summary>
    public static FrameworkElement Gem(double size)
    {
        // A null from TryLoad selects the vector drawing below instead of an image with no source.
        var raster = ResourceImages.TryLoad("icons/h-coin.png");
        if (raster is not null)
        {
            var image = new Image
            {
                Source = raster,
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // HighQuality scaling keeps the raster smooth when it is drawn at a size other than
            // its own pixel size.
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            return image;
        }

        // The fallback is drawn in a 20-unit square: a filled outline plus an unfilled facet path
        // on top. Icon scales it, so at size 40 each unit becomes 2 pixels.
        return Icon(size, 20, Shape("M10,1.5 L17.5,7 10,18.5 2.5,7Z", "#FFBCFA06", "#FF7FAE00", 1.2), Shape("M2.5,7 H17.5 M10,1.5 L7,7 10,18.5 13,7Z", null, "#FF5F8500", 1));
    }

    /// <summary>NinjaWars coupon — a shop ticket, so the mark reads as a ticket on sight.</summary>
    public static FrameworkElement Ticket(double size)
    {
        var divider = Shape("M14,5 V19", null, "#FFB8860B", 1);
        // WPF measures dash lengths in multiples of the stroke thickness, so with thickness 1 this
        // draws 2-unit dashes and 2-unit gaps down the line at x=14.
        divider.StrokeDashArray = new DoubleCollection { 2, 2 };
        return Icon(size, 24,
            Shape("M3,7 A2,2 0 0 1 5,5 H19 A2,2 0 0 1 21,7 V9 A2.5,2.5 0 0 0 21,14 V16 A2,2 0 0 1 19,18 H5 A2,2 0 0 1 3,16 V14 A2.5,2.5 0 0 0 3,9Z", "#FFFFCF5A", "#FFB8860B", 1.2),
            divider);
    }

    /// <summary>CBN gold coin — the exact art of the site currency and the in-game wallet icon.</summary>
    public static FrameworkElement Coin(double size)
    {
        return new Image
        {
            Source = ResourceImages.TryLoad("icons/coin.png"),
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>The wallet mark of <paramref name="projectKey"/> — a coupon for NinjaWars, gold for everything else.</summary>
    public static FrameworkElement GameIcon(string projectKey, double size) =>
        projectKey == "NinjaWars" ? Ticket(size) : Coin(size);

    /// <summary>
    /// Stroke is always set and corners join round. With a null fill the interior stays
    /// transparent, which is how the facet lines and the divider draw as lines only.
    /// </summary>
    private static Path Shape(string data, string? fill, string stroke, double thickness)
    {
        var p = new Path { Data = Geometry.Parse(data), Stroke = Brush(stroke), StrokeThickness = thickness, StrokeLineJoin = PenLineJoin.Round };
        if (fill is not null) p.Fill = Brush(fill);
        return p;
    }

    /// <summary>Scales a square <paramref name="box"/>-unit mark to <paramref name="size"/> pixels.</summary>
    private static FrameworkElement Icon(double size, double box, params Path[] paths)
    {
        // The canvas keeps the path coordinates' own square size, giving the Viewbox a fixed box
        // to scale uniformly to size by size pixels.
        var canvas = new Canvas { Width = box, Height = box };
        foreach (var p in paths) canvas.Children.Add(p);
        return new Viewbox { Width = size, Height = size, Child = canvas, VerticalAlignment = VerticalAlignment.Center };
    }

    public static TextBlock Label(string text) => new()
    {
        Text = text, Foreground = Muted, FontFamily = Font, FontSize = 11, FontWeight = FontWeights.ExtraBold,
    };

    public static TextBlock Fine(string text) => new()
    {
        Text = text, Foreground = Muted, FontFamily = Font, FontSize = 11.5, LineHeight = 17, TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Omitted arguments fall back to 13 points, the shared Text brush and normal weight.
    /// </summary>
    public static TextBlock Plain(string text, double size = 13, Brush? brush = null, FontWeight? weight = null) => new()
    {
        Text = text,
        Foreground = brush ?? Text,
        FontFamily = Font,
        FontSize = size,
        FontWeight = weight ?? FontWeights.Normal,
        VerticalAlignment = VerticalAlignment.Center,
    };

    public static Border Separator() => new() { Height = 1, Background = Line };

    /// <summary>A currency mark with its amount — icon then number, for balance chips and History rows.</summary>
    public static StackPanel IconAmount(FrameworkElement icon, string amount, double size = 15)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The icon's existing Margin is overwritten. Because a WPF element can have only one
        // parent, one icon instance cannot go into two rows.
        icon.Margin = new Thickness(0, 0, 5, 0);
        row.Children.Add(icon);
        row.Children.Add(Plain(amount, size, Brushes.White, FontWeights.Bold));
        return row;
    }

    /// <summary>
    /// Inline-flow text: strings arrive localised, inlines and controls as-is — so `Run`s and `Bold`s keep
    /// flowing inside the sentence instead of starting a new line, which a StackPanel of TextBlocks can't do.
    /// </summary>
    public static TextBlock Rich(double size, Brush brush, params object[] parts)
    {
        // Line height is 1.5 times the font size, e.g. 18 at size 12, leaving room for centred
        // inline controls between wrapped lines.
        var text = new TextBlock
        {
            FontFamily = Font, FontSize = size, Foreground = brush, TextWrapping = TextWrapping.Wrap, LineHeight = size * 1.5,
        };
        foreach (var part in parts)
        {
            // Strings become Runs, inlines are added as they are, and elements are wrapped in a
            // baseline-centred container. A part of any other type is skipped without error.
            if (part is string s) text.Inlines.Add(new Run(s));
            else if (part is Inline inline) text.Inlines.Add(inline);
            else if (part is UIElement element) text.Inlines.Add(new InlineUIContainer(element) { BaselineAlignment = BaselineAlignment.Center });
        }
        return text;
    }

    public static Run Bold(string text) => new(text) { FontWeight = FontWeights.Bold, Foreground = Brushes.White };
}
