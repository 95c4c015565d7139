/*
 * Code-behind for the hero banner: pages push artwork, title, copy and button text through setters
 * that write straight into the named XAML elements. A game theme switches to a second layout,
 * showing the faded artwork layer, hiding the plain backdrop, tint, gradient, action row and
 * metadata, and restyling the tagline. UpdateArtworkLayout runs on every resize and at the end of
 * SetGameTheme; it sizes the bottom gradient, reclips the content to the rounded border and, only
 * under a theme, derives height, fade stops, logo size and title size from the width. _theme and
 * _contentInset carry state between these calls.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Hub.Wpf.Views;

/// <summary>
/// The shared "Featured Game" hero canvas: a backdrop image with a vertical scrim,
/// an EYEBROW / BIG GLOW TITLE stack, and a DESCRIPTION block pinned to the bottom left in
/// heavy display caps. One instance per page; each page supplies its own artwork and copy
/// through <see cref="SetContent"/> / <see cref="SetDescription"/>, and the side pads are
/// supplied by the host through <see cref="SetContentInset"/> so each page keeps its own
/// padding too.
/// </summary>
public partial class HeroBanner : UserControl
{
    /// <summary>
    /// The active game theme, or null when it falls back to the default look. Every theme
    /// renders the same framed canvas; the theme only supplies artwork, accent and type
    /// treatment.
    /// </summary>
    GameTheme? _theme;

    /// <summary>
    /// The default copy block width.
    /// </summary>
    internal const double InfoWidth = 480;

    /// <summary>
    /// Starts at 0 until SetContentInset runs; SetGameTheme reapplies it, so a theme set before any
    /// inset gives a zero left margin.
    /// </summary>
    double _contentInset; // left pad the host asked for, kept across theme changes

    /// <summary>Raised when the Play button is clicked.</summary>
    public event Action? PlayClicked;

    RoutedEventHandler? _secondaryHandler; // current secondary-button handler, replaced on each SetSecondary

    /// <summary>Creates an empty banner; callers must set artwork and copy.</summary>
    public HeroBanner()
    {
        InitializeComponent();

        // Every size-dependent value is derived from ActualWidth and ActualHeight, so it must be
        // recomputed on each resize.
        SizeChanged += (_, _) => UpdateArtworkLayout();
    }

    /// <summary>Sets the artwork, title and play-button label for this page.</summary>
    public void SetContent(ImageSource backgroundImage, string title, string playButtonText)
    {
        BackgroundImageBrush.ImageSource = backgroundImage;
        TitleText.Text = title;
        PlayButton.Content = playButtonText;
        // Clears any status left over from the previous page's content.
        StatusText.Text = "";
    }

    void UpdateArtworkLayout()
    {
        // The bottom gradient covers the lower half, e.g. a 400 px banner gets a 200 px gradient.
        GradientOverlay.Height = Math.Max(0, ActualHeight / 2);
        UpdateRoundedClip();

        var theme = _theme;
        // Without a theme the host keeps control of Height, and the fade stops and logo size are
        // left alone.
        if (theme is null) return;

        // Size the hero from the artwork's aspect ratio.
        double heroWidth = ActualWidth > 0 ? ActualWidth : 1120;
        // Example: width 1120 and ArtRatio 2 give 560; width 2000 and ratio 1.5 give 1333, clamped
        // to 760.
        double artHeight = Math.Clamp(heroWidth / theme.ArtRatio, 300, 760);
        // Height is only written when unset or off by more than half a pixel, so sub-pixel
        // differences don't start another layout pass and SizeChanged.
        if (double.IsNaN(Height) || Math.Abs(Height - artHeight) > 0.5)
            Height = artHeight;

        if (theme.RevealAt > 0)
        {
            // UniformToFill with AlignmentX Right crops on the left, so when the clamped height
            // forces the art wider than the banner, its left edge sits at heroWidth -
            // textureWidth.
            double textureWidth = Math.Max(heroWidth, artHeight * theme.ArtRatio);
            // Maps RevealAt from a fraction of the texture to a fraction of the banner. Example:
            // width 1000, ArtRatio 4 gives height 300 and texture 1200; RevealAt 0.5 gives (1000 -
            // 1200 + 600) / 1000 = 0.4.
            double splitX = (heroWidth - textureWidth + theme.RevealAt * textureWidth) / heroWidth;
            // The fade runs from transparent at the start stop to opaque at the end stop;
            // continuing the example, start = 0.4 - 0.156 = 0.244 and end = 0.4 + 0.06 = 0.46.
            ArtFadeStart.Offset = Math.Clamp(splitX - 0.13 * textureWidth / heroWidth, 0, 0.90);
            // Capping the start at 0.90 keeps the lower bound at most 0.91, below the 0.92
            // maximum, which Math.Clamp requires.
            ArtFadeEnd.Offset = Math.Clamp(splitX + 0.05 * textureWidth / heroWidth,
                                           ArtFadeStart.Offset + 0.01, 0.92);
        }
        else
        {
            // A step at 0.001 leaves the artwork fully opaque from the left edge.
            ArtFadeStart.Offset = 0;
            ArtFadeEnd.Offset = 0.001;
        }
        // The logo takes 30% of the width, capped at 520, e.g. 336 px at 1120.
        BrandLogo.Width = Math.Min(520, heroWidth * 0.30);
        // LogoAspect is used as height per unit of width.
        BrandLogo.Height = BrandLogo.Width * theme.LogoAspect;
        // The title font is 4% of the width, e.g. 44.8 at 1120, kept within 34 to 56.
        TitleText.FontSize = Math.Clamp(heroWidth * 0.04, 34, 56);
    }

    void UpdateRoundedClip()
    {
        // The left border thickness serves as the inset on all sides.
        double inset = HeroSurface.BorderThickness.Left;
        double innerWidth = HeroSurface.ActualWidth - 2 * inset;
        double innerHeight = HeroSurface.ActualHeight - 2 * inset;
        // Before the first layout pass the sizes are 0, so no clip is set.
        if (innerWidth <= 0 || innerHeight <= 0)
            return;

        // Keep AA on the visible stroke while clipping the artwork so its edge follows the
        // curve instead of sticking past it.
        double innerRadius = Math.Max(0, HeroSurface.CornerRadius.TopLeft - inset);
        // With the default 12 px radius and 1 px border the clip radius is 11; a theme sets
        // CornerRadius to 0, so the clip becomes square.
        HeroContent.Clip = new RectangleGeometry(new Rect(0, 0, innerWidth, innerHeight),
                                                 innerRadius, innerRadius);
    }

    /// <summary>
    /// Themed hero: artwork, logo (or eyebrow + title) and an upper-case tagline with an
    /// accent rule. The action row and metadata line are hidden, so every theme reads as one
    /// framed hero.
    /// </summary>
    internal void SetGameTheme(GameTheme t, string tagline)
    {
        // Set first so that UpdateArtworkLayout at the end and later SetStatus calls see the
        // theme.
        _theme = t;

        ArtBrush.ImageSource = t.HeroImage;
        RebornArt.Visibility = Visibility.Visible;
        LeftScrim.Visibility = t.LeftScrim ? Visibility.Visible : Visibility.Collapsed;
        BackgroundRectangle.Visibility = TintOverlay.Visibility = GradientOverlay.Visibility = Visibility.Collapsed;
        HeroSurface.Background = System.Windows.Media.Brushes.Transparent;
        HeroSurface.CornerRadius = new CornerRadius(0);

        ContentStack.Margin = new Thickness(_contentInset, 20, 0, 0);
        bool hasLogo = t.LogoImage is not null;
        BrandLogo.Visibility = hasLogo ? Visibility.Visible : Visibility.Collapsed;
        // Without a logo the old Source is kept but hidden.
        if (hasLogo) BrandLogo.Source = t.LogoImage;
        BrandLogo.Margin = new Thickness(-4, 0, 0, 10);
        TitleText.Visibility = EyebrowText.Visibility = hasLogo ? Visibility.Collapsed : Visibility.Visible;
        EyebrowText.Foreground = t.AccentBrush;
        EyebrowText.Margin = new Thickness(2, 0, 0, 6);
        TitleText.Margin = new Thickness(0, 0, 0, 18);
        TitleText.Effect = new DropShadowEffect { Color = System.Windows.Media.Colors.Black, BlurRadius = 18, ShadowDepth = 0, Opacity = 0.8 };
        // Removes the 480 width set in XAML so the copy block sizes to its content.
        InfoPanel.ClearValue(WidthProperty);
        InfoPanel.Padding = new Thickness(0);
        InfoPanel.Background = System.Windows.Media.Brushes.Transparent;
        InfoPanel.BorderThickness = new Thickness(0);
        // With the action row collapsed, the Play and secondary buttons can't be clicked under a
        // theme.
        ActionsRow.Visibility = Visibility.Collapsed;
        MetadataText.Visibility = Visibility.Collapsed;

        // The tagline argument is shown upper-cased; SetDescription later writes its text
        // unchanged.
        DescriptionText.Text = tagline.ToUpper(CultureInfo.CurrentCulture);
        bool uiFontTagline = GameTheme.NeedsUiFont(tagline);
        DescriptionText.FontFamily = uiFontTagline ? GameTheme.UiFont : GameTheme.DisplayFont;
        DescriptionText.FontStyle = FontStyles.Normal;
        // Bold applies to UI-font taglines and to any tagline containing a character in the U+3400
        // to U+9FFF CJK ideograph range.
        DescriptionText.FontWeight = uiFontTagline || tagline.Any(c => c is >= '\u3400' and <= '\u9FFF')
            ? FontWeights.Bold : FontWeights.Normal;
        DescriptionText.FontSize = 24;
        DescriptionText.LineHeight = 30;
        DescriptionText.Foreground = t.TaglineBrush;
        DescriptionText.MaxWidth = 860; // one or two lines
        DescriptionText.Margin = new Thickness(0, 0, 0, 98); // clear of the caption tile + edge
        DescriptionText.Effect = new DropShadowEffect { Color = t.Accent, BlurRadius = 18, ShadowDepth = 0, Opacity = 0.55 };
        TaglineRow.Effect = new DropShadowEffect {
            Color = System.Windows.Media.Colors.Black, BlurRadius = 8, ShadowDepth = 2,
            Direction = 270, Opacity = 0.95 };
        TaglineRule.Visibility = Visibility.Visible;
        TaglineRule.Background = t.AccentBrush;
        TaglineRule.Margin = new Thickness(2, 13, 14, 0);
        TaglineRule.Effect = new DropShadowEffect { Color = t.Accent, BlurRadius = 10, ShadowDepth = 0, Opacity = 0.9 };

        // Resets the top and right stops so the artwork is fully opaque at those edges.
        ArtFadeTop.Offset = 0;
        ArtFadeRight.Offset = 1;
        // Runs the layout now rather than waiting for the next resize.
        UpdateArtworkLayout();
    }

    /// <summary>
    /// Sets the left inset of the text column so it lines up with the caller's headings. The
    /// banner spans edge to edge of the page; only its content is kept clear of the host's
    /// side gutter.
    /// </summary>
    internal void SetContentInset(double left)
    {
        // Never below 16, the margin the XAML starts with.
        _contentInset = Math.Max(16, left);
        ContentStack.Margin = new Thickness(_contentInset, 20, 0, 0);
    }

    /// <summary>
    /// Sets the metadata line, optionally led by a coloured status dot; the line is hidden
    /// when the text is empty.
    /// </summary>
    internal void SetMetadata(string text, System.Windows.Media.Brush? dot = null)
    {
        // Clearing first keeps repeated calls from stacking dots and runs.
        MetadataText.Inlines.Clear();
        // The dot is only added for non-empty text; empty text collapses the whole line anyway.
        if (dot is not null && text != "")
        {
            MetadataText.Inlines.Add(new InlineUIContainer(
                new Ellipse { Width = 8, Height = 8, Fill = dot, Margin = new Thickness(0, 0, 8, 1) })
            { BaselineAlignment = BaselineAlignment.Center });
        }
        MetadataText.Inlines.Add(new Run(text));
        MetadataText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Replaces the hero description text.</summary>
    public void SetDescription(string text)
    {
        DescriptionText.Text = text;
    }

    /// <summary>Replaces the hero eyebrow text.</summary>
    public void SetEyebrow(string text)
    {
        EyebrowText.Text = text;
    }

    /// <summary>
    /// Shows a secondary button beside the Play action, wired to the given callback the same
    /// way PlayClicked wires the main action.
    /// </summary>
    internal void SetSecondary(string text, Action action)
    {
        SecondaryButton.Content = text;
        SecondaryButton.Visibility = Visibility.Visible;
        if (_secondaryHandler is not null) SecondaryButton.Click -= _secondaryHandler;
        _secondaryHandler = (_, _) => action();
        SecondaryButton.Click += _secondaryHandler;
    }

    /// <summary>Loads a remote image into the hero's backdrop, or keeps the current
    /// backdrop if there's no image or it can't be loaded.</summary>
    internal async void SetRemoteImage(string? url)
    {
        // Under a theme BackgroundRectangle is collapsed, so a loaded image is stored on the brush
        // but not shown.
        var image = await RemoteImages.LoadAsync(url, 0, 5 * 1024 * 1024);
        if (image is not null) BackgroundImageBrush.ImageSource = image;
    }

    /// <summary>Enables or disables the Play button.</summary>
    public void SetPlayEnabled(bool enabled) => PlayButton.IsEnabled = enabled;

    /// <summary>Replaces the Play button's text.</summary>
    public void SetPlayText(string text) => PlayButton.Content = text;

    /// <summary>Replaces the small status line below the Play button.</summary>
    public void SetStatus(string text)
    {
        // The text is always stored; visibility is only managed under a theme, and in the default
        // look the line stays visible even when empty.
        StatusText.Text = text;
        // A themed hero shows its status line only when there is something to report.
        if (_theme is not null)
            StatusText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// With no subscribers a click does nothing.
    /// </summary>
    void PlayButton_Click(object sender, RoutedEventArgs e) => PlayClicked?.Invoke();
}
