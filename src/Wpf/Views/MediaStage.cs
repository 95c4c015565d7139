/*
 * Shows one wiki media item inside a Grid: either a still image, or a video played through a
 * manually controlled MediaElement with a centre play overlay, a bottom bar (play, progress, time,
 * mute, volume, full screen) and, for photos, a corner full-screen button. Show resets the stage
 * and picks the layout. For a video, the source is only assigned on the first TogglePlay, so a
 * requested start position waits in _pendingSeek until MediaOpened applies it. SetPlaying is the
 * single place that keeps IsPlaying, the overlay, the play glyph, the progress timer and the
 * tooltips in step. Volume and mute are static and shared by every stage: SetVolume raises a
 * static event that each loaded stage answers with ApplyVolume, and it saves the values once
 * changes pause for 500 ms.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Hub.Wpf.Views;

/// <summary>Область просмотра позиции вики: фотография либо встроенный видеоплеер.</summary>
internal sealed class MediaStage : Grid
{
    private const string Glyphs = "Segoe MDL2 Assets";
    private const string GlyphPlay = "\uE768";
    private const string GlyphPause = "\uE769";
    private const string GlyphVolume = "\uE767";
    private const string GlyphMute = "\uE74F";
    private const string GlyphFull = "\uE740";
    private const string GlyphExitFull = "\uE73F";

    private readonly Brush _accent;
    private readonly Image _still = new();
    /// <summary>
    /// With manual behaviours the element plays, pauses or stops only when code calls those
    /// methods; assigning Source does not start playback and unloading the control does not stop
    /// it.
    /// </summary>
    private readonly MediaElement _video = new() { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Manual };
    private readonly Border _playOverlay;
    private readonly Grid _controls;
    private readonly Border _progressFill;
    private readonly Border _volumeFill;
    private readonly Grid _progressTrack;
    private readonly Grid _volumeTrack;
    private readonly TextBlock _time;
    private readonly TextBlock _playGlyph;
    private readonly TextBlock _muteGlyph;
    private readonly TextBlock _fullGlyph;
    private readonly Border _cornerFull;
    private readonly TextBlock _empty;
    private readonly DispatcherTimer _timer = new();
    /// <summary>
    /// Item currently shown; null means the stage is blank or showing the empty text.
    /// </summary>
    private GameMediaItem? _item;
    /// <summary>
    /// True once _video.Source is assigned for the current item; Stop and MediaFailed clear it, and
    /// it gates UpdateProgress and Position.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Start position asked for before the media is opened; MediaOpened applies it and clears it,
    /// and Stop drops it.
    /// </summary>
    private TimeSpan? _pendingSeek;
    private bool _fullscreen;
    /// <summary>
    /// Shared by all stages; -1 marks "not read yet", so only the first constructed stage loads the
    /// saved volume and mute flag.
    /// </summary>
    private static double _volume = -1;
    private static bool _muted;
    /// <summary>
    /// Save-debounce timer, created on the first SetVolume call and reused afterwards.
    /// </summary>
    private static DispatcherTimer? _saveVolume;

    /// <summary>
    /// Raised by both full-screen buttons, by a click on a photo outside full screen and by a
    /// double click on a video; the stage itself never changes size.
    /// </summary>
    internal event Action? FullscreenRequested;

    /// <summary>
    /// Static so that a volume change in one stage reaches every stage that is currently loaded.
    /// </summary>
    private static event Action? VolumeChanged;

    internal int DecodeWidth { get; set; } = 1920;

    internal string FailedText { get; set; } = "";

    internal string Locale { get; set; } = "ru";

    internal bool IsPlaying { get; private set; }

    internal bool IsVideo => _item?.IsVideo == true;

    /// <summary>
    /// Before the video is loaded this reports the pending start, so a position handed to Show via
    /// startAt is still reported until playback begins.
    /// </summary>
    internal TimeSpan Position => _loaded ? _video.Position : _pendingSeek ?? TimeSpan.Zero;

    internal MediaStage(Brush accent, bool fullscreen = false)
    {
        _accent = accent;
        _fullscreen = fullscreen;
        if (_volume < 0)
        {
            (double volume, bool muted) = HubLocalSettings.LoadMediaVolume();
            _volume = volume;
            _muted = muted;
        }
        Background = DesktopUi.Brush(fullscreen ? "#000000" : "#05101C");
        Cursor = Cursors.Hand;
        if (fullscreen)
        {
            _still.Stretch = Stretch.Uniform;
        }

        // Not hit-testable, so a click on the overlay falls through to the stage handler, which
        // toggles playback.
        _playOverlay = new Border
        {
            Width = 76,
            Height = 76,
            CornerRadius = new CornerRadius(38),
            Background = DesktopUi.Brush("#B3071423"),
            BorderBrush = accent,
            BorderThickness = new Thickness(2),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
            Child = new Path
            {
                Data = Geometry.Parse("M0,0 L22,13 L0,26 Z"),
                Fill = Brushes.White,
                Margin = new Thickness(6, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            }
        };
        // The glow needs one Color, so it is added only when the accent is a solid brush.
        if (accent is SolidColorBrush solid)
        {
            _playOverlay.Effect = new DropShadowEffect
            {
                Color = solid.Color,
                BlurRadius = 20,
                ShadowDepth = 0,
                Opacity = 0.7,
            };
        }

        (Grid progressTrack, Border progressFill) = Track(accent, ratio =>
        {
            // Seeking is ignored until the media is open and has a duration. Example: a 120 s
            // video clicked at ratio 0.25 jumps to 30 s.
            if (!_video.NaturalDuration.HasTimeSpan)
            {
                return;
            }
            _video.Position = TimeSpan.FromSeconds(_video.NaturalDuration.TimeSpan.TotalSeconds * ratio);
            UpdateProgress();
        });
        _progressTrack = progressTrack;
        _progressFill = progressFill;
        (Grid volumeTrack, Border volumeFill) = Track(DesktopUi.Brush("#E6F4FA"), ratio => SetVolume(ratio, ratio <= 0.001));
        _volumeTrack = volumeTrack;
        _volumeFill = volumeFill;
        _volumeTrack.Width = 76;

        _time = DesktopUi.Text("", 12, DesktopUi.Brush("#E6F4FA"), false);
        _time.TextWrapping = TextWrapping.NoWrap;
        _time.VerticalAlignment = VerticalAlignment.Center;
        _time.Margin = new Thickness(12, 0, 6, 0);

        Border playButton = IconButton(GlyphPlay, out _playGlyph, TogglePlay);
        Border muteButton = IconButton(GlyphVolume, out _muteGlyph, () =>
        {
            // Counts as muted when the flag is set or the volume is effectively zero. Muted at
            // volume 0 → unmute to 0.6; muted at 0.4 → unmute at 0.4; audible at 0.4 → mute and
            // keep 0.4 for later.
            bool muted = _muted || _volume <= 0.001;
            SetVolume(muted && _volume <= 0.001 ? 0.6 : _volume, !muted);
        });
        Border fullButton = IconButton(GlyphFull, out _fullGlyph, () => FullscreenRequested?.Invoke());

        // Bottom bar; it stays collapsed until a video is shown.
        _controls = new Grid
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Height = 44,
            Visibility = Visibility.Collapsed,
            Cursor = Cursors.Arrow,
            Background = new LinearGradientBrush(Color.FromArgb(0, 0, 0, 0), Color.FromArgb(192, 0, 0, 0), 90),
        };
        // Columns: play, progress (takes the remaining width), time, mute, volume, full screen.
        foreach (GridLength width in new GridLength[]
        {
            GridLength.Auto,
            new(1, GridUnitType.Star),
            GridLength.Auto,
            GridLength.Auto,
            GridLength.Auto,
            GridLength.Auto
        })
        {
            _controls.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        }
        playButton.Margin = new Thickness(8, 0, 4, 0);
        _volumeTrack.Margin = new Thickness(0, 0, 8, 0);
        fullButton.Margin = new Thickness(0, 0, 8, 0);
        Place(_controls, playButton, 0);
        Place(_controls, _progressTrack, 1);
        Place(_controls, _time, 2);
        Place(_controls, muteButton, 3);
        Place(_controls, _volumeTrack, 4);
        Place(_controls, fullButton, 5);
        // Панель содержит интерактивные элементы; клики по ней не относятся к переключению паузы видео.
        _controls.MouseLeftButtonUp += (_, e) => e.Handled = true;

        // Used only for photos outside full screen; its glyph text is never changed, so the
        // TextBlock is discarded.
        _cornerFull = IconButton(GlyphFull, out _, () => FullscreenRequested?.Invoke());
        _cornerFull.Background = DesktopUi.Brush("#99071423");
        _cornerFull.CornerRadius = new CornerRadius(8);
        _cornerFull.HorizontalAlignment = HorizontalAlignment.Right;
        _cornerFull.VerticalAlignment = VerticalAlignment.Top;
        _cornerFull.Margin = new Thickness(0, 12, 12, 0);
        _cornerFull.Visibility = Visibility.Collapsed;

        _empty = DesktopUi.Text("", 15, DesktopUi.Brush("#A8B4C7"), false);
        _empty.HorizontalAlignment = HorizontalAlignment.Center;
        _empty.VerticalAlignment = VerticalAlignment.Center;
        _empty.TextAlignment = TextAlignment.Center;
        _empty.Margin = new Thickness(24);

        // Later children draw on top: video over the still, then the empty text, overlay, bar and
        // corner button over the media.
        Children.Add(_still);
        Children.Add(_video);
        Children.Add(_empty);
        Children.Add(_playOverlay);
        Children.Add(_controls);
        Children.Add(_cornerFull);

        // Buttons, tracks and the bar mark their button-up handled, so this runs only for clicks
        // on the media area itself.
        MouseLeftButtonUp += (_, _) =>
        {
            if (IsVideo)
            {
                TogglePlay();
                return;
            }
            if (_item is not null && !_fullscreen)
            {
                FullscreenRequested?.Invoke();
            }
        };
        // On the second press of a double click on a video, full screen is requested; photos
        // already request it on a single click.
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2 && IsVideo)
            {
                e.Handled = true;
                FullscreenRequested?.Invoke();
            }
        };
        // Applies the pending seek now that the media has a timeline; the poster is hidden only if
        // playback was started.
        _video.MediaOpened += (_, _) =>
        {
            if (_pendingSeek is { } seek)
            {
                _video.Position = seek;
                _pendingSeek = null;
            }
            if (IsPlaying)
            {
                _still.Visibility = Visibility.Collapsed;
            }
            UpdateProgress();
        };
        // Rewinds and shows the paused state, so the next play starts from the beginning.
        _video.MediaEnded += (_, _) =>
        {
            _video.Pause();
            _video.Position = TimeSpan.Zero;
            SetPlaying(false);
        };
        // Dropping the source and clearing _loaded makes the next TogglePlay assign Source again
        // and retry; FailedText is shown over the poster.
        _video.MediaFailed += (_, _) =>
        {
            SetPlaying(false);
            _loaded = false;
            _video.Source = null;
            _empty.Text = FailedText;
            _empty.Visibility = Visibility.Visible;
            HubLog.Write("media: не удалось открыть видео " + _item?.Url);
        };
        _timer.Tick += (_, _) => UpdateProgress();
        _progressTrack.SizeChanged += (_, _) => UpdateProgress();
        _volumeTrack.SizeChanged += (_, _) => ApplyVolume();
        // Removing first keeps a repeated Loaded from subscribing twice; Unloaded removes the
        // handler so the static event stops referencing this stage.
        Loaded += (_, _) =>
        {
            VolumeChanged -= ApplyVolume;
            VolumeChanged += ApplyVolume;
            ApplyVolume();
        };
        Unloaded += (_, _) => VolumeChanged -= ApplyVolume;
        // Applied once here as well, so the bar is correct even before Loaded fires.
        ApplyVolume();
        UpdateTexts();
    }

    /// <summary>
    /// Only the full-screen glyph and tooltips change; the corner button's visibility follows
    /// _fullscreen on the next Show.
    /// </summary>
    internal void SetFullscreenMode(bool fullscreen)
    {
        _fullscreen = fullscreen;
        UpdateTexts();
    }

    /// <summary>
    /// Stop releases any previous video and pending seek before the new item is laid out; the still
    /// is cleared and made visible for both kinds of item.
    /// </summary>
    internal void Show(GameMediaItem? item, TimeSpan? startAt = null, bool autoplay = false)
    {
        Stop();
        _item = item;
        _empty.Visibility = Visibility.Collapsed;
        _still.Source = null;
        _still.Visibility = Visibility.Visible;

        if (item is null)
        {
            _video.Visibility = _controls.Visibility = _playOverlay.Visibility = _cornerFull.Visibility = Visibility.Collapsed;
            return;
        }
        if (item.IsVideo)
        {
            if (!string.IsNullOrWhiteSpace(item.PosterOrThumb))
            {
                LoadStill(item.PosterOrThumb);
            }
            _video.Visibility = _controls.Visibility = Visibility.Visible;
            _playOverlay.Visibility = Visibility.Visible;
            _cornerFull.Visibility = Visibility.Collapsed;
            // A zero or negative start means playing from the beginning, so nothing is stored.
            _pendingSeek = startAt is { } seek && seek > TimeSpan.Zero ? seek : null;
            if (autoplay)
            {
                // Autoplay goes through TogglePlay, which assigns the source and starts playback.
                TogglePlay();
            }
        }
        else
        {
            _video.Visibility = _controls.Visibility = _playOverlay.Visibility = Visibility.Collapsed;
            _cornerFull.Visibility = _fullscreen ? Visibility.Collapsed : Visibility.Visible;
            LoadStill(item.Url);
        }
        UpdateProgress();
    }

    /// <summary>
    /// Show(null) collapses everything, leaving only the message visible.
    /// </summary>
    internal void ShowEmpty(string text)
    {
        Show(null);
        _empty.Text = text;
        _empty.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// No effect when nothing is playing; unlike Stop, the source and position are kept.
    /// </summary>
    internal void Pause()
    {
        if (IsPlaying)
        {
            _video.Pause();
            SetPlaying(false);
        }
    }

    /// <summary>
    /// Keeps _item, so a later TogglePlay reloads the same video from the start.
    /// </summary>
    internal void Stop()
    {
        if (_loaded)
        {
            _video.Stop();
            _video.Source = null;
            _loaded = false;
        }
        _pendingSeek = null;
        SetPlaying(false);
    }

    /// <summary>
    /// The source is assigned lazily here on the first play. The poster is hidden at once only if
    /// the duration is already known (resuming); on a first play MediaOpened hides it.
    /// </summary>
    internal void TogglePlay()
    {
        if (!IsVideo || _item is null)
        {
            return;
        }
        if (IsPlaying)
        {
            _video.Pause();
            SetPlaying(false);
            return;
        }
        if (!_loaded)
        {
            _empty.Visibility = Visibility.Collapsed;
            _video.Source = new Uri(_item.Url, UriKind.Absolute);
            _loaded = true;
        }
        _video.Play();
        SetPlaying(true);
        if (_video.NaturalDuration.HasTimeSpan)
        {
            _still.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Every playback change goes through here; the timer keeps the progress bar moving only while
    /// playing.
    /// </summary>
    private void SetPlaying(bool playing)
    {
        IsPlaying = playing;
        _playOverlay.Visibility = IsVideo && !playing ? Visibility.Visible : Visibility.Collapsed;
        _playGlyph.Text = playing ? GlyphPause : GlyphPlay;
        if (playing)
        {
            _timer.Start();
        }
        else
        {
            _timer.Stop();
        }
        UpdateTexts();
        UpdateProgress();
    }

    /// <summary>
    /// Example: duration 200 s, position 50 s, track 400 px wide → fill 100 px, text "0:50 / 3:20".
    /// Before the media is open, the bar is emptied and the time text is blank.
    /// </summary>
    private void UpdateProgress()
    {
        if (!_loaded || !_video.NaturalDuration.HasTimeSpan)
        {
            _time.Text = "";
            _progressFill.Width = 0;
            return;
        }
        TimeSpan duration = _video.NaturalDuration.TimeSpan;
        TimeSpan position = _video.Position;
        _progressFill.Width = duration.TotalSeconds > 0
            ? _progressTrack.ActualWidth * Math.Clamp(position.TotalSeconds / duration.TotalSeconds, 0, 1)
            : 0;
        _time.Text = Format(position) + " / " + Format(duration);
    }

    /// <summary>
    /// Hours appear only for an hour or more: 3909 s → "1:05:09", 200 s → "3:20".
    /// </summary>
    private static string Format(TimeSpan t)
        => t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");

    /// <summary>
    /// Each call restarts the timer, so during a drag only the final value is saved, 500 ms after
    /// the last change; the tick reads the static fields, so it saves the latest values.
    /// </summary>
    private static void SetVolume(double volume, bool muted)
    {
        _volume = Math.Clamp(volume, 0, 1);
        _muted = muted;
        VolumeChanged?.Invoke();
        if (_saveVolume is null)
        {
            _saveVolume = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _saveVolume.Tick += (_, _) =>
            {
                _saveVolume.Stop();
                HubLocalSettings.SaveMediaVolume(_volume, _muted);
            };
        }
        _saveVolume.Stop();
        _saveVolume.Start();
    }

    /// <summary>
    /// When muted the fill drops to zero but _volume is kept; the mute glyph also shows for
    /// near-zero volume even though IsMuted is false.
    /// </summary>
    private void ApplyVolume()
    {
        _video.Volume = _volume;
        _video.IsMuted = _muted;
        _muteGlyph.Text = _muted || _volume <= 0.001 ? GlyphMute : GlyphVolume;
        _volumeFill.Width = _muted ? 0 : _volumeTrack.ActualWidth * _volume;
        UpdateTexts();
    }

    /// <summary>
    /// Tooltips go on the button Borders; the casts rely on IconButton making each glyph TextBlock
    /// the Border's child.
    /// </summary>
    private void UpdateTexts()
    {
        _playGlyph.ToolTip = null;
        ((Border)_playGlyph.Parent).ToolTip = IsPlaying ? L("Пауза", "Pause", "暂停") : L("Смотреть", "Play", "播放");
        ((Border)_muteGlyph.Parent).ToolTip = _muted ? L("Включить звук", "Unmute", "取消静音") : L("Без звука", "Mute", "静音");
        _fullGlyph.Text = _fullscreen ? GlyphExitFull : GlyphFull;
        ((Border)_fullGlyph.Parent).ToolTip = _fullscreen
            ? L("Выйти из полноэкранного режима (Esc)", "Exit full screen (Esc)", "退出全屏 (Esc)")
            : L("Во весь экран", "Full screen", "全屏");
        _cornerFull.ToolTip = L("Во весь экран", "Full screen", "全屏");
    }

    private string L(string ru, string en, string zh) => HubText.Pick(Locale, ru, en, zh);

    /// <summary>
    /// Absolute file URIs return early and leave the still empty; every other string goes to
    /// RemoteImages.Into with DecodeWidth.
    /// </summary>
    private void LoadStill(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.IsFile)
        {
            return;
        }
        RemoteImages.Into(_still, url, DecodeWidth, 10 * 1024 * 1024);
    }

    private static void Place(Grid grid, UIElement child, int column)
    {
        Grid.SetColumn(child, column);
        grid.Children.Add(child);
    }

    /// <summary>
    /// The 20 px transparent grid makes the whole strip clickable around the 4 px rail. A press
    /// captures the mouse so dragging keeps working past the edges, and the ratio is clamped to
    /// 0–1; on a 76 px volume track, a press at x = 19 gives 0.25.
    /// </summary>
    private static (Grid Track, Border Fill) Track(Brush fillBrush, Action<double> changed)
    {
        var fill = new Border { Background = fillBrush, HorizontalAlignment = HorizontalAlignment.Left, Width = 0, CornerRadius = new CornerRadius(2), Height = 4 };
        var rail = new Border { Background = DesktopUi.Brush("#40FFFFFF"), CornerRadius = new CornerRadius(2), Height = 4 };
        var track = new Grid
        {
            Height = 20,
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand
        };
        void move(MouseEventArgs e)
        {
            if (track.ActualWidth > 0)
            {
                changed(Math.Clamp(e.GetPosition(track).X / track.ActualWidth, 0, 1));
            }
        }
        track.Children.Add(rail);
        track.Children.Add(fill);
        // Marked handled so the stage's own click handlers do not also toggle playback.
        track.MouseLeftButtonDown += (_, e) => { e.Handled = true; track.CaptureMouse(); move(e); };
        track.MouseMove += (_, e) => { if (track.IsMouseCaptured) { move(e); } };
        track.MouseLeftButtonUp += (_, e) => { e.Handled = true; track.ReleaseMouseCapture(); };
        return (track, fill);
    }

    /// <summary>
    /// The square is size + 20 on each side (36 px by default). Both press and release are marked
    /// handled so the stage never sees them, and the action runs on release.
    /// </summary>
    internal static Border IconButton(string glyph, out TextBlock text, Action click, double size = 16)
    {
        text = new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily(Glyphs),
            FontSize = size,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // An out parameter cannot be captured by a lambda, so the hover handlers use this local
        // copy.
        TextBlock label = text;
        var button = new Border
        {
            Width = size + 20,
            Height = size + 20,
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            Child = text,
            VerticalAlignment = VerticalAlignment.Center
        };
        button.MouseEnter += (_, _) => label.Opacity = 0.75;
        button.MouseLeave += (_, _) => label.Opacity = 1;
        button.MouseLeftButtonDown += (_, e) => e.Handled = true;
        button.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            click();
        };
        return button;
    }
}
