/*
 * Code-behind for a button tile: SetContent fills the cover brush and title text, and each Click
 * is passed on as the parameterless CardClicked event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Hub.Wpf.Views;

public partial class GameCard : Button
{
    public event Action? CardClicked;

    public GameCard()
    {
        InitializeComponent();
    }

    public void SetContent(ImageSource? image, string title)
    {
        CardImageBrush.ImageSource = image;
        TitleText.Text = title;
    }

    private void Card_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is raised when no handler is attached.
        CardClicked?.Invoke();
    }
}
