/*
 * Asks whether closing should hide the hub to the tray or exit it. The caller passes a
 * three-language text picker and the previous choice, then reads Choice once Confirm, Cancel or
 * Escape has set DialogResult.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Hub.Wpf
{
    public partial class CloseChoiceWindow : Window
    {
        /// <summary>
        /// Anything other than a checked Exit button yields "tray".
        /// </summary>
        public string Choice => ExitRadio.IsChecked == true ? "exit" : "tray";

        internal CloseChoiceWindow(Func<string, string, string, string> localize, string lastChoice)
        {
            InitializeComponent();
            SourceInitialized += (_, _) => WindowCornerHelper.EnableRoundedCorners(this);
            // localize takes Russian, English and Chinese text, in that order. The window title
            // and the heading text share one string.
            Title = TitleText.Text = localize("Закрыть Hub", "Close Hub", "关闭 Hub");
            TrayRadio.Content = localize("Свернуть в трей", "Minimize to tray", "最小化到托盘");
            ExitRadio.Content = localize("Закрыть", "Exit", "退出");
            ConfirmButton.Content = localize("Подтвердить", "Confirm", "确认");
            (lastChoice == "exit" ? ExitRadio : TrayRadio).IsChecked = true;
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;

        private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) DialogResult = false;
        }
    }
}
