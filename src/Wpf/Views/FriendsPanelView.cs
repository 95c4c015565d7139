/*
 * Builds and redraws a friends side panel in code, with no XAML: a header with your own avatar and
 * status, a search and add row, a message line, a scrolling list, and a footer note. The host
 * feeds it through SetLocale, SetAccount, SetData and ShowMessage, and receives user intent only
 * through the events. The panel never changes friends or status itself; it waits for the host to
 * push new data. Render rebuilds the whole tree and ends with RenderList. RenderList rebuilds only
 * the list content, and it runs whenever the data, the search text, the offline toggle or a
 * pending removal changes. The search box, message, list and summary are kept across rebuilds, so
 * their text and scroll state survive a change of language or account.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Hub.Wpf.Views;

/// <summary>Панель друзей: свой статус, поиск и добавление по нику, заявки и
/// список друзей по группам «в игре», «в сети» и «не в сети».</summary>
sealed class FriendsPanelView : Border
{
    /// <summary>
    /// Ring and dot colours for the four presence looks: Green for online, Amber for away, Gray for
    /// offline or invisible, and LimeColor for in a game. StatusLook and FriendRow pick one of them
    /// per person.
    /// </summary>
    static readonly Color Green = (Color)ColorConverter.ConvertFromString("#3DD68C");
    static readonly Color Amber = (Color)ColorConverter.ConvertFromString("#F5B53D");
    static readonly Color Gray = (Color)ColorConverter.ConvertFromString("#4A4F57");
    static readonly Color LimeColor = (Color)ColorConverter.ConvertFromString("#BCFA06");
    /// <summary>
    /// PanelBrush is used as the stroke around avatar status dots, so each dot looks cut out of the
    /// panel background.
    /// </summary>
    static readonly Brush PanelBrush = DesktopUi.Brush("#101318");
    static readonly Brush LineBrush = DesktopUi.Brush("#14FFFFFF");

    /// <summary>
    /// Render has not run while _summary is still null. SetLocale and SetAccount rely on that, so
    /// their first call always builds the view even if the values match these defaults.
    /// </summary>
    string _locale = "ru";
    string _name = "";
    string _status = "online";
    /// <summary>
    /// A null value means the data is still loading, and RenderList shows a loading placeholder. A
    /// non-null value with three empty collections shows the "no friends yet" state.
    /// </summary>
    FriendsData? _data;
    readonly TextBox _search;
    readonly TextBlock _searchHint;
    readonly TextBlock _message;
    readonly ScrollViewer _list;
    /// <summary>
    /// Title creates this on every Render, and it stays null before the first Render. UpdateSummary
    /// does nothing until then.
    /// </summary>
    TextBlock? _summary;
    /// <summary>Раскрыт ли блок «Не в сети» — иначе в долгом списке тонут те,
    /// с кем можно сыграть прямо сейчас.</summary>
    bool _offlineOpen;
    /// <summary>Друг, у которого открыто подтверждение удаления.</summary>
    string? _confirmRemoveId;

    /// <summary>Название игры по её ключу.</summary>
    public Func<string, string> GameTitle { get; set; } = key => key;
    /// <summary>Ключ игры по слагу с сервера; null, если игра неизвестна.</summary>
    public Func<string, string?> GameKeyOfSlug { get; set; } = _ => null;

    /// <summary>
    /// The events only report what the user asked for. Each one carries a nickname, a player
    /// PublicId or a status key, and the host has to apply the change and call SetData or
    /// SetAccount again.
    /// </summary>
    public event Action? HideRequested;
    public event Action? ProfileRequested;
    public event Action<string>? PlayerProfileRequested;
    public event Action<string>? AddRequested;
    public event Action<string>? AcceptRequested;
    public event Action<string>? RemoveRequested;
    public event Action<string>? StatusChanged;

    /// <summary>
    /// Creates the elements kept across rebuilds. The box has no background of its own, so the
    /// hint under it in the same cell shows through while it is empty.
    /// </summary>
    public FriendsPanelView()
    {
        Background = PanelBrush;
        _search = new TextBox { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Brushes.White, CaretBrush = Brushes.White, FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center };
        _search.TextChanged += SearchTextChanged;
        _search.KeyDown += SearchKeyDown;
        _searchHint = new TextBlock { Foreground = DesktopUi.Muted, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        _message = new TextBlock { Margin = new Thickness(16, 0, 16, 6), FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        _list = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(6, 0, 6, 0) };
    }

    /// <summary>
    /// Chooses the Russian, English or Chinese text for the current _locale. Every visible string
    /// goes through this, which is why a locale change needs a full Render.
    /// </summary>
    string L(string ru, string en, string zh) => HubText.Pick(_locale, ru, en, zh);

    public void SetLocale(string locale)
    {
        // This skips a rebuild only when nothing changed and the view already exists. Because
        // every Render makes a new header and popup, avoiding redundant calls keeps the tree from
        // being rebuilt needlessly.
        if (_locale == locale && _summary is not null) return;
        _locale = locale;
        Render();
    }

    public void SetAccount(string name, string status)
    {
        // Both name and status are compared, because either one changes the header avatar,
        // nickname and status chip.
        if (_name == name && _status == status && _summary is not null) return;
        _name = name;
        _status = status;
        Render();
    }

    public void SetData(FriendsData? data)
    {
        _data = data;
        // A pending removal confirmation is dropped when its friend is no longer in the new data,
        // for example after the removal went through. Otherwise a later friend with the same id
        // would reopen in confirm mode.
        if (_confirmRemoveId is not null
            && (data is null || !data.Friends.Any(f => f.Player.PublicId == _confirmRemoveId)))
            _confirmRemoveId = null;
        // Only the summary and the list are refreshed here. The header and search row do not
        // depend on _data.
        UpdateSummary();
        RenderList();
    }

    public void ShowMessage(string text, bool ok)
    {
        _message.Text = text;
        // Success is shown in Green and failure in a reddish brush. The message stays visible
        // until the next Add hides it.
        _message.Foreground = ok ? new SolidColorBrush(Green) : DesktopUi.Brush("#FF8A80");
        _message.Visibility = Visibility.Visible;
        // Clearing the search on success fires SearchTextChanged, which hides the hint and redraws
        // the unfiltered list.
        if (ok) _search.Text = "";
    }

    void Add()
    {
        // The trimmed box text goes out as the nickname, and an empty or all-space box raises
        // nothing. The same text also works as the list filter, so typing a nickname first narrows
        // the list.
        var nick = _search.Text.Trim();
        if (nick.Length == 0) return;
        _message.Visibility = Visibility.Collapsed;
        AddRequested?.Invoke(nick);
    }

    void SearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // The hint sits under the text box in the same grid cell, so it is visible only while the
        // box is empty.
        _searchHint.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        RenderList();
    }

    void SearchKeyDown(object sender, KeyEventArgs e)
    {
        // Enter submits the same way as clicking "+ Add".
        if (e.Key == Key.Enter) Add();
    }

    void Render()
    {
        // LastChildFill makes the last child, _list, take whatever height the docked header,
        // title, search, message and note leave over. Because of that, _list must be added last.
        var dock = new DockPanel { LastChildFill = true };

        var header = Header();
        DockPanel.SetDock(header, Dock.Top);
        dock.Children.Add(header);

        var title = Title();
        DockPanel.SetDock(title, Dock.Top);
        dock.Children.Add(title);

        var search = SearchRow();
        DockPanel.SetDock(search, Dock.Top);
        dock.Children.Add(search);

        DockPanel.SetDock(_message, Dock.Top);
        // _message, _list, _search and _searchHint live across rebuilds. A WPF element can have
        // only one parent, so each one is detached from the previous dock before it is added to
        // the new one; without that, adding it throws.
        if (_message.Parent is Panel parent) parent.Children.Remove(_message);
        dock.Children.Add(_message);

        var note = new Border
        {
            BorderBrush = LineBrush,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(16, 12, 16, 12),
            Child = DesktopUi.Text(L("Друзья видят «в сети» и во что вы играете, если это разрешено в «Настройки» → «Приватность». Чат — позже.", "Friends see that you are online and what you play if Settings → Privacy allows it. Chat comes later.", "好友可以看到你是否在线以及正在玩什么（需在“设置”→“隐私”中允许）。聊天功能稍后推出。"), 12, DesktopUi.Muted, false),
        };
        // The note is docked to the bottom before the list is added, so it stays pinned under the
        // list.
        DockPanel.SetDock(note, Dock.Bottom);
        dock.Children.Add(note);

        if (_list.Parent is Panel p) p.Children.Remove(_list);
        dock.Children.Add(_list);

        Child = dock;
        // Title has just replaced _summary with a new TextBlock, so it has to be filled again from
        // the current data.
        UpdateSummary();
        RenderList();
    }

    (string, Color) StatusLook(string status) => status switch
    {
        "away" => (L("Отошёл", "Away", "离开"), Amber),
        "invisible" => (L("Невидимка", "Invisible", "隐身"), Gray),
        _ => (L("В сети", "Online", "在线"), Green),
    };

    UIElement Header()
    {
        var grid = new Grid { Margin = new Thickness(16, 12, 12, 16) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // An empty name falls back to a fixed label, so the avatar initial and nickname line are
        // never blank.
        var nick = string.IsNullOrEmpty(_name) ? "Dalratro Hub" : _name;
        var (statusText, color) = StatusLook(_status);

        // Собственный аватар ведёт в свой профиль.
        var avatar = Avatar(nick, color, 52, true);
        avatar.Cursor = Cursors.Hand;
        avatar.ToolTip = L("Мой профиль", "My profile", "我的资料");
        avatar.MouseLeftButtonUp += (_, _) => ProfileRequested?.Invoke();
        grid.Children.Add(avatar);

        var mine = new StackPanel { Margin = new Thickness(14, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        // Ник ведёт в профиль тем же нажатием, что и аватар.
        var who = DesktopUi.Text(nick, 17, Brushes.White, true);
        who.TextWrapping = TextWrapping.Wrap;
        who.TextTrimming = TextTrimming.CharacterEllipsis;
        who.Cursor = Cursors.Hand;
        who.ToolTip = L("Мой профиль", "My profile", "我的资料");
        who.MouseLeftButtonUp += (_, _) => ProfileRequested?.Invoke();
        mine.Children.Add(who);

        // The chip border is the status colour at alpha 0x66, a softer version of the text colour.
        var chip = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 0),
            Padding = new Thickness(9, 3, 9, 4),
            CornerRadius = new CornerRadius(7),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x66, color.R, color.G, color.B)),
            ToolTip = L("Ваш статус для друзей", "Your status for friends", "你对好友显示的状态"),
            Child = new TextBlock { Text = "● " + statusText + " ▾", Foreground = new SolidColorBrush(color), FontSize = 12, FontWeight = FontWeights.Bold },
        };
        // A new popup is built on every click, so it always shows the current _status in bold.
        chip.MouseLeftButtonUp += (_, _) => StatusMenu(chip).IsOpen = true;
        mine.Children.Add(chip);
        Grid.SetColumn(mine, 1);
        grid.Children.Add(mine);

        // FindResource throws if the application has no "TitleBarIconButtonStyle" resource. Both
        // this button and SmallAction depend on that style.
        var close = new Button
        {
            Content = "»",
            Width = 34,
            Height = 34,
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Padding = new Thickness(0, 0, 0, 3),
            Style = (Style)System.Windows.Application.Current.FindResource("TitleBarIconButtonStyle"),
            ToolTip = L("Свернуть список друзей", "Collapse the friends list", "收起好友列表"),
            VerticalAlignment = VerticalAlignment.Top,
        };
        close.Click += (_, _) => HideRequested?.Invoke();
        Grid.SetColumn(close, 2);
        grid.Children.Add(close);

        var header = new Border { BorderBrush = LineBrush, BorderThickness = new Thickness(0, 0, 0, 1), Background = Brushes.Transparent, Child = grid };
        // The header has a transparent background so clicks on its empty areas reach this handler
        // and can drag the window.
        header.MouseLeftButtonDown += (_, e) =>
        {
            // Перетаскивание — только с пустого места шапки:
            // иначе клики по аватару, нику и кнопкам съедал бы DragMove.
            if (e.OriginalSource is FrameworkElement src && src != header && src != grid) return;
            // DragMove throws InvalidOperationException when the left button is no longer pressed.
            // That exception is ignored so a quick click does nothing instead of crashing.
            try { System.Windows.Window.GetWindow(this)?.DragMove(); } catch (InvalidOperationException) { }
        };
        return header;
    }

    Popup StatusMenu(UIElement target)
    {
        // StaysOpen = false closes the popup when the user clicks outside it. PlacementTarget
        // anchors it 6 pixels under the chip.
        var popup = new Popup { PlacementTarget = target, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true, VerticalOffset = 6 };
        var stack = new StackPanel();
        // The menu always offers these three status keys in this order. They are the same keys
        // StatusLook and StatusChanged use.
        foreach (var status in new[] { "online", "away", "invisible" })
        {
            var (text, color) = StatusLook(status);
            // Only "invisible" gets a second line explaining that friends see you as offline. The
            // other rows carry no hint.
            var hint = status == "invisible" ? L("Друзья видят «не в сети»", "Friends see you as offline", "好友看到你离线") : "";
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new Ellipse { Width = 9, Height = 9, Fill = new SolidColorBrush(color), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
            var labels = new StackPanel();
            labels.Children.Add(new TextBlock { Text = text, Foreground = Brushes.White, FontSize = 13, FontWeight = status == _status ? FontWeights.Bold : FontWeights.Normal });
            if (hint != "") labels.Children.Add(new TextBlock { Text = hint, Foreground = DesktopUi.Muted, FontSize = 11.5 });
            row.Children.Add(labels);

            var item = new Border { Padding = new Thickness(12, 8, 16, 8), CornerRadius = new CornerRadius(7), Cursor = Cursors.Hand, Background = Brushes.Transparent, Child = row };
            item.MouseEnter += (_, _) => item.Background = DesktopUi.Brush("#14FFFFFF");
            item.MouseLeave += (_, _) => item.Background = Brushes.Transparent;
            item.MouseLeftButtonUp += (_, _) =>
            {
                popup.IsOpen = false;
                // Choosing the current status only closes the menu. The chip is not updated here;
                // it changes once the host calls SetAccount with the new status.
                if (status != _status) StatusChanged?.Invoke(status);
            };
            stack.Children.Add(item);
        }
        popup.Child = new Border
        {
            Background = DesktopUi.Brush("#171A20"),
            BorderBrush = DesktopUi.Brush("#2A2E35"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(4),
            MinWidth = 190,
            Child = stack,
        };
        return popup;
    }

    UIElement Title()
    {
        var grid = new Grid { Margin = new Thickness(16, 12, 16, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(DesktopUi.Text(L("Друзья", "Friends", "好友"), 15, Brushes.White, true));
        // A new summary block is made on each Render and assigned to the field, so UpdateSummary
        // always writes to the one that is on screen.
        _summary = DesktopUi.Text("", 12.5, DesktopUi.Muted, false);
        _summary.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_summary, 1);
        grid.Children.Add(_summary);
        return grid;
    }

    void UpdateSummary()
    {
        if (_summary is null) return;
        if (_data is null) { _summary.Text = ""; return; }
        // Every friend with presence counts as online, including those in a game. For example, two
        // friends in a game, one online and one offline with 3 incoming requests give "3 online ·
        // 3 requests".
        var online = _data.Friends.Count(f => f.Presence is not null);
        var incoming = _data.Incoming.Count;
        // The request part is added only when there are incoming requests. Outgoing requests are
        // never counted.
        _summary.Text = L($"{online} в сети", $"{online} online", $"{online} 人在线") + (incoming > 0 ? " · " + L($"заявок: {incoming}", $"{incoming} requests", $"{incoming} 个请求") : "");
    }

    UIElement SearchRow()
    {
        var grid = new Grid { Margin = new Thickness(16, 12, 16, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _searchHint.Text = "⌕  " + L("Поиск или ник игрока", "Search or player nickname", "搜索或玩家昵称");
        // The hint text is set again on every Render for the current locale, but the typed text in
        // _search is kept, and the hint's visibility follows that text.
        _searchHint.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_search.Parent is Panel p) p.Children.Remove(_search);
        if (_searchHint.Parent is Panel ph) ph.Children.Remove(_searchHint);
        // The hint is added before the text box, so the box is drawn above it in the shared cell.
        var searchBox = new Grid();
        searchBox.Children.Add(_searchHint);
        searchBox.Children.Add(_search);
        var search = new Border
        {
            Height = 36,
            CornerRadius = new CornerRadius(8),
            Background = DesktopUi.Brush("#14171C"),
            BorderBrush = DesktopUi.Brush("#25282E"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 0, 12, 0),
            Margin = new Thickness(0, 0, 8, 0),
            Child = searchBox,
        };
        grid.Children.Add(search);

        var add = new Border
        {
            Height = 36,
            CornerRadius = new CornerRadius(8),
            Background = DesktopUi.Lime,
            Padding = new Thickness(12, 0, 12, 0),
            Cursor = Cursors.Hand,
            ToolTip = L("Отправить заявку игроку с этим ником", "Send a friend request to the player with this nickname", "向该昵称的玩家发送好友请求"),
            Child = new TextBlock { Text = "+ " + L("Добавить", "Add", "添加"), Foreground = Brushes.Black, FontSize = 13, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center },
        };
        // The add control is a Border, so it responds to mouse-up and not to keyboard activation.
        // Enter in the box covers the keyboard case.
        add.MouseLeftButtonUp += (_, _) => Add();
        Grid.SetColumn(add, 1);
        grid.Children.Add(add);
        return grid;
    }

    void RenderList()
    {
        if (_data is null)
        {
            _list.Content = Placeholder(L("Загружаем друзей…", "Loading friends…", "正在加载好友…"));
            return;
        }

        // Filtering is a case-insensitive substring match on the nickname under the current
        // culture. An empty filter matches everyone.
        var filter = _search.Text.Trim();
        bool Match(FriendPlayer p) => filter.Length == 0 || p.Nickname.Contains(filter, StringComparison.CurrentCultureIgnoreCase);
        var incoming = _data.Incoming.Where(r => Match(r.Player)).ToList();
        var outgoing = _data.Outgoing.Where(r => Match(r.Player)).ToList();
        // Only friends are sorted by nickname. Incoming and outgoing requests keep the order they
        // have in _data.
        var friends = _data.Friends.Where(f => Match(f.Player)).OrderBy(f => f.Player.Nickname, StringComparer.CurrentCultureIgnoreCase).ToList();

        // The "no friends yet" state checks the unfiltered collections. When there is data but the
        // filter leaves nothing, the "nobody found" placeholder at the end is used instead.
        if (_data.Friends.Count == 0 && _data.Incoming.Count == 0 && _data.Outgoing.Count == 0)
        {
            _list.Content = Placeholder(L("Друзей пока нет", "No friends yet", "还没有好友"),
                L("Наберите ник игрока выше и нажмите «+ Добавить» — или откройте его профиль на сайте. Когда он примет заявку, вы увидите, кто в сети и во что играет.", "Type a player's nickname above and press “+ Add”, or open their profile on the site. Once they accept, you will see who is online and what they play.", "在上方输入玩家昵称并点击“+ 添加”，或在网站上打开其资料。对方接受后，你就能看到谁在线、在玩什么。"));
            return;
        }

        // Sections appear in a fixed order: incoming requests, in game, online, offline, then sent
        // requests. A section is left out when its filtered count is zero.
        var stack = new StackPanel();
        if (incoming.Count > 0)
        {
            stack.Children.Add(Group(L("ЗАЯВКИ В ДРУЗЬЯ", "FRIEND REQUESTS", "好友请求") + " — " + incoming.Count));
            foreach (var request in incoming) stack.Children.Add(RequestRow(request, true));
        }
        // A friend with presence and a game counts as in game. Presence without a game counts as
        // online, and no presence counts as offline, so each friend appears in exactly one group.
        var playingNow = friends.Where(f => f.Presence?.Game is not null).ToList();
        if (playingNow.Count > 0)
        {
            stack.Children.Add(Group(L("В ИГРЕ", "IN GAME", "游戏中") + " — " + playingNow.Count));
            foreach (var friend in playingNow) stack.Children.Add(FriendRow(friend));
        }
        var onlineNow = friends.Where(f => f.Presence is not null && f.Presence.Game is null).ToList();
        if (onlineNow.Count > 0)
        {
            stack.Children.Add(Group(L("В СЕТИ", "ONLINE", "在线") + " — " + onlineNow.Count));
            foreach (var friend in onlineNow) stack.Children.Add(FriendRow(friend));
        }
        var offline = friends.Where(f => f.Presence is null).ToList();
        if (offline.Count > 0)
        {
            // A non-empty filter forces the offline group open, so search results are never
            // hidden. The arrow click still flips _offlineOpen, which shows only after the filter
            // is cleared.
            var open = _offlineOpen || filter.Length > 0;
            var group = Group(L("НЕ В СЕТИ", "OFFLINE", "离线") + " — " + offline.Count, open ? "▾" : "▸");
            group.Cursor = Cursors.Hand;
            // Only the list is redrawn, and the new state lives in _offlineOpen so it survives
            // later SetData calls.
            group.MouseLeftButtonUp += (_, _) => { _offlineOpen = !_offlineOpen; RenderList(); };
            stack.Children.Add(group);
            if (open) foreach (var friend in offline) stack.Children.Add(FriendRow(friend));
        }
        if (outgoing.Count > 0)
        {
            stack.Children.Add(Group(L("ОТПРАВЛЕННЫЕ ЗАЯВКИ", "SENT REQUESTS", "已发送的请求") + " — " + outgoing.Count));
            foreach (var request in outgoing) stack.Children.Add(RequestRow(request, false));
        }
        // This happens only when the filter hides every entry, because the fully empty case
        // returned earlier.
        if (stack.Children.Count == 0)
            stack.Children.Add(Placeholder(L("Никого не нашли", "Nobody found", "未找到"), L("Чтобы добавить игрока, наберите его ник полностью и нажмите «+ Добавить».", "To add a player, type the full nickname and press “+ Add”.", "要添加玩家，请输入完整昵称并点击“+ 添加”。")));

        _list.Content = stack;
    }

    UIElement Placeholder(string title, string? body = null)
    {
        var stack = new StackPanel { Margin = new Thickness(18, 36, 18, 12), HorizontalAlignment = HorizontalAlignment.Center };
        var icon = new Grid { Width = 64, Height = 64, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 14) };
        // Each call draws a fresh icon: a circle with the people glyph stretched uniformly into a
        // 30 by 24 box in its centre.
        icon.Children.Add(new Ellipse { Fill = DesktopUi.Brush("#14BCFA06"), Stroke = DesktopUi.Brush("#40BCFA06"), StrokeThickness = 1 });
        icon.Children.Add(new Path
        {
            Data = Geometry.Parse("M7,7.2 A3.1,3.1 0 1 0 7,1 A3.1,3.1 0 1 0 7,7.2 Z M1.2,15 C1.2,11.6 3.7,9.6 7,9.6 C10.3,9.6 12.8,11.6 12.8,15 M13.6,1.4 A2.8,2.8 0 0 1 13.6,7 M15,9.9 C17.4,10.5 18.8,12.4 18.8,15"),
            Stroke = DesktopUi.Lime,
            StrokeThickness = 1.5,
            Width = 30,
            Height = 24,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
        });
        stack.Children.Add(icon);
        var heading = DesktopUi.Text(title, 16, Brushes.White, true);
        heading.TextAlignment = TextAlignment.Center;
        stack.Children.Add(heading);
        // A placeholder without a body, such as the loading state, shows only the heading.
        if (body is not null)
        {
            var subtitle = DesktopUi.Text(body, 13, DesktopUi.Muted, false);
            subtitle.TextAlignment = TextAlignment.Center;
            subtitle.Margin = new Thickness(0, 8, 0, 0);
            stack.Children.Add(subtitle);
        }
        return stack;
    }

    static FrameworkElement Group(string text, string? arrow = null)
    {
        // Строка целиком кликабельна — поэтому у неё свой фон; без него хит-тест
        // заканчивается на буквах.
        var grid = new Grid { Margin = new Thickness(10, 14, 10, 6), Background = Brushes.Transparent };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock { Text = text, Foreground = DesktopUi.Brush("#666B73"), FontSize = 11, FontWeight = FontWeights.ExtraBold });
        // The arrow column is shown only when an arrow is passed, which happens for the offline
        // group.
        if (arrow is not null)
        {
            var tail = new TextBlock { Text = arrow, Foreground = DesktopUi.Brush("#666B73"), FontSize = 11 };
            Grid.SetColumn(tail, 1);
            grid.Children.Add(tail);
        }
        return grid;
    }

    UIElement FriendRow(FriendEntry friend)
    {
        var presence = friend.Presence;
        // Название и значок — из своего каталога по слагу от сервера.
        // Неизвестный слаг идёт как пришёл.
        var gameKey = presence?.Game is { } slug ? GameKeyOfSlug(slug) : null;
        // Ring colour: offline gives Gray, any game gives LimeColor whatever the state, "away"
        // without a game gives Amber, and anything else gives Green.
        var ring = presence is null ? Gray : presence.Game is not null ? LimeColor : presence.State == "away" ? Amber : Green;
        UIElement sub;
        if (presence?.Game is not null)
        {
            var playing = new StackPanel { Orientation = Orientation.Horizontal };
            if (gameKey is not null)
            {
                var gameIcon = DesktopUi.Icon(gameKey, 16);
                gameIcon.Margin = new Thickness(0, 0, 6, 0);
                playing.Children.Add(gameIcon);
            }
            playing.Children.Add(new TextBlock { Text = L("Играет в ", "Playing ", "正在玩 ") + (gameKey is not null ? GameTitle(gameKey) : presence.Game), Foreground = DesktopUi.Lime, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            sub = playing;
        }
        else
        {
            sub = new TextBlock { Text = presence is null ? L("Не в сети", "Offline", "离线") : (presence.State == "away" ? L("Отошёл", "Away", "离开") : L("В сети", "Online", "在线")), Foreground = DesktopUi.Muted, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis };
        }

        var playerId = friend.Player.PublicId;
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Удаление из друзей — только после подтверждения в той же строке.
        var confirming = _confirmRemoveId == playerId;
        if (confirming)
        {
            // "Remove" clears the pending id and raises the event without redrawing. The confirm
            // row stays until the host calls SetData or something else triggers RenderList.
            actions.Children.Add(TextAction(L("Удалить", "Remove", "删除"), true, () => { _confirmRemoveId = null; RemoveRequested?.Invoke(playerId); }));
            actions.Children.Add(TextAction(L("Нет", "No", "否"), false, () => { _confirmRemoveId = null; RenderList(); }));
        }
        else
        {
            actions.Children.Add(SmallAction("👤", L("Профиль", "Profile", "资料"), () => PlayerProfileRequested?.Invoke(playerId)));
            actions.Children.Add(SmallAction("✕", L("Удалить из друзей", "Remove friend", "删除好友"), () => { _confirmRemoveId = playerId; RenderList(); }));
        }

        // In confirm mode the status line is replaced by a red question and the buttons stay
        // visible without hover. Offline rows are dimmed.
        return Row(friend.Player, ring, presence is not null, sub, actions, confirming ? L("Удалить из друзей?", "Remove from friends?", "删除好友？") : null, dim: presence is null, alwaysShowActions: confirming);
    }

    UIElement RequestRow(FriendRequestEntry request, bool incomingRequest)
    {
        var playerId = request.Player.PublicId;
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (incomingRequest)
        {
            // Declining an incoming request and cancelling a sent one both raise RemoveRequested,
            // the same event as removing a friend. The host can only tell them apart by which
            // collection holds the id.
            actions.Children.Add(SmallAction("✓", L("Принять", "Accept", "接受"), () => AcceptRequested?.Invoke(playerId)));
            actions.Children.Add(SmallAction("✕", L("Отклонить", "Decline", "拒绝"), () => RemoveRequested?.Invoke(playerId)));
        }
        else
        {
            actions.Children.Add(SmallAction("✕", L("Отменить заявку", "Cancel request", "取消请求"), () => RemoveRequested?.Invoke(playerId)));
        }
        var sub = new TextBlock { Text = incomingRequest ? L("Хочет добавить вас в друзья", "Wants to be your friend", "想加你为好友") : L("Заявка отправлена", "Request sent", "请求已发送"), Foreground = DesktopUi.Muted, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis };
        // Request rows always use a Gray ring and no dot. Incoming rows keep their Accept and
        // Decline buttons visible without hover, while sent rows show Cancel only on hover.
        return Row(request.Player, Gray, false, sub, actions, null, false, incomingRequest);
    }

    UIElement Row(FriendPlayer player, Color ring, bool showDot, UIElement status, StackPanel actions, string? subtitleOverride, bool dim, bool alwaysShowActions)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(Avatar(player.Nickname, ring, 38, showDot));
        var meta = new StackPanel { Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        var name = DesktopUi.Text(player.Nickname, 14, Brushes.White, true);
        name.TextWrapping = TextWrapping.Wrap;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        meta.Children.Add(name);
        // A ContentControl holds the status line, so a whole element or a plain override text can
        // take the same place. Focusable = false keeps it out of keyboard tab order.
        meta.Children.Add(new ContentControl { Content = subtitleOverride is null ? status : new TextBlock { Text = subtitleOverride, Foreground = DesktopUi.Brush("#FF8A80"), FontSize = 12.5 }, Margin = new Thickness(0, 2, 0, 0), Focusable = false });
        Grid.SetColumn(meta, 1);
        grid.Children.Add(meta);

        // Actions start collapsed unless they must always show, and the mouse handlers below
        // reveal them on hover.
        actions.Visibility = alwaysShowActions ? Visibility.Visible : Visibility.Collapsed;
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        var row = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 8, 10, 8),
            Background = Brushes.Transparent,
            Child = grid,
            Opacity = dim ? 0.55 : 1,
            Cursor = Cursors.Hand,
        };
        row.MouseEnter += (_, _) =>
        {
            row.Background = DesktopUi.Brush("#0DFFFFFF");
            actions.Visibility = Visibility.Visible;
        };
        row.MouseLeave += (_, _) =>
        {
            row.Background = Brushes.Transparent;
            // Rows that always show actions keep them visible after the pointer leaves, and only
            // the background resets.
            if (!alwaysShowActions) actions.Visibility = Visibility.Collapsed;
        };
        var playerId = player.PublicId;
        // A click anywhere else in the row opens that player's profile, for friends and request
        // rows alike.
        row.MouseLeftButtonUp += (_, e) =>
        {
            // Кнопки — свои: нажатие по ним не должно ещё и увести в профиль.
            if (e.OriginalSource is DependencyObject source && IsInside(source, actions)) return;
            PlayerProfileRequested?.Invoke(playerId);
        };
        return row;
    }

    static bool IsInside(DependencyObject source, DependencyObject container)
    {
        // Climbs from the clicked element through visual parents, then logical parents when there
        // is no visual one, until it reaches the container or runs out of parents.
        for (var current = source; current is not null; current = VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current))
            if (current == container) return true;
        return false;
    }

    static Button SmallAction(string glyph, string tip, Action action)
    {
        var button = new Button
        {
            Content = glyph,
            Width = 30,
            Height = 30,
            Margin = new Thickness(4, 0, 0, 0),
            FontSize = 13,
            ToolTip = tip,
            Style = (Style)System.Windows.Application.Current.FindResource("TitleBarIconButtonStyle"),
            Background = DesktopUi.Brush("#14FFFFFF"),
        };
        // The action runs on Click, so the Button handles its own mouse input separately from the
        // row.
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>Действие строки с подписью, а не значком; нажатие не уходит
    /// дальше в саму строку.</summary>
    static Border TextAction(string label, bool primary, Action action)
    {
        var button = new Border
        {
            Height = 28,
            Margin = new Thickness(6, 0, 0, 0),
            Padding = new Thickness(10, 0, 10, 0),
            CornerRadius = new CornerRadius(7),
            Cursor = Cursors.Hand,
            Background = primary ? DesktopUi.Brush("#33FF5A4E") : DesktopUi.Brush("#14FFFFFF"),
            Child = new TextBlock { Text = label, Foreground = primary ? DesktopUi.Brush("#FF8A80") : Brushes.White, FontSize = 12.5, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center },
        };
        // Marking the event handled stops it bubbling up to the row, so confirming or cancelling a
        // removal does not also open the profile.
        button.MouseLeftButtonUp += (_, e) => { e.Handled = true; action(); };
        return button;
    }

    static FrameworkElement Avatar(string name, Color ring, double size, bool showDot)
    {
        // Градиент и буква — от ника.
        var letter = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Background = ProfileView.NickGradient(name),
            Child = new TextBlock
            {
                Text = ProfileView.Initial(name),
                Foreground = Brushes.White,
                FontSize = size * 0.4,
                FontWeight = FontWeights.ExtraBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var ringed = new Border
        {
            CornerRadius = new CornerRadius(size / 2 + 4),
            BorderBrush = new SolidColorBrush(ring),
            BorderThickness = new Thickness(2),
            Padding = new Thickness(2),
            Child = letter,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var host = new Grid { VerticalAlignment = VerticalAlignment.Center };
        host.Children.Add(ringed);
        if (showDot)
        {
            // The 52-pixel header avatar gets a 15-pixel dot and the 38-pixel list rows get
            // 13-pixel dots. The negative margin pushes each dot 1 pixel past the corner.
            var dot = size >= 48 ? 15 : 13;
            host.Children.Add(new Ellipse
            {
                Width = dot,
                Height = dot,
                Fill = new SolidColorBrush(ring),
                Stroke = PanelBrush,
                StrokeThickness = 3,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, -1, -1),
            });
        }
        return host;
    }
}
