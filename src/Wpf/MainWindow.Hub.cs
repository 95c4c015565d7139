/*
 * Routes navigation between the home page, the list of all games, project pages and the events,
 * store and inventory sections, and animates each page change. A rail selection is dispatched on
 * the current section. Home-side pages set _section, _currentPageKey and the background, then call
 * SwitchPage with an order from PageOrder, so the slide direction follows the rail position.
 * EnsureProjectView builds each project view once, wires all its events to main-window handlers
 * and caches it in _projectViews. Section tabs open their section with a filter taken from the
 * current page or section, and UpdateSectionTabs keeps labels, checked states and overlays in step
 * with _section.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using Hub.Wpf.Resources;
using Hub.Wpf.Views;
using Microsoft.Web.WebView2.Core;

namespace Hub.Wpf;

public partial class MainWindow
{
    private void NavRail_PageSelected(string key)
    {
        // In the events, store and inventory sections the rail key is that section's filter; only
        // on the home side does it pick a page, where null means home and AllGamesKey the list of
        // all games.
        if (_section == HubSection.Events)
        {
            ShowEvents(key);
        }
        else if (_section == HubSection.Store)
        {
            ShowStore(key);
        }
        else if (_section == HubSection.Inventory)
        {
            ShowInventory(key);
        }
        else if (key is null)
        {
            ShowHome();
        }
        else if (key == AllGamesKey)
        {
            ShowAllGames();
        }
        else
        {
            ShowProject(key);
        }
    }

    /// <summary>
    /// Порядок страниц в рельсе: главная, затем все игры и проекты — порядок рельса.
    /// </summary>
    private int PageOrder(string? key) => key switch
    {
        null => 0,
        AllGamesKey => 1,
        _ => 2 + Array.FindIndex(ProjectDisplayInfos, p => p.Key == key),
    };

    /// <summary>
    /// Переключение страницы в хосте: снимок старого содержимого уходит за край в направлении
    /// перехода (новый пункт ниже — старое вверх), на его место въезжает новое.
    /// Направление — по порядку рельса.
    /// </summary>
    private void SwitchPage(UIElement content, int order, Action? apply = null)
    {
        // Страница уже на месте — только применяем настройку.
        if (_pageShown && ReferenceEquals(PageHost.Content, content) && order == _shownOrder)
        {
            // The same content at the same order is neither re-shown nor animated, but the apply
            // step still runs, so a section can re-filter in place.
            apply?.Invoke();
            return;
        }

        // Direction is the sign of the order difference: going from order 2 to order 4 gives +1,
        // so the old page slides up and the new one comes in from below. It is 0 on the first
        // switch, while the window is hidden or before layout, and no animation runs then.
        var direction = _pageShown && IsVisible && PageArea.ActualHeight > 0
            ? Math.Sign(order - _shownOrder)
            : 0;
        _pageShown = true;
        _shownOrder = order;
        // Предыдущие сдвиги сбрасываются в исходное положение.
        PageHostShift.BeginAnimation(TranslateTransform.YProperty, null);
        PageSnapshotShift.BeginAnimation(TranslateTransform.YProperty, null);
        PageHostShift.Y = 0;
        PageSnapshot.Visibility = Visibility.Hidden;
        if (direction != 0 && PageHost.Content is UIElement)
        {
            var width = PageHost.ActualWidth;
            var height = PageArea.ActualHeight;
            var dpi = VisualTreeHelper.GetDpi(this);
            // The bitmap is sized in device pixels: DIP size times the DPI scale, rounded up and
            // at least 1, so 800 DIP at scale 1.25 gives 1000 pixels. It is then displayed at DIP
            // size, so it lines up with the live host.
            var snapshot = new RenderTargetBitmap(
                Math.Max(1, (int)Math.Ceiling(width * dpi.DpiScaleX)),
                Math.Max(1, (int)Math.Ceiling(PageHost.ActualHeight * dpi.DpiScaleY)),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            snapshot.Render(PageHost);
            PageSnapshot.Source = snapshot;
            PageSnapshot.Width = width;
            PageSnapshot.Height = PageHost.ActualHeight;
            PageSnapshot.Visibility = Visibility.Visible;

            // New content and its apply step come after the render, so the bitmap still holds the
            // old page.
            PageHost.Content = content;
            apply?.Invoke();

            var duration = new Duration(TimeSpan.FromMilliseconds(320));
            var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
            // The snapshot moves from 0 to minus direction times height while the host moves from
            // direction times height to 0, both over 320 ms with the same easing, so the two pages
            // stay edge to edge.
            var snapshotMotion = new DoubleAnimation(0, -direction * height, duration)
            {
                EasingFunction = ease,
            };
            snapshotMotion.Completed += (_, _) =>
            {
                // Следующий переход мог уже заменить снимок — тогда его не трогаем.
                if (ReferenceEquals(PageSnapshot.Source, snapshot))
                    PageSnapshot.Visibility = Visibility.Hidden;
            };
            PageSnapshotShift.BeginAnimation(TranslateTransform.YProperty, snapshotMotion);
            PageHostShift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(
                direction * height, 0, duration) { EasingFunction = ease });
        }
        else
        {
            // With no direction, the content is replaced in place without animation.
            PageHost.Content = content;
            apply?.Invoke();
        }
    }

    private void ShowHome()
    {
        _section = HubSection.Home;
        _currentPageKey = null;
        // Going home also clears the store page key.
        _storePageKey = null;
        UpdateSectionTabs();
        NavRail.SetSelectedKey(null);
        BackgroundImage.Source = ResourceImages.TryLoad(HubBackgroundPath);
        SwitchPage(_homeSection, PageOrder(null));
        UpdateDesktopLayout();
    }

    private void ShowAllGames()
    {
        _section = HubSection.Home;
        _currentPageKey = AllGamesKey;
        UpdateSectionTabs();
        BackgroundImage.Source = ResourceImages.TryLoad(HubBackgroundPath);
        // The view is created once and reused; locale and projects are set only when it is
        // created.
        if (_allGamesView is null)
        {
            _allGamesView = new AllGamesView();
            _allGamesView.SetLocale(_currentLocale);
            _allGamesView.SetProjects(ProjectDisplayInfos);
            // A game picked here updates the rail selection explicitly, because ShowProject may
            // route to the store page instead.
            _allGamesView.GameSelected += key =>
            {
                NavRail.SetSelectedKey(key);
                ShowProject(key);
            };
        }

        SwitchPage(_allGamesView, PageOrder(AllGamesKey));
        UpdateDesktopLayout();
    }

    /// <summary>
    /// Открытие проекта: проект, которого нет в библиотеке, открывается страницей магазина.
    /// </summary>
    private void ShowProject(string key)
    {
        // Projects that are not in the library return early, before _section or any page key is
        // changed here.
        if (!IsInLibrary(key))
        {
            ShowStorePage(key, false);
            return;
        }

        _section = HubSection.Home;
        _currentPageKey = key;
        _storePageKey = null;
        // Последний выбранный в библиотеке проект запоминается.
        _lastLibraryKey = key;
        UpdateSectionTabs();
        NavRail.SetSelectedKey(key);
        // First throws if the key is not in KnownProjects, so keys must come from the known
        // project list.
        var info = KnownProjects.First(p => p.Key == key);
        // A project with no art of its own uses the shared hub background.
        BackgroundImage.Source = info.BackgroundArt ?? ResourceImages.TryLoad(HubBackgroundPath);
        var view = EnsureProjectView(key);
        SwitchPage(view, PageOrder(key));
        UpdateDesktopLayout();
        // Доступ перечитывается при каждом заходе на страницу.
        RefreshAccessAsync(false);
    }

    private ProjectView EnsureProjectView(string key)
    {
        var info = KnownProjects.First(p => p.Key == key);
        // Views are built once per key and cached; everything below runs only on creation, and
        // later changes reach the view through separate calls.
        if (!_projectViews.TryGetValue(key, out var view))
        {
            view = new ProjectView();
            view.SetProject(info, _currentLocale);
            view.SetComingSoon(IsComingSoon(info));
            // The play handler depends on the project kind: web, installed, or otherwise
            // PlayAsync. Each one gets the view's setters to toggle the button and show status.
            if (info.Kind == ProjectKind.Web)
            {
                view.PlayClicked += () => PlayWebProjectAsync(
                    info,
                    view.SetPlayEnabled,
                    view.SetStatus);
            }
            else if (info.Kind == ProjectKind.Installed)
            {
                view.PlayClicked += () => PlayInstalledAsync(
                    info,
                    view.SetPlayEnabled,
                    view.SetStatus);
            }
            else
            {
                view.PlayClicked += () => PlayAsync(key, view.SetPlayEnabled, view.SetStatus);
            }

            // A cached access entry may be null, and it is then shown as unknown access and not
            // authenticated.
            if (_access.TryGetValue(key, out var status))
                view.SetAccess(status?.Access ?? ServerAccess.Unknown, status?.Authenticated ?? false);
            view.SetFeed(_currentFeed);
            view.SetClientInfo(_projectInfo.GetValueOrDefault(key));
            ShowUpdateAvailable(key, view);
            view.LinkRequested += OpenExternalUrl;
            view.EventsRequested += () => ShowEvents(key);
            view.EventSelected += code =>
            {
                // Событие открывается с фильтром по этому проекту.
                _eventsFilter = key;
                OpenEvent(code);
            };
            view.EventsTabOpened += () => RefreshEventsAsync();
            view.SetEvents(ProjectActiveEvents(info));
            view.SetRunning(Playtime.IsPlaying(key));
            view.CloseClicked += () => CloseRunningGame(key);
            // The account name is empty while no one is signed in.
            view.SetAccountName(_dalratroTokens is null ? "" : AccountName);
            view.StorePageRequested += () => ShowStorePage(key, true);
            // Удаление из библиотеки: после него открывается библиотека.
            view.RemoveFromLibraryRequested += () =>
            {
                RemoveFromLibrary(key);
                OpenLibrary();
            };
            // Установленный клиент — своя проверка файлов и своё удаление.
            var clientView = view;
            if (info.Kind == ProjectKind.Installed)
            {
                view.VerifyFilesRequested += () => VerifyInstalledAsync(info, clientView);
                view.UninstallRequested += () => UninstallInstalled(info, clientView);
            }
            else
            {
                view.VerifyFilesRequested += () => VerifyClientFilesAsync(key, clientView);
                view.UninstallRequested += () => UninstallClient(key, clientView);
            }

            AttachWallet(key, view);
            // The view is cached only after every handler is attached.
            _projectViews[key] = view;
        }

        return view;
    }

    /// <summary>
    /// Ещё готовится: показываем, но запуск закрыт. Решает флаг сервера; флаг карточки
    /// действует, пока у проекта нет полностью настроенного входа.
    /// </summary>
    private bool IsComingSoon(ProjectDisplayInfo info)
    {
        // Example: a card flagged coming soon whose project has a complete SSO is ready unless the
        // server flag says otherwise; with no server details at all, the card flag alone decides.
        _projectInfo.TryGetValue(info.Key, out var details);
        if (details?.ComingSoon == true) return true;
        return info.ComingSoon && details?.Sso is not { IsComplete: true };
    }

    /// <summary>
    /// Перечитывает готовность проектов после загрузки сведений о них и обновляет
    /// статусы на главной.
    /// </summary>
    private void ApplyComingSoon()
    {
        foreach (var (key, view) in _projectViews)
            view.SetComingSoon(IsComingSoon(KnownProjects.First(p => p.Key == key)));
        foreach (var info in ProjectDisplayInfos)
            UpdateHomeGameStatus(info);
        // The wallet game is taken from the server details only when it is one of the two accepted
        // values; any other value leaves Currency.RebornWalletGame unchanged.
        if (_projectInfo.TryGetValue("ChibiReborn", out var reborn)
            && reborn.WalletGame is "chibireborn" or "chibireborn-test")
            Currency.RebornWalletGame = reborn.WalletGame;
    }

    private void HomeTab_Click(object sender, RoutedEventArgs e)
    {
        // Home is re-shown only when another section or page is in front; tabs are resynced either
        // way, so the clicked tab's checked state is restored.
        if (_section != HubSection.Home || !ReferenceEquals(PageHost.Content, _homeSection))
            ShowHome();
        UpdateSectionTabs();
    }

    /// <summary>
    /// Фильтр, с которым открывается раздел с любой вкладки: проект текущей страницы
    /// на главной, иначе фильтр текущего раздела.
    /// </summary>
    private string? SectionFilter => _section == HubSection.Home ? _currentPageKey : _eventsFilter;

    private void EventsTab_Click(object sender, RoutedEventArgs e)
    {
        // Clicking the tab of the section already shown only resyncs the tabs.
        if (_section != HubSection.Events)
            ShowEvents(SectionFilter);
        UpdateSectionTabs();
    }

    /// <summary>
    /// Магазин открывается с фильтром текущего раздела.
    /// </summary>
    private void StoreTab_Click(object sender, RoutedEventArgs e)
    {
        if (_section != HubSection.Store)
            ShowStore(SectionFilter);
        UpdateSectionTabs();
    }

    private void InventoryTab_Click(object sender, RoutedEventArgs e)
    {
        if (_section != HubSection.Inventory)
            ShowInventory(SectionFilter);
        UpdateSectionTabs();
    }

    private void UpdateSectionTabs()
    {
        HomeTab.Content = Localize("Главная", "Home", "首页");
        EventsTab.Content = Localize("События", "Events", "活动");
        StoreTab.Content = Localize("Магазин", "Store", "商店");
        // The count is appended only when it is above zero, so 3 available items show as the label
        // followed by " (3)".
        InventoryTab.Content = $"{Localize("Инвентарь", "Inventory", "背包")}" +
            (_inventoryAvailable > 0 ? $" ({_inventoryAvailable})" : "");
        // Home is checked only on the home page itself; any project or all-games page checks
        // Library instead.
        HomeTab.IsChecked = _section == HubSection.Home && _currentPageKey is null;
        LibraryTab.Content = Localize("Библиотека", "Library", "游戏库");
        LibraryTab.IsChecked = _section == HubSection.Home && _currentPageKey is not null;
        UpdateDesktopLayout();
        EventsTab.IsChecked = _section == HubSection.Events;
        StoreTab.IsChecked = _section == HubSection.Store;
        InventoryTab.IsChecked = _section == HubSection.Inventory;
        ProfileTab.Content = Localize("Профиль", "Profile", "个人资料");
        ProfileTab.IsChecked = _section == HubSection.Profile;
        // The shade covers store and inventory, the store drawer closes when leaving the store,
        // and the overlay host is visible only in the store.
        SectionShade.Visibility = _section is HubSection.Store or HubSection.Inventory
            ? Visibility.Visible
            : Visibility.Collapsed;
        if (_section != HubSection.Store) _storeView?.CloseDrawer();
        OverlayHost.Visibility = _section == HubSection.Store ? Visibility.Visible : Visibility.Collapsed;
    }
}
