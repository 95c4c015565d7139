using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Hub.Wpf.Views;

/// <summary>
/// Горизонтальная полоска-переключатель разделов в духе лаунчеров: вкладки-кнопки в одной строке и
/// анимированная подчёркивающая полоска под выбранной. Никаких рамок и заливок — только текст и линия.
/// </summary>
public partial class NewsTabStrip : UserControl
{
    /// <summary>
    /// Labels and codes are kept in the same order as _buttons, so index i in either array refers
    /// to the same tab.
    /// </summary>
    private (string Label, string Code)[] _items = [];
    private readonly List<ToggleButton> _buttons = new();
    private string? _selected;

    /// <summary>Вызывается при выборе нового раздела (повторный клик по уже выбранной не срабатывает).</summary>
    public event Action<string>? SelectionChanged;

    public NewsTabStrip() => InitializeComponent();

    /// <summary>Задаёт набор разделов — пары «подпись / код» — и выбранный по умолчанию код.</summary>
    public void SetItems((string Label, string Code)[] items, string selected)
    {
        _items = items;
        _selected = selected;
        TabsPanel.Children.Clear();
        _buttons.Clear();
        foreach (var (label, code) in items)
        {
            var button = new ToggleButton
            {
                Content = label,
                Style = (Style)FindResource("NewsTabButtonStyle"),
                IsChecked = code == selected,
            };
            // Each tab's lambda keeps its own code, so clicking a tab selects that tab's section.
            var captured = code;
            button.Click += (_, _) => Select(captured);
            TabsPanel.Children.Add(button);
            _buttons.Add(button);
        }
        // Runs at Loaded priority so ActualWidth is known; called synchronously before layout,
        // MoveUnderline would return early on zero width.
        Dispatcher.BeginInvoke(() => MoveUnderline(selected, animate: false), DispatcherPriority.Loaded);
    }

    private void Select(string categoryCode)
    {
        // A ToggleButton flips its own IsChecked on click, so a repeat click would uncheck the
        // active tab; re-sync instead of raising SelectionChanged.
        if (categoryCode == _selected)
        {
            // Клик по уже выбранной вкладке — переключатель мог сам всплыть во включённое положение; вернуть.
            for (var i = 0; i < _items.Length; i++)
                _buttons[i].IsChecked = _items[i].Code == _selected;
            return;
        }
        _selected = categoryCode;
        // Exactly one button stays checked, the one whose code matches the new selection.
        for (var i = 0; i < _items.Length; i++)
            _buttons[i].IsChecked = _items[i].Code == categoryCode;
        MoveUnderline(categoryCode, animate: true);
        SelectionChanged?.Invoke(categoryCode);
    }

    private void MoveUnderline(string categoryCode, bool animate)
    {
        // With no items or before layout the slot width would be zero or undefined, so nothing is
        // drawn yet.
        if (_items.Length == 0 || ActualWidth <= 0)
            return;

        var index = Array.FindIndex(_items, i => i.Code == categoryCode);
        // An unknown code falls back to the first tab rather than hiding the underline.
        if (index < 0)
            index = 0;

        // Tabs share the width equally in the one-row UniformGrid, e.g. 400 px and 2 tabs gives
        // 200 px slots, second tab at X = 200.
        var slot = ActualWidth / _items.Length;
        var targetX = slot * index;

        if (!animate)
        {
            // Setting the values directly has no effect while an earlier animation on the same
            // property still holds it, so any such animation is removed first.
            UnderlineTransform.BeginAnimation(TranslateTransform.XProperty, null);
            Underline.BeginAnimation(WidthProperty, null);
            UnderlineTransform.X = targetX;
            Underline.Width = slot;
            return;
        }

        var duration = new Duration(TimeSpan.FromMilliseconds(180));
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        UnderlineTransform.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(UnderlineTransform.X, targetX, duration) { EasingFunction = ease });
        Underline.BeginAnimation(WidthProperty,
            new DoubleAnimation(Underline.Width, slot, duration) { EasingFunction = ease });
    }

    private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // При изменении ширины перемещаем полоску без запуска анимаций — мгновенный снап на новую позицию.
        MoveUnderline(_selected!, animate: false);
    }
}
