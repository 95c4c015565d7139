/*
 * Every game the hub shows, as a grid of cards with the game's card art, icon and title. A click
 * on a card raises GameSelected with the game's key; the window decides between its library page
 * and its store page.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Hub.Wpf.Views;

public partial class AllGamesView : UserControl
{
    private string _locale = "ru";
    private ProjectDisplayInfo[] _projects = [];

    internal event Action<string>? GameSelected;

    public AllGamesView()
    {
        InitializeComponent();
        Render();
    }

    internal void SetLocale(string locale)
    {
        _locale = locale;
        Render();
    }

    internal void SetProjects(ProjectDisplayInfo[] projects)
    {
        _projects = projects;
        Render();
    }

    private void Render()
    {
        TitleText.Text = HubText.Pick(_locale, "Все игры", "All games", "全部游戏");
        EmptyText.Text = HubText.Pick(_locale, "Игры появятся здесь, как только их опубликуют на сайте Dalratro Hub.",
            "Games will appear here once they are published on the Dalratro Hub website.", "游戏在 Dalratro Hub 网站发布后将显示在这里。");
        EmptyText.Visibility = _projects.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        CardsGrid.Children.Clear();
        foreach (var project in _projects)
        {
            var key = project.Key;
            var art = new Border
            {
                Height = 164,
                CornerRadius = new CornerRadius(12, 12, 0, 0),
                Background = new ImageBrush(DesktopUi.CardImage(key)) { Stretch = Stretch.UniformToFill },
            };
            var title = DesktopUi.Text(project.Title, 16, Brushes.White, true);
            title.VerticalAlignment = VerticalAlignment.Center;
            title.Margin = new Thickness(12, 0, 0, 0);
            var footer = new DockPanel { Margin = new Thickness(16) };
            footer.Children.Add(DesktopUi.Icon(key, 40));
            footer.Children.Add(title);
            var card = DesktopUi.Card(new StackPanel { Children = { art, footer } }, new Thickness(0));
            card.Margin = new Thickness(8, 0, 8, 16);
            card.Cursor = Cursors.Hand;
            card.MouseLeftButtonUp += (_, _) => GameSelected?.Invoke(key);
            CardsGrid.Children.Add(card);
        }
    }
}
