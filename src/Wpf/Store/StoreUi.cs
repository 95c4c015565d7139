/*
 * Shared drawing of the store and the inventory: the palette, text blocks, price coins, the square
 * item slot (glow, rarity frame, picture) and the item tooltip with its description and stats.
 * Pictures are remote images; a slot without one keeps its empty glow.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Hub.Wpf.Views;
using Image = System.Windows.Controls.Image;

namespace Hub.Wpf.Store;

internal static class StoreUi
{
    public static readonly Color Lime = Color.FromRgb(0xBC, 0xFA, 0x06);
    public static readonly Color Muted = Color.FromRgb(0x8F, 0x94, 0x9D);

    public static SolidColorBrush Brush(Color c, byte alpha = 255)
    {
        var brush = new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
        brush.Freeze();
        return brush;
    }

    /// <summary>A wrapping text block; <paramref name="margin"/> is the space above it.</summary>
    public static TextBlock Text(string text, double size, Brush brush, bool bold = false, double margin = 0) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = brush,
        FontFamily = CurrencyUi.Font,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, margin, 0, 0),
    };

    /// <summary>Digits in groups of three.</summary>
    public static string Num(long n) => HubCurrencyState.Format(n);

    /// <summary>The mark of a store currency: gold, silver, or the shared H-coin for any other code.</summary>
    public static FrameworkElement Coin(string currency, double size) => currency switch
    {
        "gold" => CurrencyUi.Coin(size),
        "silver" => SilverCoin(size),
        _ => CurrencyUi.Gem(size),
    };

    /// <summary>The portal's silver: a grey coin with a rim.</summary>
    public static FrameworkElement SilverCoin(double size) => new Grid
    {
        Width = size,
        Height = size,
        VerticalAlignment = VerticalAlignment.Center,
        Children =
        {
            new System.Windows.Shapes.Ellipse
            {
                Fill = new LinearGradientBrush(Color.FromRgb(0xF2, 0xF4, 0xF7), Color.FromRgb(0x9A, 0xA1, 0xAB), 45),
                Stroke = Brush(Color.FromRgb(0x6E, 0x75, 0x80)),
                StrokeThickness = Math.Max(1, size / 12),
            },
            new System.Windows.Shapes.Ellipse
            {
                Margin = new Thickness(size / 4),
                Stroke = Brush(Color.FromRgb(0x80, 0x87, 0x92)),
                StrokeThickness = Math.Max(0.8, size / 18),
            },
        },
    };

    /// <summary>The colour of an item's rarity frame; null for an item without one.</summary>
    public static Color? FrameColor(int? frame) => frame switch
    {
        1 => Color.FromRgb(0x7E, 0xD3, 0x21),
        2 => Color.FromRgb(0x3C, 0x9B, 0xFF),
        3 => Color.FromRgb(0xB0, 0x78, 0xFF),
        4 => Color.FromRgb(0xFF, 0xA2, 0x2B),
        5 => Color.FromRgb(0xFF, 0x4D, 0x4D),
        _ => null,
    };

    /// <summary>
    /// A square slot of <paramref name="size"/> with a glow of <paramref name="glow"/> (its
    /// strength scaled by <paramref name="ghost"/>), a rim of <paramref name="rim"/> in the frame's
    /// colour, and the picture (else the icon) inset by <paramref name="pad"/>. The child is a Grid
    /// that callers lay badges over. A tooltip source lights its rim on hover.
    /// </summary>
    public static Border Slot(string? icon, string? picture, int? frame, Color glow, double size,
        double pad, double rim, double ghost, bool tipSource)
    {
        var strength = (byte)Math.Clamp(glow.A * ghost, 0, 255);
        var grid = new Grid
        {
            Background = new RadialGradientBrush(Color.FromArgb(strength, glow.R, glow.G, glow.B), Color.FromArgb(0, glow.R, glow.G, glow.B)),
        };
        var image = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(pad) };
        RemoteImages.Into(image, string.IsNullOrWhiteSpace(picture) ? icon : picture, (int)size * 2, 2 * 1024 * 1024);
        grid.Children.Add(image);

        var rimBrush = Brush(FrameColor(frame) ?? Colors.White, FrameColor(frame) is null ? (byte)0x24 : (byte)0xCC);
        var slot = new Border
        {
            Height = size,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(rim),
            BorderBrush = rimBrush,
            Background = Brush(Color.FromRgb(0x12, 0x16, 0x1D)),
            ClipToBounds = true,
            Child = grid,
        };
        if (tipSource)
        {
            slot.MouseEnter += (_, _) => slot.BorderBrush = Brush(Lime, 0xCC);
            slot.MouseLeave += (_, _) => slot.BorderBrush = rimBrush;
        }
        return slot;
    }

    /// <summary>The tooltip of an item: its name in the frame's colour, description and stats.</summary>
    public static ToolTip ItemToolTip(string name, int? frame, ItemTip? tip, string? icon,
        Func<string, string, string, string> L)
    {
        var panel = new StackPanel { MaxWidth = 320 };
        panel.Children.Add(Text(name, 14, FrameColor(frame) is { } c ? Brush(c) : Brushes.White, true));
        if (tip?.Type == "AvatarItem")
            panel.Children.Add(Text(L("Предмет образа", "Avatar item", "外观物品"), 11.5, Brush(Muted), margin: 2));
        if (!string.IsNullOrWhiteSpace(tip?.Description))
            panel.Children.Add(Text(tip.Description, 12.5, Brush(Color.FromRgb(0xDC, 0xDC, 0xDC)), margin: 6));
        if (tip?.Stats is { } s)
        {
            void Stat(string label, double value, double up)
            {
                if (value == 0 && up == 0) return;
                var line = label + ": " + value.ToString("0.##", CultureInfo.InvariantCulture)
                    + (up != 0 ? " (+" + up.ToString("0.##", CultureInfo.InvariantCulture) + L(" за уровень)", " per level)", " 每级)") : "");
                panel.Children.Add(Text(line, 12, Brush(Lime), margin: 2));
            }
            Stat(L("Сила", "Strength", "力量"), s.Strength, s.StrengthUp);
            Stat(L("Ловкость", "Agility", "敏捷"), s.Agility, s.AgilityUp);
            Stat(L("Выносливость", "Stamina", "耐力"), s.Stamina, s.StaminaUp);
            if (s.MaxLevel > 0)
                panel.Children.Add(Text(L("Макс. уровень: ", "Max level: ", "最高等级：") + s.MaxLevel, 11.5, Brush(Muted), margin: 4));
        }
        return new ToolTip
        {
            Content = panel,
            Background = Brush(Color.FromRgb(0x14, 0x18, 0x20)),
            BorderBrush = Brush(Colors.White, 0x30),
            Padding = new Thickness(12, 10, 12, 10),
        };
    }

    /// <summary>Builds the tooltip only when it is first about to show.</summary>
    public static void AttachToolTip(FrameworkElement target, Func<ToolTip> make)
    {
        target.ToolTip = "";
        target.ToolTipOpening += (_, _) =>
        {
            if (target.ToolTip is not ToolTip) target.ToolTip = make();
        };
    }
}
