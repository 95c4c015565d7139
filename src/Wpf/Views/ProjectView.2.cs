/*
 * Fills a project panel from display data and a locale, then keeps the play button in step with
 * three inputs: release state, server access with sign-in, and an outside enable flag. SetProject
 * must store the locale before the tab strip, texts and play state are built, because every
 * localized string is picked from it, with Russian for any unknown code. SetComingSoon, SetAccess
 * and SetPlayEnabled each store their input and recompute the button through ApplyPlayState. Tab
 * strip selections switch which of the two text blocks is visible.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Hub.Wpf.Views;

/// <summary>
/// Центральная панель выбранного проекта в духе лаунчеров: главный плакат с логотипом и кнопкой ИГРАТЬ,
/// горизонтальная полоска разделов (обзор / патч-ноуты) и описание выделенного раздела. Работает целиком локально,
/// никаких сетевых вызовов.
/// </summary>
public partial class ProjectView : UserControl
{
    private string _locale = "ru";
    private bool _comingSoon;
    private ServerAccess _access;
    private bool _authenticated;
    /// <summary>
    /// Starts true, so the button is enabled from the access state alone until
    /// SetPlayEnabled(false) is called.
    /// </summary>
    private bool _playRequested = true;

    /// <summary>Запрошен запуск игры для текущего проекта.</summary>
    public event Action? PlayClicked;

    public ProjectView()
    {
        InitializeComponent();
        // At construction _locale is still "ru", so these labels are Russian; SetProject rebuilds
        // them once the real locale is known.
        TabStrip.SetItems(GetTabs(), "overview");
        TabStrip.SelectionChanged += UpdateTabVisibility;
        Hero.PlayClicked += () => PlayClicked?.Invoke();
        UpdateTabVisibility("overview");
    }

    /// <summary>
    /// Any code other than "overview" or "patch" collapses both text blocks.
    /// </summary>
    private void UpdateTabVisibility(string code)
    {
        OverviewText.Visibility = code == "overview" ? Visibility.Visible : Visibility.Collapsed;
        PatchNotesText.Visibility = code == "patch" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The codes here must match the strings compared in UpdateTabVisibility and the "overview"
    /// default passed to SetItems.
    /// </summary>
    private (string Label, string Code)[] GetTabs() => _locale switch
    {
        "en" => [("Overview", "overview"), ("Patch Notes", "patch")],
        "zh" => [("概览", "overview"), ("更新说明", "patch")],
        _ =>    [("Обзор", "overview"), ("Патч-ноуты", "patch")],
    };

    private string L(string ru, string en, string zh) => _locale switch
    {
        "en" => en,
        "zh" => zh,
        _ => ru,
    };

    internal void SetProject(ProjectDisplayInfo info, string locale, BitmapImage? heroImage)
    {
        // Set first: ApplyPlayState, L and GetTabs below all read it.
        _locale = locale;
        Hero.SetContent(heroImage, info.Title, "");
        ApplyPlayState(updateNote: true);
        OverviewText.Text = info.Description(locale);
        PatchNotesText.Text = L("Скоро", "Coming soon", "敬请期待");
        TabStrip.SetItems(GetTabs(), "overview");
        UpdateTabVisibility("overview");
    }

    internal void SetComingSoon(bool comingSoon)
    {
        // Skipping unchanged input avoids a recompute that would overwrite the status line with
        // the note.
        if (comingSoon == _comingSoon) return;
        _comingSoon = comingSoon;
        ApplyPlayState(updateNote: true);
    }

    internal void SetAccess(ServerAccess access, bool authenticated)
    {
        // Both values feed the note text, so a change in either one triggers a recompute.
        if (access == _access && authenticated == _authenticated) return;
        _access = access;
        _authenticated = authenticated;
        ApplyPlayState(updateNote: true);
    }

    public void SetPlayEnabled(bool enabled)
    {
        _playRequested = enabled;
        // updateNote is false so status text set through SetStatus stays in place while only the
        // button changes.
        ApplyPlayState(updateNote: false);
    }

    public void SetStatus(string text) => Hero.SetStatus(text);

    private void ApplyPlayState(bool updateNote)
    {
        string playText;
        bool playEnabled;
        string note;

        // Coming soon wins over every access state, and it clears the note.
        if (_comingSoon)
        {
            playText = L("Скоро", "Coming soon", "敬请期待");
            playEnabled = false;
            note = "";
        }
        else
        {
            (playText, playEnabled, note) = _access switch
            {
                ServerAccess.Technical => (
                    L("Тех. работы", "Maintenance", "维护中"),
                    false,
                    _authenticated
                        ? L("Идут технические работы, вход временно закрыт.",
                            "Maintenance in progress, sign-in is temporarily closed.", "正在维护，暂时无法进入。")
                        : L("Идут технические работы. Тестерам — войдите в аккаунт Dalratro Hub.",
                            "Maintenance in progress. Testers: sign in to your Dalratro Hub account.", "正在维护。测试人员请登录 Dalratro Hub 账号。")),
                ServerAccess.TesterTechnical => (
                    L("ИГРАТЬ", "PLAY", "开始游戏"),
                    true,
                    L("Технические работы — вы входите как тестер.",
                        "Maintenance — you are entering as a tester.", "维护中 —— 您以测试人员身份进入。")),
                ServerAccess.Closed => (
                    L("Закрыт", "Closed", "已关闭"),
                    false,
                    L("Сервер закрыт.", "The server is closed.", "服务器已关闭。")),
                _ => (L("ИГРАТЬ", "PLAY", "开始游戏"), true, ""),
            };
        }

        Hero.SetPlayText(playText);
        // Both conditions must hold: with ServerAccess.TesterTechnical (enabled) and
        // _playRequested false, the button stays disabled.
        Hero.SetPlayEnabled(playEnabled && _playRequested);
        if (updateNote)
        {
            Hero.SetStatus(note);
        }
    }

    /// <summary>Кнопка PLAY в текущем состоянии доступна (сервер готов и не закрыт / не на тех. работах).</summary>
    internal bool CanPlay => !_comingSoon && _access is not (ServerAccess.Technical or ServerAccess.Closed);

    /// <summary>Текущая причина блокировки PLAY (тех. работы или сервер закрыт) — для подсказок наверху.</summary>
    internal string BlockedNote => _access is not ServerAccess.Closed
        ? L("Идут технические работы, вход временно закрыт.",
            "Maintenance in progress, sign-in is temporarily closed.", "正在维护，暂时无法进入。")
        : L("Сервер закрыт.", "The server is closed.", "服务器已关闭。");
}
