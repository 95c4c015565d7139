/*
 * Runs the main window's game library, game store pages, game-file check, repair and removal, news
 * list and article pages, and the notification feed. The saved library keys are persisted, and a
 * visible, ordered copy of them drives the home section, the store views and the navigation rail.
 * Store, news and article views are built once, cached, and re-pointed at a new "back" action each
 * time they are opened. Notifications are rebuilt from the latest launcher-update, game-update,
 * notice, event and news state. Each one is then judged unread from the persisted seen keys, and
 * the result feeds the bell badge, the open popup and tray balloons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Hub.Wpf.Views;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Size = System.Windows.Size;
using UserControl = System.Windows.Controls.UserControl;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Window = System.Windows.Window;

namespace Hub.Wpf
{
    /// <summary>Окно: Dalratro Hub — игры, новости и события. Игры ставятся и обновляются здесь же.</summary>
    public partial class MainWindow : Window
    {
        private void SyncVisibleLibrary()
        {
            // Rebuilds the visible library from scratch in ProjectDisplayInfos order, keeping only
            // saved keys; a saved key with no display entry stays persisted but is not shown.
            _library.Clear();
            _library.AddRange(ProjectDisplayInfos.Select(p => p.Key).Where(_librarySaved.Contains));
            _homeSection.SetLibrary(_library);
        }

        private void AddToLibrary(string key)
        {
            // Guards against a second add; a key can still be saved but hidden, which is why the
            // saved list is checked separately before adding.
            if (IsInLibrary(key))
                return;
            if (!_librarySaved.Contains(key))
                _librarySaved.Add(key);
            SyncVisibleLibrary();
            LibraryChanged(sync: true);
        }

        private void CloseRunningGame(string key)
        {
            // Does nothing when the game cannot be closed or a close is already under way, so
            // repeated clicks never stack dialogs or close requests.
            if (!Playtime.CanClose(key) || Playtime.IsClosing(key))
                return;
            // First throws if the key is not a known project, so callers must pass a known key.
            var title = KnownProjects.First(p => p.Key == key).Title;
            // Only an explicit Yes proceeds; closing the dialog any other way leaves the game
            // running.
            if (MessageBox.Show(
                Window.GetWindow(this)!,
                Localize(
                    "Закрыть " + title + "? Несохранённый прогресс в игре может потеряться.",
                    "Close " + title + "? Unsaved progress in the game may be lost.",
                    "关闭 " + title + "？游戏中未保存的进度可能会丢失。"),
                "Dalratro Hub",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            HubLog.Write($"close game requested: {key}");
            Playtime.Close(key);
        }

        private void RemoveFromLibrary(string key)
        {
            // Remove returns false for a key that was never saved, so nothing is synced or written
            // in that case.
            if (!_librarySaved.Remove(key))
                return;
            SyncVisibleLibrary();
            LibraryChanged(sync: true);
        }

        private void LibraryChanged(bool sync = true)
        {
            // Persists the saved keys before refreshing views, so the stored library matches what
            // the views are about to show.
            HubLocalSettings.SaveLibrary(_librarySaved);
            _homeSection.SetLibrary(_library);
            // Every cached store page re-reads its in-library flag, because adding or removing
            // from one page changes that flag for all of them.
            foreach (var (key, store) in _storeViews)
                store.SetInLibrary(IsInLibrary(key));
            // Resetting the cached rail mode to null makes the next UpdateRailMode call reapply
            // the rail images even if the mode has not flipped.
            _railLibraryMode = null;
            UpdateDesktopLayout();
            RefreshProfile();
            if (sync)
                ScheduleProfileSync();
        }

        private void OpenLibrary()
        {
            _section = HubSection.Home;
            _storePageKey = null;

            // Picks the page to show by priority: the current page if it is still in the library,
            // else the last library page, else the first visible library entry; for example, after
            // removing the current game this falls through to the last or first remaining one.
            var key = _currentPageKey != null && IsInLibrary(_currentPageKey) ? _currentPageKey
                : _lastLibraryKey != null && IsInLibrary(_lastLibraryKey) ? _lastLibraryKey
                : _library.FirstOrDefault();

            if (key == null)
                ShowEmptyLibrary();
            else
                ShowProject(key);
        }

        private void ShowEmptyLibrary()
        {
            _section = HubSection.Home;
            _storePageKey = null;
            // Sets the current page to the empty-library marker rather than null, so CaptureReturn
            // does not treat it as a project page.
            _currentPageKey = EmptyLibraryKey;
            UpdateSectionTabs();
            NavRail.SetSelectedKey(null);
            BackgroundImage.Source = ResourceImages.TryLoad(HubBackgroundPath);
            // Built on first use and then reused, so its localized texts are the ones in effect
            // when it was first built.
            _emptyLibraryView ??= BuildEmptyLibrary();
            SwitchPage(_emptyLibraryView, 1);
            UpdateDesktopLayout();
        }

        private System.Windows.UIElement BuildEmptyLibrary()
        {
            var panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 460
            };
            var title = DesktopUi.Text(Localize("В библиотеке пока нет игр", "Your library is empty", "游戏库中还没有游戏"), 24, Brushes.White, true);
            title.TextAlignment = TextAlignment.Center;
            panel.Children.Add(title);
            var hint = DesktopUi.Text(
                Localize("Откройте игру на главной и нажмите «Добавить в библиотеку» — она появится здесь, с запуском и вашим прогрессом.",
                    "Open a game on the home page and press “Add to library” — it will appear here with launch and your progress.",
                    "在首页打开游戏并点击“加入游戏库”，它就会出现在这里。"),
                15, DesktopUi.Muted);
            hint.TextAlignment = TextAlignment.Center;
            hint.Margin = new Thickness(0, 12, 0, 24);
            panel.Children.Add(hint);
            // Opens the home page, where a game can be picked and added.
            var choose = DesktopUi.Button(Localize("Выбрать игру", "Choose a game", "选择游戏"), () => ShowHome(), primary: true);
            choose.HorizontalAlignment = HorizontalAlignment.Center;
            choose.MinWidth = 180;
            choose.Height = BottomBarHeight;
            choose.FontSize = 15;
            panel.Children.Add(choose);
            // The transparent background makes the whole area hit-testable while the panel stays
            // centred.
            return new Grid { Background = Brushes.Transparent, Children = { panel } };
        }

        private void ShowStorePage(string key, bool fromLibrary = false)
        {
            // The back action is chosen per call, so a cached store page returns to the project
            // page when opened from the library and to home otherwise.
            _storeBack = fromLibrary
                ? () => ShowProject(key)
                : () => ShowHome();
            _section = HubSection.Home;
            // Clears the project-page key so CaptureReturn and the rail see a store page,
            // identified by _storePageKey instead.
            _currentPageKey = null;
            _storePageKey = key;
            UpdateSectionTabs();

            var info = KnownProjects.First(p => p.Key == key);
            var view = EnsureProjectView(key);
            // A store view is created and wired only once per key; later calls reuse it and only
            // refresh its back text and page order.
            if (!_storeViews.TryGetValue(key, out var store))
            {
                store = new GameStoreView(info, _currentLocale);
                store.SetInLibrary(IsInLibrary(key));
                store.SetFeed(_currentFeed);
                // Seeds the store with the project view's current status; the StatusChanged
                // subscription then keeps the two in step.
                var (text, brush) = view.StatusSummary;
                store.SetStatus(text, brush);
                view.StatusChanged += store.SetStatus;
                // Adding from the store also jumps straight to the game's library page.
                store.AddRequested += () => { AddToLibrary(key); ShowProject(key); };
                store.PlayRequested += () => StartGameFromHome(key);
                store.CloseRequested += () => CloseRunningGame(key);
                store.OpenLibraryRequested += () => ShowProject(key);
                store.HomeRequested += () => ShowHome();
                // Reads _storeBack at click time, so the cached view follows whichever caller
                // opened it last, with home as the fallback.
                store.BackRequested += () => (_storeBack ?? (() => ShowHome()))();
                store.SetComingSoon(IsComingSoon(info));
                store.SetRunning(Playtime.IsPlaying(key));
                store.LinkRequested += url => OpenExternalUrl(url);
                _storeViews[key] = store;
                LoadStoreMedia(key, store);
            }

            store.SetBackText(fromLibrary
                ? Localize("В библиотеку", "Back to library", "返回游戏库")
                : Localize("На главную", "Back to home", "返回首页"));

            // Store pages use page order 50 plus the game's display index, so the third game gets
            // 52; a key missing from ProjectDisplayInfos gives -1 and thus 49.
            SwitchPage(store, 50 + Array.FindIndex(ProjectDisplayInfos, p => p.Key == key));
            UpdateDesktopLayout();
            // Started without awaiting.
            RefreshAccessAsync(false);
        }

        private async System.Threading.Tasks.Task VerifyClientFilesAsync(string key, ProjectView view)
        {
            // Skips a running game, a key already busy in _activeDownloads, or a project with no
            // launch info; the same busy set keeps check, repair and uninstall from overlapping.
            if (Playtime.IsPlaying(key) || _activeDownloads.Contains(key) || !_projectInfo.TryGetValue(key, out var info))
                return;
            _activeDownloads.Add(key);
            // Play stays disabled until the finally block, so the game cannot start while its
            // files are checked or rewritten.
            view.SetPlayEnabled(false);
            try
            {
                view.SetStatus(Localize("Проверка файлов игры...", "Checking game files...", "正在检查游戏文件..."));
                var (status, detail) = await GameIntegrity.CheckAsync(key, ProjectUpdater.ProjectDir(key));
                HubLog.Write($"verify {key}: {status} {detail}");
                // On a clean check the early return still runs the finally block, which frees the
                // key and re-enables Play.
                if (status == GameIntegrityStatus.Ok)
                {
                    view.SetStatus(Localize("Файлы игры в порядке", "Game files are OK", "游戏文件完好"));
                    return;
                }

                var progress = new Progress<ProjectDownloadProgress>(p => UpdateDownload(key, p));
                // force: true makes the updater fetch files again even when versions match, which
                // is what repairs a failed check.
                await ProjectUpdater.EnsureUpToDateAsync(key, info, _currentLocale,
                    new Progress<string>(view.SetStatus), progress, force: true);
                FinishDownload(key, Localize("Файлы восстановлены", "Files restored", "文件已恢复"), DownloadEnd.Done);
                (status, detail) = await GameIntegrity.CheckAsync(key, ProjectUpdater.ProjectDir(key));
                view.SetStatus(status == GameIntegrityStatus.Mismatch
                    ? Localize("Не удалось восстановить файлы: ", "Could not restore files: ", "无法恢复文件：") + detail
                    : Localize("Файлы игры восстановлены", "Game files restored", "游戏文件已恢复"));
            }
            catch (Exception ex)
            {
                HubLog.Write($"verify {key} failed", ex);
                // Ends any download progress as failed before the error text replaces the status
                // line.
                FinishDownload(key, Localize("Ошибка проверки", "Check failed", "检查失败"), DownloadEnd.Failed);
                view.SetStatus(Localize("Ошибка проверки: ", "Check failed: ", "检查失败：") + ex.Message);
            }
            finally
            {
                _activeDownloads.Remove(key);
                view.SetPlayEnabled(true);
                // Re-reads the client state so the page reflects whatever the check or repair left
                // on disk.
                view.RefreshClient();
            }
        }

        private void UninstallClient(string key, ProjectView view)
        {
            // A running game or a key busy in _activeDownloads is left untouched, so files in use
            // or being written are never deleted.
            if (Playtime.IsPlaying(key) || _activeDownloads.Contains(key))
                return;
            var title = KnownProjects.First(p => p.Key == key).Title;
            // Only OK proceeds; the library entry is kept either way, so Play will download the
            // files again.
            if (MessageBox.Show(Window.GetWindow(this)!,
                    Localize(
                        $"Удалить файлы игры «{title}» с этого компьютера? Игра останется в библиотеке — «Играть» скачает её заново.",
                        $"Remove {title} game files from this computer? The game stays in your library — Play will download it again.",
                        $"从本机删除「{title}」的游戏文件？游戏仍保留在游戏库中，点击“开始游戏”会重新下载。"),
                    "Dalratro Hub", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;
            try
            {
                var dir = ProjectUpdater.ProjectDir(key);
                // A missing directory is not an error; the integrity record is still removed so a
                // later check starts fresh.
                if (Directory.Exists(dir))
                    Directory.Delete(dir, recursive: true);
                GameIntegrity.Delete(key);
                HubLog.Write($"uninstall {key}: {dir} removed");
                view.SetStatus(Localize("Файлы игры удалены", "Game files removed", "游戏文件已删除"));
            }
            catch (Exception ex)
            {
                HubLog.Write($"uninstall {key} failed", ex);
                view.SetStatus(Localize("Не удалось удалить: ", "Could not remove: ", "无法删除：") + ex.Message);
            }
            // Runs after both success and failure so the page shows what is actually left on disk.
            view.RefreshClient();
        }

        private void UpdateRailMode()
        {
            // The rail is in library mode exactly when the Home section is active.
            var library = _section == HubSection.Home;
            // Images are reapplied only when the mode flips, or after LibraryChanged resets the
            // cached mode to null.
            if (_railLibraryMode == library)
                return;
            _railLibraryMode = library;
            // In Home the rail highlights the current page key; in other sections it uses the
            // events filter.
            ApplyNavRailImages(_section == HubSection.Home ? _currentPageKey : _eventsFilter);
        }

        private void LoadStoreMedia(string key, GameStoreView store)
        {
            // Content from the site is applied synchronously, with an empty list when none is
            // found for the locale.
            if (HubContent.FromSite(key))
            {
                store.SetMedia(HubContent.Media(key, _currentLocale) ?? new List<GameMediaItem>());
                return;
            }
            // Otherwise media are fetched in the background and applied on the UI thread via the
            // captured synchronization context, since the store view is a WPF control.
            GameMediaClient.FetchAsync(key).ContinueWith(t => store.SetMedia(t.Result),
                TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void RefreshStoreMedia()
        {
            // Reloads media for every cached store page, including ones not currently shown.
            foreach (var (key, store) in _storeViews)
                LoadStoreMedia(key, store);
        }

        /// <summary>Полный список новостей.</summary>
        private void ShowAllNews()
        {
            // The return target is captured only when arriving from outside the news list and
            // article pages, so moving list to article and back keeps the original place to return
            // to.
            if (!ReferenceEquals(PageHost.Content, _newsList) && !ReferenceEquals(PageHost.Content, _articleView))
                _newsListBack = CaptureReturn();
            if (_newsList == null)
            {
                _newsList = new Views.NewsListView();
                _newsList.BackRequested += () => (_newsListBack ?? (() => ShowHome()))();
                _newsList.NewsSelected += OpenNewsItem;
            }
            // Clearing the article slug makes any article fetch still in flight discard its
            // result.
            _articleSlug = null;
            _newsList.SetNews(_currentFeed.News, _currentLocale);
            _newsList.ScrollToTop();
            _section = HubSection.Home;
            _currentPageKey = null;
            _storePageKey = null;
            UpdateSectionTabs();
            // The news list is not a tab, so the home tab is unchecked even though the section is
            // Home.
            HomeTab.IsChecked = false;
            SwitchPage(_newsList, NewsListPageOrder);
            UpdateDesktopLayout();
        }

        /// <summary>Открыть новость в той же вкладке: статью — внутри Hub, без статьи — в браузере.</summary>
        private void OpenNewsItem(NewsItem item)
        {
            // A slug opens the article inside the hub; only a news item without a slug but with a
            // URL goes to the browser, and an item with neither does nothing.
            if (!string.IsNullOrWhiteSpace(item.Slug))
                ShowNewsArticle(item.Slug);
            else if (!string.IsNullOrWhiteSpace(item.Url))
                OpenExternalUrl(item.Url);
        }

        /// <summary>Полное чтение новости — с сайта Dalratro, без ухода в браузер.</summary>
        private async void ShowNewsArticle(string slug)
        {
            // From the news list, back returns to the list; otherwise the return target is
            // captured only when no article is already open, so jumping between articles keeps the
            // first return point.
            if (ReferenceEquals(PageHost.Content, _newsList) && _newsList != null)
                _articleBack = () => ShowAllNews();
            else if (_articleSlug == null || !ReferenceEquals(PageHost.Content, _articleView))
                _articleBack = CaptureReturn();
            _articleSlug = slug;
            if (_articleView == null)
            {
                _articleView = new Views.NewsArticleView();
                _articleView.BackRequested += () =>
                {
                    // Clearing the slug on back also makes a still-pending fetch for this article
                    // be ignored.
                    _articleSlug = null;
                    (_articleBack ?? (() => ShowHome()))();
                };
                _articleView.LinkRequested += url => OpenExternalUrl(url);
                _articleView.OpenInBrowserRequested += url => OpenInBrowser(url);
                _articleView.AllNewsRequested += () => ShowAllNews();
                _articleView.NewsSelected += OpenNewsItem;
            }
            var view = _articleView;
            view.SetFeed(_currentFeed.News);
            // When the slug is not in the current feed, a stub item with just the slug and article
            // URL is used for the loading and failure states.
            var head = _currentFeed.News.FirstOrDefault(n => n.Slug == slug)
                       ?? new NewsItem { Slug = slug, Url = DalratroNewsClient.ArticleUrl(slug) };
            view.ShowLoading(head, _currentLocale);
            _section = HubSection.Home;
            _currentPageKey = null;
            _storePageKey = null;
            UpdateSectionTabs();
            HomeTab.IsChecked = false;
            SwitchPage(view, ArticlePageOrder);
            UpdateDesktopLayout();

            // The page is switched before awaiting, so the loading state shows while the article
            // is fetched.
            var article = await DalratroNewsClient.FetchArticleAsync(slug, _currentLocale);
            // After the await, the slug is compared again because another article or a back press
            // may have replaced it in the meantime.
            if (_articleSlug != slug)
                return; // пользователь уже открыл другую статью
            if (article != null)
                view.ShowArticle(article, _currentLocale);
            else
                view.ShowFailed(head, _currentLocale);
        }

        /// <summary>Куда вернуться со страницы, открытой из оповещения: туда, где клик застал пользователя.</summary>
        private Action CaptureReturn()
        {
            // Copies the fields into locals so the returned action uses the values at capture
            // time, not whatever they hold when it runs later.
            var store = _storePageKey;
            var page = _currentPageKey;
            var filter = _eventsFilter;
            // A store page wins over the project page, because ShowStorePage clears the project
            // key.
            if (_section == HubSection.Home && store != null)
                return () => ShowStorePage(store);
            // A project page counts only if its key is a displayed project, which excludes null
            // and the empty-library marker.
            if (_section == HubSection.Home && page != null && ProjectDisplayInfos.Any(p => p.Key == page))
                return () => ShowProject(page);
            // Other sections return to themselves with the events filter captured earlier;
            // anything else goes home.
            return _section switch
            {
                HubSection.Events => () => ShowEvents(filter),
                HubSection.Store => () => ShowStore(filter),
                HubSection.Inventory => () => ShowInventory(filter),
                _ => () => ShowHome()
            };
        }
        /// <summary>Оповещения: события, новости и непрочитанные объявления Dalratro.</summary>
        private HashSet<string> SeenNotificationSet =>
            _seenNotificationSet ??= new HashSet<string>(_seenNotifications);

        private void InitNotifications()
        {
            // Each tick refreshes news and then events in order; the returned task is not awaited
            // by the handler.
            _notificationsTimer.Tick += (_, _) => RefreshNotificationSourcesAsync();
            _notificationsTimer.Start();
            InitUpdates();
            // Builds the feed once at start from whatever state is already loaded, before the
            // first tick.
            UpdateNotifications();
        }

        private async System.Threading.Tasks.Task RefreshNotificationSourcesAsync()
        {
            await RefreshNewsAsync();
            await RefreshEventsAsync();
        }

        /// <summary>Проверка обновления Hub и статуса игр — для кнопки «Обновить».</summary>
        private async System.Threading.Tasks.Task<HubUpdateInfo?> CheckHubUpdateAsync()
        {
            // Null means the refresh itself failed.
            if (!await RefreshLaunchInfoAsync(prompt: false))
                return null;
            // An empty info object stands for a successful check with no update, so callers can
            // tell that apart from the null failure result.
            return _hubUpdate ?? new HubUpdateInfo();
        }

        private void ApplyRuntimeClientInfo(ClientInfoResponse response)
        {
            // An override, when present, takes precedence over the server's value.
            _hubUpdate = LoadHubUpdateOverride() ?? response.HubUpdate;
            // Missing notices become an empty list so BuildNotifications can loop without null
            // checks.
            _notices = response.Notices ?? new List<HubNotice>();
            // Social links are only replaced when the response carries them; otherwise the
            // previous ones stay.
            if (response.Social != null)
                _socialLinks = response.Social;
            UpdateNotifications();
        }

        private static HubUpdateInfo? LoadHubUpdateOverride()
        {
            // Always returns null here, so the server's update info is used.
            return null;
        }

        private List<HubNotification> BuildNotifications()
        {
            var now = DateTimeOffset.UtcNow;
            var list = new List<HubNotification>();
            if (SelfUpdater.IsUpdateAvailable(_hubUpdate))
            {
                // The version is part of the key, so each new launcher version yields a new,
                // unread notification even if an older one was seen.
                var version = _hubUpdate!.Version;
                list.Add(new HubNotification
                {
                    Key = "update:" + version,
                    Kind = HubNotificationKind.Update,
                    Tag = Localize("ОБНОВЛЕНИЕ HUB", "HUB UPDATE", "HUB 更新"),
                    TagColor = "#BCFA06",
                    Title = Localize("Доступна новая версия " + version, "Version " + version + " is available", "新版本 " + version + " 已发布"),
                    Text = _hubUpdate.Critical
                        ? Localize("Важное обновление — нажмите, чтобы обновить Hub.", "Important update — click to update Hub.", "重要更新 —— 点击更新 Hub。")
                        : Localize("Нажмите, чтобы обновить Hub.", "Click to update Hub.", "点击更新 Hub。"),
                    Time = now,
                    ShowTime = false,
                });
            }
            // One entry per game with an update; its key includes the version for the same reason
            // as the launcher update.
            foreach (var (key, version) in _gameUpdates)
            {
                var project = KnownProjects.First(p => p.Key == key);
                // The hint depends on whether the game is running, since a running game has to be
                // closed first.
                var running = Playtime.IsPlaying(key);
                list.Add(new HubNotification
                {
                    Key = "game-update:" + key + ":" + version,
                    Kind = HubNotificationKind.GameUpdate,
                    Tag = Localize("ОБНОВЛЕНИЕ ИГРЫ", "GAME UPDATE", "游戏更新"),
                    TagColor = "#BCFA06",
                    Title = Localize(project.Title + ": доступна версия " + version,
                        project.Title + ": version " + version + " is available",
                        project.Title + "：版本 " + version + " 已发布"),
                    Text = running
                        ? Localize("Закройте игру, чтобы обновиться.", "Close the game to update.", "请关闭游戏以更新。")
                        : Localize("Нажмите «Обновить» на странице игры.", "Press Update on the game page.", "在游戏页面点击“更新”。"),
                    Time = now,
                    ShowTime = false,
                    GameKey = key,
                });
            }
            foreach (var notice in _notices)
            {
                var title = HubNotice.Pick(notice.Title, _currentLocale);
                // Notices without an id or without a title for the current locale are skipped.
                if (string.IsNullOrWhiteSpace(notice.Id) || title == "")
                    continue;
                // A notice with no parseable date is not filtered by the next check, because the
                // comparison with null is false, so undated notices are shown.
                var date = HubNotice.ParseTime(notice.Date);
                if (date > now)
                    continue; // объявление ещё не наступило
                var until = HubNotice.ParseTime(notice.Until);
                if (until != null && until <= now)
                    continue; // срок действия истёк
                // Only absolute https links are kept; anything else becomes an empty URL.
                var link = Uri.TryCreate(notice.Url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
                    ? uri.ToString() : "";
                list.Add(new HubNotification
                {
                    Key = "notice:" + notice.Id.Trim(),
                    Kind = HubNotificationKind.Notice,
                    Tag = Localize("ОБЪЯВЛЕНИЕ", "ANNOUNCEMENT", "公告"),
                    TagColor = "#C7801A",
                    Title = title,
                    Text = HubNotice.Pick(notice.Text, _currentLocale),
                    Time = date ?? now,
                    ShowTime = date != null,
                    Url = link,
                });
            }
            // Only active events appear, timed by their start, with a test marker added to the tag
            // for test events.
            foreach (var ev in _events.Where(e => e.Status == "active"))
                list.Add(new HubNotification
                {
                    Key = "event:" + ev.Code,
                    Kind = HubNotificationKind.Event,
                    Tag = (Localize("СОБЫТИЕ", "EVENT", "活动") + " · " + EventProjectTitle(ev)
                        + (ev.Testing ? Localize(" · ТЕСТ", " · TEST", " · 测试") : "")).ToUpperInvariant(),
                    TagColor = "#3C8D2F",
                    Title = ev.Title.Get(_currentLocale),
                    Text = Localize("До конца: ", "Ends in: ", "剩余：")
                        + Views.EventPageView.TimeLeft(ev.EndsAt, _currentLocale),
                    Time = DateTimeOffset.FromUnixTimeSeconds(ev.StartsAt),
                    EventCode = ev.Code,
                });
            // Only dated news items qualify, and at most the first ten in feed order.
            foreach (var item in _currentFeed.News.Where(n => n.PublishedAt.HasValue).Take(10))
                list.Add(new HubNotification
                {
                    Key = "news:" + item.Id,
                    Kind = HubNotificationKind.News,
                    Tag = item.Tag != "" ? item.Tag : Localize("НОВОСТЬ", "NEWS", "新闻"),
                    TagColor = item.TagColor,
                    Title = item.Title,
                    Text = item.Text,
                    Time = item.PublishedAt!.Value,
                    Url = item.Url,
                });
            // Launcher updates sort first, game updates second, and everything else after them,
            // newest first; the list is capped at 25, so one launcher update, three game updates
            // and thirty other items keep all four updates plus the 21 newest others.
            return list.OrderBy(n => n.Kind switch
            {
                HubNotificationKind.Update => 0,
                HubNotificationKind.GameUpdate => 1,
                _ => 2,
            }).ThenByDescending(n => n.Time).Take(25).ToList();
        }

        /// <summary>
        /// Seen keys are never unread; updates and events count as unread whatever their time,
        /// while notices and news count only from _notificationsSince onwards.
        /// </summary>
        private bool IsUnread(HubNotification n) =>
            !SeenNotificationSet.Contains(n.Key)
            && (n.Kind is HubNotificationKind.Update or HubNotificationKind.GameUpdate or HubNotificationKind.Event
                || n.Time >= _notificationsSince);

        private void UpdateNotifications()
        {
            _notifications = BuildNotifications();
            var unread = _notifications.Where(IsUnread).ToList();
            // While the popup is open, new unread items are highlighted and marked seen at once,
            // so they never raise the badge.
            if (NotifyPopup.IsOpen && unread.Count > 0)
            {
                foreach (var item in unread)
                    _highlightedNotifications.Add(item.Key);
                MarkNotificationsSeen(unread);
            }
            if (NotifyPopup.IsOpen)
                RenderNotifyPopup();
            // The badge shows zero while the popup is open.
            ShowBellBadge(NotifyPopup.IsOpen ? 0 : unread.Count);
            // HashSet.Add returns true only the first time a key is seen, so each unread key is
            // announced at most once per session, even when no balloon ends up being shown.
            var fresh = unread.Where(n => _announcedNotifications.Add(n.Key)).ToList();
            // A balloon is shown only when the tray icon exists, the window is hidden, and more
            // than two minutes have passed since start, which keeps startup items from popping up.
            if (fresh.Count > 0 && _trayCreated && !IsVisible && DateTime.UtcNow - _startedAt > TimeSpan.FromMinutes(2))
                ShowTrayNotification(fresh);
        }

        private void ShowBellBadge(int count)
        {
            // Counts of ten or more are shown as 9+.
            BellBadgeText.Text = count > 9 ? "9+" : count.ToString();
            BellBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            BellButton.ToolTip = Localize("Уведомления", "Notifications", "通知");
        }

        private void MarkNotificationsSeen(IEnumerable<HubNotification> items)
        {
            var changed = false;
            foreach (var item in items)
                if (SeenNotificationSet.Add(item.Key))
                {
                    _seenNotifications.Add(item.Key);
                    changed = true;
                }
            // The list is written only when something changed.
            if (changed)
                HubLocalSettings.SaveSeenNotifications(_seenNotifications);
        }

        private void ShowTrayNotification(List<HubNotification> fresh)
        {
            // A single item shows its own title; several show only a count.
            var body = fresh.Count == 1
                ? fresh[0].Title
                : Localize($"Новых уведомлений: {fresh.Count}", $"New notifications: {fresh.Count}", $"新通知：{fresh.Count}");
            // Marks this balloon as one whose click should open the feed.
            _trayBalloonOpensNotifications = true;
            // The first argument is the display timeout in milliseconds.
            _trayIcon.ShowBalloonTip(5000, "Dalratro Hub", body, System.Windows.Forms.ToolTipIcon.None);
        }

        private void TrayBalloon_Clicked()
        {
            // The window is restored first.
            ShowFromTray();
            if (_trayBalloonOpensNotifications)
                Dispatcher.BeginInvoke(new Action(OpenNotifyPopup), DispatcherPriority.Loaded);
        }

        private void BellButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes the friends panel first, so the two never show together.
            SetFriendsOpen(false);
            // Повторный клик по колоколу при открытой ленте закрывает её. WPF сначала
            // закрывает Popup (StaysOpen=False), а потом доходит клик до Button — без
            // min-времени Button переоткрывал только что закрытую ленту (мигание).
            if (NotifyPopup.IsOpen
                || DateTime.UtcNow - _notifyPopupClosedAt < TimeSpan.FromMilliseconds(300))
            {
                NotifyPopup.IsOpen = false;
                return;
            }
            OpenNotifyPopup();
        }

        private void NotifyPopup_Closed(object? sender, EventArgs e)
        {
            // Records the close time that BellButton_Click checks against its 300 ms window.
            _notifyPopupClosedAt = DateTime.UtcNow;
            // Highlights apply only to the session they were added in; the next opening starts
            // with none.
            _highlightedNotifications.Clear();
        }
    }
}
