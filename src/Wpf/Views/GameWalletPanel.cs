/*
 * Builds a wallet panel whose content is thrown away and rebuilt by Render on every change. The
 * constructor, SetLocale, chip clicks, the switch, the history link and the custom box each update
 * a few fields and then call Render again. Render reads the shared HubCurrencyState for balances,
 * sign-in and permissions, and lays out a portal row, preset amount chips, a pay/get line, a buy
 * button and an optional history. The panel buys nothing itself: it raises BuyRequested,
 * TransferRequested, TopUpRequested or SiteRequested for the host to act on. Controls are
 * recreated on each pass, so per-control state such as focus has to be restored after Render.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace Hub.Wpf.Views
{
    /// <summary>
    /// Kupovina zlata za H-coin direktno iz izbornika igre — vidi se izabrani projekt.
    /// </summary>
    internal sealed class GameWalletPanel : Border
    {
        /// <summary>
        /// The only container Render clears and refills, and every section is appended to it
        /// through Add.
        /// </summary>
        private readonly StackPanel _body = new StackPanel();
        private readonly string _key;
        private readonly HubCurrencyState _state;
        private readonly Func<string> _account;
        /// <summary>
        /// Replaced as a whole by SetLocale; all captions and number formats come from it.
        /// </summary>
        private CurrencyText _t = new CurrencyText("ru");
        /// <summary>
        /// Preset amount, used only while _custom is empty; a chip click sets it.
        /// </summary>
        private long _amount = 500;
        /// <summary>
        /// Digits typed into the custom box. A non-empty value overrides _amount, and an empty
        /// string means the preset is used.
        /// </summary>
        private string _custom = "";
        private bool _showHistory;
        /// <summary>
        /// Sent with BuyRequested. It only changes through the switch, which exists only when
        /// Portal is true, so without a portal it keeps its initial true.
        /// </summary>
        private bool _toGame = true;
        /// <summary>
        /// True while Render is building, so a TextChanged raised during the rebuild cannot start
        /// another Render.
        /// </summary>
        private bool _building;
        /// <summary>
        /// The custom box from the latest Render. FocusCustomBox uses it because each rebuild
        /// replaces the previous box.
        /// </summary>
        private TextBox? _customBox;

        /// <summary>Zahtjev za H-coin kupovinu: (zlato, posalji-u-igru).</summary>
        public event Action<long, bool>? BuyRequested;

        /// <summary>Zahtjev za prijenos zlata na portalu u igru.</summary>
        public event Action? TransferRequested;

        public event Action? TopUpRequested;

        public event Action? SiteRequested;

        /// <summary>
        /// Subscribes Render to the state's Changed event while the panel is loaded, so any balance
        /// or permission update rebuilds the panel. The named brushes and styles must exist in
        /// application resources, or FindResource throws.
        /// </summary>
        public GameWalletPanel(string projectKey, HubCurrencyState state, Func<string> account)
        {
            _key = projectKey;
            _state = state;
            _account = account;
            Width = 372;
            Background = (Brush)System.Windows.Application.Current.FindResource("WalletPanelBrush");
            BorderBrush = (Brush)System.Windows.Application.Current.FindResource("WalletPanelBorderBrush");
            BorderThickness = new Thickness(1);
            CornerRadius = new CornerRadius(8);
            Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _body,
                Padding = new Thickness(16, 14, 16, 14)
            };
            Loaded += (_, _) => { _state.Changed -= Render; _state.Changed += Render; Render(); };
            Unloaded += (_, _) => _state.Changed -= Render;
            Render();
        }

        /// <summary>
        /// Swaps the text source and rebuilds, so every caption changes language in one pass.
        /// </summary>
        public void SetLocale(string locale)
        {
            _t = new CurrencyText(locale);
            Render();
        }

        /// <summary>
        /// The custom text wins when present. For example, "1200" gives 1200, "" gives the preset,
        /// and unparsable text gives 0. Digit filtering and MaxLength 6 keep a parse far below the
        /// long range.
        /// </summary>
        private long Amount => _custom == "" ? _amount : long.TryParse(_custom, out var v) ? v : 0;
        private bool Portal => HubCurrencyState.HasPortal(_key);

        public void Render()
        {
            // Set before clearing and reset at both exits, the early return and the end, so it is
            // never left true.
            _building = true;
            _body.Children.Clear();
            var amount = Amount;
            var get = amount;

            Add(CurrencyUi.Label(_t.WalletLabel(_key)), first: true);
            // For this key, when buying is not allowed, only the website instructions and a site
            // button are shown. The method returns early, so it resets _building itself.
            if (_key == "NinjaWars" && !_state.CanBuyNinjaWars)
            {
                Add(CurrencyUi.Label(_t.L("КУПИТЬ ЗА H-COIN", "BUY WITH H-COIN", "用 H-COIN 购买")));
                Add(CurrencyUi.Rich(13, CurrencyUi.Text,
                    _t.L("Купоны покупаются на сайте Dalratro Hub: ", "Coupons are bought on the Dalratro Hub website: ", "点券在 Dalratro Hub 网站购买："),
                    CurrencyUi.Gem(16), " ", CurrencyUi.Bold("1"), " H-coin = ", CurrencyUi.Ticket(16), " ",
                    CurrencyUi.Bold("1"), _t.L(" купон. В форме перевода выберите игру NinjaWars.", " coupon. Choose NinjaWars in the transfer form.", " 点券。在转账表单中选择 NinjaWars。")));
                Add(MainButton(_t.L("Купить купоны на сайте", "Buy coupons on the website", "在网站购买点券"), () => SiteRequested?.Invoke()));
                Add(CurrencyUi.Fine(_t.NinjaWarsAccountNote()));
                _building = false;
                return;
            }
            if (Portal) Add(PortalRow());
            if (Portal) Add(CurrencyUi.Separator());
            Add(CurrencyUi.Label(_t.L("КУПИТЬ ЗА H-COIN", "BUY WITH H-COIN", "用 H-COIN 购买")));
            Add(Chips());
            Add(Calc(amount, get));
            // The switch is built only with a portal. Clicking it rebuilds the panel because the
            // arrow text and the buy button both depend on _toGame.
            if (Portal)
            {
                var toggle = new ToggleButton
                {
                    Style = (Style)System.Windows.Application.Current.FindResource("WalletSwitchStyle"),
                    IsChecked = _toGame,
                    Content = _t.L("Сразу перевести в игру", "Send to the game right away", "直接转入游戏")
                };
                toggle.Click += (_, _) => { _toGame = toggle.IsChecked == true; Render(); };
                Add(toggle);
            }
            // Added after the switch because its state is derived from the current _toGame.
            AddBuyButton(amount, get);
            Add(CurrencyUi.Fine(_t.Rate(_key)));
            if (_key == "ChibiReborn") Add(CurrencyUi.Fine(_t.RebornAccountNote()));
            var history = new Button
            {
                Style = (Style)System.Windows.Application.Current.FindResource("WalletLinkStyle"),
                Content = _showHistory ? _t.L("Скрыть историю", "Hide history", "隐藏记录") : _t.L("История", "History", "记录")
            };
            // Flips the flag and rebuilds; the history section is built only while the flag is
            // true.
            history.Click += (_, _) => { _showHistory = !_showHistory; Render(); };
            Add(history);
            if (_showHistory) Add(History());
            _building = false;
        }

        /// <summary>
        /// Picks exactly one outcome, in this order: a disabled "soon" button, a blocking reason
        /// with a disabled button, an active buy button, or a shortfall message with a top-up
        /// button.
        /// </summary>
        private void AddBuyButton(long amount, long get)
        {
            var label = _t.L("Купить ", "Buy ", "购买 ") + _t.Amount(_key, get);
            // With a portal and "send to game" off, buying is not offered. No other checks run,
            // and blocked stays null.
            bool off = Portal && !_toGame;
            var balance = _state.HCoin;
            // The reasons are checked in order: signed out, then an unknown balance, then the
            // per-project permission, and the first failure wins. The permission message varies by
            // project key.
            string? blocked = off ? null
                : !_state.SignedIn ? _t.L("Войдите в аккаунт Dalratro Hub.", "Sign in to your Dalratro Hub account.", "请登录 Dalratro Hub 账号。")
                : balance == null ? _t.L("Баланс H-coin сейчас недоступен.", "The H-coin balance is unavailable right now.", "H-coin 余额暂不可用。")
                : !_state.CanBuy(_key) ? _key == "NinjaWars" ? _t.L("Покупка купонов за H-coin сейчас выключена.", "Buying coupons with H-coin is off right now.", "用 H-coin 购买点券暂时关闭。") : _key == "ChibiReborn" ? _t.L("Покупка золота Chibi Reborn за H-coin пока доступна только тестерам.", "Buying Chibi Reborn gold with H-coin is open to testers only for now.", "目前仅测试人员可用 H-coin 购买 Chibi Reborn 金币。") : _t.L("Покупка золота за H-coin сейчас выключена.", "Buying gold with H-coin is off right now.", "用 H-coin 购买金币暂时关闭。")
                : null;

            if (off)
            {
                var plan = MainButton(label + _t.L(" — скоро", " — soon", " — 即将推出"), () => { });
                plan.IsEnabled = false;
                Add(plan);
            }
            else if (blocked != null)
            {
                Add(CurrencyUi.Plain(blocked, 12, CurrencyUi.Warn));
                var plan = MainButton(label, () => { });
                plan.IsEnabled = false;
                Add(plan);
            }
            else if (amount > 0 && amount <= balance!.Value)
            {
                Add(MainButton(label, () => BuyRequested?.Invoke(amount, _toGame)));
            }
            else
            {
                // The balance cannot be null here, because a null balance was caught as a blocking
                // reason. For example, amount 1200 and balance 800 shows 400 short. When the
                // amount is 0, the difference goes unused and the user is asked for an amount.
                var difference = amount - balance!.Value;
                Add(CurrencyUi.Plain(amount > 0 ? _t.L("Не хватает " + _t.HCoin(difference), "Not enough: " + _t.HCoin(difference) + " short", "还差 " + _t.HCoin(difference)) : _t.L("Укажите сумму", "Enter an amount", "请输入数量"), 12, CurrencyUi.Warn));
                Add(OutlineButton(_t.L("Пополнить H-coin", "Top up H-coin", "充值 H-coin"), () => TopUpRequested?.Invoke()));
            }
        }

        /// <summary>
        /// Every element except the first gets a top margin of 10, with its other sides kept.
        /// Elements that are not FrameworkElements are added unchanged.
        /// </summary>
        private void Add(UIElement element, bool first = false)
        {
            if (element is FrameworkElement f && !first)
                f.Margin = new Thickness(f.Margin.Left, 10, f.Margin.Right, f.Margin.Bottom);
            _body.Children.Add(element);
        }

        /// <summary>
        /// LastChildFill is false, so the balance text keeps its natural width instead of
        /// stretching.
        /// </summary>
        private Border PortalRow()
        {
            var row = new DockPanel { LastChildFill = false };
            var coin = CurrencyUi.Coin(20);
            coin.Margin = new Thickness(0, 0, 8, 0);
            row.Children.Add(coin);
            row.Children.Add(CurrencyUi.Plain(_t.L("На портале", "On the portal", "门户上"), 13));
            var balance = CurrencyUi.Plain(HubCurrencyState.Format(_state.PortalGold), 15, Brushes.White, FontWeights.Bold);
            balance.Margin = new Thickness(8, 0, 0, 0);
            row.Children.Add(balance);
            // The transfer button is inserted first and docked right, so it claims the right edge
            // before the coin, caption and balance dock left. It appears only when portal gold is
            // above zero.
            if (_state.PortalGold > 0)
            {
                var transfer = new Button
                {
                    Style = (Style)System.Windows.Application.Current.FindResource("WalletMiniButtonStyle"),
                    Content = _t.L("Перевести в игру", "Transfer to game", "转入游戏")
                };
                transfer.Click += (_, _) => TransferRequested?.Invoke();
                DockPanel.SetDock(transfer, Dock.Right);
                row.Children.Insert(0, transfer);
            }
            return new Border
            {
                Padding = new Thickness(10, 6, 10, 6), MinHeight = 38,
                CornerRadius = new CornerRadius(6),
                Background = CurrencyUi.Brush("#0AFFFFFF"), BorderBrush = CurrencyUi.Brush("#14FFFFFF"), BorderThickness = new Thickness(1),
                Child = row
            };
        }

        /// <summary>
        /// Chips flow row by row across three columns, placed at index % 3 and index / 3. The
        /// custom chip takes the next free slot; with five presets, that is column 2, row 1.
        /// </summary>
        private Grid Chips()
        {
            var grid = new Grid();
            var options = HubCurrencyState.Amounts;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < 3; i++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            for (int index = 0; index < options.Length; index++)
            {
                var option = options[index];
                var content = new StackPanel { Orientation = Orientation.Horizontal };
                var gem = CurrencyUi.Gem(13);
                gem.Margin = new Thickness(0, 0, 3, 0);
                content.Children.Add(gem);
                content.Children.Add(new TextBlock { Text = CurrencyText.N(option), VerticalAlignment = VerticalAlignment.Center });
                var chip = new ToggleButton
                {
                    Style = (Style)System.Windows.Application.Current.FindResource("WalletChipStyle"),
                    Content = content,
                    IsChecked = _custom == "" && _amount == option,
                    Margin = new Thickness(0, 0, 6, 6)
                };
                // Clearing _custom makes Amount fall back to the chip's value.
                chip.Click += (_, _) => { _amount = option; _custom = ""; Render(); };
                Grid.SetColumn(chip, index % 3);
                Grid.SetRow(chip, index / 3);
                grid.Children.Add(chip);
            }

            var box = new TextBox
            {
                Style = (Style)System.Windows.Application.Current.FindResource("WalletChipBoxStyle"),
                Tag = _t.L("своё", "custom", "自定义"),
                Text = _custom,
                MaxLength = 6
            };
            _customBox = box;
            // Only digit input is accepted, and pasting is cancelled outright on the next line.
            box.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsDigit);
            DataObject.AddPastingHandler(box, (_, e) => e.CancelCommand());
            box.TextChanged += (_, _) =>
            {
                if (_building) return;
                // Keeps only digits, rebuilds, and then moves focus to the freshly built box,
                // because Render replaced the one being typed into.
                _custom = new string(box.Text.Where(char.IsDigit).ToArray());
                Render();
                FocusCustomBox();
            };
            var customChip = new ToggleButton
            {
                Style = (Style)System.Windows.Application.Current.FindResource("WalletChipStyle"),
                IsChecked = _custom != "",
                Content = box,
                Padding = new Thickness(4, 0, 4, 0),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
            };
            // Focuses the box and swallows the press, so the chip does not toggle its own
            // IsChecked. Its checked look comes only from _custom being non-empty.
            customChip.PreviewMouseLeftButtonDown += (_, e) => { box.Focus(); e.Handled = true; };
            Grid.SetColumn(customChip, options.Length % 3);
            Grid.SetRow(customChip, options.Length / 3);
            grid.Children.Add(customChip);
            return grid;
        }

        /// <summary>
        /// Deferred at Input priority so it runs after the rebuilt tree is in place. The caret goes
        /// to the end so that further typing appends digits.
        /// </summary>
        private void FocusCustomBox()
        {
            var box = _customBox;
            Dispatcher.BeginInvoke(() =>
            {
                if (box == null) return;
                box.Focus();
                box.CaretIndex = box.Text.Length;
            }, System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Shows the amount to be paid on the left and the amount received on the right. With a
        /// portal, the right side also names the destination chosen by _toGame.
        /// </summary>
        private Grid Calc(long amount, long get)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var left = CurrencyUi.Rich(13, CurrencyUi.Text, _t.L("Спишется ", "You pay ", "扣除 "), CurrencyUi.Gem(16), " ", CurrencyUi.Bold(CurrencyText.N(amount)));
            left.TextWrapping = TextWrapping.NoWrap;
            ((Run)left.Inlines.LastInline!).FontSize = 15;
            grid.Children.Add(left);
            string arrow = Portal ? " " + (_toGame ? _t.L("в игру", "to the game", "到游戏") : _t.L("на портал", "to the portal", "到门户")) : "";
            var right = CurrencyUi.Rich(13, CurrencyUi.Text, _t.L("Придёт ", "You get ", "获得 "), CurrencyUi.GameIcon(_key, 20), " ");
            var amountRun = CurrencyUi.Bold(CurrencyText.N(get));
            amountRun.FontSize = 15;
            right.Inlines.Add(amountRun);
            right.Inlines.Add(new Run(arrow));
            right.TextWrapping = TextWrapping.NoWrap;
            right.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            Grid.SetColumn(right, 1);
            grid.Children.Add(right);
            return grid;
        }

        /// <summary>
        /// Lists this project's session operations; with none, it shows a single text-only row.
        /// </summary>
        private Border History()
        {
            var stack = new StackPanel();
            var rows = _state.History(_key);
            if (rows.Count == 0)
            {
                stack.Children.Add(HistoryRow(_t.L("В этом сеансе операций не было", "No operations in this session", "本次会话暂无操作"), null));
            }
            foreach (var item in rows)
                stack.Children.Add(HistoryRow(_t.HistoryLine(item), item.Amount));
            return new Border { Child = stack };
        }

        /// <summary>
        /// A null amount gives a text-only row. Otherwise a "+" amount is docked right, and the
        /// second child of the icon panel is restyled as lighter text.
        /// </summary>
        private Border HistoryRow(string text, long? amount)
        {
            var row = new DockPanel();
            if (amount is { } value)
            {
                var amountPanel = CurrencyUi.IconAmount(CurrencyUi.GameIcon(_key, 16), "+" + CurrencyText.N(value), 12);
                ((TextBlock)amountPanel.Children[1]).FontWeight = FontWeights.Normal;
                ((TextBlock)amountPanel.Children[1]).Foreground = CurrencyUi.Text;
                DockPanel.SetDock(amountPanel, Dock.Right);
                row.Children.Add(amountPanel);
            }
            row.Children.Add(CurrencyUi.Plain(text, 12));
            return new Border { Padding = new Thickness(0, 3, 0, 3), BorderBrush = CurrencyUi.Brush("#0DFFFFFF"), BorderThickness = new Thickness(0, 0, 0, 1), Child = row };
        }

        /// <summary>
        /// Static and internal, so it can be called without a panel instance; the click simply runs
        /// the given action.
        /// </summary>
        internal static Button MainButton(string text, Action onClick)
        {
            var button = new Button { Style = (Style)System.Windows.Application.Current.FindResource("WalletButtonStyle"), Content = text };
            button.Click += (_, _) => onClick();
            return button;
        }

        internal static Button OutlineButton(string text, Action onClick)
        {
            var button = new Button { Style = (Style)System.Windows.Application.Current.FindResource("WalletOutlineButtonStyle"), Content = text };
            button.Click += (_, _) => onClick();
            return button;
        }
    }
}
