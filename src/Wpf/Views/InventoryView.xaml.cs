/*
 * A WPF control that shows a signed-in user's event rewards and portal items as one list, and
 * sends the chosen ones to the game. RefreshAsync fetches both sets at the same time and keeps the
 * last good copy of each in _state and _portal. Render then rebuilds every visual from those
 * fields and the view state: tab, source chip, selection and notice. AvailableEntries and
 * HistoryEntries turn both sets into Entry records sorted newest first; Cell and HistoryRow draw
 * them. Clicking a card toggles its key in _selected, and the send button passes the chosen ids to
 * SendAsync, which claims them, posts a notice and calls RefreshAsync.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Hub.Wpf.Store;

namespace Hub.Wpf.Views;

/// <summary>
/// Инвентарь: «Доступно» — награды событий и товары портала, которые можно отправить персонажу,
/// и «История» — отправленное за 30 дней.
/// </summary>
public partial class InventoryView : UserControl
{
    /// <summary>Фильтр по источнику.</summary>
    private const string FilterEvents = "event";
    /// <summary>
    /// These two codes and null are the only values _source takes, set by the chips in
    /// RenderFilters. A code makes AvailableEntries and HistoryEntries skip the other set.
    /// </summary>
    private const string FilterPortal = "portal";

    /// <summary>Цвета записи: пурпурный для призов событий, голубой — для покупок портала.</summary>
    private static readonly Color EventText = Color.FromRgb(0xC9, 0xA2, 0xFF);
    private static readonly Color EventGlow = Color.FromRgb(0xB0, 0x78, 0xFF);
    private static readonly Color PortalText = Color.FromRgb(0x7F, 0xD9, 0xC8);
    private static readonly Color PortalGlow = Color.FromRgb(0x50, 0xC8, 0xB4);

    /// <summary>Одна запись списка: инвентарь состоит из двух разных наборов, но на экране у них одно лицо.
    /// <paramref name="Frame"/> — рамка предмета игры; <paramref name="Picture"/> — готовая картинка, когда
    /// лицо записи не предмет игры, а, например, миниатюра приза события.</summary>
    private sealed record Entry(string Key, bool IsEvent, string Name, string? Icon, ImageSource? Picture,
        int? Frame, ItemTip? Tip, long Amount, string From, long When,
        bool Selectable, string? Note, int? RewardId, string? ItemId, InventoryReward? Reward);

    /// <summary>Выдаёт токен свежей сессии; <see langword="null"/> — пользователь не вошёл.</summary>
    private Func<Task<string?>>? _tokenProvider;
    /// <summary>Базовый адрес портала. Без него товары портала не загружаются и не отправляются.</summary>
    private Func<string?> _portalUrl = static () => null;

    // Подборка: какие награды событий и товары каких серверов показывать.
    private Func<InventoryReward, bool> _filter = static _ => true;
    /// <summary>
    /// Applied to PortalItem.Server only, so event rewards ignore it; the default accepts every
    /// server.
    /// </summary>
    private Func<string, bool> _serverFilter = static _ => true;
    /// <summary>Проект и картинка для записи приза события.</summary>
    private Func<InventoryReward, (string Project, ImageSource? Image)> _projectOf =
        static r => (r.Event.Project, null);

    /// <summary>
    /// The last successful event load or claim response. A later failed load keeps it, and only a
    /// load that finds no token clears it.
    /// </summary>
    private InventoryState? _state;

    /// <summary>The event rewards last loaded; the profile lists them.</summary>
    internal InventoryState? EventRewards => _state;
    /// <summary>
    /// The last successful portal load; like _state, it survives a failed refresh and is cleared
    /// only on sign-out.
    /// </summary>
    private PortalInventory? _portal;

    /// <summary>Отмеченные записи — по <see cref="Entry.Key"/>: пересборка записей выбор не переносит.</summary>
    private readonly HashSet<string> _selected = [];

    /// <summary>
    /// True while the History tab is shown; only the two tab click handlers change it.
    /// </summary>
    private bool _history;
    /// <summary>Какой набор показать; <see langword="null"/> — оба.</summary>
    private string? _source;
    /// <summary>
    /// Any value other than "en" or "zh" makes L fall back to the Russian text.
    /// </summary>
    private string _locale = "ru";
    /// <summary>
    /// An empty notice collapses the notice box in Render.
    /// </summary>
    private string _notice = "";
    private bool _noticeOk = true;
    private bool _signedIn;
    /// <summary>
    /// False until the first RefreshAsync completes, so Render shows the loading hint until then.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Set only when both fetches failed for a signed-in user; Render reports it only if no earlier
    /// copy of either set is cached.
    /// </summary>
    private bool _loadFailed;
    /// <summary>
    /// True while SendAsync runs. It blocks a second send and card toggling, and disables the
    /// select-all and send buttons.
    /// </summary>
    private bool _busy;

    /// <summary>Счётчик запросов: ответ старого запроса не должен перетереть результат нового.</summary>
    private int _loadVersion;

    /// <summary>Число на метке «Доступно»: доступные награды событий и активные товары портала.</summary>
    private int AvailableCount =>
        (_state?.AvailableCount ?? 0) + (_portal?.Items.Count(i => i.Status == "active") ?? 0);

    /// <summary>Число доступного изменилось — окно показывает его на своей вкладке.</summary>
    internal event Action<int>? AvailableChanged;

    public InventoryView()
    {
        // Must run first: ApplyTexts writes to named elements that InitializeComponent creates.
        // The cards are not built here; the first Render comes from SetFilter, SetLocale or
        // RefreshAsync.
        InitializeComponent();
        ApplyTexts();
    }

    internal void SetTokenProvider(Func<Task<string?>> provider) => _tokenProvider = provider;

    internal void SetPortalUrlProvider(Func<string?> provider) => _portalUrl = provider;

    /// <summary>Лицо записи приза события — проект и его картинка.</summary>
    internal void SetProjectResolver(Func<InventoryReward, (string Project, ImageSource? Image)> resolver) =>
        _projectOf = resolver;

    /// <summary>
    /// Подборка: какие награды событий и товары каких серверов показывать.
    /// </summary>
    internal void SetFilter(Func<InventoryReward, bool> filter, Func<string, bool> serverFilter)
    {
        // The filters run over cached data, so Render applies them at once without reloading.
        _filter = filter;
        _serverFilter = serverFilter;
        Render();
    }

    public void SetLocale(string locale)
    {
        _locale = locale;
        // The tab, chip and card texts are built in code, so a locale change needs both ApplyTexts
        // and a full Render.
        ApplyTexts();
        Render();
    }

    private string L(string ru, string en, string zh) => _locale switch { "en" => en, "zh" => zh, _ => ru };

    private void ApplyTexts()
    {
        // Only the fixed texts are set here; the Available tab label is set in Render because it
        // carries the count.
        HeaderText.Text = L("ИНВЕНТАРЬ", "INVENTORY", "背包");
        HistoryTab.Content = L("История", "History", "记录");
        SendHint.Text = L("Придут во вкладку «Забрать приз» при входе персонажа",
            "Arrive in the \"Claim prize\" tab when your character logs in", "角色登录后在“领取奖品”页签领取");
    }

    /// <summary>Перезагрузить с сервера.</summary>
    internal async Task RefreshAsync()
    {
        // Each call takes a new number before its first await. A call that starts later raises
        // _loadVersion, so this call's result is dropped at the check below.
        var version = ++_loadVersion;
        string? token = _tokenProvider is null ? null : await _tokenProvider();
        string? url = _portalUrl();
        // With no token, an already finished null task stands in for the request, so both awaits
        // below work the same way; the portal also needs a URL.
        var fetchEvents = token is null ? Task.FromResult<InventoryState?>(null) : EventsClient.FetchInventoryAsync(token);
        var fetchItems = token is null || url is null
            ? Task.FromResult<PortalInventory?>(null)
            : PortalStoreClient.FetchInventoryAsync(url, token);
        // Оба запроса идут одновременно.
        var state = await fetchEvents;
        // Both tasks were started before either await, so the two requests overlap. Awaiting
        // events first only fixes the order in which the results are read.
        var items = await fetchItems;
        // Returns before Render and AvailableChanged, so a stale response changes neither the
        // fields nor the screen.
        if (version != _loadVersion) return; // отвечает устаревший запрос — его сменил более свежий

        _signedIn = token is not null;
        _loaded = true;
        if (token is null)
        {
            _state = null;
            _portal = null;
            _loadFailed = false;
            // Signing out drops both sets and the selection, and is never reported as a load
            // failure.
            _selected.Clear();
        }
        else
        {
            // A partial failure is not flagged: if only the portal fails, event rewards refresh
            // and the old portal list stays on screen.
            _loadFailed = state is null && items is null;
            // Неудавшийся набор остаётся таким, каким был.
            if (state is not null) _state = state;
            if (items is not null) _portal = items;
        }
        Render();
        // Raised after every load that is not stale, including sign-out, where the count is 0.
        AvailableChanged?.Invoke(AvailableCount);
    }

    // ─── Списки ───────────────────────────────────────────────────────────────────────────────────

    /// <summary>К выдаче: ещё не отправленные награды событий и активные товары портала.</summary>
    private List<Entry> AvailableEntries()
    {
        var list = new List<Entry>();
        if (_source != FilterPortal)
            foreach (var r in (_state?.Rewards ?? []).Where(_filter))
            {
                // Sent rewards belong to HistoryEntries. Every other status, including "sending",
                // is listed here.
                if (r.Status == "sent") continue;
                if (r.Prizes.Count > 0) list.Add(RewardEntry(r)); // приза нет — нечего выдавать
            }
        if (_source != FilterEvents)
            foreach (var i in (_portal?.Items ?? []).Where(i => _serverFilter(i.Server) && i.Status == "active"))
                list.Add(PortalEntry(i));
        // One sort over both sets, so event and portal entries interleave by time. Entries with
        // When 0 go last.
        return [.. list.OrderByDescending(e => e.When)];
    }

    /// <summary>История за 30 дней — как её выдаёт сервер.</summary>
    private List<Entry> HistoryEntries()
    {
        var list = new List<Entry>();
        if (_source != FilterPortal)
            foreach (var r in (_state?.Rewards ?? []).Where(_filter))
            {
                // History shows exactly the sent rewards and portal items that are not active,
                // which mirrors AvailableEntries; no date limit is applied here.
                if (r.Status != "sent") continue;
                list.Add(RewardEntry(r));
            }
        if (_source != FilterEvents)
            foreach (var i in (_portal?.Items ?? []).Where(i => _serverFilter(i.Server) && i.Status != "active"))
                list.Add(PortalEntry(i));
        return [.. list.OrderByDescending(e => e.When)];
    }

    private Entry RewardEntry(InventoryReward r)
    {
        var (project, image) = _projectOf(r);
        // Only a single prize gives the card its own name and amount. With two or more prizes, the
        // card shows the goal title and Amount is 0, so no ×badge is drawn.
        var prize = r.Prizes.Count == 1 ? r.Prizes[0] : null;
        string name = prize is null ? r.Goal.Title.Get(_locale) : PrizeName(prize);
        string goal = r.Goal.Title.Get(_locale);
        // Example: place 3 and step 2 give " · 3 место · 2-й раз" in Russian; no place and step 1
        // give an empty suffix.
        string extra = (r.Place is int place ? L($" · {place} место", $" · place {place}", $" · 第{place}名") : "")
            + (r.Step > 1 ? L($" · {r.Step}-й раз", $" · ×{r.Step}", $" · 第{r.Step}次") : "");
        string from = $"{project} · {r.Event.Title.Get(_locale)} · {goal}{extra}";
        // A note replaces the source line on the card, in the warning colour. Only available
        // rewards with a ClaimUntil time get a deadline note.
        string? note = r.Status switch
        {
            "failed" => L("Не выдалась — отправьте ещё раз", "Delivery failed — send again", "发放失败，请重新发送"),
            "sending" => L("Выдаётся…", "Sending…", "发放中…"),
            "available" when r.ClaimUntil is long until => L("Забрать до ", "Claim until ", "领取截止 ") + Time(until),
            _ => null,
        };
        // The "r:" and "p:" prefixes keep reward and portal keys apart in _selected even if their
        // ids are equal. A reward with status "sending" is shown but cannot be selected.
        return new Entry("r:" + r.Id, true, name, null, image, null, null, prize?.Count ?? 0, from,
            r.Status == "sent" ? r.SentAt ?? r.EarnedAt : r.EarnedAt,
            Selectable: r.Status is "available" or "failed", note, r.Id, null, r);
    }

    private Entry PortalEntry(PortalItem i)
    {
        // A blank server name adds nothing, which avoids a dangling " · " separator.
        string server = string.IsNullOrWhiteSpace(i.ServerName) ? "" : " · " + i.ServerName;
        string from = L("Портал", "Portal", "门户") + server
            + (i.Created is { } created ? " · " + Time(created.ToUnixTimeSeconds()) : "");
        // Finished items sort and display by their transfer completion time. If that is missing or
        // does not parse, the creation time is used, and without that 0, which HistoryRow shows as
        // an empty time cell.
        long when = i.Status != "active" && DateTimeOffset.TryParse(i.Transfer?.CompletedAt, out var done)
            ? done.ToUnixTimeSeconds()
            : i.Created?.ToUnixTimeSeconds() ?? 0;
        // An Amount of at least 1 keeps a zero or negative amount from drawing a badge or a "×0".
        return new Entry("p:" + i.Id, false, i.Name, i.Icon, null, i.Frame, i.Tip, Math.Max(1, i.Amount), from, when,
            Selectable: i.Status == "active", null, null, i.Id, null);
    }

    private async Task SendAsync(IReadOnlyList<int> rewardIds, IReadOnlyList<string> itemIds)
    {
        // Nothing is sent while another send runs, without a token provider, or with empty id
        // lists.
        if (_busy || _tokenProvider is null || (rewardIds.Count == 0 && itemIds.Count == 0)) return;
        _busy = true;
        SetNotice(L("Отправляем в игру…", "Sending to the game…", "正在发送到游戏…"), ok: true);
        // Renders before the first await so the busy notice shows and the buttons and cards lock
        // at once.
        Render();
        var notes = new List<string>();
        bool anySent = false;
        bool anyFailed = false;
        try
        {
            // A fresh token is requested at send time rather than reusing the one from the last
            // load.
            string? token = _tokenProvider is null ? null : await _tokenProvider();
            if (rewardIds.Count > 0)
            {
                // A null claim response is treated as the server being unreachable; no partial
                // result is assumed.
                var state = token is null ? null : await EventsClient.ClaimAsync(token, rewardIds);
                if (state is null)
                {
                    anyFailed = true;
                    notes.Add(L("Награды событий: не удалось связаться с сервером — попробуйте ещё раз.",
                        "Event rewards: could not reach the server — please try again.",
                        "活动奖励：无法连接服务器，请重试。"));
                }
                else
                {
                    // The claim response replaces the cached rewards; Sent and Failed counts that
                    // are missing count as 0.
                    _state = state;
                    int sent = state.Sent ?? 0;
                    int failed = state.Failed ?? 0;
                    anySent |= sent > 0;
                    anyFailed |= failed > 0;
                    if (sent > 0)
                        notes.Add(L($"Награды событий отправлены в игру: {sent}.",
                            $"Event rewards sent to the game: {sent}.", $"活动奖励已发送到游戏：{sent}。"));
                    if (failed > 0)
                        notes.Add(L($"Не удалось выдать: {failed} — попробуйте позже.",
                            $"Failed: {failed} — try again later.", $"发放失败：{failed}，请稍后重试。"));
                }
            }
            if (itemIds.Count > 0)
            {
                var url = _portalUrl();
                // Without a token or portal URL, no request is made and an Unauthorized result is
                // built locally; its message comes from the default branch of the switch below.
                var r = token is null || url is null
                    ? new PortalStoreResult(PortalStoreOutcome.Unauthorized, null, null, null, null, 0)
                    : await PortalStoreClient.SendAsync(url, token, itemIds);
                // Every outcome other than Ok counts as a failure, whatever its message.
                bool ok = r.Outcome == PortalStoreOutcome.Ok;
                anySent |= ok;
                anyFailed |= !ok;
                notes.Add(r.Outcome switch
                {
                    PortalStoreOutcome.Ok => L($"Предметы портала отправлены в игру: {r.Queued}.",
                        $"Portal items sent to the game: {r.Queued}.", $"门户物品已发送到游戏：{r.Queued}。"),
                    PortalStoreOutcome.Banned => L("Отправка недоступна: аккаунт заблокирован.",
                        "Sending is unavailable: the account is blocked.", "无法发送：账户已被封禁。"),
                    PortalStoreOutcome.Unreachable or PortalStoreOutcome.TooSlow => L(
                        "Портал не ответил — обновите инвентарь и попробуйте ещё раз.",
                        "The portal did not answer — refresh and try again.", "门户无响应，请刷新后重试。"),
                    _ => r.Message ?? L("Отправка отклонена — обновите инвентарь.",
                        "Sending was refused — refresh the inventory.", "发送被拒绝，请刷新背包。"),
                });
            }
            if (anySent)
            {
                notes.Add(L("Заберите во вкладке «Забрать приз» при входе персонажа.",
                    "Collect them in the \"Claim prize\" tab when your character logs in.",
                    "角色登录后在“领取奖品”页签领取。"));
                // The selection is cleared only when something went out. If every part failed, the
                // picks stay so the user can retry.
                _selected.Clear();
            }
            // Example: two rewards sent and the portal answers Banned give the two messages plus
            // the collect hint, shown with the "!" mark because anyFailed is true.
            SetNotice(string.Join(" ", notes), ok: !anyFailed);
        }
        finally
        {
            // Runs even if a call above throws. _busy is reset before RefreshAsync so that its
            // Render enables the buttons again.
            _busy = false;
            await RefreshAsync();
        }
    }

    /// <summary>
    /// Only stores the values; the caller must Render to show them.
    /// </summary>
    private void SetNotice(string text, bool ok) { _notice = text; _noticeOk = ok; }

    // ─── Отрисовка ────────────────────────────────────────────────────────────────────────────────

    private void Render()
    {
        // Названия товаров портала — на языке пользователя.
        ItemLocale.Apply(_portal, _locale);
        // Render rebuilds everything from fields, so any visual state not kept in a field is lost
        // on each call.
        CardsPanel.Children.Clear();
        // Both tabs' checked state is set from _history on every render, so the tabs match the
        // field whatever a click did to them.
        AvailableTab.IsChecked = !_history;
        HistoryTab.IsChecked = _history;
        int count = AvailableCount;
        // Example: 3 available rewards and 2 active items read "Доступно (5)". The count ignores
        // the source chip and both filters, so it can differ from the cards shown.
        AvailableTab.Content = L("Доступно", "Available", "可领取") + (count > 0 ? $" ({count})" : "");
        RenderFilters();

        NoticeBox.Visibility = _notice == "" ? Visibility.Collapsed : Visibility.Visible;
        NoticeText.Text = _notice;
        NoticeMark.Text = _noticeOk ? "✓" : "!";
        NoticeMark.Foreground = _noticeOk ? StoreUi.Brush(StoreUi.Lime) : (Brush)FindResource("StoreWarnBrush");

        // Hidden by default; only the Available branch with at least one selectable entry shows
        // the bar again.
        ActionBar.Visibility = Visibility.Collapsed;
        CardsScroll.Margin = new Thickness(0);

        // Checked in order: not loaded, signed out, then failed with nothing cached. Each shows
        // one hint and stops.
        if (!_loaded)
        {
            CardsPanel.Children.Add(Hint(L("Загрузка…", "Loading…", "加载中…")));
            return;
        }
        if (!_signedIn)
        {
            CardsPanel.Children.Add(Hint(L("Войдите в аккаунт Dalratro Hub (кнопка «Войти» вверху), " +
                "чтобы видеть свои награды.", "Sign in to your Dalratro Hub account (the \"Sign in\" button above) to see your rewards.",
                "登录 Dalratro Hub 账号（右上角“登录”）即可查看您的奖励。")));
            return;
        }
        if (_loadFailed && _state is null && _portal is null)
        {
            CardsPanel.Children.Add(Hint(L("Не удалось загрузить инвентарь. Попробуйте позже.", "Could not load the inventory. Try again later.", "无法加载背包，请稍后重试。")));
            return;
        }

        // ─── История за 30 дней: ее выдает сервер ──────────────────────────────────────────────
        if (_history)
        {
            var historyEntries = HistoryEntries();
            if (historyEntries.Count == 0)
            {
                CardsPanel.Children.Add(Hint(L("За последние 30 дней ничего не отправляли.", "Nothing sent in the last 30 days.", "最近 30 天没有发送任何物品。")));
                return;
            }
            var stack = new StackPanel();
            // The last row is flagged so HistoryRow omits its bottom divider.
            for (int i = 0; i < historyEntries.Count; i++)
                stack.Children.Add(HistoryRow(historyEntries[i], i == historyEntries.Count - 1));
            CardsPanel.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(12), Background = (Brush)FindResource("StoreCardBrush"),
                BorderBrush = (Brush)FindResource("StoreLineBrush"), BorderThickness = new Thickness(1),
                ClipToBounds = true, Child = stack,
            });
            return;
        }

        // ─── Доступно ─────────────────────────────────────────────────────────────────────────────
        var entries = AvailableEntries();
        // Keys that are no longer shown or selectable are dropped, such as sent items or entries
        // hidden by a source chip, so the picked count below matches the visible cards.
        _selected.IntersectWith(entries.Where(e => e.Selectable).Select(e => e.Key));
        if (entries.Count == 0)
        {
            CardsPanel.Children.Add(Hint(L("Здесь пусто — награды событий и покупки появятся здесь. Серебро за события " +
                "начисляется на баланс портала само.", "Nothing here — event rewards and purchases will appear here. Event silver goes to your portal balance automatically.", "这里是空的——活动奖励和购买的物品会出现在这里。活动银币会自动存入门户余额。")));
            return;
        }
        // The -6 side margins cancel each card's 6-unit side margin, so the outer cards line up
        // with the panel edges.
        var grid = new UniformGrid { Columns = 6, Margin = new Thickness(-6, 0, -6, 0) };
        foreach (var e in entries) grid.Children.Add(Cell(e));
        CardsPanel.Children.Add(grid);

        int selectable = entries.Count(e => e.Selectable);
        int picked = _selected.Count;
        // When every selectable card is picked, the select-all button turns into "clear
        // selection".
        bool all = selectable > 0 && picked == selectable;
        ActionBar.Visibility = selectable > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Reserves 76 units at the bottom of the scroll area while the action bar is visible.
        CardsScroll.Margin = new Thickness(0, 0, 0, selectable > 0 ? 76 : 0);
        SelectedText.Text = picked > 0 ? L($"Выбрано: {picked}", $"Selected: {picked}", $"已选：{picked}") : L("Выберите предметы", "Select items", "请选择物品");
        SelectAllButton.Content = all ? L("Снять выбор", "Clear selection", "取消全选") : L("Выбрать всё", "Select all", "全选");
        SelectAllButton.IsEnabled = !_busy;
        SendButton.Content = picked > 0 ? L($"Отправить в игру ({picked})", $"Send to game ({picked})", $"发送到游戏（{picked}）") : L("Отправить в игру", "Send to game", "发送到游戏");
        SendButton.IsEnabled = picked > 0 && !_busy;
    }

    /// <summary>Фильтр по источнику: все записи, только награды событий или только товары портала.</summary>
    private void RenderFilters()
    {
        FilterPanel.Children.Clear();

        (string Text, string? Code)[] options =
        [
            (L("Все", "All", "全部"), null),
            (L("Награды событий", "Event rewards", "活动奖励"), FilterEvents),
            (L("С портала", "From the portal", "来自门户"), FilterPortal),
        ];
        foreach (var option in options)
        {
            // Each chip's handler captures its own code, so a click sets _source to that chip's
            // value.
            string? code = option.Code;
            var chip = new ToggleButton
            {
                Content = option.Text,
                Style = (Style)FindResource("ChipSoftButtonStyle"),
                IsChecked = _source == code,
            };
            chip.Click += delegate
            {
                _source = code;
                Render();
                // Scrolls to the top because the new list can be much shorter than the old scroll
                // position.
                CardsScroll.ScrollToTop();
            };
            FilterPanel.Children.Add(chip);
        }
    }

    /// <summary>Карточка записи: значок источника, флажок выбора и количество.</summary>
    private UIElement Cell(Entry e)
    {
        var glow = e.IsEvent ? EventGlow : PortalGlow;
        var slot = StoreUi.Slot(e.Icon, picture: null, e.Frame, StoreUi.Brush(glow, 89).Color, size: 104, pad: 9,
            rim: 2.5, ghost: 1.3, tipSource: true);
        // Relies on StoreUi.Slot returning a Border whose Child is a Grid; the badges below are
        // layered into that grid.
        var inner = (Grid)slot.Child;
        if (e.Picture is not null) // у приза нет предмета игры — лицом служит готовая миниатюра
            inner.Children.Add(new Image
            {
                Source = e.Picture, Width = 52, Height = 52, Stretch = Stretch.Uniform,
            });
        inner.Children.Add(new Border
        {
            Child = new TextBlock
            {
                Text = e.IsEvent ? L("Событие", "Event", "活动") : L("Портал", "Portal", "门户"), FontSize = 10, FontWeight = FontWeights.ExtraBold,
                Foreground = StoreUi.Brush(e.IsEvent ? EventText : PortalText),
            },
            Background = StoreUi.Brush(Colors.Black, 153), BorderBrush = StoreUi.Brush(glow, 89),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(6), HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        });

        bool picked = _selected.Contains(e.Key);
        // Only selectable entries get the round check mark; it is filled and ticked when the key
        // is in _selected.
        if (e.Selectable)
            inner.Children.Add(new Border
            {
                Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
                Background = picked ? StoreUi.Brush(StoreUi.Lime) : StoreUi.Brush(Colors.Black, 128),
                BorderBrush = picked ? StoreUi.Brush(StoreUi.Lime) : StoreUi.Brush(Colors.White, 128),
                BorderThickness = new Thickness(1.5), Margin = new Thickness(6),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Child = picked ? new TextBlock
                {
                    Text = "✓", FontSize = 12, FontWeight = FontWeights.Black,
                    Foreground = StoreUi.Brush(Color.FromRgb(0x0B, 0x0C, 0x0D)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                } : null,
            });

        // Amounts of 0 or 1 draw no badge, which covers multi-prize rewards whose Amount is 0.
        if (e.Amount > 1)
            inner.Children.Add(new TextBlock
            {
                Text = "×" + StoreUi.Num(e.Amount), FontSize = 13, FontWeight = FontWeights.ExtraBold,
                Foreground = Brushes.White, Margin = new Thickness(0, 0, 7, 4),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Effect = new DropShadowEffect { BlurRadius = 3, ShadowDepth = 1, Opacity = 1, Color = Colors.Black },
            });

        var stack = new StackPanel();
        stack.Children.Add(slot);
        var name = StoreUi.Text(e.Name, 13, Brushes.White, bold: true, margin: 6);
        name.LineHeight = 17;
        // With a line height of 17, the height limit of 34 allows two lines before the ellipsis;
        // the source line below uses 15 and 30 the same way.
        name.MaxHeight = 34;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        stack.Children.Add(name);
        // When a note is present it takes the place of the source line, and the full source stays
        // in the tooltip.
        var from = StoreUi.Text(e.Note ?? e.From, 11, e.Note is null ? StoreUi.Brush(StoreUi.Muted) : (Brush)FindResource("StoreWarnBrush"),
            margin: 3);
        from.LineHeight = 15;
        from.MaxHeight = 30;
        from.TextTrimming = TextTrimming.CharacterEllipsis;
        from.ToolTip = e.From;
        stack.Children.Add(from);

        var card = new Button
        {
            Content = stack, Style = (Style)FindResource("CardButtonStyle"),
            Padding = new Thickness(8), Margin = new Thickness(6, 0, 6, 12),
            VerticalAlignment = VerticalAlignment.Top,
            BorderBrush = picked ? StoreUi.Brush(StoreUi.Lime) : (Brush)FindResource("StoreLineBrush"),
            Opacity = e.Selectable ? 1.0 : 0.6,
            Cursor = e.Selectable ? Cursors.Hand : Cursors.Arrow,
        };
        card.Click += delegate
        {
            if (!e.Selectable || _busy) return;
            // Remove returns false when the key was absent, so one line toggles the key either
            // way.
            if (!_selected.Remove(e.Key)) _selected.Add(e.Key);
            Render();
        };
        // The tooltip is built by a factory, so it uses the entry and locale at the time it opens
        // rather than building one for every card in advance.
        StoreUi.AttachToolTip(slot, () => EntryTip(e));
        return card;
    }

    /// <summary>Подсказка записи — той же рецептурой, что у предмета в игре.</summary>
    private ToolTip EntryTip(Entry e)
    {
        // Portal entries use the standard item tooltip. Rewards start from one titled with the
        // goal, and the extra lines are added only if its content is a StackPanel.
        if (e.Reward is not { } reward)
            return StoreUi.ItemToolTip(e.Name, e.Frame, e.Tip, e.Icon, L);
        var tip = StoreUi.ItemToolTip(reward.Goal.Title.Get(_locale), null, null, null, L);
        if (tip.Content is StackPanel panel)
        {
            panel.Children.Add(StoreUi.Text(_projectOf(reward).Project + " · " + reward.Event.Title.Get(_locale),
                12, StoreUi.Brush(StoreUi.Muted)));
            panel.Children.Add(new Border
            {
                Height = 1, Background = StoreUi.Brush(Colors.White, 71), Margin = new Thickness(0, 7, 0, 7),
            });
            foreach (var prize in reward.Prizes)
                panel.Children.Add(StoreUi.Text(PrizeText(prize), 12.5, StoreUi.Brush(StoreUi.Lime)));
            panel.Children.Add(StoreUi.Text(L("Получена ", "Earned ", "获得于 ") + Time(reward.EarnedAt), 11.5, StoreUi.Brush(StoreUi.Muted), margin: 6));
            // The expiry warning appears only while the reward is still available to claim.
            if (reward.Status == "available" && reward.ClaimUntil is { } until)
                panel.Children.Add(StoreUi.Text(L("Забрать до ", "Claim until ", "领取截止 ") + Time(until) + L(" — потом сгорит", " — then it expires", " — 之后失效"), 11.5,
                    (Brush)FindResource("StoreWarnBrush")));
        }
        return tip;
    }

    private Border HistoryRow(Entry e, bool last)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Columns: icon, stretching name and source, result text, and a fixed 110-unit time
        // column, which keeps times aligned across rows.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        var slot = StoreUi.Slot(e.Icon, picture: null, e.Frame, Color.FromArgb(0x24, 0xFF, 0xFF, 0xFF), size: 40,
            pad: 8, rim: 1.5, ghost: 0.7, tipSource: true);
        slot.Width = 40;
        if (e.Picture is not null) // у приза нет предмета игры — лицом служит готовая миниатюра
            ((Grid)slot.Child).Children.Add(new Image
            {
                Source = e.Picture, Width = 30, Height = 30, Stretch = Stretch.Uniform,
            });
        StoreUi.AttachToolTip(slot, () => EntryTip(e));
        grid.Children.Add(slot);

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 14, 0) };
        // History puts the amount inline after the name instead of using a badge.
        info.Children.Add(StoreUi.Text(e.Amount > 1 ? e.Name + " ×" + StoreUi.Num(e.Amount) : e.Name, 13, Brushes.White, bold: true));
        info.Children.Add(StoreUi.Text(e.From, 12, StoreUi.Brush(StoreUi.Muted), margin: 2));
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        var (text, brush) = ResultOf(e);
        var state = StoreUi.Text(text, 12, brush, bold: true);
        state.VerticalAlignment = VerticalAlignment.Center;
        state.TextWrapping = TextWrapping.NoWrap;
        Grid.SetColumn(state, 2);
        grid.Children.Add(state);

        var when = StoreUi.Text(e.When > 0 ? Time(e.When) : "", 12, StoreUi.Brush(StoreUi.Muted));
        when.VerticalAlignment = VerticalAlignment.Center;
        when.TextAlignment = TextAlignment.Right;
        Grid.SetColumn(when, 3);
        grid.Children.Add(when);

        return new Border
        {
            Child = grid, Padding = new Thickness(16, 10, 16, 10),
            BorderBrush = StoreUi.Brush(Colors.White, 15),
            BorderThickness = new Thickness(0, 0, 0, last ? 0 : 1),
        };
    }

    /// <summary>Чем закончилась выдача: у награды — по её призам, у товара портала — по состоянию трансфера.</summary>
    private (string Text, Brush Brush) ResultOf(Entry e)
    {
        var lime = StoreUi.Brush(StoreUi.Lime);
        var muted = StoreUi.Brush(StoreUi.Muted);
        if (e.Reward is { } reward)
        {
            // A reward made only of silver shows as credited to the portal balance. A reward with
            // no prizes falls through to "sent to the game".
            if (reward.Prizes.Count > 0 && reward.Prizes.All(p => p.Kind == "silver"))
                return (L("✓ На балансе портала", "✓ On your portal balance", "✓ 已存入门户余额"),
                    StoreUi.Brush(Color.FromRgb(0xD4, 0xDB, 0xE2)));
            return (L("✓ Отправлено в игру", "✓ Sent to the game", "✓ 已发送到游戏"), lime);
        }
        // The transfer status is read from the current _portal by item id; a missing item or
        // unknown status reads as still sending.
        var item = _portal?.Items.FirstOrDefault(i => i.Id == e.ItemId);
        return item?.Transfer?.Status switch
        {
            "completed" => (L("✓ Отправлено в игру", "✓ Sent to the game", "✓ 已发送到游戏"), lime),
            "failed" or "cancelled" => (L("Не отправился — обратитесь в поддержку", "Not delivered — contact support", "未送达，请联系客服"), (Brush)FindResource("StoreWarnBrush")),
            _ => (L("Отправляется…", "Sending…", "发送中…"), muted),
        };
    }

    /// <summary>Имя приза: подпись с сервера, а без неё — по виду приза.</summary>
    private string PrizeName(InventoryPrize p) => !string.IsNullOrWhiteSpace(p.Label) ? p.Label : p.Kind switch
    {
        "gold" => L("Золото", "Gold", "金币"), "coupons" => L("Купоны", "Coupons", "优惠券"),
        "exp" => L("Опыт", "Experience", "经验"), "stone" => L("Камни", "Stones", "灵石"),
        "silver" => L("Серебро", "Silver", "银币"), _ => p.Item,
    };

    private string PrizeText(InventoryPrize p)
    {
        string count = StoreUi.Num(p.Count);
        // Item prizes read "Name ×5"; the other kinds read "Name: 5".
        return p.Kind == "item" ? $"{PrizeName(p)} ×{count}" : $"{PrizeName(p)}: {count}";
    }

    /// <summary>Московское время с подписью часового пояса.</summary>
    private string Time(long unix) => EventsClient.ToMoscow(unix).ToString("dd.MM HH:mm") + L(" МСК", " MSK", "（莫斯科时间）");

    /// <summary>
    /// Static because it needs neither locale nor state; callers pass text already translated.
    /// </summary>
    private static Border Hint(string text) => new()
    {
        CornerRadius = new CornerRadius(12), Background = StoreUi.Brush(Colors.Black, 153), Padding = new Thickness(28),
        Child = new TextBlock
        {
            Text = text, FontSize = 14, Foreground = StoreUi.Brush(StoreUi.Muted), TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
        },
    };

    private void AvailableTab_Click(object sender, RoutedEventArgs e)
    {
        // The selection is kept across tabs; the History branch of Render never trims it.
        _history = false;
        Render();
        CardsScroll.ScrollToTop();
    }

    private void HistoryTab_Click(object sender, RoutedEventArgs e)
    {
        _history = true;
        Render();
        CardsScroll.ScrollToTop();
    }

    private void SelectAllButton_Click(object sender, RoutedEventArgs e)
    {
        // Works on the entries under the current source chip only. An empty list makes All true,
        // so the click just clears.
        var keys = AvailableEntries().Where(x => x.Selectable).Select(x => x.Key).ToList();
        if (keys.All(_selected.Contains)) _selected.Clear();
        else _selected.UnionWith(keys);
        Render();
    }

    private void SendButton_Click(object sender, RoutedEventArgs e)
    {
        var chosen = AvailableEntries().Where(x => x.Selectable && _selected.Contains(x.Key)).ToList();
        var rewardIds = chosen.Where(x => x.RewardId.HasValue).Select(x => x.RewardId!.Value).ToList();
        // At most 50 portal items are sent per click, taken newest first; rewards have no cap. The
        // rest stay selected only if nothing is sent.
        var itemIds = chosen.Where(x => x.ItemId != null).Select(x => x.ItemId!).Take(50).ToList();
        // The returned task is discarded; SendAsync reports its outcome through the notice and the
        // refresh that follows.
        if (rewardIds.Count > 0 || itemIds.Count > 0) _ = SendAsync(rewardIds, itemIds);
    }
}
