/*
 * Shows load progress while the main window refreshes its client info, then either shows the main
 * window or sends it to the tray. The loading window then closes itself. After a successful load,
 * closing the main window ends the application.
 */
using System;
using System.Windows;

namespace Hub.Wpf
{
    public partial class LoadingWindow : Window
    {
        private readonly MainWindow _mainWindow = new();
        private bool _hidden;

        public LoadingWindow()
        {
            InitializeComponent();
            SourceInitialized += (_, _) => WindowCornerHelper.EnableRoundedCorners(this);
            Loaded += async (_, _) => await RunLoadAsync();
        }

        /// <summary>
        /// Runs the load directly, because the window is never shown and so Loaded never fires.
        /// </summary>
        public async void StartHidden()
        {
            _hidden = true;
            await RunLoadAsync();
        }

        private async System.Threading.Tasks.Task RunLoadAsync()
        {
            var progress = new System.Progress<LoadProgress>(p =>
            {
                StatusText.Text = p.Text;
                // A total of 0 becomes a maximum of 1. A step beyond the total is clamped, so step
                // 5 of 3 shows as full.
                ProgressBar.Maximum = Math.Max(p.TotalSteps, 1);
                ProgressBar.Value = Math.Clamp(p.Step, 0, ProgressBar.Maximum);
            });

            var shutdown = await _mainWindow.RefreshClientInfoAsync(progress);
            if (shutdown)
            {
                Application.Current.Shutdown();
                return;
            }

            // Subscribed only after a load that did not ask to shut down.
            _mainWindow.Closed += (_, _) => Application.Current.Shutdown();

            if (_hidden)
            {
                _mainWindow.HideToTray(false);
                Close();
            }
            else
            {
                _mainWindow.Show();
                Close();
            }
        }
    }
}
