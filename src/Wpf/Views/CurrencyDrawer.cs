/*
 * Renders a right-hand slide-in panel with three flows: spending shared coins on one game's
 * currency, moving portal gold into a game, and buying shared coins through a payment page in the
 * browser. Each public Open method resets the fields for its flow, then Open shows the shade and
 * panel. Every state change sets fields and calls Render, which clears the layout and rebuilds the
 * active flow from those fields. The async operations set _busy, which disables controls and
 * blocks Close, then store either a result or an error. Wallet state changes and a five-second
 * order timer trigger re-renders from outside.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Hub.Wpf.Views;

/// <summary>
/// Боковая шторка для покупки игровой валюты без выхода из контекста игры.
/// Внутренности — процедурные контролы.
/// </summary>
internal sealed class CurrencyDrawer
{
    /// <summary>
    /// Chooses which Render method builds the panel; it is set only through Open.
    /// </summary>
    private enum Mode { Buy, Transfer, TopUp }

    /// <summary>
    /// Besides the shade and panel, this host's own visibility is switched on in Open and off in
    /// Close.
    /// </summary>
    private readonly Panel _host;
    private readonly HubCurrencyState _state;
    /// <summary>
    /// Called on every render, so the account line always shows the current value.
    /// </summary>
    private readonly Func<string> _account;
    /// <summary>
    /// Receives the payment page address when an order is created and again on "open the payment
    /// again".
    /// </summary>
    private readonly Action<string> _openUrl;
    private readonly Border _shade;
    private readonly Border _drawer;
    /// <summary>
    /// Holds the header, bottom and middle in the order Frame adds them; Render clears it
    /// completely before every rebuild.
    /// </summary>
    private readonly DockPanel _layout = new() { LastChildFill = true };

    /// <summary>
    /// The active flow; Render branches on it.
    /// </summary>
    private Mode _mode;
    private CurrencyText _t = new("ru");
    /// <summary>
    /// An empty string means no error; AddError adds nothing then. Most user actions reset it
    /// before re-rendering.
    /// </summary>
    private string _error = "";
    /// <summary>
    /// While true, Close does nothing and the buttons built by Render are disabled; it is set
    /// around each network call.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Non-null switches the buy or transfer screen to its result view, which also stops wallet
    /// updates from re-rendering it.
    /// </summary>
    private CurrencyOpResult? _result;

    // Покупка игровой валюты
    private string _key = "Fenix";
    /// <summary>
    /// Amount in shared coins to charge; it is also passed to the buy call.
    /// </summary>
    private long _buyAmount;
    /// <summary>
    /// Sent with every purchase attempt. It is renewed only on open and after a Failed status, so
    /// other retries reuse it.
    /// </summary>
    private Guid _requestKey;

    // Перевод с хаб-валюты в портальное золото
    private PortalTransferTarget? _target;
    /// <summary>
    /// While true, the transfer screen shows placeholders and the transfer button reads as loading.
    /// </summary>
    private bool _loadingTarget;
    /// <summary>
    /// Digits the user typed for the transfer; empty means "transfer the whole balance".
    /// </summary>
    private string _xfer = "";

    // Пополнение хаб-валюты за реальные деньги
    private int _pack;
    private string? _orderId;
    private string? _payUrl;
    /// <summary>
    /// Holds the order status string; the code handles "created", "paid" and "refunded".
    /// </summary>
    private string? _orderStatus;
    /// <summary>
    /// Local time of order creation, which the timer uses for its 15-minute cutoff.
    /// </summary>
    private DateTime _orderOpened;
    /// <summary>
    /// Coins plus bonus of the ordered pack, kept for the pending and paid messages.
    /// </summary>
    private long _orderCoins;
    /// <summary>
    /// When true, the top-up flow shows only the "coming later" placeholder instead of the pack
    /// picker.
    /// </summary>
    private bool _topUpSoon;

    // Пока шторка пополнения открыта, статус заказа опрашивается сам (до 15 минут):
    // вернулся из браузера — и видит, что случилось.
    private readonly System.Windows.Threading.DispatcherTimer _orderTimer = new()
        { Interval = TimeSpan.FromSeconds(5) };

    public CurrencyDrawer(Panel host, HubCurrencyState state, Func<string> account,
        Action<string> openUrl)
    {
        _host = host;
        _state = state;
        _account = account;
        _openUrl = openUrl;

        // Each tick first checks that polling still makes sense: panel open, top-up mode, an order
        // exists, its status is still "created" and under 15 minutes have passed. Otherwise it
        // stops itself, so polling always ends.
        _orderTimer.Tick += async (_, _) =>
        {
            if (!IsOpen || _mode != Mode.TopUp || _orderId is null
                || _orderStatus != "created"
                || DateTime.Now - _orderOpened > TimeSpan.FromMinutes(15))
            {
                _orderTimer.Stop();
                return;
            }
            // An automatic check does not set _busy and does not report network failures.
            await CheckOrderAsync(manual: false);
        };

        _shade = new Border
        {
            Background = CurrencyUi.Brush("#80000000"),
            Visibility = Visibility.Collapsed,
        };
        // Clicking the dimmed area behind the panel closes it, unless an operation is running.
        _shade.MouseLeftButtonDown += (_, _) => Close();

        _drawer = new Border
        {
            Width = 400,
            HorizontalAlignment = HorizontalAlignment.Right,
            Background = CurrencyUi.Brush("#FF101113"),
            BorderBrush = CurrencyUi.Brush("#1FFFFFFF"),
            BorderThickness = new Thickness(1, 0, 0, 0),
            Padding = new Thickness(24, 22, 24, 22),
            Visibility = Visibility.Collapsed,
            Focusable = true,
            FocusVisualStyle = null,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 40, ShadowDepth = 0, Opacity = 0.6,
                Color = System.Windows.Media.Colors.Black,
            },
            Child = _layout,
        };
        // Enter закрывает шторку — поле формы по Enter не перехватывает
        _drawer.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // Close ignores the key while _busy is true, but the key is still marked handled,
                // so it never reaches the page behind.
                Close();
                e.Handled = true;
            }
        };

        // The shade is added before the panel so that the panel draws on top of it.
        host.Children.Add(_shade);
        host.Children.Add(_drawer);

        // баланс пришёл, пока окно открыто и мы ещё не потратили — перерисуем
        _state.Changed += () =>
        {
            // Re-renders only when nothing would be lost: an operation in progress or a result on
            // screen stays as it is.
            if (IsOpen && !_busy && _result is null) Render();
        };
    }

    /// <summary>
    /// The panel's visibility is the single source of truth for "open".
    /// </summary>
    public bool IsOpen => _drawer.Visibility == Visibility.Visible;

    /// <summary>Подпись процедурного текста шторки — по локали кошелька.</summary>
    public void SetLocale(string locale)
    {
        // Only the text provider is replaced; field values survive, so an open panel re-renders in
        // the new language without losing input.
        _t = new CurrencyText(locale);
        if (IsOpen) Render();
    }

    public void OpenBuy(string projectKey, long amount)
    {
        _key = projectKey;
        _buyAmount = amount;
        // A fresh key for every new purchase dialog, so separate purchases never share a request
        // key.
        _requestKey = Guid.NewGuid();
        Open(Mode.Buy);
    }

    /// <summary>
    /// Перевод портального золота в игру.
    /// По умолчанию переводится весь баланс портала.
    /// </summary>
    public void OpenTransfer()
    {
        // Transfers always target this one game, regardless of the key left by an earlier
        // purchase.
        _key = "Fenix";
        _xfer = "";
        _target = null;
        _loadingTarget = true;
        Open(Mode.Transfer);
        // Fire-and-forget: the panel is already visible with placeholders, and LoadTargetAsync
        // re-renders when the data arrives.
        _ = LoadTargetAsync();
    }

    private async Task LoadTargetAsync()
    {
        // The returned error replaces any current error, and an empty one clears it.
        var (target, error) = await _state.LoadTransferTargetAsync();
        _loadingTarget = false;
        _target = target;
        _error = error;
        // The fields are updated even if the panel has since been closed or switched, but a render
        // only happens on the transfer screen.
        if (IsOpen && _mode == Mode.Transfer) Render();
    }

    /// <summary>Пополнение H-coin пока недоступно — заглушка.</summary>
    public void OpenTopUpSoon()
    {
        _topUpSoon = true;
        Open(Mode.TopUp);
    }

    public void OpenTopUp()
    {
        _topUpSoon = false;
        _orderId = _payUrl = _orderStatus = null;
        // Selects the second pack when there is one, otherwise the first. With 0 packs
        // Max(0,-1)=0, giving 0; with 1 pack it is 0; with 3 packs Min(1,2)=1.
        _pack = Math.Min(1, Math.Max(0, _state.Packages.Count - 1));
        Open(Mode.TopUp);
        // Fire-and-forget balance refresh; when it finishes, the Changed handler re-renders.
        _ = _state.RefreshWalletAsync();
    }

    private void Open(Mode mode)
    {
        // Every open resets the result, error and busy flags, so nothing from an earlier flow
        // carries over.
        _mode = mode;
        _result = null;
        _error = "";
        _busy = false;
        Render();
        _shade.Visibility = _drawer.Visibility = _host.Visibility = Visibility.Visible;
        // фокус в шторку — иначе Enter проваливается в страницу за ней;
        // через Dispatcher: фокусу нужна смонтированная визуалка
        _drawer.Dispatcher.BeginInvoke(() => _drawer.Focus(),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    public void Close()
    {
        // Without this guard the panel could disappear while an operation is still running.
        if (_busy) return;                                // прерывать сеть нельзя
        // Stopping here ends order polling whenever the panel closes; only PayAsync starts the
        // timer again.
        _orderTimer.Stop();
        _shade.Visibility = _drawer.Visibility = _host.Visibility = Visibility.Collapsed;
    }

    // ----- каркас шторки

    private void Render()
    {
        // Everything is rebuilt from the fields on every call, so any control that keeps state
        // must write it back to a field first; the transfer text box does this through _xfer.
        _layout.Children.Clear();
        if (_mode == Mode.Transfer) RenderTransfer();
        else if (_mode == Mode.TopUp) RenderTopUp();
        else RenderBuy();
    }

    /// <summary>
    /// Шапка + середина + низ. Низ пристыкован к нижнему краю шторки — кнопка
    /// решения видна, как только окно открылось.
    /// </summary>
    private (StackPanel Middle, StackPanel Bottom) Frame(string title)
    {
        var head = new DockPanel();
        // The close button is rebuilt on every render, so its enabled state always follows _busy.
        var close = new Button
        {
            Style = (Style)Application.Current.FindResource("WalletCloseButtonStyle"),
            Content = "✕",
            IsEnabled = !_busy, // пока идёт операция, закрыть нельзя
        };
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        head.Children.Add(CurrencyUi.Plain(title, 18, System.Windows.Media.Brushes.White,
            System.Windows.FontWeights.ExtraBold));
        DockPanel.SetDock(head, Dock.Top);
        _layout.Children.Add(head);

        // низ добавляется до середины: последний ребёнок DockPanel занимает остаток
        var bottom = new StackPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        _layout.Children.Add(bottom);

        var middle = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        _layout.Children.Add(middle);

        return (middle, bottom);
    }

    /// <summary>Между карточками форм — 16 px.</summary>
    private static void Add(Panel panel, UIElement e)
    {
        // Only the top margin is replaced, and only for elements after the first, so the first
        // card sits flush and later ones keep their side margins.
        if (e is FrameworkElement fe && panel.Children.Count > 0)
            fe.Margin = new Thickness(fe.Margin.Left, 16, fe.Margin.Right, fe.Margin.Bottom);
        panel.Children.Add(e);
    }

    /// <summary>Состояние «Готово» — зелёная рамка и фон.</summary>
    private static Border Done(System.Windows.Controls.TextBlock text) => new()
    {
        Padding = new Thickness(16), CornerRadius = new CornerRadius(8),
        Background = CurrencyUi.Brush("#1ABCFA06"),
        BorderBrush = CurrencyUi.Brush("#66BCFA06"), BorderThickness = new Thickness(1),
        Child = text,
    };

    /// <summary>Сводная форма: подпись слева, значение справа; разделители 10 px.</summary>
    private static Border Summary(params (string Label, UIElement Value)[] rows)
    {
        var panel = new StackPanel();
        foreach (var (label, value) in rows)
        {
            // The first row gets no top margin; each later row gets 10, because Children.Count is
            // read before the row is added.
            var row = new DockPanel { Margin = new Thickness(0, panel.Children.Count > 0 ? 10 : 0, 0, 0) };
            // The value is docked right and added first, so the label, added last, fills the
            // remaining width.
            DockPanel.SetDock(value, Dock.Right);
            row.Children.Add(value);
            row.Children.Add(CurrencyUi.Plain(label, 13));
            panel.Children.Add(row);
        }
        return new Border
        {
            Padding = new Thickness(14), CornerRadius = new CornerRadius(8),
            Background = CurrencyUi.Brush("#0AFFFFFF"),
            BorderBrush = CurrencyUi.Brush("#1AFFFFFF"), BorderThickness = new Thickness(1),
            Child = panel,
        };
    }

    private static System.Windows.Controls.TextBlock Value(string text) =>
        CurrencyUi.Plain(text, 13, System.Windows.Media.Brushes.White, FontWeights.Bold);

    private static System.Windows.Controls.StackPanel Value(FrameworkElement icon, string text)
    {
        var row = CurrencyUi.IconAmount(icon, text, 13);
        // The margin is set after IconAmount builds the row, which leaves a 6 px gap between the
        // icon and the text.
        icon.Margin = new Thickness(0, 0, 6, 0);
        return row;
    }

    private void AddError(StackPanel bottom)
    {
        if (_error == "") return;
        var err = CurrencyUi.Plain(_error, 12, CurrencyUi.Warn);
        err.TextWrapping = TextWrapping.Wrap;
        err.Margin = new Thickness(0, 10, 0, 0);
        bottom.Children.Add(err);
    }

    /// <summary>Исход успехом — зачисление или перевод: подпись и кнопка к делу.</summary>
    private void AddResult(StackPanel middle, CurrencyOpResult result,
        System.Windows.Controls.TextBlock doneText)
    {
        // Only Success and AlreadyProcessed results reach here. Success shows the caller's text,
        // while AlreadyProcessed shows the server's message instead.
        Add(middle, result.Status == CurrencyOpStatus.Success
            ? Done(doneText)
            : Done(CurrencyUi.Rich(14, System.Windows.Media.Brushes.White, result.Message)));
        Add(middle, GameWalletPanel.MainButton(_t.L("Вернуться", "Back", "返回"), Close));
    }

    // ----- покупка

    private void RenderBuy()
    {
        var amount = _buyAmount;
        // One game key gets the coupons title; every other key gets the gold title.
        var (b, bottom) = Frame(_key == "NinjaWars"
            ? _t.L("Покупка: купоны", "Purchase: coupons", "购买：点券")
            : _t.L("Покупка: золото", "Purchase: gold", "购买：金币"));

        // The result view reads _state.HCoin at render time, so the remaining balance reflects the
        // balance after the charge.
        if (_result is not null)
        {
            AddResult(b, _result, CurrencyUi.Rich(14, System.Windows.Media.Brushes.White,
                _t.L("Готово: ", "Done: ", "完成："), CurrencyUi.GameIcon(_key, 18), " ", CurrencyUi.Bold("+" + _t.Amount(_key, _result.Amount)),
                _t.L(" на аккаунте «" + _t.GameTitle(_key) + "».\n",
                    " on the «" + _t.GameTitle(_key) + "» account.\n",
                    " 已到账「" + _t.GameTitle(_key) + "」。\n"),
                _t.L($"Списано {_t.HCoin(_buyAmount)}, осталось {HubCurrencyState.Format(_state.HCoin)} H-coin.",
                    $"Charged {_t.HCoin(_buyAmount)}, {HubCurrencyState.Format(_state.HCoin)} H-coin left.",
                    $"已扣除 {_t.HCoin(_buyAmount)}，剩余 {HubCurrencyState.Format(_state.HCoin)} H-coin。")));
            return;
        }

        // Stays null while the balance is unknown. With a balance of 500 and a price of 300 it
        // shows 200; with a price of 600 it would be -100.
        var balance = _state.HCoin is { } c ? c - _buyAmount : (long?)null;

        Add(b, Summary(
            (_t.L("Игра", "Game", "游戏"), Value(_t.GameTitle(_key))),
            (_t.L("Аккаунт", "Account", "账号"), Value(_account())),
            (_t.L("Спишется", "You pay", "扣除"), Value(CurrencyUi.Gem(16), CurrencyText.N(_buyAmount))),
            (_t.L("Придёт в игру", "To the game", "到游戏"), Value(CurrencyUi.GameIcon(_key, 18), _t.Amount(_key, amount))),
            (_t.L("Останется H-coin", "H-coin left", "剩余 H-coin"), Value(HubCurrencyState.Format(balance)))));
        Add(b, CurrencyUi.Fine(_t.BuyNote(_key)));

        var buy = GameWalletPanel.MainButton(_busy ? _t.L("Покупка…", "Buying…", "购买中…") : _t.L("Подтвердить покупку", "Confirm purchase", "确认购买"), () => _ = BuyAsync());
        // The button is enabled only when the balance is known and does not go below zero: 200
        // enables it, while -100 or an unknown balance disables it.
        buy.IsEnabled = !_busy && balance.HasValue && balance.Value >= 0;
        bottom.Children.Add(buy);
        AddError(bottom);
    }

    private async Task BuyAsync()
    {
        // Rendering with _busy set disables the buttons before the await, so the purchase cannot
        // be submitted twice.
        _busy = true;
        _error = "";
        Render();
        var result = await _state.BuyAsync(_key, _buyAmount, _requestKey);
        _busy = false;

        // Both statuses count as completed. Any other status keeps the form and shows the message,
        // so the user can retry.
        if (result.Status is CurrencyOpStatus.Success or CurrencyOpStatus.AlreadyProcessed)
            _result = result;
        else
        {
            _error = result.Message;
            // Only a Failed status gets a new key; any other error keeps the old key for the next
            // attempt.
            if (result.Status == CurrencyOpStatus.Failed) _requestKey = Guid.NewGuid();
        }
        Render();
    }

    // ----- перевод

    private long PortalBalance => _target?.Balance ?? _state.PortalGold ?? 0;

    /// <summary>Введённое клиентом, но не больше баланса: сервер всё равно пересчитает.</summary>
    private long XferAmount =>
        _xfer != "" && long.TryParse(_xfer, out var x) ? Math.Min(PortalBalance, x) : PortalBalance;

    private void RenderTransfer()
    {
        var (b, bottom) = Frame(_t.L("Перевод золота в игру", "Transfer gold to the game", "金币转入游戏"));

        // The result view names one fixed game and reads the portal gold left at render time.
        if (_result is not null)
        {
            AddResult(b, _result, CurrencyUi.Rich(14, System.Windows.Media.Brushes.White,
                _t.L("Готово: ", "Done: ", "完成："), CurrencyUi.Coin(18), " ", CurrencyUi.Bold("+" + CurrencyText.N(_result.Amount)),
                _t.L(" золота на аккаунте «Феникс».\n", " gold on the «Phoenix» account.\n", " 金币已到账「凤凰」。\n"),
                _t.L("На портале осталось " + HubCurrencyState.Format(_state.PortalGold) + ".",
                    HubCurrencyState.Format(_state.PortalGold) + " left on the portal.",
                    "门户剩余 " + HubCurrencyState.Format(_state.PortalGold) + "。")));
            return;
        }

        var portal = PortalBalance;
        // While the target loads, an ellipsis replaces the number so that a provisional balance is
        // not shown.
        var portalText = _loadingTarget ? "…" : CurrencyText.N(portal);
        Add(b, CurrencyUi.Fine(_t.L("Сколько перевести (на портале " + portalText + ")",
            "Amount to transfer (" + portalText + " on the portal)",
            "转入数量（门户上 " + portalText + "）")));

        // режим ввода: своё количество или «Всё»
        var amounts = new System.Windows.Controls.Grid();
        amounts.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        amounts.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var box = new System.Windows.Controls.TextBox
        {
            Style = (Style)Application.Current.FindResource("WalletChipBoxStyle"),
            Tag = _t.L("всё — " + portalText, "all — " + portalText, "全部 — " + portalText),
            Text = _xfer, MaxLength = 9, IsEnabled = !_busy,
        };
        // The text box is created with its text already set. TextChanged changes made before
        // building becomes false are ignored, so building the form does not start another render.
        var building = true;
        // Non-digit input is rejected, and pasting is cancelled entirely on the next line, so
        // _xfer only ever holds digits.
        box.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsDigit);
        DataObject.AddPastingHandler(box, (_, e) => e.CancelCommand());
        box.TextChanged += (_, _) =>
        {
            // пока шторка собирается, изменения поля не считаются
            if (building) return;
            _xfer = new string(box.Text.Where(char.IsDigit).ToArray());
            _error = "";
            // Every keystroke rebuilds the whole panel, which replaces this text box with a new
            // one.
            Render();
            // шторка перерисовалась — фокус новому полю, каретка в конец
            var fresh = FindXferBox();
            fresh?.Dispatcher.BeginInvoke(() =>
            {
                fresh.Focus();
                fresh.CaretIndex = fresh.Text.Length;
            }, System.Windows.Threading.DispatcherPriority.Input);
        };

        var mine = new System.Windows.Controls.Primitives.ToggleButton
        {
            Style = (Style)Application.Current.FindResource("WalletChipStyle"),
            IsChecked = true, Content = box,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 6, 0),
        };
        // The click focuses the box and is swallowed, so the chip never toggles off and stays
        // checked.
        mine.PreviewMouseLeftButtonDown += (_, e) => { box.Focus(); e.Handled = true; };
        amounts.Children.Add(mine);

        var all = new System.Windows.Controls.Primitives.ToggleButton
        {
            Style = (Style)Application.Current.FindResource("WalletChipStyle"),
            Content = _t.L("Всё", "All", "全部"),
            IsEnabled = !_busy,
        };
        // Clearing the input switches back to the whole balance through XferAmount.
        all.Click += (_, _) => { _xfer = ""; Render(); };
        System.Windows.Controls.Grid.SetColumn(all, 1);
        amounts.Children.Add(all);

        Add(b, amounts);
        building = false;

        var amount = XferAmount;
        Add(b, Summary(
            (_t.L("Игра", "Game", "游戏"), Value(_target?.ServerName is { Length: > 0 } n ? n : _t.GameTitle("Fenix"))),
            (_t.L("Аккаунт", "Account", "账号"), Value(_account())),
            (_t.L("Спишется с портала", "From the portal", "从门户扣除"), Value(CurrencyUi.Coin(18), CurrencyText.N(amount))),
            (_t.L("Придёт в игру", "To the game", "转入游戏"), Value(CurrencyUi.Coin(18), _t.Amount("Fenix", (long)(amount * (_target?.Rate ?? 1d)))))));
        Add(b, CurrencyUi.Fine(_t.L("Курс 1 : 1. В игре перевод засчитывается как пополнение. Отменить после подтверждения нельзя.",
            "Rate 1 : 1. In the game the transfer counts as a top-up. It can't be undone after confirmation.",
            "汇率 1 : 1。在游戏中转入计为充值，确认后无法撤销。")));

        var go = GameWalletPanel.MainButton(_loadingTarget ? _t.L("Загрузка…", "Loading…", "加载中…")
            : _busy ? _t.L("Перевод…", "Transferring…", "转移中…")
            : _t.L("Перевести ", "Transfer ", "转入 ") + _t.Amount("Fenix", amount), () => _ = TransferAsync());
        // Needs a loaded target and a positive amount. A Min or Max of 0 means no limit on that
        // side: with Min 100 and Max 0, 50 is refused and 5000 is allowed.
        go.IsEnabled = !_busy && _target is { } t && amount > 0
            && (t.Min is 0 || amount >= t.Min) && (t.Max is 0 || amount <= t.Max);
        bottom.Children.Add(go);

        // The range error is written into _error during the render and stays there until the next
        // input, "All" click or operation clears it.
        if (_target is { } tt && amount > 0 && (tt.Min > 0 && amount < tt.Min || tt.Max > 0 && amount > tt.Max))
            _error = tt.Max > 0
                ? _t.L($"Можно перевести от {CurrencyText.N(tt.Min)} до {CurrencyText.N(tt.Max)}.",
                    $"You can transfer from {CurrencyText.N(tt.Min)} to {CurrencyText.N(tt.Max)}.",
                    $"可转入 {CurrencyText.N(tt.Min)} 至 {CurrencyText.N(tt.Max)}。")
                : _t.L($"Можно перевести от {CurrencyText.N(tt.Min)}.",
                    $"You can transfer from {CurrencyText.N(tt.Min)}.",
                    $"可转入至少 {CurrencyText.N(tt.Min)}。");
        AddError(bottom);
    }

    /// <summary>Поле ввода перевода среди детей шторки — чтобы вернуть ему фокус.</summary>
    private System.Windows.Controls.TextBox? FindXferBox()
    {
        // The layout holds the header, bottom and middle; only the middle has the amount grid as
        // its second child, after the hint text.
        foreach (var child in _layout.Children.OfType<StackPanel>())
            if (child.Children.Count > 1 && child.Children[1] is Grid g && g.Children.Count > 0
                && g.Children[0] is System.Windows.Controls.Primitives.ToggleButton { Content: System.Windows.Controls.TextBox box })
                return box;
        return null;
    }

    private async Task TransferAsync()
    {
        // The target and amount are captured before the busy render, so the request uses the
        // values the user confirmed.
        var target = _target;
        if (target is null) return;
        var amount = XferAmount;

        _busy = true;
        _error = "";
        Render();
        // The user-entered amount is sent capped at the balance.
        var result = await _state.TransferPortalAsync(target, amount);
        _busy = false;

        if (result.Status is CurrencyOpStatus.Success or CurrencyOpStatus.AlreadyProcessed)
            _result = result;
        else
            _error = result.Message;
        Render();
    }

    // ----- пополнение H-coin

    private static string Price(WalletPackage p) =>
        p.Price.ToString("#,0.##", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"))
            + (p.Currency.Equals("RUB", StringComparison.OrdinalIgnoreCase) ? " ₽" : " " + p.Currency);

    private void RenderTopUp()
    {
        var (b, bottom) = Frame(_t.L("Пополнение H-coin", "Top up H-coin", "充值 H-coin"));

        // The screens are checked in priority order: placeholder, paid, pending or refunded order,
        // and finally the pack picker.
        if (_topUpSoon)
        {
            Add(b, CurrencyUi.Fine(_t.L("H-coin — общая валюта Zentara Hub: одна покупка, а тратить можно в любой игре.",
                "H-coin is the shared Zentara Hub currency: buy once, spend in any game.",
                "H-coin 是 Zentara Hub 的通用货币：一次购买，任意游戏可用。")));
            Add(b, Done(CurrencyUi.Rich(14, System.Windows.Media.Brushes.White,
                _t.L("Пополнение H-coin появится позже.", "Topping up H-coin is coming later.", "H-coin 充值即将推出。"))));
            Add(b, GameWalletPanel.MainButton(_t.L("Понятно", "Got it", "知道了"), Close));
            return;
        }

        if (_orderStatus == "paid")
        {
            Add(b, Done(CurrencyUi.Rich(14, System.Windows.Media.Brushes.White,
                _t.L("Оплата прошла — на счёт Zentara зачислено " + _t.HCoin(_orderCoins) + ".\nТеперь их можно потратить на валюту любой игры.",
                    "Payment complete — " + _t.HCoin(_orderCoins) + " credited to your Zentara account.\nYou can now spend them on any game's currency.",
                    "支付成功 — 已向 Zentara 账户存入 " + _t.HCoin(_orderCoins) + "。\n现在可用于购买任意游戏的货币。"))));
            Add(b, GameWalletPanel.MainButton(_t.L("Готово", "Done", "完成"), Close));
            return;
        }

        // Any status other than "paid" or "refunded" shows the pending text, including a status
        // the code does not otherwise handle.
        if (_orderId is not null)
        {
            Add(b, Done(CurrencyUi.Rich(14, System.Windows.Media.Brushes.White,
                _orderStatus == "refunded"
                    ? _t.L("Платёж возвращён — H-coin не зачислены.", "The payment was refunded — no H-coin credited.", "付款已退回 — 未存入 H-coin。")
                    : _t.L("Оплата " + _t.HCoin(_orderCoins) + " открыта в браузере. Когда платёж пройдёт, H-coin придут на счёт — это окно обновится само.",
                        "Payment for " + _t.HCoin(_orderCoins) + " is open in the browser. Once it goes through, H-coin will be credited — this window updates by itself.",
                        _t.HCoin(_orderCoins) + " 的支付已在浏览器中打开。付款完成后 H-coin 将到账 — 此窗口会自动更新。"))));
            var check = GameWalletPanel.MainButton(_busy ? _t.L("Проверяю…", "Checking…", "检查中…") : _t.L("Проверить оплату", "Check payment", "检查付款"), () => _ = CheckOrderAsync());
            // A refunded order hides both the check button and the reopen link.
            check.Visibility = _orderStatus == "refunded" ? Visibility.Collapsed : Visibility.Visible;
            check.IsEnabled = !_busy;
            Add(b, check);
            if (_payUrl is not null && _orderStatus != "refunded")
            {
                var again = new Button
                {
                    Style = (Style)Application.Current.FindResource("WalletLinkStyle"),
                    Content = _t.L("Открыть оплату ещё раз", "Open the payment again", "再次打开支付"),
                };
                again.Click += (_, _) => _openUrl(_payUrl);
                Add(b, again);
            }
            AddError(bottom);
            return;
        }

        Add(b, CurrencyUi.Fine(_t.L("H-coin — общая валюта Zentara Hub: одна покупка, а тратить можно в любой игре.",
            "H-coin is the shared Zentara Hub currency: buy once, spend in any game.",
            "H-coin 是 Zentara Hub 的通用货币：一次购买，任意游戏可用。")));

        var packs = _state.Packages;
        if (packs.Count > 0)
        {
            var grid = new System.Windows.Controls.Primitives.UniformGrid
            {
                Columns = Math.Min(3, packs.Count),
            };
            for (var i = 0; i < packs.Count; i++)
            {
                // Copied into a local variable so that each click handler captures its own index
                // and not the loop variable.
                var index = i;
                var p = packs[i];
                var inner = new StackPanel();
                var amount = CurrencyUi.IconAmount(CurrencyUi.Gem(18), CurrencyText.N(p.Coupons), 18);
                amount.HorizontalAlignment = HorizontalAlignment.Center;
                inner.Children.Add(amount);
                if (p.Bonus > 0)
                {
                    var bonus = CurrencyUi.Plain("+" + CurrencyText.N(p.Bonus) + _t.L(" бонус", " bonus", " 赠送"),
                        11, CurrencyUi.Lime, FontWeights.Bold);
                    bonus.HorizontalAlignment = HorizontalAlignment.Center;
                    bonus.Margin = new Thickness(0, 4, 0, 0);
                    inner.Children.Add(bonus);
                }
                var pk = CurrencyUi.Plain(Price(p), 11, CurrencyUi.Muted);
                pk.HorizontalAlignment = HorizontalAlignment.Center;
                pk.Margin = new Thickness(0, 6, 0, 0);
                inner.Children.Add(pk);

                var chip = new System.Windows.Controls.Primitives.ToggleButton
                {
                    Style = (Style)Application.Current.FindResource("WalletPackStyle"),
                    Content = inner,
                    IsChecked = _pack == index,
                    IsEnabled = !_busy,
                    Margin = new Thickness(i % 3 == 0 ? 0 : 5, i >= 3 ? 10 : 0, i % 3 == 2 ? 0 : 5, 0),
                };
                // The selection lives in _pack and is reapplied through IsChecked on the
                // re-render.
                chip.Click += (_, _) => { _pack = index; _error = ""; Render(); };
                grid.Children.Add(chip);
            }
            Add(b, grid);
        }

        // The sign-in hint is checked before availability. Any non-null text disables payment.
        string? cantag = !_state.SignedIn ? _t.L("Войдите в аккаунт Zentara Hub.", "Sign in to your Zentara Hub account.", "请登录 Zentara Hub 账号。")
            : packs.Count == 0 || !_state.CanTopUp ? _t.L("Пополнение H-coin сейчас недоступно.", "Topping up H-coin is unavailable right now.", "暂时无法充值 H-coin。")
            : null;
        if (cantag is not null)
        {
            var note = CurrencyUi.Plain(cantag, 12, CurrencyUi.Warn);
            note.TextWrapping = TextWrapping.Wrap;
            Add(b, note);
        }

        var pay = GameWalletPanel.MainButton(_busy ? _t.L("Открываю оплату…", "Opening payment…", "正在打开支付…") : _t.L("Перейти к оплате", "Go to payment", "前往支付"), () => _ = PayAsync());
        // The index check covers a package list that shrank after the selection.
        pay.IsEnabled = !_busy && cantag is null && _pack < packs.Count;
        bottom.Children.Add(pay);
        AddError(bottom);

        var note2 = CurrencyUi.Fine(_t.L("Оплата на сайте Zentara (Xsolla) откроется в браузере. Пакеты и цены задаются там же.",
            "Payment on the Zentara site (Xsolla) opens in the browser. Packs and prices are set there.",
            "将在浏览器中打开 Zentara 网站支付（Xsolla），套餐与价格在那里设置。"));
        note2.Margin = new Thickness(0, 16, 0, 0);
        bottom.Children.Add(note2);
    }

    private async Task PayAsync()
    {
        var packs = _state.Packages;
        // Guards against a stale index if the package list changed since the render.
        if (_pack >= packs.Count) return;
        var pack = packs[_pack];

        _busy = true;
        _error = "";
        Render();
        // The pack is identified by its Id, and the text language is passed along.
        var (orderId, url, error) = await _state.CreateTopUpOrderAsync(pack.Id, _t.Locale);
        _busy = false;

        // Order fields are set only when both the id and the URL arrive; otherwise only the error
        // is shown and the pack picker remains.
        if (orderId is not null && url is not null)
        {
            _orderId = orderId;
            _payUrl = url;
            _orderStatus = "created";
            // The coins shown to the user include the bonus: a pack of 500 with a bonus of 50 is
            // shown as 550.
            _orderCoins = pack.Coupons + pack.Bonus;
            _orderOpened = DateTime.Now;
            _openUrl(url);
            // The timer starts after the browser opens, and its first check comes five seconds
            // later.
            _orderTimer.Start();
        }
        else
        {
            _error = error;
        }
        Render();
    }

    private async Task CheckOrderAsync(bool manual = true)
    {
        // Skipped while another operation is running, so a timer tick never overlaps a manual
        // check.
        if (_orderId is null || _busy) return;
        if (manual)
        {
            _busy = true;
            _error = "";
            Render();
        }
        // A null status stands for a failed request. The stored status stays unchanged then, and
        // the timer keeps polling.
        var status = await _state.CheckTopUpOrderAsync(_orderId);
        if (manual) _busy = false;
        if (status is null)
        {
            // только ручная проверка говорит о неурочной ошибке: опрос шторки
            // сбои сети не предъявляет — следующий тик спросит ещё раз
            if (manual) _error = _t.L("Сайт Zentara сейчас не отвечает — попробуйте ещё раз.",
                "The Zentara site is not answering — try again.",
                "Zentara 网站暂无响应 — 请重试。");
        }
        else
        {
            _orderStatus = status;
            // Any final status stops polling. A manual check that is still "created" tells the
            // user the payment has not arrived.
            if (status != "created") _orderTimer.Stop();
            else if (manual) _error = _t.L("Оплата ещё не поступила.", "The payment hasn't arrived yet.", "尚未收到付款。");
        }
        // An automatic check that is still "created" does not rebuild the panel; every other
        // outcome does.
        if (manual || status != "created") Render();
    }
}
