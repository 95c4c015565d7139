/*
 * Code-behind for a banner with a background image, title, play button and status line. SetContent
 * fills it and clears the status, the setters update the button and status afterwards, and
 * PlayClicked reports clicks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Hub.Wpf.Views;

public partial class HeroBanner : UserControl
{
    public event Action? PlayClicked;

    public HeroBanner()
    {
        InitializeComponent();
        // Keeps the gradient overlay at half the banner's rendered height on each resize, so a
        // 400-pixel-tall banner gets a 200-pixel overlay.
        SizeChanged += (_, _) => GradientOverlay.Height = Math.Max(0, ActualHeight / 2.0);
    }

    public void SetContent(BitmapImage backgroundImage, string title, string playButtonText)
    {
        BackgroundImageBrush.ImageSource = backgroundImage;
        TitleText.Text = title;
        PlayButton.Content = playButtonText;
        StatusText.Text = ""; // Clear status
    }

    public void SetPlayEnabled(bool enabled) => PlayButton.IsEnabled = enabled;
    public void SetPlayText(string text) => PlayButton.Content = text;
    public void SetStatus(string text) => StatusText.Text = text;

    private void PlayButton_Click(object sender, RoutedEventArgs e) => PlayClicked?.Invoke();
}
