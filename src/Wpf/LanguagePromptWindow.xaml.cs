/*
 * The one-time language offer at the first start: every hub language, with the offered one
 * selected. The texts follow the selected language, so the player can read the offer in it.
 * Chosen stays null when the window is closed without confirming.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Hub.Wpf;

public partial class LanguagePromptWindow : Window
{
    private string _selected;

    /// <summary>The confirmed language code; null when the window was closed without choosing.</summary>
    public string? Chosen { get; private set; }

    public LanguagePromptWindow(string offering)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => WindowCornerHelper.EnableRoundedCorners(this);
        _selected = offering;
        foreach (var language in HubLanguages.All)
        {
            var code = language.Code;
            var radio = new RadioButton
            {
                Content = language.NativeName, GroupName = "Language", IsChecked = code == offering,
                Foreground = Foreground, Margin = new Thickness(0, 4, 0, 4),
            };
            radio.Checked += (_, _) => { _selected = code; ApplyTexts(); };
            LanguagePanel.Children.Add(radio);
        }
        ApplyTexts();
    }

    private void ApplyTexts()
    {
        string L(string ru, string en, string zh) => HubText.Pick(_selected, ru, en, zh);
        Title = TitleText.Text = L("Язык", "Language", "语言");
        QuestionText.Text = L("На каком языке показывать Dalratro Hub?", "Which language should Dalratro Hub use?", "Dalratro Hub 使用哪种语言？");
        ConfirmButton.Content = L("Продолжить", "Continue", "继续");
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        Chosen = _selected;
        Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
