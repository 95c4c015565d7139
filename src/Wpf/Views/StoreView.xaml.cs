/*
 * Shows the signed-in user's portal store as a filtered, searchable, paged grid of product cards
 * and runs purchases through a slide-in drawer. RefreshAsync fetches the store and wallet balances
 * through PortalStoreClient, then Render rebuilds the category pills, the deal banner and the
 * tiles from _store, _filter, _query, _category, _cheapFirst and _shown. A card click opens the
 * drawer through OpenDrawer, RenderDrawer and UpdateDrawer, where currency, server and quantity
 * are picked; BuyButton_Click posts the purchase under a reusable request key, can send the item
 * to the game, and raises PurchaseCompleted. The owner sets the token and URL providers first,
 * since without them every refresh shows the signed-out page, and SetOverlayHost moves the drawer
 * onto a host panel. While a purchase is in flight, _busy locks the drawer and keeps refreshes
 * from overwriting balances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Hub.Wpf.Views;

public partial class StoreView : UserControl
{
    /// <summary>
    /// Awaited on every refresh and purchase. A null provider and a null token both count as signed
    /// out.
    /// </summary>
    private Func<Task<string?>>? _tokenProvider;
    /// <summary>
    /// Read on every refresh and purchase. A null URL makes RefreshAsync skip the fetch and makes
    /// BuyButton_Click fail locally with Unavailable.
    /// </summary>
    private Func<string?> _portalUrl = () => null;
    /// <summary>
    /// Owner-supplied predicate applied before categories, pill counts and cards are built; the
    /// default lets every product through.
    /// </summary>
    private Func<StoreProduct, bool> _filter = _ => true;
    /// <summary>
    /// Last store that was fetched. A later failed fetch leaves it in place, so the page keeps
    /// showing the old cards instead of the error hint.
    /// </summary>
    private PortalStore? _store;
    /// <summary>
    /// Selected category name. Render resets it to the first available category when it is null or
    /// no longer present.
    /// </summary>
    private string? _category;
    // Six full rows of the five-column grid per step.
    private const int PageSize = 30;
    /// <summary>
    /// Mirrors the sort toggle. When false, Sorted keeps the shelf order the portal sent.
    /// </summary>
    private bool _cheapFirst;
    /// <summary>
    /// Render checks these three flags in order: not loaded shows the loading hint, not signed in
    /// shows the sign-in hint, and failed with no cached store shows the error hint.
    /// </summary>
    private bool _signedIn;
    private bool _loaded;
    private bool _loadFailed;
    // Marks a refresh as the latest, so a slow earlier reply cannot
    // overwrite a newer one.
    private int _loadVersion;
    /// <summary>
    /// Balances by currency code. A code missing here reads as 0 through Balance.
    /// </summary>
    private readonly Dictionary<string, long> _balances = new();
    /// <summary>
    /// Ids bought while this view lives. Their tiles show the bought note instead of the not-enough
    /// note.
    /// </summary>
    private readonly HashSet<int> _boughtThisRun = new();
    /// <summary>
    /// Product in the drawer. Non-null means the drawer is open, and the matching tile gets the
    /// lime border.
    /// </summary>
    private StoreProduct? _selected;
    /// <summary>
    /// Currency code chosen in the drawer; CurrentPrice looks it up among the selected product's
    /// prices.
    /// </summary>
    private string? _currency;
    /// <summary>
    /// Server code chosen in the drawer; it is sent with the purchase only when the product has
    /// servers.
    /// </summary>
    private string? _server;
    /// <summary>
    /// Any value other than "en" or "zh" makes L fall back to the Russian text.
    /// </summary>
    private string _locale = "ru";
    /// <summary>
    /// True from the start of BuyButton_Click until its finally block. It blocks OpenDrawer,
    /// CloseDrawer and repeat clicks, and it stops RefreshAsync from replacing balances or the
    /// selected product.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set once InitializeComponent has returned. SearchBox_TextChanged and UpdateDrawer stay inert
    /// until then, so text events raised while the XAML loads do nothing.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Raw search text; Render trims it, and a non-empty query searches every category, ignoring
    /// the selected one.
    /// </summary>
    private string _query = "";
    /// <summary>
    /// Number of cards rendered. Search, sort and category changes reset it to PageSize, and each
    /// "show more" click adds PageSize.
    /// </summary>
    private int _shown = PageSize;
    // One id per purchase. Pressing "Купить" after an unanswered request
    // resends the same id, so the portal does not charge again. Any answer
    // the portal gave lets the next click start a new purchase with a new one.
    private Guid _requestKey = Guid.NewGuid();

    public StoreView()
    {
        InitializeComponent();
        _ready = true;
        // Fills the fixed labels in the default Russian locale until SetLocale is called.
        ApplyTexts();
    }

    internal void SetTokenProvider(Func<Task<string?>>? provider) => _tokenProvider = provider;
    internal void SetPortalUrlProvider(Func<string> provider) => _portalUrl = provider;

    // The drawer covers the host panel, not just the store page.
    internal void SetOverlayHost(Panel host)
    {
        // A WPF element has one parent: move the overlay out of the page's
        // own grid into the host.
        var page = (Panel)Content;
        // Both overlay elements must leave the page grid before being added elsewhere, because WPF
        // refuses to add an element that still has a parent.
        page.Children.Remove(DrawerShade);
        page.Children.Remove(Drawer);
        // The shade is added before the drawer, so the drawer is drawn on top of it in the host.
        host.Children.Add(DrawerShade);
        host.Children.Add(Drawer);
        // Key presses inside the drawer now route through the host rather than the page, so the
        // Escape handler is attached to the drawer itself.
        Drawer.PreviewKeyDown += View_PreviewKeyDown;
    }

    // The owner picks which products this view shows.
    internal void SetFilter(Func<StoreProduct, bool> filter)
    {
        _filter = filter;
        // The open product may not pass the new filter. CloseDrawer does nothing while a purchase
        // is in flight.
        CloseDrawer();
        // If the old category has no products under the new filter, Render falls back to the first
        // remaining one.
        Render();
    }

    // The store data carries every locale; the launcher only switches
    // which one it reads.
    public void SetLocale(string locale)
    {
        _locale = locale;
        ApplyTexts();
        Render();
        // The drawer holds texts built in the old locale, so it is rebuilt when it is open.
        if (_selected is not null) RenderDrawer();
    }

    /// <summary>
    /// Picks one of three texts by locale. For example, L("МАГАЗИН", "STORE", "商店") gives "STORE"
    /// for "en", and gives the first text for "ru" or any unknown locale.
    /// </summary>
    private string L(string ru, string en, string zh) =>
        _locale switch { "en" => en, "zh" => zh, _ => ru };

    /// <summary>
    /// Sets only the fixed texts declared in XAML; cards, pills and drawer contents take their
    /// language from Render and RenderDrawer.
    /// </summary>
    private void ApplyTexts()
    {
        HeaderText.Text = L("МАГАЗИН", "STORE", "商店");
        SearchBox.Tag = L("Поиск по всем товарам", "Search all products", "搜索全部商品");
        SortButton.Content = L("Сначала дешёвые", "Cheapest first", "价格从低到高");
        DrawerTitle.Text = L("ПОКУПКА", "PURCHASE", "购买");
        CurrencyLabel.Text = L("Чем платить", "Pay with", "支付方式");
        ServerLabel.Text = L("Сервер доставки", "Delivery server", "发货服务器");
        QuantityLabel.Text = L("Количество", "Quantity", "数量");
        SendNowTitle.Text = L("Сразу отправить в игру", "Send to the game right away", "立即发送到游戏");
        TotalLabel.Text = L("Итого", "Total", "合计");
        DoneTitle.Text = L("Куплено", "Purchased", "购买成功");
        ToInventoryButton.Content = L("В инвентарь", "To inventory", "前往背包");
        BuyAgainButton.Content = L("Купить ещё", "Buy more", "再次购买");
    }

    internal async Task RefreshAsync()
    {
        // The counter is bumped before any await, so each call holds its own number. If refresh A
        // gets 1 and refresh B gets 2, and A answers after B, then 1 != 2 and A leaves all state
        // untouched.
        var version = ++_loadVersion;
        var token = _tokenProvider is null ? null : await _tokenProvider();
        var portal = _portalUrl();
        // The portal is called only when both a token and a URL exist; otherwise fetched stays
        // null.
        var fetched = token is not null && portal is not null
            ? await PortalStoreClient.FetchStoreAsync(portal, token) : null;
        if (version != _loadVersion) return; // a newer refresh answered first

        // Signed-in status follows the token alone, even when the fetch itself failed.
        _signedIn = token is not null;
        _loaded = true;
        // With no token, the cached store and the error flag are cleared so Render shows the
        // sign-in hint. CloseDrawer is skipped while a purchase is in flight.
        if (token is null)
        {
            // The store requires login — signing out empties the page.
            _store = null;
            _loadFailed = false;
            CloseDrawer();
        }
        else if (fetched is null)
        {
            // The previous _store is kept, so a failed refresh after a good one still shows the
            // cached cards.
            _loadFailed = true;
        }
        else
        {
            _loadFailed = false;
            _store = fetched;
            // While a purchase is in flight its own answer owns the balances.
            if (!_busy)
            {
                // Clearing first means a wallet missing from the reply afterwards reads as 0.
                _balances.Clear();
                foreach (var w in fetched.Wallets) _balances[w.Code] = w.Balance;
            }
        }
        Render();

        // Keep an open drawer on the refreshed copy of its product.
        if (_selected is not null)
        {
            // Looks the product up by id across all shelves of the new data and takes the first
            // match.
            var refreshed = AllProducts().FirstOrDefault(p => p.Id == _selected.Id);
            // During a purchase, and when the product disappeared from the new data, the drawer
            // keeps its old object. UpdateDrawer still recomputes the total and shortfall against
            // the new balances.
            if (refreshed is not null && !_busy) _selected = refreshed;
            UpdateDrawer();
        }
    }

    // Every product across all shelves; one product may sit on several.
    private IEnumerable<StoreProduct> AllProducts() =>
        (_store?.Stores ?? new List<StoreShelf>()).SelectMany(s => s.Items);

    /// <summary>
    /// Category names of the filtered products, with blanks dropped and duplicates removed by exact
    /// string. Names in CategoryOrder get keys 0 to 2 (matched trimmed and case-insensitively) and
    /// all others get key 3, then ties sort alphabetically. For example, {Питомцы, Скидки, Крылья,
    /// Новинки} becomes Новинки, Скидки, Крылья, Питомцы.
    /// </summary>
    private List<string> Categories()
    {
        // Fixed shop order first, then the rest alphabetically.
        return AllProducts()
            .Where(_filter).SelectMany(i => i.Categories)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct()
            .OrderBy(c => { var i = Array.FindIndex(CategoryOrder, o => string.Equals(o, c.Trim(), StringComparison.CurrentCultureIgnoreCase)); return i < 0 ? CategoryOrder.Length : i; })
            .ThenBy(c => c, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Case-insensitive substring match against the product's name, its Russian name, every
    /// localized name and every category name. A null name map adds no names.
    /// </summary>
    private bool Matches(StoreProduct p, string q) =>
        new[] { p.Name, p.NameRu ?? "" }.Concat(p.Names?.Values ?? Enumerable.Empty<string>())
            .Any(n => n.Contains(q, StringComparison.CurrentCultureIgnoreCase)) || p.Categories
            .Any(c => c.Contains(q, StringComparison.CurrentCultureIgnoreCase));

    /// <summary>
    /// Rebuilds the pills and the whole card area from scratch. Almost every state change in the
    /// view ends by calling it.
    /// </summary>
    private void Render()
    {
        ItemLocale.Apply(_store, _locale);
        // Clears the pills before the early-return hints below, so no stale pills remain. The
        // empty list also collapses the pill bar.
        RenderCategories([], false);
        CardsPanel.Children.Clear();
        if (!_loaded)
        {
            CardsPanel.Children.Add(Hint(L("Загрузка…", "Loading…", "加载中…")));
            return;
        }
        if (!_signedIn)
        {
            CardsPanel.Children.Add(Hint(L("Войдите в аккаунт Dalratro Hub (кнопка «Войти» вверху), чтобы видеть магазин.",
                "Sign in to your Dalratro Hub account (the \"Sign in\" button above) to see the store.",
                "登录 Dalratro Hub 账号（右上角“登录”）即可查看商店。")));
            return;
        }
        // The error hint appears only when nothing was ever loaded.
        if (_loadFailed && _store is null)
        {
            CardsPanel.Children.Add(Hint(L("Не удалось загрузить магазин. Попробуйте позже.",
                "Could not load the store. Try again later.",
                "无法加载商店，请稍后重试。")));
            return;
        }
        // A store that reports no registered portal profile gets the hint instead of an empty
        // grid.
        if (_store is { Registered: false })
        {
            CardsPanel.Children.Add(Hint(L("Профиль на портале ещё не создан — войдите на портал один раз.",
                "No portal profile yet — sign in to the portal once.",
                "门户账户尚未创建，请先登录门户一次。")));
            return;
        }
        {
            // Trimmed, so a query of only spaces counts as no search.
            var query = _query.Trim();
            var categories = Categories();
            // A category that no longer exists falls back to the first one.
            if (_category is null || !categories.Contains(_category)) _category = categories.FirstOrDefault();
            // No pill is shown as checked while searching, since the search ignores the category.
            RenderCategories(categories, query != "");
            // When the store has no categories at all, _category is null and every filtered
            // product is shown.
            var visible = AllProducts().Where(_filter)
                .Where(i => query != "" ? Matches(i, query) : _category is null || i.Categories.Contains(_category))
                // One product can sit on several shelves: show it once.
                .GroupBy(i => i.Id)
                .Select(g => g.First());
            // Sorting runs after deduplication, so each product's cheapest price is compared once.
            var items = Sorted(visible);
            // Top deal banner: the first discounted item of the list, not while searching.
            var banner = query == "" ? items.FirstOrDefault(i => i.Prices.Any(p => p.FullPrice is not null)) : null;
            if (banner is not null)
                CardsPanel.Children.Add(DealBanner(banner));
            if (items.Count == 0)
            {
                CardsPanel.Children.Add(Hint(query != ""
                    ? L("Ничего не найдено — попробуйте другой запрос.", "Nothing found — try another search.", "未找到，请换个关键词。")
                    : L("Здесь пока ничего нет — загляните позже.", "Nothing here yet — check back later.", "这里还没有商品，请稍后再来。")));
                return;
            }
            // The result count is shown only while searching.
            if (query != "")
                CardsPanel.Children.Add(StoreUi.Text(L($"Найдено: {items.Count}", $"Found: {items.Count}", $"找到：{items.Count}"), 12, StoreUi.Brush(StoreUi.Muted), true));

            // The negative side margins cancel the cards' 6-px side margins, so the outer cards
            // line up with the panel edges.
            var grid = new UniformGrid { Columns = 5, Margin = new Thickness(-6, 4, -6, 0) };
            // Only the first _shown cards are built; with 47 results and _shown at 30, cards 1 to
            // 30 appear.
            foreach (var item in items.Take(_shown)) grid.Children.Add(Tile(item));
            CardsPanel.Children.Add(grid);

            // With 47 results and 30 shown, remaining is 17 and the button reads "Show more (17)".
            // A click raises _shown to 60, all 47 appear, and the button is gone.
            if (items.Count > _shown)
            {
                var remaining = items.Count - _shown;
                var more = new Button
                {
                    Content = L($"Показать ещё ({remaining})", $"Show more ({remaining})", $"显示更多（{remaining}）"),
                    Style = (Style)FindResource("PillGhostButtonStyle"),
                    Height = 38, HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 8),
                };
                more.Click += (_, _) => { _shown += PageSize; Render(); };
                CardsPanel.Children.Add(more);
            }
        }
    }

    /// <summary>
    /// Categories listed here come first in Categories(), in this order, ahead of all others.
    /// </summary>
    private static readonly string[] CategoryOrder = { "Новинки", "Популярное", "Скидки" };

    // English and Chinese names for the portal's category names. Any
    // other name stays as the portal sends it.
    private static readonly Dictionary<string, (string En, string Zh)> CategoryNames = new(StringComparer.CurrentCultureIgnoreCase)
    {
        ["Новинки"] = ("New", "新品"),
        ["Популярное"] = ("Popular", "热门"),
        ["Скидки"] = ("Sale", "折扣"),
        ["Образы"] = ("Outfits", "形象"),
        ["Крылья"] = ("Wings", "翅膀"),
        ["Питомцы"] = ("Pets", "宠物"),
        ["Самоцветы"] = ("Gems", "宝石"),
        ["Титулы"] = ("Titles", "称号"),
        ["Расходка"] = ("Consumables", "消耗品"),
        ["Расходники"] = ("Consumables", "消耗品"),
        ["Прочее"] = ("Other", "其他"),
    };

    /// <summary>
    /// Text and glow colours for avatar items versus all other items; IsAvatar chooses between them
    /// in Glow and CategoryColor.
    /// </summary>
    private static readonly Color AvatarText = Color.FromRgb(0xC9, 0xA2, 0xFF);
    private static readonly Color AvatarGlow = Color.FromRgb(0xB0, 0x78, 0xFF);
    private static readonly Color OtherText = Color.FromRgb(0x7F, 0xD9, 0xC8);
    private static readonly Color OtherGlow = Color.FromRgb(0x50, 0xC8, 0xB4);

    /// <summary>
    /// Orders by the lowest raw price across currencies, so a 500-silver product sorts before an
    /// 800-gold one. A product with no prices gets long.MaxValue and goes last. OrderBy is stable,
    /// so ties keep shelf order.
    /// </summary>
    private List<StoreProduct> Sorted(IEnumerable<StoreProduct> items) =>
        _cheapFirst
            ? items.OrderBy(i => i.Prices.Count > 0 ? i.Prices.Min(p => p.Price) : long.MaxValue).ToList()
            : items.ToList();

    /// <summary>
    /// Builds one toggle pill per category, with the category's product count beside its name.
    /// </summary>
    private void RenderCategories(List<string> categories, bool searching)
    {
        CategoryPanel.Children.Clear();
        // Collapses the container around the pill row when there are no categories.
        CategoryPanel.Parent.SetValue(VisibilityProperty, categories.Count > 0 ? Visibility.Visible : Visibility.Collapsed);
        foreach (var category in categories)
        {
            // Counts distinct ids among the filtered products, so a product placed on two shelves
            // counts once.
            var count = AllProducts().Where(_filter).Where(i => i.Categories.Contains(category)).Select(i => i.Id).Distinct().Count();
            var label = new TextBlock();
            label.Inlines.Add(new Run(CategoryName(category)));
            label.Inlines.Add(new Run("  " + count) { FontSize = 11, FontWeight = FontWeights.SemiBold });
            var pill = new ToggleButton
            {
                Content = label,
                Style = (Style)FindResource("SegmentPillStyle"),
                IsChecked = !searching && _category == category,
            };
            // A click resets paging. Clearing a non-empty search box raises SearchBox_TextChanged,
            // which renders; Render is called directly only when the box is already empty.
            pill.Click += (_, _) =>
            {
                _category = category;
                _shown = PageSize;
                if (SearchBox.Text != "") SearchBox.Text = ""; // search covers all categories
                else Render();
                CardsScroll.ScrollToTop();
            };
            CategoryPanel.Children.Add(pill);
        }
    }

    /// <summary>
    /// Decided by the type name in the item tip alone; a product with no tip is never an avatar.
    /// </summary>
    private static bool IsAvatar(StoreProduct p) => p.Tip?.Type == "AvatarItem";

    // First category the product sits on, else avatar / set / item.
    private string CategoryOf(StoreProduct p) =>
        p.Categories.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c)) is { } raw
            ? CategoryName(raw)
            : IsAvatar(p) ? L("Образ", "Outfit", "形象")
                : p.Set.Count > 0 ? L("Набор", "Bundle", "礼包")
                : L("Предмет", "Item", "物品");

    /// <summary>
    /// The lookup is trimmed and case-insensitive. The Russian locale keeps the portal's name as
    /// sent, and unknown names pass through unchanged in every locale. For example, "Крылья" gives
    /// "Wings" for "en".
    /// </summary>
    private string CategoryName(string category) =>
        CategoryNames.TryGetValue(category.Trim(), out var n) ? L(category, n.En, n.Zh) : category;

    private static Color Glow(StoreProduct p) => IsAvatar(p) ? AvatarGlow : OtherGlow;
    private static Color CategoryColor(StoreProduct p) => IsAvatar(p) ? AvatarText : OtherText;

    // Percent off for the first price whose full price is higher.
    private static int? DiscountPercent(StoreProduct p)
    {
        var price = p.Prices.FirstOrDefault(x => x.FullPrice is { } f && f > x.Price);
        // Only a price whose full price exceeds its price counts. For full 1000 and price 750: 100
        // × 250 / 1000 = 25, shown as "−25%". Math.Round rounds halves to even, so 12.5 becomes
        // 12.
        return price?.FullPrice is not { } full ? null : (int)Math.Round(100.0 * (full - price.Price) / full);
    }

    /// <summary>
    /// Unknown currencies read as 0, so any positive price in them counts as unaffordable.
    /// </summary>
    private long Balance(string currency) => _balances.TryGetValue(currency, out var v) ? v : 0;

    // Product hint: the item tip (or the description) plus the set contents.
    private ToolTip ProductTip(StoreProduct p)
    {
        // Without a tip, the description becomes a minimal tip; with neither, null is passed on.
        var tip = p.Tip ?? (string.IsNullOrWhiteSpace(p.Description)
            ? null : new ItemTip { Description = p.Description });
        // L is passed along so the tooltip's own labels follow the current locale.
        var tooltip = StoreUi.ItemToolTip(p.Name, p.Frame, tip, p.Icon, L);
        // Set contents are appended only when the built tooltip's content is a StackPanel;
        // otherwise they are left out.
        if (p.Set.Count > 0 && tooltip.Content is StackPanel panel)
        {
            panel.Children.Add(new Border { Height = 1, Background = StoreUi.Brush(Colors.White, 0x47), Margin = new Thickness(0, 7, 0, 7) });
            panel.Children.Add(StoreUi.Text(L("В наборе:", "Contains:", "包含："), 12.5, StoreUi.Brush(StoreUi.Lime), true));
            foreach (var s in p.Set)
                panel.Children.Add(StoreUi.Text(s.Name + " ×" + StoreUi.Num(s.Amount), 12.5, StoreUi.FrameColor(s.Frame) is { } c ? StoreUi.Brush(c) : Brushes.White));
        }
        return tooltip;
    }

    // One grid cell: the picture slot with a discount or set badge, the
    // category marker, the title and the price chips at the bottom.
    private UIElement Tile(StoreProduct item)
    {
        var panel = new StackPanel();
        // Same slot helper as the banner and drawer, here at 108 px.
        var slot = StoreUi.Slot(item.Icon, item.Image, item.Frame, StoreUi.Brush(Glow(item), 0x6B).Color, 108, 10, 1, 1, false);
        // A discount badge takes precedence over the bundle badge, so a discounted bundle shows
        // only the percentage.
        if (DiscountPercent(item) is { } discount)
            ((Grid)slot.Child).Children.Add(Badge($"−{discount}%", StoreUi.Lime));
        else if (item.Set.Count > 0)
            ((Grid)slot.Child).Children.Add(Badge(L("Набор", "Bundle", "礼包"),
                Color.FromArgb(0xEB, 0xFF, 0xFF, 0xFF)));
        panel.Children.Add(slot);

        panel.Children.Add(StoreUi.Text(CategoryOf(item).ToUpperInvariant(), 11, StoreUi.Brush(CategoryColor(item)), true, 12));
        var title = StoreUi.Text(item.Name, 15, Brushes.White, true, 3);
        // Caps the title height; longer names are cut off with an ellipsis.
        title.MaxHeight = 42;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        panel.Children.Add(title);

        // LastChildFill is off so the note docks to the right instead of stretching across the
        // row.
        var row = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = false };
        var chips = new WrapPanel();
        foreach (var price in item.Prices) chips.Children.Add(PriceChip(price));
        if (item.Prices.Count == 0)
            chips.Children.Add(StoreUi.Text(L("Нет в продаже", "Not for sale", "暂不出售"), 12, StoreUi.Brush(StoreUi.Muted)));
        DockPanel.SetDock(chips, Dock.Left);
        row.Children.Add(chips);
        // The bought note takes precedence. "Not enough" appears only when every price exceeds its
        // balance: with 500 gold and 200 silver against balances of 100 gold and 300 silver,
        // silver is affordable and no note is shown.
        TextBlock? note = _boughtThisRun.Contains(item.Id)
            ? StoreUi.Text(L("✓ Куплено", "✓ Bought", "✓ 已购买"), 12, StoreUi.Brush(StoreUi.Lime), true)
            : item.Prices.Count > 0 && item.Prices.All(p => p.Price > Balance(p.Currency))
                ? StoreUi.Text(L("Не хватает", "Not enough", "余额不足"), 12, (Brush)FindResource("StoreWarnBrush"), true)
                : null;
        if (note is not null)
        {
            note.VerticalAlignment = VerticalAlignment.Center;
            note.TextWrapping = TextWrapping.NoWrap;
            DockPanel.SetDock(note, Dock.Right);
            row.Children.Add(note);
        }

        panel.Children.Add(row);
        var card = new Button
        {
            Content = panel,
            Style = (Style)FindResource("CardButtonStyle"),
            Padding = new Thickness(12),
            Margin = new Thickness(6, 0, 6, 12),
            VerticalAlignment = VerticalAlignment.Top, // cards end at their own height, not the row's
            BorderBrush = _selected?.Id == item.Id ? StoreUi.Brush(StoreUi.Lime) : (Brush)FindResource("StoreLineBrush"),
        };
        // Each card's handler captures its own item.
        card.Click += (_, _) => OpenDrawer(item);
        StoreUi.AttachToolTip(slot, () => ProductTip(item));
        return card;
    }

    /// <summary>
    /// Pill placed in the top-right corner of the slot's grid.
    /// </summary>
    private static Border Badge(string text, Color background) => new()
    {
        Child = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.ExtraBold, Foreground = StoreUi.Brush(Color.FromRgb(0x0B, 0x0C, 0x0D)) },
        Background = StoreUi.Brush(background),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(8, 2, 8, 2),
        Margin = new Thickness(8),
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Top,
    };

    /// <summary>
    /// Null for empty or non-numeric text, for 0, and for anything above 1000. Text too large for
    /// an int also fails TryParse and gives null.
    /// </summary>
    private int? Quantity =>
        int.TryParse(QuantityBox.Text, out var q) && q is >= 1 and <= 1000 ? q : null;

    /// <summary>
    /// Price in the chosen currency. Null when no product is selected or the product does not offer
    /// that currency.
    /// </summary>
    private StorePrice? CurrentPrice =>
        _selected?.Prices.FirstOrDefault(p => p.Currency == _currency);

    private static Border Hint(string text) => new()
    {
        Child = new TextBlock { Text = text, FontSize = 14, Foreground = StoreUi.Brush(StoreUi.Muted), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center },
        Background = StoreUi.Brush(Colors.Black, 0x99),
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(28),
    };

    /// <summary>
    /// The struck-through old price is shown whenever a full price is set.
    /// </summary>
    private UIElement PriceChip(StorePrice p)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 12, 0) };
        var coin = StoreUi.Coin(p.Currency, 18);
        coin.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(coin);
        var price = StoreUi.Text(StoreUi.Num(p.Price), 17, Brushes.White, true);
        price.Margin = new Thickness(6, 0, 0, 0);
        price.TextWrapping = TextWrapping.NoWrap;
        price.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(price);
        if (p.FullPrice is { } full)
        {
            var old = StoreUi.Text(StoreUi.Num(full), 12, StoreUi.Brush(StoreUi.Muted));
            old.TextDecorations = TextDecorations.Strikethrough;
            old.Margin = new Thickness(8, 0, 0, 0);
            old.TextWrapping = TextWrapping.NoWrap;
            old.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(old);
        }
        return panel;
    }

    // Featured deal above the grid: the first discounted list item.
    private UIElement DealBanner(StoreProduct item)
    {
        // Four columns: picture, text (taking the remaining width), price and the view button.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Square image, 76 px wide.
        var image = StoreUi.Slot(item.Icon, item.Image, item.Frame, StoreUi.Brush(Glow(item), 0x6B).Color, 76, 10, 1, 1, true);
        image.Width = 76;
        StoreUi.AttachToolTip(image, () => ProductTip(item));
        grid.Children.Add(image);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(20, 0, 20, 0) };
        // The percentage is appended only when DiscountPercent finds a price whose full price is
        // higher than its price.
        var pct = DiscountPercent(item) is { } d ? $" −{d}%" : "";
        text.Children.Add(StoreUi.Text(L("СКИДКА", "SALE", "折扣") + pct, 11, StoreUi.Brush(StoreUi.Lime), true));
        text.Children.Add(StoreUi.Text(item.Name, 20, Brushes.White, true, 2));
        // Falls back to the category name when there is no description.
        text.Children.Add(StoreUi.Text(string.IsNullOrWhiteSpace(item.Description) ? CategoryOf(item) : item.Description, 13, StoreUi.Brush(StoreUi.Muted), false, 2));
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        // Render passes only items that have a price with a full price set, so First finds a
        // match.
        var price = item.Prices.First(p => p.FullPrice is not null);
        var priceStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 20, 0),
        };
        var oldPrice = StoreUi.Text(StoreUi.Num(price.FullPrice!.Value), 14, StoreUi.Brush(StoreUi.Muted));
        oldPrice.TextDecorations = TextDecorations.Strikethrough;
        oldPrice.VerticalAlignment = VerticalAlignment.Bottom;
        oldPrice.Margin = new Thickness(0, 0, 10, 4);
        priceStack.Children.Add(oldPrice);
        var amount = StoreUi.Text(StoreUi.Num(price.Price), 26, Brushes.White, true);
        amount.VerticalAlignment = VerticalAlignment.Bottom;
        priceStack.Children.Add(amount);
        // Uses the after-amount form of the currency name, as in "750 gold".
        var currency = StoreUi.Text(CurrencyName(price.Currency, price.Name, _locale), 13, StoreUi.Brush(StoreUi.Muted));
        currency.VerticalAlignment = VerticalAlignment.Bottom;
        currency.Margin = new Thickness(8, 0, 0, 5);
        priceStack.Children.Add(currency);
        Grid.SetColumn(priceStack, 2);
        grid.Children.Add(priceStack);

        var view = new Button
        {
            Content = L("Смотреть", "View", "查看"),
            Style = (Style)FindResource("PillPrimaryButtonStyle"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        view.Click += (_, _) => OpenDrawer(item);
        Grid.SetColumn(view, 3);
        grid.Children.Add(view);

        return new Border
        {
            Child = grid,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(20, 16, 20, 16),
            Margin = new Thickness(0, 0, 0, 14),
            BorderBrush = StoreUi.Brush(StoreUi.Lime, 0x59),
            BorderThickness = new Thickness(1),
            Background = new LinearGradientBrush(
                new GradientStopCollection
                {
                    new(Color.FromArgb(0x29, 0xBC, 0xFA, 0x06), 0),
                    new(Color.FromArgb(0xA6, 0x00, 0x00, 0x00), 0.55),
                },
                new Point(0, 0.5), new Point(1, 0.5)),
        };
    }

    private void OpenDrawer(StoreProduct item)
    {
        // Ignored during a purchase, so the selection cannot change under it.
        if (_busy) return;
        _selected = item;
        // Defaults to the first currency that can pay for one unit, else the first price. With no
        // prices it is null, which keeps Buy disabled. For prices of 500 gold and 200 silver with
        // balances of 100 gold and 300 silver, silver is picked.
        _currency = item.Prices.FirstOrDefault(p => p.Price <= Balance(p.Currency))?.Currency
            ?? item.Prices.FirstOrDefault()?.Currency;
        _server = item.Servers.FirstOrDefault()?.Code;
        // Send-now defaults to on whenever the product has a delivery server.
        SendNowSwitch.IsChecked = item.Servers.Count > 0; // "send now" when a server is known
        QuantityBox.Text = "1";
        StatusText.Text = "";
        // Hides the done panel left over from an earlier purchase.
        ShowDone(null);
        RenderDrawer();
        DrawerShade.Visibility = Drawer.Visibility = Visibility.Visible;
        // Repaints the grid so the selected card gets its lime border.
        Render(); // repaint the grid frame
    }

    internal void CloseDrawer()
    {
        if (_busy) return; // an answer is still owed: the drawer stays until it arrives
        // The grid is repainted only when something was selected, so closing an already closed
        // drawer only collapses the overlay.
        var wasOpen = _selected is not null;
        _selected = null;
        DrawerShade.Visibility = Drawer.Visibility = Visibility.Collapsed;
        if (wasOpen) Render();
    }

    /// <summary>
    /// Rebuilds all drawer content from _selected. The currency and server clicks call it again to
    /// refresh which button is checked.
    /// </summary>
    private void RenderDrawer()
    {
        if (_selected is not { } item) return;

        // Drawer picture with the product hint.
        var image = StoreUi.Slot(item.Icon, item.Image, item.Frame, StoreUi.Brush(Glow(item), 0x6B).Color, 170, 14, 1, 1, true);
        StoreUi.AttachToolTip(image, () => ProductTip(item));
        DrawerSlot.Content = image;
        DrawerCategory.Text = CategoryOf(item).ToUpperInvariant();
        DrawerCategory.Foreground = StoreUi.Brush(CategoryColor(item));
        DrawerName.Text = item.Name;
        // For a set with entries A ×3 and B ×1 this reads "Contains: A ×3, B ×1"; a product with
        // no set contents gets an empty note.
        var setNote = item.Set.Count == 0 ? ""
            : L("В наборе: ", "Contains: ", "包含：")
              + string.Join(", ", item.Set.Select(s => s.Name + " ×" + StoreUi.Num(s.Amount)));
        // Blank parts are skipped; when both are blank the text is empty and the block collapses.
        DrawerDescription.Text = string.Join("\n",
            new[] { item.Description, setNote }.Where(s => !string.IsNullOrWhiteSpace(s)));
        DrawerDescription.Visibility = DrawerDescription.Text == "" ? Visibility.Collapsed : Visibility.Visible;

        CurrencyPanel.Children.Clear();
        foreach (var price in item.Prices)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            var coin = StoreUi.Coin(price.Currency, 16);
            coin.VerticalAlignment = VerticalAlignment.Center;
            content.Children.Add(coin);
            content.Children.Add(new TextBlock { Text = WalletName(price.Currency, price.Name, _locale), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            var code = price.Currency;
            var seg = new ToggleButton
            {
                Content = content,
                Style = (Style)FindResource("SegmentCardStyle"),
                IsChecked = _currency == code,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = L("У вас " + StoreUi.Num(Balance(code)), "You have " + StoreUi.Num(Balance(code)), "余额 " + StoreUi.Num(Balance(code))),
            };
            // Choosing a currency rebuilds the drawer so the checked state, total and Buy button
            // follow it.
            seg.Click += (_, _) => { _currency = code; RenderDrawer(); };
            CurrencyPanel.Children.Add(seg);
        }

        // The server picker appears only with two or more servers. With exactly one, OpenDrawer
        // has already chosen it.
        ServerBlock.Visibility = item.Servers.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        ServerPanel.Children.Clear();
        foreach (var server in item.Servers)
        {
            var code = server.Code; // the click closure for this server, not the loop's last one
            var chip = new ToggleButton
            {
                Content = server.Name,
                Style = (Style)FindResource("ChipSoftButtonStyle"),
                IsChecked = _server == code,
                Margin = new Thickness(0, 0, 8, 8),
            };
            chip.Click += (_, _) => { _server = code; RenderDrawer(); };
            ServerPanel.Children.Add(chip);
        }
        // The send-now switch needs at least one server.
        SendNowSwitch.Visibility = item.Servers.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        UpdateDrawer();
    }

    private void UpdateDrawer()
    {
        // Inert before InitializeComponent has returned and while no product is selected.
        if (!_ready || _selected is not { } item) return;
        // Falls back to the first server's name, then to an empty string.
        var serverName = item.Servers.FirstOrDefault(s => s.Code == _server)?.Name
            ?? item.Servers.FirstOrDefault()?.Name ?? "";
        SendNowHint.Text = SendNowSwitch.IsChecked == true
            ? L("Придёт во вкладку «Забрать приз» на сервере «" + serverName + "»", "Arrives in the \"Claim prize\" tab on " + serverName, "将发送到「" + serverName + "」的“领取奖品”页签")
            : L("Останется в «Инвентаре» — отправите позже", "Stays in the Inventory — send it later", "保留在“背包”中，稍后发送");

        // Every control of the drawer is disabled while a purchase is in flight.
        var editable = !_busy;
        // Every input is locked while _busy is set; the finally block of BuyButton_Click unlocks
        // them.
        CurrencyPanel.IsEnabled = ServerPanel.IsEnabled = QuantityBox.IsEnabled = QtyMinus.IsEnabled =
            QtyPlus.IsEnabled = SendNowSwitch.IsEnabled = editable;
        DrawerClose.IsEnabled = editable;

        var option = CurrentPrice;
        // With no matching price or an invalid quantity, the total shows a dash and Buy stays
        // disabled.
        if (option is not { } priceOption || Quantity is not { } quantity)
        {
            TotalText.Text = "—";
            TotalCurrency.Text = "";
            // Only a bad quantity gets a message; a missing currency leaves the line empty.
            ShortText.Text = Quantity is null ? L("Количество — от 1 до 1000.", "Quantity: 1 to 1000.", "数量：1 至 1000。") : "";
            ShortText.Visibility = ShortText.Text == "" ? Visibility.Collapsed : Visibility.Visible;
            BuyButton.Content = L("Купить", "Buy", "购买");
            BuyButton.IsEnabled = false;
            return;
        }
        // For a price of 250 and a quantity of 4, the total is 1000. Against a balance of 700,
        // short_ is true, the shortfall shown is 300, and Buy is disabled with a "Not enough"
        // label.
        var total = priceOption.Price * quantity;
        var balance = Balance(priceOption.Currency);
        var name = CurrencyName(priceOption.Currency, priceOption.Name, _locale);
        TotalText.Text = StoreUi.Num(total);
        TotalCurrency.Text = name;
        var short_ = total > balance;
        ShortText.Text = short_
            ? L($"Не хватает {StoreUi.Num(total - balance)} {name}.", $"You need {StoreUi.Num(total - balance)} more {name}.", $"还差 {StoreUi.Num(total - balance)} {name}。")
                + (priceOption.Currency == "silver" ? L(" Серебро выдаётся за события.", " Silver is awarded for events.", " 银币可通过活动获得。") : "")
            : "";
        ShortText.Visibility = short_ ? Visibility.Visible : Visibility.Collapsed;
        // The in-flight label takes precedence over both the shortfall label and the price label.
        BuyButton.Content = _busy ? L("Покупка…", "Buying…", "购买中…") : short_
            ? L("Не хватает " + name, "Not enough " + name, name + "不足")
            : L("Купить за " + StoreUi.Num(total), "Buy for " + StoreUi.Num(total), "以 " + StoreUi.Num(total) + " 购买");
        BuyButton.IsEnabled = !_busy && !short_;
    }

    /// <summary>
    /// A null text returns to the form and footer; any text hides them and shows the done panel.
    /// </summary>
    private void ShowDone(string? text)
    {
        var done = text is not null;
        DoneText.Text = text ?? "";
        DonePanel.Visibility = done ? Visibility.Visible : Visibility.Collapsed;
        FooterPanel.Visibility = FormPanel.Visibility = done ? Visibility.Collapsed : Visibility.Visible;
    }

    // The button stays locked until the portal answers. An unanswered
    // request keeps its key, so pressing "Купить" again cannot charge twice.
    private async void BuyButton_Click(object sender, RoutedEventArgs e)
    {
        // Every input is re-read here; any missing one leaves the click with no effect.
        if (_busy || _selected is not { } product || CurrentPrice is not { } price || Quantity is not { } quantity) return;
        // Items with servers go to the one chosen in the drawer.
        var server = product.Servers.Count > 0 ? _server : null;
        var sendNow = product.Servers.Count > 0 && SendNowSwitch.IsChecked == true;

        // Set before the first await, so repeat clicks, OpenDrawer and CloseDrawer return early.
        // UpdateDrawer then locks the inputs.
        _busy = true;
        StatusText.Text = "";
        UpdateDrawer();
        try
        {
            var token = _tokenProvider is null ? null : await _tokenProvider();
            var portal = _portalUrl();
            // A missing token or URL becomes an Unavailable result without any request being made.
            var result = token is not null && portal is not null
                ? await PortalStoreClient.PurchaseAsync(portal, token, product.Id, price.Currency, server, quantity, _requestKey)
                : new PortalStoreResult(PortalStoreOutcome.Unavailable, null, null, null, null, 0);
            // Any answer the portal gave retires the key; a lost one is resent as is.
            if (result.Outcome is not (PortalStoreOutcome.Network or PortalStoreOutcome.Timeout or PortalStoreOutcome.Unknown))
                _requestKey = Guid.NewGuid();
            // A failure shows its message in StatusText; the finally block still runs.
            if (result.Outcome != PortalStoreOutcome.Ok)
            {
                StatusText.Text = Describe(result);
                return;
            }
            // Only the paid currency's balance is updated from the reply; other wallets wait for
            // the next refresh.
            if (result.Balance is { } newBalance) _balances[price.Currency] = newBalance;
            _boughtThisRun.Add(product.Id);
            var done = L("Предмет в «Инвентаре» — отправьте его в игру, когда удобно.", "The item is in your Inventory — send it to the game whenever you like.", "物品已放入“背包”，可随时发送到游戏。");
            // Sends only when send-now was chosen, the product has servers, and the reply included
            // the new item id.
            if (sendNow && result.ItemId is { } itemId && token is not null && portal is not null)
            {
                BuyButton.Content = L("Отправляем в игру…", "Sending to the game…", "正在发送到游戏…");
                var sent = await PortalStoreClient.SendAsync(portal, token, new[] { itemId }, null); // this one item only
                // Falls back to the first server's name when the chosen code is not found.
                var serverName = product.Servers.FirstOrDefault(s => s.Code == server)?.Name
                    ?? product.Servers.FirstOrDefault()?.Name ?? "";
                // On a send failure the portal's message is appended; a null message adds nothing
                // to the text.
                done = sent.Outcome == PortalStoreOutcome.Ok
                    ? L("Отправлено в игру: заберите во вкладке «Забрать приз» на сервере «" + serverName + "» при входе персонажа.", "Sent to the game: collect it in the \"Claim prize\" tab on " + serverName + " when your character logs in.", "已发送到游戏：角色登录「" + serverName + "」后在“领取奖品”页签领取。")
                    : L("Куплено, но отправить в игру не получилось — предмет в «Инвентаре», отправьте оттуда. ", "Bought, but sending failed — the item is in your Inventory, send it from there. ", "已购买，但发送失败——物品在“背包”中，请从那里发送。") + sent.Message;
            }
            ShowDone(done);
        }
        finally
        {
            // Runs on success, failure and exception alike: unlocks the drawer, repaints the cards
            // with the new balance and bought note, then notifies the owner even when the purchase
            // failed.
            _busy = false;
            UpdateDrawer();
            Render();
            PurchaseCompleted?.Invoke();
        }
    }

    // Message for a failed purchase; a refusal shows the portal's own
    // reason when it gives one.
    private string Describe(PortalStoreResult r) => r.Outcome switch
    {
        PortalStoreOutcome.Insufficient => L("Не хватает средств.", "Not enough funds.", "余额不足。"),
        PortalStoreOutcome.NotRegistered => L("Профиль на портале ещё не создан — войдите на портал один раз.", "No portal profile yet — sign in to the portal once.", "门户账户尚未创建，请先登录门户一次。"),
        PortalStoreOutcome.NotFound => L("Товар больше не продаётся — обновите магазин.", "This item is no longer sold — refresh the store.", "该商品已下架，请刷新商店。"),
        PortalStoreOutcome.Banned => L("Покупки недоступны: аккаунт заблокирован.", "Purchases are unavailable: the account is blocked.", "无法购买：账户已被封禁。"),
        PortalStoreOutcome.Unauthorized => L("Сессия истекла — войдите в Dalratro Hub заново.", "Your session expired — sign in to Dalratro Hub again.", "会话已过期，请重新登录 Dalratro Hub。"),
        PortalStoreOutcome.RateLimited => L("Слишком много попыток — подождите минуту.", "Too many attempts — wait a minute.", "尝试次数过多，请稍等一分钟。"),
        PortalStoreOutcome.Unavailable => L("Портал сейчас недоступен. Средства не списаны — попробуйте позже.", "The portal is unavailable. Nothing was charged — try again later.", "门户暂不可用，未扣款，请稍后再试。"),
        PortalStoreOutcome.Rejected => r.Message ?? L("Покупка отклонена. Средства не списаны.", "The purchase was refused. Nothing was charged.", "购买被拒绝，未扣款。"),
        _ => L("Ответ портала не получен. Нажмите «Купить» ещё раз — второй раз не спишется.", "No answer from the portal. Press \"Buy\" again — you will not be charged twice.", "未收到门户响应。请再次点击“购买”，不会重复扣款。")
    };

    /// <summary>
    /// Every keystroke resets paging and rebuilds the grid.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_ready) return;
        _query = SearchBox.Text;
        _shown = PageSize;
        Render();
    }

    private void SortButton_Click(object sender, RoutedEventArgs e)
    {
        // Sorting resets paging to the first page.
        _cheapFirst = SortButton.IsChecked == true;
        _shown = PageSize;
        Render();
    }

    private void DrawerShade_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => CloseDrawer();
    private void DrawerClose_Click(object sender, RoutedEventArgs e) => CloseDrawer();

    // Escape closes an open drawer.
    private void View_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled only while a product is selected, so Escape passes on otherwise. During a
        // purchase CloseDrawer does nothing, but the key is still marked handled.
        if (e.Key == Key.Escape && _selected is not null)
        {
            CloseDrawer();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Invalid text counts as 1, so the result never drops below 1: 5 becomes 4, and 1 stays 1.
    /// </summary>
    private void QtyMinus_Click(object sender, RoutedEventArgs e) =>
        QuantityBox.Text = Math.Max(1, (Quantity ?? 1) - 1).ToString();

    /// <summary>
    /// Invalid text counts as 0, so the result becomes 1: 999 becomes 1000, and 1000 stays 1000.
    /// </summary>
    private void QtyPlus_Click(object sender, RoutedEventArgs e) =>
        QuantityBox.Text = Math.Min(1000, (Quantity ?? 0) + 1).ToString();

    /// <summary>
    /// Rejects typed input that is not all digits; Quantity still validates whatever text ends up
    /// in the box.
    /// </summary>
    private void QuantityBox_PreviewTextInput(object sender, TextCompositionEventArgs e) =>
        e.Handled = !Regex.IsMatch(e.Text, @"^[0-9]+$");

    /// <summary>
    /// Every edit recomputes the total, the shortfall and the Buy button.
    /// </summary>
    private void QuantityBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateDrawer();
    private void SendNowSwitch_Click(object sender, RoutedEventArgs e) => UpdateDrawer();

    private void ToInventoryButton_Click(object sender, RoutedEventArgs e)
    {
        // Closes first, then asks the owner to switch to the inventory.
        CloseDrawer();
        OpenInventoryRequested?.Invoke();
    }

    private void BuyAgainButton_Click(object sender, RoutedEventArgs e)
    {
        // Returns to the form with the same product, currency, server and quantity still selected.
        StatusText.Text = "";
        ShowDone(null);
        UpdateDrawer();
    }

    /// <summary>
    /// Raised after every purchase attempt, successful or not.
    /// </summary>
    internal event Action? PurchaseCompleted;
    internal event Action? OpenInventoryRequested;

    // Currency name as used after an amount.
    internal static string CurrencyName(string code, string fallback, string locale) => code switch
    {
        "gold" => locale == "en" ? "gold" : locale == "zh" ? "金币" : "золота",
        "silver" => locale == "en" ? "silver" : locale == "zh" ? "银币" : "серебра",
        _ => fallback
    };

    // Currency name as a wallet title.
    internal static string WalletName(string code, string fallback, string locale) => code switch
    {
        "gold" => locale == "en" ? "Gold" : locale == "zh" ? "金币" : "Золото",
        "silver" => locale == "en" ? "Silver" : locale == "zh" ? "银币" : "Серебро",
        _ => fallback
    };
}
