/*
 * The Downloads page: one row per DownloadEntry, rebuilt whole on every SetEntries. A running
 * transfer shows a progress bar with its bytes, speed and time left; a finished or failed one
 * shows when it ended. Each action of a row becomes a button that raises ActionRequested with the
 * row's key and the action ("pause", "cancel", "resume", "update").
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Hub.Wpf.Views;

public partial class DownloadsView : UserControl
{
    internal event Action<string, string>? ActionRequested;

    public DownloadsView()
    {
        InitializeComponent();
    }

    internal void SetEntries(IReadOnlyList<DownloadEntry> entries, string locale)
    {
        string L(string ru, string en, string zh) => HubText.Pick(locale, ru, en, zh);
        TitleText.Text = L("Загрузки", "Downloads", "下载");
        EmptyText.Text = L("Загрузок нет", "No downloads", "暂无下载");
        EmptyText.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RowsPanel.Children.Clear();
        foreach (var entry in entries)
        {
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 14, 0) };
            text.Children.Add(DesktopUi.Text(entry.Title, 16, Brushes.White, true));
            var detail = DesktopUi.Text(entry.Detail, 13,
                entry.Kind == DownloadEntryKind.Failed ? (Brush)FindResource("StoreWarnBrush") : DesktopUi.Muted);
            detail.Margin = new Thickness(0, 4, 0, 0);
            text.Children.Add(detail);
            if (entry.Kind == DownloadEntryKind.Active)
            {
                text.Children.Add(new ProgressBar
                {
                    Height = 6, Margin = new Thickness(0, 10, 0, 6), Foreground = DesktopUi.Lime,
                    Maximum = Math.Max(entry.Total ?? 0, 1), Value = entry.Received, IsIndeterminate = entry.Total is not > 0,
                });
                var numbers = new List<string> { new ProjectDownloadProgress("", entry.Received, entry.Total).Format() };
                if (entry.Speed > 0) numbers.Add($"{entry.Speed / 1_048_576:0.0} {L("МБ/с", "MB/s", "MB/秒")}");
                if (entry.Eta is { } eta) numbers.Add(HubText.Format(locale, "осталось {0}", "{0} left", "剩余 {0}", eta.ToString(eta.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss")));
                text.Children.Add(DesktopUi.Text(string.Join(" · ", numbers), 12, DesktopUi.Muted));
            }
            if (entry.At is { } at)
                text.Children.Add(DesktopUi.Text(at.ToString("g", HubLanguages.Culture(locale)), 12, DesktopUi.Muted));

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            foreach (var action in entry.Actions)
            {
                var button = new Button
                {
                    Content = action switch
                    {
                        "pause" => L("Пауза", "Pause", "暂停"),
                        "cancel" => L("Отмена", "Cancel", "取消"),
                        "resume" => L("Продолжить", "Resume", "继续"),
                        "update" => L("Обновить", "Update", "更新"),
                        _ => action,
                    },
                    Style = (Style)FindResource(action is "resume" or "update" ? "PrimaryButtonStyle" : "PillGhostButtonStyle"),
                    Padding = new Thickness(16, 0, 16, 0), Height = 34, Margin = new Thickness(8, 0, 0, 0),
                };
                var key = entry.Key;
                button.Click += (_, _) => ActionRequested?.Invoke(key, action);
                buttons.Children.Add(button);
            }

            var row = new DockPanel();
            row.Children.Add(DesktopUi.Icon(entry.Key, 44));
            DockPanel.SetDock(buttons, Dock.Right);
            row.Children.Add(buttons);
            row.Children.Add(text);
            var card = DesktopUi.Card(row, new Thickness(16));
            card.Margin = new Thickness(0, 0, 0, 10);
            RowsPanel.Children.Add(card);
        }
    }
}
