/*
 * Runs the startup load through the main window, showing each reported step in the status text and
 * progress bar. It then shuts the app down if an update is available, or else shows the main
 * window or hides it to the tray, and closes itself.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace Hub.Wpf;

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

    /// <summary>Start in tray mode: load everything, then hide instead of showing.</summary>
    public async void StartHidden()
    {
        _hidden = true;
        await RunLoadAsync();
    }

    private async Task RunLoadAsync()
    {
        // Progress created here posts its callbacks to the UI thread, so the controls can be
        // updated directly.
        var progress = new Progress<LoadProgress>(p =>
        {
            StatusText.Text = p.Text;
            // The floor of 1 keeps the maximum positive when zero steps are reported, and the
            // clamp keeps the value in range: step 5 of 3 shows as 3.
            ProgressBar.Maximum = Math.Max(p.TotalSteps, 1);
            ProgressBar.Value = Math.Clamp(p.Step, 0, ProgressBar.Maximum);
        });

        var updateAvailable = await _mainWindow.RefreshClientInfoAsync(progress);
        HubLog.Write($"client info loaded, updateAvailable={updateAvailable}");
        if (updateAvailable) { Application.Current.Shutdown(); return; }

        // This window closes itself next, so closing the main window is what ends the app.
        _mainWindow.Closed += (_, _) => Application.Current.Shutdown();

        _mainWindow.EnsureTrayIcon();

        if (_hidden)
        {
            HubLog.Write("main window hidden to tray");
            _mainWindow.HideToTray(showBalloon: false);
            Close();
            return;
        }

        HubLog.Write("main window shown");
        _mainWindow.Show();
        Close();
    }
}
