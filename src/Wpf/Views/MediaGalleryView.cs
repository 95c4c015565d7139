/*
 * Shows a list of media items in a 16:9 stage with a thumbnail strip underneath, and routes every
 * choice through Select, which drives one shared MediaStage and highlights the matching thumbnail.
 * When the stage asks for fullscreen, the gallery reads the current position and play state, stops
 * its own player and opens a MediaLightbox window that has its own stage. When that window closes,
 * its final index, position and play state are passed back through Select. The lightbox handles
 * the arrow keys, Escape and Space, and wraps navigation around the same list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Hub.Wpf.Views;

/// <summary>
/// Embedded media browser: shared stage + thumbnail strip, fullscreen lightbox.
/// Holds at most one player alive.
/// </summary>
internal sealed class MediaGalleryView : UserControl
{
    /// <summary>
    /// Thumbnail cell size, close to the viewer's 16:9 ratio (150 × 9 / 16 ≈ 84).
    /// </summary>
    private const double ThumbWidth = 150, ThumbHeight = 84;

    private readonly Brush _accent;
    private readonly Border _viewer;
    private readonly MediaStage _stage;
    private readonly ScrollViewer _strip;
    private readonly StackPanel _thumbs = new() { Orientation = Orientation.Horizontal };
    private readonly Grid _stripHost;
    private readonly Border _left, _right;
    private List<GameMediaItem> _items = [];
    /// <summary>
    /// Stays -1 while nothing is shown. SetItems resets it, Select sets it, and OpenFullscreen does
    /// nothing while it is -1.
    /// </summary>
    private int _selected = -1;

    internal string EmptyText { get; set; } = "";

    internal MediaGalleryView(Brush accent)
    {
        _accent = accent;
        _stage = new MediaStage(accent, false);
        _stage.FullscreenRequested += OpenFullscreen;

        _viewer = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderBrush = DesktopUi.Brush("#4068D7EB"),
            BorderThickness = new Thickness(1),
            Child = _stage,
            ClipToBounds = true
        };
        // viewer always 16:9
        _viewer.SizeChanged += (_, _) =>
        {
            // Height follows width, e.g. a width of 800 gives a height of 450.
            var h = System.Math.Round(_viewer.ActualWidth * 9 / 16);
            // Height is written only when it differs by more than half a pixel, so the SizeChanged
            // raised by that write finds nothing to change and does not write again.
            if (double.IsNaN(_viewer.Height) || System.Math.Abs(_viewer.Height - h) > .5) _viewer.Height = h;
            // The clip is inset by the 1-pixel border on each side and uses a radius one less than
            // the border's 12, so the stage stays inside the rounded frame; at 800 × 450 the clip
            // is 798 × 448.
            _stage.Clip = new RectangleGeometry(
                new System.Windows.Rect(0, 0, System.Math.Max(0, _viewer.ActualWidth - 2), System.Math.Max(0, h - 2)), 11, 11);
        };

        // The -5 side margins cancel the 5-pixel outer margins of the first and last thumbnails,
        // so the strip lines up with the viewer's edges.
        _strip = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _thumbs,
            Margin = new Thickness(-5, 0, -5, 0),
            CanContentScroll = false // pixels, not whole thumbnails
        };
        _strip.PreviewMouseWheel += (_, e) =>
        {
            // When nothing can scroll, the wheel event is left unhandled and reaches the parent.
            if (_strip.ScrollableWidth <= 0) return;
            // The vertical wheel delta moves the strip sideways; wheeling down (negative delta)
            // moves right. The offset is clamped to the scrollable range.
            _strip.ScrollToHorizontalOffset(System.Math.Clamp(_strip.HorizontalOffset - e.Delta, 0, _strip.ScrollableWidth));
            e.Handled = true;
        };
        // The arrow buttons are recomputed after every scroll, whether it came from the wheel, an
        // arrow or BringIntoView.
        _strip.ScrollChanged += (_, _) => UpdateArrows();

        _left = StripArrow("\uE76B", -1, HorizontalAlignment.Left);
        _right = StripArrow("\uE76C", 1, HorizontalAlignment.Right);
        _stripHost = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        _stripHost.Children.Add(_strip);
        _stripHost.Children.Add(_left);
        _stripHost.Children.Add(_right);

        Content = new StackPanel { Children = { _viewer, _stripHost } };
        // With the starting empty list, this collapses the strip until items arrive.
        Render();
    }

    internal string FailedText { get => _stage.FailedText; set => _stage.FailedText = value; }
    internal string Locale { get => _stage.Locale; set => _stage.Locale = value; }

    internal void SetItems(IEnumerable<GameMediaItem> items)
    {
        // The input is materialized once because it is compared and then stored.
        var list = items.ToList();
        // The same URLs in the same order keep the current selection and playback, so refreshing
        // with unchanged items does not restart a video; only an empty list shows its text again.
        if (list.Select(i => i.Url).SequenceEqual(_items.Select(i => i.Url)))
        {
            if (_items.Count == 0) _stage.ShowEmpty(EmptyText);
            return;
        }
        _items = list;
        // Reset before Render so Highlight marks no thumbnail, then Select(0) shows the first
        // item.
        _selected = -1;
        Render();
        if (_items.Count > 0) Select(0);
        else _stage.ShowEmpty(EmptyText);
    }

    internal void Pause() => _stage.Pause();

    private void Render()
    {
        _thumbs.Children.Clear();
        _stripHost.Visibility = _items.Count > 1 ? Visibility.Visible : Visibility.Collapsed; // a single item gets no strip
        for (var i = 0; i < _items.Count; i++)
        {
            var item = _items[i];
            var grid = new Grid { Width = ThumbWidth, Height = ThumbHeight, Background = DesktopUi.Brush("#0A1B2C") };
            // An explicit Thumb wins. Otherwise an image uses its own URL, and a video gets no
            // picture, only the play triangle.
            var thumbSource = !string.IsNullOrWhiteSpace(item.Thumb) ? item.Thumb : item.IsVideo ? "" : item.Url;
            if (thumbSource != "")
            {
                var img = new Image { Stretch = Stretch.UniformToFill };
                LoadThumb(img, thumbSource);
                grid.Children.Add(img);
            }
            if (item.IsVideo)
            {
                grid.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse("M0,0 L14,8 L0,16 Z"), Fill = Brushes.White, Opacity = .9,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                });
            }
            var thumb = new Border
            {
                Child = grid,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(2),
                Margin = new Thickness(5, 0, 5, 0),
                BorderBrush = DesktopUi.Brush("#2068D7EB"),
                Cursor = Cursors.Hand,
                ClipToBounds = true,
                ToolTip = string.IsNullOrWhiteSpace(item.Title) ? null : item.Title
            };
            // The for-loop variable is shared across iterations, so without this copy every
            // handler would see the final value _items.Count and Select would ignore it.
            var index = i;
            thumb.MouseLeftButtonUp += (_, _) => Select(index);
            _thumbs.Children.Add(thumb);
        }
        Highlight();
        // ScrollableWidth is only known after layout, so the arrows are updated at Loaded
        // priority, once the new thumbnails are measured.
        Dispatcher.BeginInvoke(UpdateArrows, DispatcherPriority.Loaded);
    }

    private void Select(int index, TimeSpan? startAt = null, bool autoplay = false)
    {
        // Out-of-range indexes are ignored and leave the current item showing.
        if (index < 0 || index >= _items.Count) return;
        _selected = index;
        _stage.Show(_items[index], startAt, autoplay);
        Highlight();
        // Scrolls the strip so the chosen thumbnail is visible.
        if (_thumbs.Children[index] is FrameworkElement thumb) thumb.BringIntoView();
    }

    private void Highlight()
    {
        for (var i = 0; i < _thumbs.Children.Count; i++)
        {
            if (_thumbs.Children[i] is Border thumb)
                thumb.BorderBrush = i == _selected ? _accent : DesktopUi.Brush("#2068D7EB");
        }
    }

    private void OpenFullscreen()
    {
        // A lightbox needs a current item and a window to own it.
        if (_selected < 0 || Window.GetWindow(this) is not { } owner) return;
        var wasPlaying = _stage.IsPlaying;
        var position = _stage.Position;
        // Position and play state are read before Stop so the lightbox can continue from the same
        // point.
        _stage.Stop(); // the lightbox gets its own player instance
        var box = new MediaLightbox(owner, _items, _selected, position, wasPlaying, _accent, Locale);
        box.Closed += (_, _) =>
        {
            // A video resumes at the lightbox's position and keeps playing only if it was playing
            // there; an image is shown with no start time and no autoplay.
            var videoShown = _items[box.Index].IsVideo;
            Select(box.Index,
                videoShown ? box.Position : null,
                videoShown && box.WasPlaying);
            // Gives focus back to the main window after the lightbox closes.
            owner.Activate();
        };
        box.Show();
    }

    private Border StripArrow(string glyph, int direction, HorizontalAlignment side)
    {
        var button = MediaStage.IconButton(glyph, out _, () =>
        {
            // Each click scrolls by 80% of the viewport but at least one thumbnail width: a 600 px
            // viewport moves 480 px, a 100 px one moves 150 px.
            var step = System.Math.Max(ThumbWidth, _strip.ViewportWidth * .8);
            _strip.ScrollToHorizontalOffset(System.Math.Clamp(_strip.HorizontalOffset + direction * step, 0, _strip.ScrollableWidth));
        }, 14);
        button.Width = 30;
        button.Height = 88;
        button.HorizontalAlignment = side;
        // Opaque at the outer edge and fading toward the thumbnails; angle 180 mirrors the
        // gradient for the right arrow.
        button.Background = new LinearGradientBrush(
            Color.FromArgb(230, 5, 12, 20), Color.FromArgb(0, 5, 12, 20), side == HorizontalAlignment.Left ? 0 : 180);
        // Hidden until UpdateArrows knows the scroll range.
        button.Visibility = Visibility.Collapsed;
        return button;
    }

    private void UpdateArrows()
    {
        // The 1-pixel tolerance hides an arrow when the strip is within a pixel of that end.
        _left.Visibility = _strip.HorizontalOffset > 1 ? Visibility.Visible : Visibility.Collapsed;
        _right.Visibility = _strip.HorizontalOffset < _strip.ScrollableWidth - 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Loaded in the background, capped and decoded down.</summary>
    private static void LoadThumb(Image image, string url)
    {
        // Absolute file URIs are skipped, so those thumbnails stay blank.
        if (System.Uri.TryCreate(url, System.UriKind.Absolute, out var uri) && uri.IsFile) return;
        RemoteImages.Into(image, url, 320, 10 * 1024 * 1024);
    }
}

/// <summary>
/// Borderless full-screen gallery over the owner window. Owns its own <see cref="MediaStage"/>.
/// </summary>
internal sealed class MediaLightbox : Window
{
    /// <summary>
    /// This is the gallery's own list object, so the Index handed back matches the gallery's items.
    /// </summary>
    private readonly List<GameMediaItem> _items;
    private readonly MediaStage _stage;
    private readonly TextBlock _counter, _title;
    private readonly Border _prev, _next;
    private int _index;

    /// <summary>
    /// Index, Position and WasPlaying are read by the gallery after the window closes.
    /// </summary>
    internal int Index => _index;
    internal TimeSpan Position { get; private set; }
    internal bool WasPlaying { get; private set; }

    internal MediaLightbox(Window owner, List<GameMediaItem> items, int index, TimeSpan startAt, bool play, Brush accent, string locale)
    {
        _items = items;
        Owner = owner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = System.Windows.Media.Brushes.Black;
        Title = "Dalratro Hub";
        // On a secondary-DPI monitor a maximized window pre-layouts at the owner's size
        // before jumping; size it first to the owner's monitor, move, THEN maximize.
        Width = 400;
        Height = 300;
        // Centres the small starting window over the owner, never above or left of its origin; a
        // 1920-wide owner at Left 0 gives Left 760.
        Left = owner.Left + System.Math.Max(0, owner.ActualWidth / 2 - 200);
        Top = owner.Top + System.Math.Max(0, owner.ActualHeight / 2 - 150);
        SourceInitialized += (_, _) => WindowState = WindowState.Maximized;

        _stage = new MediaStage(accent, true)
        {
            Locale = locale,
            DecodeWidth = 3840,
            FailedText = L(locale, "Не удалось открыть видео.", "Could not open the video.", "无法打开视频。")
        };
        _stage.FullscreenRequested += Close; // the same toggle button acts as "close"
        // The margins leave room around the stage for the title, the counter, the side arrows and
        // the close button.
        _stage.Margin = new Thickness(96, 64, 96, 40);
        _title = DesktopUi.Text("", 15, System.Windows.Media.Brushes.White, bold: true);
        _title.Margin = new Thickness(28, 20, 0, 0);
        _title.VerticalAlignment = VerticalAlignment.Top;
        _title.HorizontalAlignment = HorizontalAlignment.Left;
        _counter = DesktopUi.Text("", 13, DesktopUi.Brush("#A8B4C7"));
        _counter.Margin = new Thickness(0, 22, 0, 0);
        _counter.VerticalAlignment = VerticalAlignment.Top;
        _counter.HorizontalAlignment = HorizontalAlignment.Center;

        var close = MediaStage.IconButton("\uE711", out _, Close, 18);
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.VerticalAlignment = VerticalAlignment.Top;
        close.Margin = new Thickness(0, 14, 18, 0);
        close.ToolTip = L(locale, "Закрыть (Esc)", "Close (Esc)", "关闭 (Esc)");

        _prev = Arrow("\uE76B", () => Go(-1), HorizontalAlignment.Left);
        _next = Arrow("\uE76C", () => Go(1), HorizontalAlignment.Right);

        var root = new Grid();
        root.Children.Add(_stage);
        root.Children.Add(_title);
        root.Children.Add(_counter);
        root.Children.Add(_prev);
        root.Children.Add(_next);
        root.Children.Add(close);
        Content = root;

        // PreviewKeyDown catches the keys before the stage's controls do. Only the listed keys are
        // marked handled.
        PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Escape: Close(); break;
                case Key.Left: Go(-1); break;
                case Key.Right: Go(1); break;
                case Key.Space: _stage.TogglePlay(); break;
                default: return;
            }
            e.Handled = true;
        };
        // State is captured in Closing so it is already stored when Closed handlers, including the
        // gallery's, read it; the player is paused here and stopped on Closed.
        Closing += (_, _) =>
        {
            WasPlaying = _stage.IsPlaying;
            Position = _stage.Position;
            _stage.Pause();
        };
        Closed += (_, _) => _stage.Stop();

        Show(index, startAt, play);
    }

    private Border Arrow(string glyph, System.Action click, HorizontalAlignment side)
    {
        var button = MediaStage.IconButton(glyph, out _, click, 28);
        button.Width = 64;
        button.Height = 96;
        button.Background = DesktopUi.Brush("#14FFFFFF");
        button.CornerRadius = new CornerRadius(10);
        button.HorizontalAlignment = side;
        button.Margin = new Thickness(side == HorizontalAlignment.Left ? 16 : 0, 0, side == HorizontalAlignment.Right ? 16 : 0, 0);
        return button;
    }

    private void Go(int step)
    {
        // With a single item, navigation does nothing.
        if (_items.Count < 2) return;
        // Wraps in both directions: from index 0 with step -1 and 5 items, (0 - 1 + 5) % 5 = 4.
        // Each item starts from zero, paused.
        Show((_index + step + _items.Count) % _items.Count, TimeSpan.Zero, false);
    }

    private void Show(int index, TimeSpan startAt, bool play)
    {
        // The clamp keeps the starting index inside the list.
        _index = System.Math.Clamp(index, 0, _items.Count - 1);
        var item = _items[_index];
        _stage.Show(item, startAt, play);
        _title.Text = item.Title;
        // Shows e.g. "3 / 7"; blank when there is only one item, which also hides both arrows.
        _counter.Text = _items.Count > 1 ? $"{_index + 1} / {_items.Count}" : "";
        _prev.Visibility = _next.Visibility = _items.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Picks the Russian, English or Chinese string for the given locale.
    /// </summary>
    private static string L(string locale, string ru, string en, string zh) => HubText.Pick(locale, ru, en, zh);
}
