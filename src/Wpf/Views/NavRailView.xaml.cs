/*
 * Builds a navigation rail by rebuilding one ToggleButton per entry into ButtonsPanel and
 * recording (key, button) pairs in _buttons. Search text hides buttons whose display name doesn't
 * match. A click goes through Select, which calls SetSelectedKey and then raises PageSelected.
 * Progress text is cached per key so it survives rebuilds, and _rebornTheme picks both the button
 * style and the icon glow colour.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace Hub.Wpf.Views;

public partial class NavRailView : UserControl
{
    internal event Action? AddGamesRequested;

    /// <summary>
    /// A null argument collapses the header or button, while an empty string keeps it visible with
    /// no text.
    /// </summary>
    internal void SetLibraryChrome(string? header, string? addText)
    {
        RailHeader.Text = header ?? "";
        RailHeader.Visibility = header == null ? Visibility.Collapsed : Visibility.Visible;
        AddGamesButton.Content = addText ?? "";
        AddGamesButton.Visibility = addText == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void AddGamesButton_Click(object sender, RoutedEventArgs e) => AddGamesRequested?.Invoke();
    private string? _selectedKey;
    private readonly List<(string Key, ToggleButton Button)> _buttons = new();
    /// <summary>
    /// Kept across SetItems calls, so rebuilt buttons start with the last value reported for their
    /// key.
    /// </summary>
    private readonly Dictionary<string, string> _progress = new();
    private bool _rebornTheme;

    public event Action<string>? PageSelected;

    public NavRailView()
    {
        InitializeComponent();
        VersionLabel.Text = "Dalratro Hub " + HubVersion.Current;
        SearchBox.TextChanged += (_, _) =>
        {
            foreach (var (_, button) in _buttons)
            {
                // Matches on the button's Tag, which SetItems sets to the display name. For
                // example, "cell" matches "Dead Cells" regardless of case, and blank or whitespace
                // text shows every button.
                bool visible = string.IsNullOrWhiteSpace(SearchBox.Text)
                               || ((button.Tag as string) ?? "").Contains(SearchBox.Text, StringComparison.OrdinalIgnoreCase);
                button.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }
        };
    }

    /// <summary>
    /// Restyles only the buttons that already exist; SetItems reads _rebornTheme for later ones.
    /// UpdateIconFrame runs again so a checked icon's glow takes the new theme colour.
    /// </summary>
    internal void SetRebornTheme(bool active)
    {
        _rebornTheme = active;
        RailSurface.Background = DesktopUi.Brush(active ? "#E6071423" : "#0E1014");
        RailSurface.BorderBrush = DesktopUi.Brush(active ? "#5368D7EB" : "#25282E");
        foreach (var (_, button) in _buttons)
        {
            button.Style = (Style)FindResource(active ? "RebornLibraryItemStyle" : "LibraryItemStyle");
            UpdateIconFrame(button);
        }
    }

    internal void SetLocale(string locale)
    {
        SearchHint.Text = HubText.Pick(locale, "⌕  Поиск", "⌕  Search", "⌕  搜索");
        SearchBox.ToolTip = SearchHint.Text;
    }

    public void SetLogo(BitmapImage image) => LogoImage.Source = image;

    public void SetItems(IEnumerable<(string? Key, string IconPath, ImageSource? Icon, double Width, string DisplayName)> items,
        string? selectedKey)
    {
        _selectedKey = selectedKey;
        // Removes only the buttons this method added, so any other children of ButtonsPanel stay.
        foreach (var (_, button) in _buttons) ButtonsPanel.Children.Remove(button);
        _buttons.Clear();

        foreach (var (key, path, icon, width, name) in items)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            if (icon != null)
            {
                // Wide icons get a shorter, wider frame. For example, a 200×50 bitmap has aspect
                // 4.0 > 1.4, giving height 34 and width min(80, 136) = 80, while a square icon
                // gets 40×40. Sources that aren't bitmaps count as aspect 1.
                double aspect = icon is BitmapSource bitmap && bitmap.PixelHeight > 0
                    ? (double)bitmap.PixelWidth / bitmap.PixelHeight : 1;
                content.Children.Add(DesktopUi.Smooth(new Image
                {
                    Tag = "icon",
                    Source = icon,
                    Stretch = Stretch.Uniform,
                    Height = aspect > 1.4 ? 34 : 40,
                    Width = aspect > 1.4 ? Math.Min(80, 34 * aspect) : 40,
                    Margin = new Thickness(0, 0, 12, 0)
                }));
            }
            var label = new TextBlock
            {
                Text = name,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 14,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            content.Children.Add(label);
            var progress = new TextBlock
            {
                Tag = "progress",
                Text = key == null ? "" : _progress.GetValueOrDefault(key, ""),
                Foreground = DesktopUi.Lime,
                FontSize = 11,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            content.Children.Add(progress);

            // IsChecked compares key with selectedKey, so an entry with a null key is checked when
            // selectedKey is also null.
            var button = new ToggleButton
            {
                Content = content,
                Style = (Style)FindResource(_rebornTheme ? "RebornLibraryItemStyle" : "LibraryItemStyle"),
                Tag = name,
                Margin = new Thickness(0, 0, 0, 6),
                IsChecked = key == selectedKey,
                Visibility = string.IsNullOrWhiteSpace(SearchBox.Text)
                             || (name ?? "").Contains(SearchBox.Text, StringComparison.OrdinalIgnoreCase)
                    ? Visibility.Visible : Visibility.Collapsed,
                ToolTip = name
            };
            ToolTipService.SetPlacement(button, PlacementMode.Right);
            ToolTipService.SetHorizontalOffset(button, 8);
            ToolTipService.SetInitialShowDelay(button, 300);
            string? capturedKey = key;
            button.Click += (_, _) => Select(capturedKey!);
            // These handlers keep the glow in step whether the checked state changes by click or
            // by SetSelectedKey.
            button.Checked += (_, _) => UpdateIconFrame(button);
            button.Unchecked += (_, _) => UpdateIconFrame(button);
            ButtonsPanel.Children.Add(button);
            _buttons.Add((key!, button));
            UpdateIconFrame(button);
        }
    }

    /// <summary>
    /// Finds the icon by its "icon" Tag and leaves buttons without one unchanged; the glow colour
    /// is read from _rebornTheme at call time.
    /// </summary>
    private void UpdateIconFrame(ToggleButton button)
    {
        if (button.Content is not StackPanel panel) return;
        var icon = panel.Children.OfType<Image>().FirstOrDefault(i => Equals(i.Tag, "icon"));
        if (icon == null) return;
        icon.Effect = button.IsChecked == true
            ? new DropShadowEffect
            {
                Color = (Color)ColorConverter.ConvertFromString(_rebornTheme ? "#16E7EE" : "#BCFA06"),
                BlurRadius = 16, ShadowDepth = 0, Opacity = 0.7
            }
            : null;
    }

    public void SetSelectedKey(string? key)
    {
        if (key == _selectedKey) return;
        _selectedKey = key;
        foreach (var (k, b) in _buttons) b.IsChecked = k == key;
    }

    internal void SetProgress(string key, string value)
    {
        _progress[key] = value;
        // If no button has this key yet, only the cache changes, and SetItems applies the value
        // when it builds that entry.
        foreach (var (_, button) in _buttons.Where(b => b.Key == key))
        {
            if (button.Content is not StackPanel panel) continue;
            foreach (var label in panel.Children.OfType<TextBlock>().Where(t => Equals(t.Tag, "progress")))
                label.Text = value;
        }
    }

    private void Select(string key)
    {
        // Clicking the selected button toggles it off, so this restores every button's checked
        // state. The selection therefore cannot be cleared, and PageSelected is not raised again.
        if (key == _selectedKey) { foreach (var (k, b) in _buttons) b.IsChecked = k == _selectedKey; return; }
        SetSelectedKey(key);
        // Raised only after the buttons show the new selection.
        PageSelected?.Invoke(key);
    }
}
