/*
 * About the hub: its version, a check for a newer one and its installation. Prompt opens the same
 * window straight on an update that was found; only there "Later" is offered, and never for a
 * critical update. Installing goes through SelfUpdater; when it hands over to the update, exit
 * closes the hub, otherwise the reason it failed is shown.
 */
using System.Windows;
using System.Windows.Input;

namespace Hub.Wpf;

public partial class AboutWindow : Window
{
    /// <summary>
    /// Turns an update check into the message and the button layout, and runs the install from the
    /// same state. ShowUpdate is the only place that maps a check result to the text and to the
    /// visibility of the check, install and later buttons; Prompt and the check button both feed
    /// it. The update it keeps in _update is what the install button installs, so installing needs
    /// an earlier non-null result. The _installing flag is what the Closing handler reads to refuse
    /// closing.
    /// </summary>
    private readonly Func<string, string, string, string> _l;
    private readonly Func<Task<HubUpdateInfo?>> _check;
    private readonly Action _exit;
    private HubUpdateInfo? _update;
    private bool _prompt;
    private bool _installing;

    /// <summary>The player chose "Later" for the update the prompt offered.</summary>
    public bool Postponed { get; private set; }

    /// <summary><paramref name="check"/> gives null when the check failed.</summary>
    internal AboutWindow(Func<string, string, string, string> localize, Func<Task<HubUpdateInfo?>> check, Action exit)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => WindowCornerHelper.EnableRoundedCorners(this);
        _l = localize;
        _check = check;
        _exit = exit;
        Title = TitleText.Text = _l("О программе", "About", "关于");
        LogoImage.Source = Views.DesktopUi.Art("logo.png");
        VersionText.Text = _l("Версия ", "Version ", "版本 ") + HubVersion.Current;
        CheckButton.Content = _l("Проверить обновления", "Check for updates", "检查更新");
        InstallButton.Content = _l("Установить", "Install", "安装");
        LaterButton.Content = _l("Позже", "Later", "稍后");
        // The window stays while the update is being installed.
        Closing += (_, e) => e.Cancel = _installing;
    }

    /// <summary>The window opened on a found update.</summary>
    internal static AboutWindow Prompt(Func<string, string, string, string> localize, Func<Task<HubUpdateInfo?>> check,
        Action exit, HubUpdateInfo update)
    {
        // The object initializer sets _prompt after the constructor has run but before ShowUpdate,
        // which needs it to decide whether Later is shown.
        var window = new AboutWindow(localize, check, exit) { _prompt = true };
        window.ShowUpdate(update);
        return window;
    }

    private void ShowUpdate(HubUpdateInfo? info)
    {
        _update = info;
        var available = SelfUpdater.IsUpdateAvailable(info);
        MessageText.Text = info is null
            ? _l("Не удалось проверить обновления.", "Couldn't check for updates.", "无法检查更新。")
            : !available ? _l("Установлена последняя версия.", "You have the latest version.", "已是最新版本。")
            : string.Format(_l("Доступна версия {0}.", "Version {0} is available.", "有新版本 {0}。"), info.Version)
              + (info.Critical ? " " + _l("Это важное обновление.", "This is an important update.", "这是重要更新。") : "");
        CheckButton.Visibility = available ? Visibility.Collapsed : Visibility.Visible;
        InstallButton.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        // The Later rule reads info.Critical only once available and _prompt have passed, so a
        // plain About window or a critical update never offers it.
        LaterButton.Visibility = available && _prompt && !info!.Critical ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void CheckButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabled for the length of the check so a second click cannot start another one;
        // ShowUpdate then replaces the waiting text and may hide this button.
        CheckButton.IsEnabled = false;
        MessageText.Text = _l("Проверка обновлений…", "Checking for updates…", "正在检查更新…");
        ShowUpdate(await _check());
        CheckButton.IsEnabled = true;
    }

    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing until a check or the prompt has stored an update.
        if (_update is not { } update) return;
        _installing = true;
        // With these buttons off and the Closing handler cancelling, the window cannot be
        // dismissed while the update is being applied.
        InstallButton.IsEnabled = LaterButton.IsEnabled = CloseButton.IsEnabled = false;
        InstallProgress.Visibility = Visibility.Visible;
        InstallProgress.IsIndeterminate = true;
        // Progress<T> posts each report to the context it was created on, here the UI thread, so
        // setting MessageText from it is allowed.
        var progress = new Progress<LoadProgress>(p => MessageText.Text = p.Text);
        var applied = await SelfUpdater.CheckAndApplyAsync(update, progress, 1, 1, retryRejected: true);
        // Cleared before Close below, otherwise the Closing handler would cancel that Close.
        _installing = false;
        InstallProgress.Visibility = Visibility.Collapsed;
        InstallButton.IsEnabled = LaterButton.IsEnabled = CloseButton.IsEnabled = true;
        if (applied)
        {
            // The update helper takes over from here.
            _exit();
            Close();
            return;
        }
        // When nothing was applied, the reason comes from SelfUpdater.LastFailure; any value not
        // listed gets the connection message.
        MessageText.Text = SelfUpdater.LastFailure switch
        {
            HubUpdateFailure.None => _l("Обновление не требуется.", "No update is needed.", "无需更新。"),
            HubUpdateFailure.Rejected => _l("Эта версия уже была отклонена.", "This version was rejected before.", "此版本之前已被拒绝。"),
            HubUpdateFailure.Incomplete => _l("Обновление скачалось не полностью. Повторите.", "The update was not downloaded completely. Try again.", "更新未完整下载，请重试。"),
            HubUpdateFailure.HashMismatch => _l("Скачанное обновление повреждено (контрольная сумма не совпала).", "The downloaded update is damaged (checksum mismatch).", "下载的更新已损坏（校验和不匹配）。"),
            HubUpdateFailure.VersionMismatch => _l("Скачанный файл не той версии.", "The downloaded file has the wrong version.", "下载的文件版本不符。"),
            HubUpdateFailure.Manifest => _l("Список файлов обновления не прошёл проверку.", "The update's file list failed the check.", "更新文件清单校验失败。"),
            HubUpdateFailure.SelfTest => _l("Новая версия не запустилась, оставлена текущая.", "The new version didn't start; the current one is kept.", "新版本无法启动，已保留当前版本。"),
            _ => _l("Не удалось скачать обновление. Проверьте соединение и повторите.", "Couldn't download the update. Check the connection and try again.", "无法下载更新，请检查网络后重试。"),
        };
    }

    private void LaterButton_Click(object sender, RoutedEventArgs e)
    {
        // Set before Close so the caller can read it once the window has closed; the Close button
        // leaves it false.
        Postponed = true;
        Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove works only while the left button is held, hence the check on the button state.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
