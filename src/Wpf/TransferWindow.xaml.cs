/*
 * Moves portal gold to a character on a game server. The window asks the portal for the servers
 * it can send to (with the rate, the limits and the portal balance), sends the amount the player
 * typed, and shows the outcome in words. After a transfer the portal accepted, onDone lets the
 * main window refresh its balance.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Hub.Wpf;

public partial class TransferWindow : Window
{
    private readonly Func<Task<string?>> _token;
    private readonly Func<string?> _portalUrl;
    private readonly Func<string, string, string, string> _l;
    private readonly Action _onDone;
    private PortalTransferTarget? _target;

    internal TransferWindow(Func<Task<string?>> token, Func<string?> portalUrl, Func<string, string, string, string> localize, Action onDone)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => WindowCornerHelper.EnableRoundedCorners(this);
        _token = token;
        _portalUrl = portalUrl;
        _l = localize;
        _onDone = onDone;
        Title = TitleText.Text = _l("Перевод золота в игру", "Transfer gold to a game", "将金币转入游戏");
        ServerLabel.Text = _l("Сервер", "Server", "服务器");
        AmountLabel.Text = _l("Сколько золота перевести", "Gold to transfer", "转入金币数量");
        TransferButton.Content = _l("Перевести", "Transfer", "转入");
        MessageText.Text = _l("Загрузка…", "Loading…", "加载中…");
        Loaded += async (_, _) => await LoadAsync();
    }

    private string SignIn => _l("Войдите в аккаунт Dalratro Hub.", "Sign in to your Dalratro Hub account.", "请登录 Dalratro Hub 账号。");

    private async Task LoadAsync()
    {
        var token = await _token();
        var url = _portalUrl();
        var options = token is null || url is null ? null : await PortalClient.FetchTransferOptionsAsync(url, token);
        var error = token is null || url is null ? SignIn
            : options is null ? _l("Портал сейчас недоступен.", "The portal is unavailable right now.", "门户暂时不可用。")
            : !options.Registered ? _l("На портале нет аккаунта.", "There is no portal account.", "门户上没有账号。")
            : options.Targets.Count == 0 ? _l("Перевод сейчас недоступен.", "Transfers are unavailable right now.", "暂时无法转入。")
            : null;
        if (error != null)
        {
            MessageText.Text = error;
            return;
        }
        foreach (var target in options!.Targets)
        {
            var radio = new RadioButton { Content = target.ServerName, GroupName = "Target", Foreground = Foreground, Margin = new Thickness(0, 4, 0, 4) };
            radio.Checked += (_, _) => { _target = target; ShowTarget(); };
            TargetsPanel.Children.Add(radio);
        }
        ((RadioButton)TargetsPanel.Children[0]).IsChecked = true;
        FormPanel.Visibility = Visibility.Visible;
        MessageText.Text = "";
    }

    private void ShowTarget()
    {
        if (_target is null) return;
        BalanceText.Text = _l("На портале: ", "On the portal: ", "门户余额：") + HubCurrencyState.Format(_target.Balance);
        var range = _target.Max > 0
            ? _l("От {0} до {1}.", "From {0} to {1}.", "{0} 至 {1}。")
            : _l("От {0}.", "From {0}.", "最少 {0}。");
        var text = string.Format(range, HubCurrencyState.Format(_target.Min), HubCurrencyState.Format(_target.Max));
        if (long.TryParse(AmountBox.Text.Trim(), out var amount) && amount > 0)
            text += " " + _l("В игру придёт: ", "The game gets: ", "游戏内到账：") + HubCurrencyState.Format((long)(amount * _target.Rate));
        RangeText.Text = text;
    }

    private void AmountBox_TextChanged(object sender, TextChangedEventArgs e) => ShowTarget();

    private async void TransferButton_Click(object sender, RoutedEventArgs e)
    {
        if (_target is not { } target) return;
        if (!long.TryParse(AmountBox.Text.Trim(), out var amount) || amount <= 0)
        {
            MessageText.Text = _l("Введите количество золота.", "Enter the amount of gold.", "请输入金币数量。");
            return;
        }
        TransferButton.IsEnabled = false;
        MessageText.Text = _l("Перевод…", "Transferring…", "正在转入…");
        var token = await _token();
        var url = _portalUrl();
        var result = token is null || url is null
            ? new PortalTransferResult(PortalTransferOutcome.Unauthorized)
            : await PortalClient.TransferAsync(url, token, target, amount);
        MessageText.Text = result.Outcome switch
        {
            PortalTransferOutcome.Completed => _l("Переведено. В игру пришло: ", "Done. The game got: ", "转入成功，游戏内到账：")
                                               + HubCurrencyState.Format(result.GameAmount ?? (long)(amount * target.Rate)),
            PortalTransferOutcome.Processing => _l("Перевод принят и обрабатывается — золото скоро придёт в игру.",
                "The transfer is accepted and being processed — the gold will reach the game soon.", "转入已受理，正在处理，金币将很快到账。"),
            PortalTransferOutcome.Insufficient => _l("На портале не хватает золота.", "Not enough gold on the portal.", "门户金币不足。"),
            PortalTransferOutcome.NoCharacter => _l("Сначала создайте персонажа на этом сервере.", "Create a character on this server first.", "请先在该服务器创建角色。"),
            PortalTransferOutcome.Banned => _l("Аккаунт заблокирован.", "The account is blocked.", "账号已被封禁。"),
            PortalTransferOutcome.Unauthorized => SignIn,
            PortalTransferOutcome.Rejected => _l("Перевод отклонён", "The transfer was declined", "转入被拒绝")
                                              + (string.IsNullOrEmpty(result.ErrorCode) ? "." : ": " + result.ErrorCode),
            PortalTransferOutcome.RateLimited => _l("Слишком много попыток, подождите минуту.", "Too many attempts, wait a minute.", "尝试次数过多，请稍等一分钟。"),
            PortalTransferOutcome.Unavailable => _l("Портал сейчас недоступен.", "The portal is unavailable right now.", "门户暂时不可用。"),
            _ => _l("Нет ответа портала: проверьте баланс, прежде чем повторять.",
                "The portal did not answer: check the balance before trying again.", "门户无响应：请先检查余额再重试。"),
        };
        if (result.Outcome is PortalTransferOutcome.Completed or PortalTransferOutcome.Processing)
        {
            target.Balance = result.Balance ?? target.Balance - amount;
            ShowTarget();
            _onDone();
        }
        TransferButton.IsEnabled = true;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
