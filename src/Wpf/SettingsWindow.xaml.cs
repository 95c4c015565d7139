/*
 * The hub's settings in two sections. General: the interface language (applied at once through
 * the window's callback), the download speed limit (0 = none) and starting with Windows. Privacy,
 * only for a signed-in player: who may see the profile and which parts of it; the choice is kept
 * locally at once and sent to the server through saveProfile when the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Hub.Wpf;

public partial class SettingsWindow : Window
{
    private readonly Action<string> _applyLocale;
    private readonly bool _signedIn;
    private string _locale;
    private bool _privacyChanged;

    /// <summary><paramref name="section"/> is "general" or "privacy", the section shown first.</summary>
    internal SettingsWindow(string locale, bool signedIn, Action<string> applyLocale, Action saveProfile, string section)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => WindowCornerHelper.EnableRoundedCorners(this);
        _locale = locale;
        _signedIn = signedIn;
        _applyLocale = applyLocale;

        foreach (var language in HubLanguages.All)
        {
            var code = language.Code;
            var radio = new RadioButton { Content = language.NativeName, GroupName = "Language", IsChecked = code == locale };
            radio.Click += (_, _) => ChangeLocale(code);
            LanguagePanel.Children.Add(radio);
        }
        LimitBox.Text = HubLocalSettings.DownloadLimitKBps.ToString();
        try
        {
            AutostartBox.IsChecked = WindowsAutostart.IsEnabled();
        }
        catch (Exception)
        {
            // The registry exists only on Windows.
            AutostartBox.IsEnabled = false;
        }

        var privacy = HubLocalSettings.LoadProfilePrivacy();
        (privacy.Who switch { "friends" => WhoFriends, "none" => WhoNone, _ => WhoAll }).IsChecked = true;
        PlaytimeBox.IsChecked = privacy.Playtime;
        OnlineBox.IsChecked = privacy.Online;
        CharactersBox.IsChecked = privacy.Characters;
        PrivacyTab.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        Closed += (_, _) => { if (_privacyChanged) saveProfile(); };

        ApplyTexts();
        ShowSection(section == "privacy" && signedIn);
    }

    private string L(string ru, string en, string zh) => HubText.Pick(_locale, ru, en, zh);

    private void ApplyTexts()
    {
        Title = TitleText.Text = L("Настройки", "Settings", "设置");
        GeneralTab.Content = L("Общие", "General", "常规");
        PrivacyTab.Content = L("Приватность", "Privacy", "隐私");
        LanguageLabel.Text = L("Язык", "Language", "语言");
        LimitLabel.Text = L("Ограничение скорости загрузки", "Download speed limit", "下载速度限制");
        LimitUnit.Text = L("КБ/с", "KB/s", "KB/秒");
        LimitHint.Text = L("0 — без ограничения", "0 means no limit", "0 表示不限速");
        AutostartBox.Content = L("Запускать вместе с Windows", "Start with Windows", "开机时启动");
        WhoLabel.Text = L("Кто видит мой профиль", "Who can see my profile", "谁可以查看我的资料");
        WhoAll.Content = L("Все", "Everyone", "所有人");
        WhoFriends.Content = L("Только друзья", "Friends only", "仅好友");
        WhoNone.Content = L("Никто", "No one", "任何人都不可以");
        ShowLabel.Text = L("Показывать в профиле", "Show in my profile", "在资料中显示");
        PlaytimeBox.Content = L("Время в играх", "Playtime", "游戏时长");
        OnlineBox.Content = L("Статус в сети", "Online status", "在线状态");
        CharactersBox.Content = L("Персонажей", "Characters", "角色");
    }

    private void ShowSection(bool privacy)
    {
        GeneralTab.IsChecked = !privacy;
        PrivacyTab.IsChecked = privacy;
        GeneralPanel.Visibility = privacy ? Visibility.Collapsed : Visibility.Visible;
        PrivacyPanel.Visibility = privacy ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ChangeLocale(string code)
    {
        if (code == _locale) return;
        _locale = code;
        _applyLocale(code);
        ApplyTexts();
    }

    private void LimitBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // An empty box means no limit; text that is not a whole number is left unsaved.
        var text = LimitBox.Text.Trim();
        var value = 0;
        if (text != "" && (!int.TryParse(text, out value) || value < 0)) return;
        HubLocalSettings.SaveDownloadLimitKBps(value);
        DownloadThrottle.Reload();
    }

    private void AutostartBox_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            WindowsAutostart.SetEnabled(AutostartBox.IsChecked == true);
        }
        catch (Exception ex)
        {
            HubLog.Write("autostart not changed: " + ex.Message);
            AutostartBox.IsChecked = !AutostartBox.IsChecked;
        }
    }

    private void Privacy_Click(object sender, RoutedEventArgs e)
    {
        if (!_signedIn) return;
        var who = WhoFriends.IsChecked == true ? "friends" : WhoNone.IsChecked == true ? "none" : "all";
        HubLocalSettings.SaveProfilePrivacy(new HubLocalSettings.ProfilePrivacy(
            who, PlaytimeBox.IsChecked == true, OnlineBox.IsChecked == true, CharactersBox.IsChecked == true));
        _privacyChanged = true;
    }

    private void GeneralTab_Click(object sender, RoutedEventArgs e) => ShowSection(false);
    private void PrivacyTab_Click(object sender, RoutedEventArgs e) => ShowSection(true);
    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
