/*
 * Handles the account button and account menu, the language chosen at startup and on first run,
 * and the sidebar of social links. A click on the account button opens or closes the account popup
 * when tokens are held, and otherwise signs in through the configured SSO. Signing out revokes the
 * desktop session, clears the tokens of every project, then reloads events and inventory. The
 * language comes from an installer-written file or the stored setting, is offered once a second
 * after the window appears, and every change goes through ApplyLocale, which rerenders everything.
 * Links open as an in-window news article or in the browser.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using Microsoft.Web.WebView2.Core;
using Hub.Wpf.Resources;
using Hub.Wpf.Views;

namespace Hub.Wpf;

public partial class MainWindow
{
    /// <summary>
    /// Shared fields pick one of three behaviours: with tokens held the click toggles the popup,
    /// with only an SSO configuration it runs a sign-in, and with neither it only shows a notice.
    /// </summary>
    private async void AccountButton_Click(object sender, RoutedEventArgs e)
    {
        HubLog.Write(
            $"account click: tokens={_dalratroTokens is not null}, sso={_accountSso is not null}, enabled={AccountButton.IsEnabled}");
        if (_dalratroTokens is not null)
        {
            var open = !AccountPopup.IsOpen;
            // The friends panel is closed before the account popup opens, so the two never show
            // together.
            if (open) SetFriendsOpen(false);
            AccountPopup.IsOpen = open;
            if (open)
            {
                // Texts and balance are refreshed only when the popup opens; the balance refresh
                // starts without being awaited.
                UpdateAccountPopupTexts();
                RefreshPortalBalanceAsync();
            }
        }
        else if (_accountSso is not null)
        {
            // The button stays disabled while sign-in runs, so a second click cannot start a
            // parallel login; the finally block re-enables it even if LoginAsync throws.
            AccountButton.IsEnabled = false;
            AccountNameText.Text = Localize("Вход...", "Signing in...", "登录中...");
            try
            {
                var tokens = await DalratroAuthClient.LoginAsync(_accountSso);
                // A null result means sign-in did not complete, and the button is then rebuilt
                // from current state instead of keeping the signing-in text.
                if (tokens is not null)
                {
                    // Tokens are stored first, then the event page and inventory are reloaded for
                    // the signed-in account.
                    StoreDalratroTokens(_accountSso, tokens);
                    _eventPage?.Reload();
                    RefreshInventoryAsync();
                }
                else
                {
                    UpdateAccountButton();
                }
            }
            finally
            {
                AccountButton.IsEnabled = true;
            }
        }
        else
        {
            ShowNotice(Localize(
                "Вход через Dalratro Hub сейчас недоступен: нет связи с сервером игры или вход ещё не настроен.",
                "Dalratro Hub sign-in is unavailable: the game server can't be reached or sign-in isn't configured yet.",
                "Dalratro Hub 登录暂不可用：无法连接游戏服务器或尚未配置登录。"));
        }
    }

    private void TransferMenuItem_Click(object sender, RoutedEventArgs e)
    {
        AccountPopup.IsOpen = false;
        // The dialog receives callbacks rather than values, so it reads the token, portal URL and
        // localizer when it needs them and can ask this window to refresh the balance.
        var window = new TransferWindow(
            () => GetChibiNinjaTokenAsync(),
            () => PortalUrl,
            Localize,
            () => RefreshPortalBalanceAsync())
        {
            Owner = this,
        };
        window.ShowDialog();
    }

    private void SettingsMenuItem_Click(object sender, RoutedEventArgs e)
        => OpenSettings("general");

    private void OpenSettings(string section)
    {
        AccountPopup.IsOpen = false;
        // Settings get the current locale, whether an account is signed in, ApplyLocale for
        // language changes and a callback that saves profile settings without awaiting.
        var window = new SettingsWindow(
            _currentLocale,
            _dalratroTokens is not null,
            ApplyLocale,
            () => { _ = SaveProfileSettingsAsync(); },
            section)
        {
            Owner = this,
        };
        window.ShowDialog();
        // Язык и видимость разделов могли смениться в окне настроек.
        RefreshProfile();
    }

    /// <summary>
    /// Язык при старте: выбор из <c>install-language.txt</c>, записанный установщиком, бьёт
    /// пользовательский <c>locale</c>. Применённый выбор запоминается, иначе повторный запуск
    /// снова сбросил бы уже изменённый язык.
    /// </summary>
    private static string StartupLocale()
    {
        var root = HubInstall.Root;
        // With no install root the installer file is skipped, and only the stored or Windows
        // language applies.
        if (root is not null)
        {
            try
            {
                var file = Path.Combine(root, "install-language.txt");
                if (File.Exists(file))
                {
                    var wanted = File.ReadAllText(file).Trim();
                    // An empty file, or text already recorded as applied, is ignored, so the
                    // installer's choice wins only once; only the first space-separated word is
                    // mapped to a locale, while the whole trimmed text is recorded.
                    if (wanted.Length > 0 && wanted != HubLocalSettings.InstallLanguageApplied)
                    {
                        var locale = HubLanguages.FromInstaller(wanted.Split(' ')[0]);
                        HubLocalSettings.ApplyInstallLanguage(wanted, locale);
                        // A null locale means the installer text did not map to a known language.
                        HubLog.Write("Язык установщика: " + wanted + " → " + (locale ?? "не применён"));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Read failures are only logged, and startup goes on with the stored setting.
                HubLog.Write("Язык установщика не прочитан: " + ex.Message);
            }
        }

        var stored = HubLocalSettings.LoadLocale("");
        // When the stored value is not a known locale, the Windows language decides.
        return HubLanguages.IsKnown(stored) ? stored : HubLanguages.FromWindows();
    }

    /// <summary>
    /// Приглашение сменить язык при первом запуске. Ждём секунду после появления окна,
    /// а не показываем модальный диалог сразу после <c>Show</c>.
    /// </summary>
    private void ScheduleLanguageOffer()
    {
        // Repeated calls do nothing while a timer is pending or after the offer was made.
        if (_languageOffered || _languageOfferTimer is not null) return;
        _languageOfferTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        _languageOfferTimer.Tick += (_, _) =>
        {
            // The timer fires once and is then cleared, so if OfferLanguageOnce postpones, a later
            // call to ScheduleLanguageOffer can schedule a new attempt.
            _languageOfferTimer?.Stop();
            _languageOfferTimer = null;
            OfferLanguageOnce();
        };
        _languageOfferTimer.Start();
    }

    private void OfferLanguageOnce()
    {
        if (_languageOffered) return;
        // A language chosen earlier, for example through ApplyLocale, ends the offer without
        // showing anything.
        if (HubLocalSettings.LanguageChosen)
        {
            _languageOffered = true;
            return;
        }

        // Пока главное окно скрыто, свёрнуто или поверх него открыто другое окно — откладываем.
        if (!IsVisible || WindowState == WindowState.Minimized || OwnedWindows.Count > 0)
        {
            HubLog.Write($"language prompt postponed: visible={IsVisible}, state={WindowState}, owned={OwnedWindows.Count}");
            return;
        }

        // The flag is set before the modal dialog opens, so a second tick or call cannot show
        // another prompt.
        _languageOffered = true;
        HubLog.Write("language prompt shown");
        var stored = HubLocalSettings.LoadLocale("");
        // The dialog preselects the stored locale when it is known, and otherwise the Windows
        // language.
        var offering = stored is { Length: > 0 } && HubLanguages.IsKnown(stored)
            ? stored
            : HubLanguages.FromWindows();
        var window = new LanguagePromptWindow(offering) { Owner = this };
        window.ShowDialog();
        // Closing the dialog without choosing still counts as chosen, so the prompt is not shown
        // again.
        HubLocalSettings.MarkLanguageChosen();
        if (window.Chosen is { } chosen)
        {
            if (chosen == _currentLocale)
            {
                // Тот же язык: выбор подтверждён пользователем — сохраняем его явно.
                HubLocalSettings.SaveLocale(chosen);
            }
            else
            {
                // A different language goes through ApplyLocale, which stores the current locale
                // and rerenders the window.
                ApplyLocale(chosen);
            }
        }
    }

    private void ApplyLocale(string locale)
    {
        // Unknown locales and the current locale return early, so repeated calls from the settings
        // window cause no rerender.
        if (!HubLanguages.IsKnown(locale) || locale == _currentLocale) return;
        HubLocalSettings.MarkLanguageChosen();
        _currentLocale = locale;
        RerenderAll(locale);
    }
    private void LogoutMenuItem_Click(object sender, RoutedEventArgs e)
    {
        AccountPopup.IsOpen = false;

        // Сохранённая сессия отзывается на сервере.
        var revoked = DalratroSessionStore.Load(HubAccount.Desktop);
        // Revocation is started without awaiting its result, so sign-out does not wait for the
        // server.
        if (revoked is not null) _ = DalratroAuthClient.RevokeAsync(HubAccount.Desktop, revoked);

        // Выход очищает сессию и у каждого проекта с настроенным входом.
        StoreDalratroTokens(HubAccount.Desktop, null);
        foreach (var info in _projectInfo.Values)
        {
            // Only projects with a complete SSO configuration have tokens to clear.
            if (info.Sso is { IsComplete: true } sso) StoreDalratroTokens(sso, null);
        }
        // After sign-out the button falls back to the desktop SSO, so the next click starts a
        // sign-in instead of showing the unavailable notice.
        _accountSso = HubAccount.Desktop;
        _dalratroTokens = null;
        UpdateAccountButton();
        // The balance is cleared before it is shown again, so the previous account's amount is no
        // longer displayed.
        _portalBalance = null;
        ShowPortalBalance();
        _eventPage?.Reload();
        RefreshInventoryAsync();
    }

    private void ShowNotice(string text)
        => MessageBox.Show(this, text, "Dalratro Hub", MessageBoxButton.OK, MessageBoxImage.Information);

    private void BuildSocialSidebar()
    {
        var socials = new[]
        {
            (glyph: "🌐", icon: "icons/sait.png", key: "Web"),
            (glyph: "VK", icon: "icons/vk.png", key: "Vk"),
            (glyph: "💬", icon: "icons/discord.png", key: "Discord"),
            (glyph: "✈", icon: "icons/telegram.png", key: "Telegram"),
            (glyph: "▶", icon: "icons/yt.png", key: "Youtube"),
        };
        foreach (var (glyph, icon, key) in socials)
        {
            // If an icon resource does not load, the button shows its text glyph instead.
            var image = ResourceImages.TryLoad(icon);
            var button = new Button
            {
                Width = 48,
                Height = 48,
                Margin = new Thickness(0, 0, 0, 12),
                Style = (Style)FindResource("TitleBarIconButtonStyle"),
                Content = image is null
                    ? new TextBlock { Text = glyph, FontSize = 14 }
                    : new Image { Source = image, Width = 40, Height = 40, Stretch = Stretch.Uniform },
            };
            // The key is captured instead of the URL, so the link is looked up in _socialLinks
            // only when the button is clicked.
            button.Click += (_, _) => OpenSocialLink(key);
            ToolTipService.SetPlacement(button, PlacementMode.Left);
            ToolTipService.SetHorizontalOffset(button, -8);
            ToolTipService.SetInitialShowDelay(button, 200);
            SocialSidebar.Children.Add(button);
            // Buttons are kept with their keys so UpdateSocialToolTips can relabel them after a
            // language change.
            _socialButtons.Add((button, key));
        }
        UpdateSocialToolTips();
    }

    /// <summary>
    /// Подсказки соцкнопок собираются заново при каждой смене языка.
    /// </summary>
    private void UpdateSocialToolTips()
    {
        foreach (var (button, key) in _socialButtons)
        {
            // An unknown key is used as its own tooltip text.
            button.ToolTip = key switch
            {
                "Web" => Localize("Сайт", "Website", "官网"),
                "Vk" => Localize("ВКонтакте", "VK", "VK"),
                "Discord" => "Discord",
                "Telegram" => "Telegram",
                "Youtube" => "YouTube",
                _ => key,
            };
        }
    }

    private void OpenSocialLink(string key)
    {
        // Keys with no configured link do nothing.
        if (_socialLinks.TryGetValue(key, out var url)) OpenExternalUrl(url);
    }

    private void OpenExternalUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;

        // Статья собственного новостного портала открывается поверх главной.
        // Всё остальное — во внешнем браузере.
        var slug = DalratroNewsClient.ArticleSlug(url);
        if (slug is not null)
        {
            ShowNewsArticle(slug);
            return;
        }

        // Every other URL goes through OpenInBrowser, which applies its own scheme check.
        OpenInBrowser(url);
    }

    /// <summary>
    /// Во внешнем браузере — только адреса http(s): ссылку приносит любой ответ бэка.
    /// </summary>
    private static void OpenInBrowser(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        // Relative or malformed URLs and any scheme other than http or https are dropped silently;
        // only the rest is handed to the shell's default handler.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
