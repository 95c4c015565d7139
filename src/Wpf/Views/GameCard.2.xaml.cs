/*
 * Code-behind for a button card that shows an image and title and reports clicks through
 * CardClicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Hub.Wpf.Views;

public partial class GameCard : Button
{
    public event Action? CardClicked;

    public GameCard()
    {
        InitializeComponent();
    }

    public void SetContent(BitmapImage image, string title)
    {
        CardImageBrush.ImageSource = image;
        TitleText.Text = title;
    }

    /// <summary>
    /// Does nothing when no handler is subscribed.
    /// </summary>
    private void Card_Click(object sender, RoutedEventArgs e) => CardClicked?.Invoke();
}
