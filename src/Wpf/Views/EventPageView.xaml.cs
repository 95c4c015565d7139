/*
 * Builds one event's page in code and keeps it current. Open stores the list summary, paints the
 * header and a placeholder body, then LoadAsync fetches the details through EventsClient and
 * paints everything again. Render clears BodyPanel and rebuilds it from _details and _tab: either
 * goal cards, each filled by a helper chosen by the goal's kind, or one ranking table per top. A
 * one-minute DispatcherTimer runs only while the control is visible and an event is open, and
 * _loadVersion with the event code drops replies from older loads. Zoom is recomputed on every
 * size change, and banners are downloaded once per URL into a cache that all instances share.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Hub.Wpf.Views;

// <summary>
// Page of one server event: banner, title, prizes, "My progress" per goal and the rankings.
// </summary>
public partial class EventPageView
{
	/// <summary>
	/// Tab code of the rankings tab; the overview tab has a null code, so Render treats any other
	/// value as the overview.
	/// </summary>
	private const string TopsTab = "tops";
	/// <summary>
	/// Width of the goal card's right column and of every progress bar, so a bar fills exactly that
	/// column; the fill is ProgressWidth * fraction, e.g. 0.5 gives 110.
	/// </summary>
	private const double ProgressWidth = 220;
	/// <summary>
	/// Column width at which the zoom would be 1.0; FitToWindow clamps the zoom, so the page is
	/// never drawn below 1.15x.
	/// </summary>
	private const double DesignWidth = 1000;
	private const double MaxColumn = 1600;
	private const double SideMargin = 40;
	private const double TopMargin = 20;
	private const double BottomMargin = 24;
	/// <summary>
	/// Shared by all instances and used only for banner downloads; a request that runs past 15
	/// seconds throws and is caught in LoadBannerAsync.
	/// </summary>
	private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
	/// <summary>
	/// Keyed by the exact URL string and static, so a banner fetched for one page is reused by
	/// every instance for the life of the process.
	/// </summary>
	private static readonly Dictionary<string, BitmapImage> _bannerCache = new();
	/// <summary>
	/// Hex strings parsed by BrushFrom into a new brush on every ApplyHeader call.
	/// </summary>
	internal const string ActiveTagColor = "#3C8D2F";
	internal const string FinishedTagColor = "#5A5A5A";

	private string _projectTitle = "";
	private string _locale = "ru";
	/// <summary>
	/// Awaited on every load; a null result means the fetch goes without a token and _signedIn
	/// becomes false.
	/// </summary>
	private Func<Task<string?>>? _tokenProvider;
	// Base URL of the portal site; null or empty hides the portal link.
	private Func<string?> _portalUrl = () => null;
	/// <summary>
	/// Holds the list summary until a successful load replaces it with details.Event; its Code
	/// identifies the open event for Open and LoadAsync.
	/// </summary>
	private EventSummary? _summary;
	/// <summary>
	/// Null until the first successful load of the current event, and cleared again when another
	/// event is opened; Render shows a placeholder while it is null.
	/// </summary>
	private EventDetails? _details;
	private string? _tab;
	private bool _signedIn;
	/// <summary>
	/// Set by a failed load and cleared only by a successful load or by opening another event, so
	/// the failure notice stays up between retries.
	/// </summary>
	private bool _loadFailed;
	private DateTime _loadedAt;
	// Reloads the event every minute while the page is visible; _loadVersion drops
	// responses of older loads.
	private readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromMinutes(1) };
	/// <summary>
	/// Incremented at the start of each LoadAsync; a load applies its result only if its captured
	/// number is still the current one.
	/// </summary>
	private int _loadVersion;

	/// <summary>Back arrow clicked - the shell returns to the events list.</summary>
	internal event Action? BackRequested;

	public EventPageView()
	{
		// InitializeComponent must run first: FitToWindow reads Content and the handlers below use
		// the named elements.
		InitializeComponent();
		FitToWindow();
		// Starts with no selection code, which is the overview tab.
		TabStrip.SetItems(GetTabs(), null);
		// User tab clicks arrive here; the body is rebuilt for the new tab and scrolled back to
		// the top.
		TabStrip.SelectionChanged += code =>
		{
			_tab = code;
			Render();
			BodyScroll.ScrollToTop();
		};
		// The task is discarded; a null fetch result is handled inside LoadAsync as a failed load.
		_refreshTimer.Tick += (_, _) => _ = LoadAsync();
		IsVisibleChanged += (_, _) =>
		{
			// Polling stops whenever the page is hidden, and starts on showing only if an event
			// has been opened.
			if (IsVisible && _summary != null)
				_refreshTimer.Start();
			else
				_refreshTimer.Stop();
		};
	}

	/// <summary>
	/// If no provider is set before Open, every fetch goes without a token.
	/// </summary>
	internal void SetTokenProvider(Func<Task<string?>> provider) => _tokenProvider = provider;

	internal void SetPortalUrlProvider(Func<string?> provider) => _portalUrl = provider;

	// The event's page on the portal site, or null when it has none.
	private string? PortalEventUrl()
	{
		// Only events whose Project equals "chibininja" get a portal link; any other project, or
		// no open event, returns null.
		var summary = _summary;
		if (summary?.Project != "chibininja")
			return null;
		// A trailing slash on the base is trimmed so "base/" and "base" build the same address,
		// and the code is escaped, e.g. "a b" becomes "a%20b".
		var baseUrl = _portalUrl.Invoke();
		return string.IsNullOrEmpty(baseUrl)
			? null
			: baseUrl.TrimEnd('/') + "/account/events/" + Uri.EscapeDataString(summary.Code);
	}

	// Scales the page with the window: the column grows up to MaxColumn and the
	// content zooms between 1.15x and 1.6x.
	private void FitToWindow()
	{
		// When Content is not a FrameworkElement, neither scaling nor the SizeChanged handler is
		// set up.
		if (Content is not FrameworkElement page)
			return;
		// One LayoutTransform is reused for all resizes; being a layout transform, the page is
		// measured at its scaled size, not just drawn scaled.
		var scale = new ScaleTransform(1, 1);
		page.LayoutTransform = scale;
		page.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
		page.VerticalAlignment = VerticalAlignment.Top;
		page.Margin = new Thickness(0, TopMargin, 0, 0);
		SizeChanged += (_, _) =>
		{
			// Skips the zero sizes reported before the first layout pass.
			if (ActualWidth <= 0 || ActualHeight <= 0)
				return;
			// Example: window width 1400 gives column 1320, zoom 1.32, page width 1000; width 2000
			// gives column 1600, zoom 1.6, width 1000; width 900 gives column 820, zoom clamped to
			// 1.15, width about 713. Once scaled, the page is always as wide as the column.
			var column = Math.Min(ActualWidth - 2 * SideMargin, MaxColumn);
			var zoom = Math.Clamp(column / DesignWidth, 1.15, 1.6);
			scale.ScaleX = scale.ScaleY = zoom;
			page.Width = Math.Max(300, column / zoom);
			// The height is divided by the zoom so that, once scaled, the page fills the window
			// between the top and bottom margins; neither size goes below 300 units.
			page.Height = Math.Max(300, (ActualHeight - TopMargin - BottomMargin) / zoom);
		};
	}

	internal void Open(EventSummary summary, string projectTitle, string locale)
	{
		// Locale and project title are stored first because ApplyHeader reads both.
		_locale = locale;
		_projectTitle = projectTitle;
		// Reopening the same event keeps its details, tab and scroll position, so the old content
		// shows at once and the load below refreshes it; on the first Open _summary is null and
		// this branch always runs.
		if (_summary?.Code != summary.Code)
		{
			// Another event - clear the old data so no instant flash of it appears.
			_details = null;
			_loadFailed = false;
			_tab = null;
			// Resets the strip's selection to the overview tab to match the cleared _tab.
			TabStrip.SetItems(GetTabs(), null);
			BodyScroll.ScrollToTop();
		}

		_summary = summary;
		ApplyHeader();
		Render();
		// LoadAsync starts the refresh timer itself once the result arrives, if the page is
		// visible.
		_ = LoadAsync();
	}

	/// <summary>
	/// Re-fetches the open event (after sign-in: the progress should appear right away
	/// instead of after the 60s tick). No-op when nothing is open.
	/// </summary>
	internal void Reload()
	{
		if (_summary != null)
			_ = LoadAsync();
	}

	public void SetLocale(string locale)
	{
		_locale = locale;
		// Tab labels are rebuilt in the new language with the current selection kept; header and
		// body are repainted from stored data without a fetch.
		TabStrip.SetItems(GetTabs(), _tab);
		if (_summary == null)
			return;
		ApplyHeader();
		Render();
	}

	/// <summary>
	/// Picks the Russian, English or Chinese text for _locale through HubText.Pick.
	/// </summary>
	private string L(string ru, string en, string zh) => HubText.Pick(_locale, ru, en, zh);

	private (string Label, string? Code)[] GetTabs() =>
	[
		(L("Основное", "Overview", "概览"), null),
		(L("Топы", "Rankings", "排行榜"), TopsTab)
	];

	private async Task LoadAsync()
	{
		if (_summary == null)
			return;
		// The number is taken before any await, so a timer tick, Reload or Open started during
		// this load marks it stale.
		var version = ++_loadVersion;
		var code = _summary.Code;
		var token = _tokenProvider == null ? null : await _tokenProvider();
		var details = await EventsClient.FetchEventAsync(code, token);
		// A stale result returns before touching any field, so failure flags, _signedIn and the
		// timer always reflect the newest load.
		if (version != _loadVersion || _summary?.Code != code)
			return; // Another load or another event came in the meantime.
		// Recorded even when the fetch fails, so the sign-in notice matches the token that was
		// last used.
		_signedIn = token != null;
		if (details == null)
		{
			// The previous _details are kept, so the page goes on showing the last good data while
			// the header reports the failure; the body shows the retry hint only if nothing has
			// loaded yet.
			_loadFailed = true;
		}
		else
		{
			_loadFailed = false;
			_loadedAt = DateTime.Now;
			// Keep the server list of the list summary.
			details.Event.Servers = _summary.Servers;
			_summary = details.Event;
			_details = details;
		}

		ApplyHeader();
		Render();
		// Started after each applied load only while visible, so the next refresh comes one
		// interval later.
		if (IsVisible)
			_refreshTimer.Start();
	}

	private void ApplyHeader()
	{
		if (_summary == null)
			return;
		// Every header text is rebuilt here, so changing the locale or loading new data only needs
		// this call.
		BackText.Text = L("‹ Все события", "‹ All events", "‹ 全部活动");
		NewsLink.Text = L("Описание события ›", "Event details ›", "活动详情 ›");
		// Hidden when the event has no news link.
		NewsLink.Visibility = string.IsNullOrWhiteSpace(_summary.NewsUrl) ? Visibility.Collapsed : Visibility.Visible;
		PortalLink.Text = L("На портале ›", "On the portal ›", "在门户查看 ›");
		PortalLink.Visibility = PortalEventUrl() == null ? Visibility.Collapsed : Visibility.Visible;
		var active = _summary.Status == "active";
		TitleText.Text = _summary.Title.Get(_locale);
		// The whole tag, project title included, is upper-cased with invariant rules.
		TagText.Text = $"{_projectTitle} · {(active ? L("ИДЁТ", "ONGOING", "进行中") : L("ЗАВЕРШЕНО", "FINISHED", "已结束"))}".ToUpperInvariant();
		TagBorder.Background = BrushFrom(active ? ActiveTagColor : FinishedTagColor);
		DatesText.Text = DatesLine(_summary);
		// Three states: the failure text takes precedence even when older details are still shown;
		// blank before the first successful load; otherwise the local clock time of the last
		// successful load, e.g. "Updated at 14:05".
		UpdatedText.Text = _loadFailed
			? L("Нет связи с сервером событий", "Events server unavailable", "无法连接活动服务器")
			: _details == null
				? ""
				: L("Обновлено в ", "Updated at ", "更新于 ") + _loadedAt.ToString("HH:mm");
		// Runs on every header apply; a cached URL sets the image synchronously, others are
		// downloaded in the background.
		_ = LoadBannerAsync(_summary.Banner);
	}

	// The period line in Moscow time: "22.06 12:12 — 15.07 22:59".
	internal static string FormatPeriod(EventSummary e) =>
		$"{EventsClient.ToMoscow(e.StartsAt):dd.MM HH:mm} — {EventsClient.ToMoscow(e.EndsAt):dd.MM HH:mm}";

	private string DatesLine(EventSummary e)
	{
		var line = FormatPeriod(e) + L(" (МСК)", " (MSK)", "（莫斯科时间）");
		// Only active events get the countdown, e.g. "22.06 12:12 — 15.07 22:59 (MSK) · ends in 3d
		// 4h".
		return e.Status == "active" ? line + " · " + L("до конца ", "ends in ", "剩余 ") + TimeLeft(e.EndsAt, _locale) : line;
	}

	// The remaining time relative to now ("3d 4h", "4h 12m", "12m").
	internal static string TimeLeft(long endsAt, string locale)
	{
		// A past end time is clamped to zero, so a finished countdown reads "0m" rather than
		// negative values.
		var left = DateTimeOffset.FromUnixTimeSeconds(endsAt) - DateTimeOffset.UtcNow;
		if (left < TimeSpan.Zero)
			left = TimeSpan.Zero;
		// Days come from the truncated total, while Hours and Minutes are the leftover components.
		// Example: 3 days 4 h 30 m gives days 3, hours 4, shown as "3d 4h" with minutes dropped; 4
		// h 12 m gives "4h 12m"; 45 seconds gives "0m".
		var days = (int)left.TotalDays;
		var hours = left.Hours;
		var minutes = left.Minutes;
		if (days <= 0)
			return hours <= 0
				? HubText.Pick(locale, $"{minutes} мин", $"{minutes}m", $"{minutes}分")
				: HubText.Pick(locale, $"{hours} ч {minutes} мин", $"{hours}h {minutes}m", $"{hours}小时{minutes}分");
		return HubText.Pick(locale, $"{days} д {hours} ч", $"{days}d {hours}h", $"{days}天{hours}小时");
	}

	private async Task LoadBannerAsync(string? url)
	{
		if (string.IsNullOrWhiteSpace(url))
		{
			// An event without a banner clears the image, so the previous event's banner does not
			// linger.
			BannerImage.Source = null;
			return;
		}

		if (_bannerCache.TryGetValue(url, out var cached))
		{
			BannerImage.Source = cached;
			return;
		}

		try
		{
			// Any download or decoding exception ends the method in the catch below, which clears
			// BannerImage if this page still shows the event with that banner.
			var bytes = await _http.GetByteArrayAsync(url);
			using var stream = new MemoryStream(bytes);
			var image = new BitmapImage();
			image.BeginInit();
			// OnLoad decodes the whole image during EndInit, so the stream can be disposed when
			// the using scope ends.
			image.CacheOption = BitmapCacheOption.OnLoad;
			image.StreamSource = stream;
			image.EndInit();
			// Freezing makes the bitmap immutable, so one cached instance can be shown by several
			// pages.
			image.Freeze();
			_bannerCache[url] = image;
			// The user may have opened another event during the download; the image is then only
			// cached, and this page keeps the banner it shows now.
			if (_summary?.Banner == url)
				BannerImage.Source = image;
		}
		catch
		{
			if (_summary?.Banner == url)
				BannerImage.Source = null;
		}
	}

	private void Render()
	{
		// The body is always rebuilt from scratch; clearing drops the old elements together with
		// their event handlers.
		BodyPanel.Children.Clear();
		if (_details == null)
		{
			BodyPanel.Children.Add(Hint(_loadFailed
				? L("Не удалось загрузить событие. Попробуем ещё раз через минуту.", "Could not load the event. Retrying in a minute.", "无法加载活动，一分钟后重试。")
				: L("Загрузка…", "Loading…", "加载中…")));
			return;
		}

		if (_tab == TopsTab)
			RenderTops();
		else
			RenderOverview();
	}

	private void RenderOverview()
	{
		var details = _details!;
		// When the server did not authenticate the request, _signedIn picks the text: with a token
		// the account has no character on the event's server, without one the user must sign in.
		if (!details.Authenticated)
			BodyPanel.Children.Add(Notice(_signedIn
				? L("Ваш прогресс появится здесь, когда у аккаунта будет персонаж на сервере события.", "Your progress will appear here once your account has a character on the event's server.", "当您的账号在活动服务器上拥有角色后，这里会显示您的进度。")
				: L("Войдите в аккаунт Dalratro Hub (кнопка «Войти» вверху), чтобы видеть свой прогресс и награды.", "Sign in to your Dalratro Hub account (the \"Sign in\" button above) to see your progress and rewards.", "登录 Dalratro Hub 账号（右上角“登录”）即可查看您的进度和奖励。")));

		foreach (var goal in details.Goals)
			BodyPanel.Children.Add(GoalCard(goal));
		// The closing inventory hint is added even when there are no goals.
		if (details.Goals.Count == 0)
			BodyPanel.Children.Add(Hint(L("У события пока нет целей.", "This event has no goals yet.", "该活动暂无目标。")));

		BodyPanel.Children.Add(Hint(L("Награды за цели появляются во вкладке «Инвентарь» — оттуда их забирают в игру (вкладка «Забрать приз»).", "Goal rewards appear in the Inventory tab — claim them from there to the game (\"Claim prize\" tab).", "目标奖励会出现在“背包”页签中，从那里领取到游戏（“领取奖品”页签）。")));
	}

	private UIElement GoalCard(EventGoal goal)
	{
		var grid = new Grid();
		// Three columns: the text (star), a fixed 24-unit gap, and the progress column of
		// ProgressWidth.
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ProgressWidth) });

		var body = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
		body.Children.Add(Text(goal.Title.Get(_locale), 12.5, Brand("BrandOutlineBrush"), bold: true));
		var prizes = PrizesLine(goal);
		if (prizes != "")
			body.Children.Add(Text(prizes, 10, Brand("TextSecondaryBrush"), top: 4));
		// Example: RepeatEvery 1000 and RepeatMax 5 give "A reward for every 1 000, up to 5
		// times"; without RepeatMax the limit part is left out.
		if (goal.RepeatEvery is int step)
			body.Children.Add(Text(
				L("Награда за каждые " + Num(step), "A reward for every " + Num(step), "每 " + Num(step) + " 次获得一次奖励") +
				(goal.RepeatMax is int max ? L($", до {max} раз", $", up to {max} times", $"，最多 {max} 次") : ""),
				10, Brand("TextSecondaryBrush"), top: 2));
		grid.Children.Add(body);

		var progressPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
		Grid.SetColumn(progressPanel, 2);
		// A locked goal shows only the lock text, whatever its kind.
		if (goal.My?.Locked == true)
			progressPanel.Children.Add(Text(L("Откроется после предыдущей цели", "Opens after the previous goal", "完成上一个目标后开启"), 11, Brand("TextSecondaryBrush"), alignRight: true));
		else if (goal.Kind == "top")
			FillTopStatus(progressPanel, goal);
		else if (goal.Kind == "server")
			FillServerProgress(progressPanel, goal);
		else
			FillProgress(progressPanel, goal);
		grid.Children.Add(progressPanel);

		return Card(grid);
	}

	// A "server" goal: each server's total with a bar, then my own contribution
	// (only when my progress is known).
	private void FillServerProgress(StackPanel panel, EventGoal goal)
	{
		// Max(1, …) keeps the division below nonzero. Example: Total 750 with Target 500 shows
		// "750 / 500" and a full bar, since the fraction is capped at 1; a null ServerTotals adds
		// no rows.
		var target = Math.Max(1, goal.Target);
		foreach (var t in goal.ServerTotals ?? new())
		{
			panel.Children.Add(Text(L("Счёт сервера: ", "Server total: ", "服务器总计：") + Num(t.Total) + " / " + Num(target), 12,
				t.Reached ? Brand("BrandLimeBrush") : Brand("BrandOutlineBrush"), bold: true, alignRight: true));
			panel.Children.Add(ProgressBar(Math.Min(1, (double)t.Total / target)));
		}

		var my = goal.My;
		if (my == null)
			return;
		// Without a minimum any contribution of at least 1 counts, e.g. a value of 0 is shown grey
		// and a value of 1 in lime.
		var min = goal.MinContribution ?? 1;
		panel.Children.Add(Text(L("Мой вклад: " + Num(my.Value) + ", нужно от " + Num(min), $"My contribution: {Num(my.Value)}, at least {Num(min)} needed", "我的贡献：" + Num(my.Value) + "，至少需要 " + Num(min)), 10,
			my.Value >= min ? Brand("BrandLimeBrush") : Brand("TextSecondaryBrush"), top: 4, alignRight: true));
		if (my.Completed)
			panel.Children.Add(Text(L("✓ Выполнено", "✓ Completed", "✓ 已完成"), 10.5, Brand("BrandLimeBrush"), bold: true, top: 4, alignRight: true));
		AddRewardStatus(panel, my);
	}

	private void FillProgress(StackPanel panel, EventGoal goal)
	{
		var my = goal.My;
		if (goal.Kind == "bool")
		{
			// A yes/no goal has no number to show, so without progress data nothing is drawn.
			if (my == null)
				return;
			panel.Children.Add(Text(my.Completed ? L("✓ Выполнено", "✓ Completed", "✓ 已完成") : L("Не выполнено", "Not completed yet", "未完成"),
				12, my.Completed ? Brand("BrandLimeBrush") : Brand("TextSecondaryBrush"), bold: my.Completed, alignRight: true));
			AddRewardStatus(panel, my);
			return;
		}

		var value = my?.Value ?? 0;
		long displayTarget, displayValue;
		string? stepLine = null;
		// Repeatable goals show the progress inside the current step and the completed count.
		if (goal.RepeatEvery is int every && every > 0)
		{
			// Example: every 100, value 350, no Steps from the server: repeats 3, shown "50 / 100"
			// and "Completed: 3". With RepeatMax 3 the goal is capped: the bar is full at "100 /
			// 100" and the line reads "Completed: 3 of 3". A server Steps value takes the place of
			// the computed count.
			var repeats = my?.Steps ?? value / every;
			var capped = goal.RepeatMax is int max && repeats >= max;
			displayTarget = every;
			displayValue = capped ? every : value - repeats * every;
			var doneRepeats = goal.RepeatMax is int m ? Math.Min(repeats, m) : repeats;
			stepLine = L("Выполнено раз: ", "Completed: ", "已完成次数：") + doneRepeats +
				(goal.RepeatMax is int m2 ? L($" из {m2}", $" of {m2}", $" / {m2}") : "");
		}
		else
		{
			// Non-repeatable goals clamp the value to the target, e.g. 1500 of 1000 shows "1 000 /
			// 1 000".
			displayTarget = Math.Max(1, goal.Target);
			displayValue = Math.Min(value, displayTarget);
		}

		if (my == null)
		{
			// With no progress data (signed out or no character) only the target is shown, with no
			// bar.
			panel.Children.Add(Text(L("Цель: ", "Goal: ", "目标：") + Num(displayTarget), 12, Brand("BrandOutlineBrush"), bold: true, alignRight: true));
			return;
		}

		// Repeatable goals go lime when the shown step is full; with a computed count the
		// remainder stays below the step, so that happens only once capped. Other goals follow the
		// server's Completed flag.
		var achieved = stepLine == null ? my.Completed : displayValue >= displayTarget;
		panel.Children.Add(Text($"{Num(displayValue)} / {Num(displayTarget)}", 12,
			achieved ? Brand("BrandLimeBrush") : Brand("BrandOutlineBrush"), bold: true, alignRight: true));
		panel.Children.Add(ProgressBar(displayTarget == 0 ? 0 : (double)displayValue / displayTarget));
		if (stepLine != null)
			panel.Children.Add(Text(stepLine, 10, my.Steps > 0 ? Brand("BrandLimeBrush") : Brand("TextSecondaryBrush"), top: 4, alignRight: true));
		else if (my.Completed)
			panel.Children.Add(Text(L("✓ Выполнено", "✓ Completed", "✓ 已完成"), 10.5, Brand("BrandLimeBrush"), bold: true, top: 4, alignRight: true));
		AddRewardStatus(panel, my);
	}

	private void FillTopStatus(StackPanel panel, EventGoal goal)
	{
		// The goal's ranking, preferring the one where I am placed.
		var top = _details!.Tops.FirstOrDefault(t => t.GoalId == goal.Id && t.My != null) ?? _details.Tops.FirstOrDefault(t => t.GoalId == goal.Id);
		if (goal.My != null)
		{
			var place = top?.My != null ? L($"Моё место: {top.My.Place}", $"My place: {top.My.Place}", $"我的排名：{top.My.Place}") : L("Вас пока нет в рейтинге", "You are not ranked yet", "您尚未上榜");
			// The goal's Target is compared with the place, so it acts as the last qualifying
			// place, e.g. place 3 with Target 10 shows in lime.
			var qualified = top?.My is { } p && p.Place <= goal.Target;
			panel.Children.Add(Text(place, 12, qualified ? Brand("BrandLimeBrush") : Brand("BrandOutlineBrush"), bold: true, alignRight: true));
			if (top?.My is { } mine)
				panel.Children.Add(Text(L("Результат: ", "Score: ", "成绩：") + Num(mine.Value), 10, Brand("TextSecondaryBrush"), top: 2, alignRight: true));
			AddRewardStatus(panel, goal.My);
		}

		// A link into the Tops tab.
		var link = Text(L("Смотреть топ ›", "View ranking ›", "查看排行榜 ›"), 10.5, Brand("BrandOutlineBrush"), top: 6, alignRight: true);
		link.Cursor = Cursors.Hand;
		link.MouseEnter += (_, _) => link.Foreground = Brand("BrandLimeBrush");
		link.MouseLeave += (_, _) => link.Foreground = Brand("BrandOutlineBrush");
		// Goes through SelectTab rather than setting _tab, so the tab strip's selection follows.
		link.MouseLeftButtonUp += (_, _) => SelectTab(TopsTab);
		panel.Children.Add(link);
	}

	private void AddRewardStatus(StackPanel panel, EventGoalProgress my)
	{
		if (my.Rewards.Count == 0)
			return;
		// Every status other than "sent" counts as pending. Example: three rewards, two sent, show
		// "Rewards sent: 2 to the game" and "Reward is in your Inventory"; the "(n)" suffix
		// appears only for two or more pending.
		var sent = my.Rewards.Count(r => r.Status == "sent");
		var pending = my.Rewards.Count - sent;
		if (sent > 0)
			panel.Children.Add(Text((my.Rewards.Count > 1 ? L($"Наград отправлено: {sent}", $"Rewards sent: {sent}", $"已发放奖励：{sent}") : L("Награда отправлена", "Reward sent", "奖励已发放")) + L(" в игру", " to the game", "到游戏"), 10, Brand("BrandLimeBrush"), top: 2, alignRight: true));
		if (pending > 0)
			panel.Children.Add(Text(L("Награда в «Инвентаре»", "Reward is in your Inventory", "奖励在“背包”中") + (pending > 1 ? $" ({pending})" : ""), 10, Brand("BrandLimeBrush"), top: 2, alignRight: true));
	}

	// One card per ranking: prizes, place minimums and a Place / Player / Score table.
	private void RenderTops()
	{
		var details = _details!;
		// Server names are added to ranking titles only when the rankings span more than one
		// distinct server.
		var multiServer = details.Tops.Select(t => t.Server).Distinct().Count() > 1;
		foreach (var top in details.Tops)
		{
			// The goal may be missing, in which case the card has no prize line.
			var goal = details.Goals.FirstOrDefault(g => g.Id == top.GoalId);
			var panel = new StackPanel();
			panel.Children.Add(Text(top.Title.Get(_locale) + (multiServer ? " · " + top.Server : ""), 12.5, Brand("BrandOutlineBrush"), bold: true));
			if (goal?.Prizes is { Count: > 0 } prizes)
				panel.Children.Add(Text(PrizesLine(goal), 10, Brand("TextSecondaryBrush"), top: 4));
			// Per-place thresholds (PlaceMins): prize places with their minimum.
			var mins = top.PlaceMins.Count > 0;
			// Example: a range from 1 to 3 with minimum 500 reads "1–3 — from 500"; a single place
			// prints one number.
			if (mins)
				panel.Children.Add(Text(
					L("Минимум для призовых мест: ", "Minimum for prize places: ", "获奖名次最低要求：") + string.Join("; ", top.PlaceMins.Select(m =>
						(m.PlaceFrom == m.PlaceTo ? $"{m.PlaceFrom}" : $"{m.PlaceFrom}–{m.PlaceTo}") + " — " + L("от ", "from ", "至少") + Num(m.Min))),
					10, Brand("TextSecondaryBrush"), top: 4));

			// The ranking as a column table, with a prize column when places have minimums.
			var rows = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
			rows.Children.Add(TopRow(L("Место", "Place", "排名"), L("Игрок", "Player", "玩家"), L("Результат", "Score", "成绩"), header: true, prizeCol: mins ? L("Приз", "Prize", "奖励") : null));
			// With place minimums, a row is highlighted only if the server gave it a PrizePlace;
			// without them, every place up to PrizePlaces is highlighted.
			foreach (var p in top.Places)
				rows.Children.Add(TopRow(p.Place.ToString(), p.Name, Num(p.Value), prize: mins ? p.PrizePlace != null : p.Place <= top.PrizePlaces,
					mine: top.My?.Place == p.Place, prizeCol: PrizeFor(p, mins)));
			if (top.Places.Count == 0)
				rows.Children.Add(Text(L("Пока в рейтинге никого нет.", "Nobody is ranked yet.", "暂无人上榜。"), 10.5, Brand("TextSecondaryBrush"), top: 6));
			// My place below the shown rows (when it is outside the shown top).
			if (top.My is { } my && my.Place > top.Places.Count)
			{
				// Example: with ten rows shown and my place 14, an ellipsis and a "You" row
				// follow; a place inside the shown rows is tinted in the loop above instead.
				rows.Children.Add(Text("…", 10.5, Brand("TextSecondaryBrush"), top: 2));
				rows.Children.Add(TopRow(my.Place.ToString(), L("Вы", "You", "您"), Num(my.Value), mine: true, prize: mins ? my.PrizePlace != null : my.Place <= top.PrizePlaces, prizeCol: PrizeFor(my, mins)));
			}

			panel.Children.Add(rows);
			BodyPanel.Children.Add(Card(panel));
		}

		if (details.Tops.Count == 0)
			BodyPanel.Children.Add(Hint(L("В этом событии нет рейтингов.", "This event has no rankings.", "该活动没有排行榜。")));
	}

	// The Prize column of a ranking row; null when the ranking has no place minimums.
	private string? PrizeFor(EventTopPlace p, bool mins) =>
		!mins ? null : p.PrizePlace is { } pp ? L($"за {pp} место", $"for place {pp}", $"第{pp}名奖励") : "—";

	// A ranking row: place / player / score columns. header renders the column captions;
	// prize highlights the place, mine tints the row; prizeCol adds the prize column.
	private UIElement TopRow(string place, string name, string value, bool header = false, bool prize = false, bool mine = false, string? prizeCol = null)
	{
		var grid = new Grid { Margin = new Thickness(0, 0, 0, 2) };
		// Column widths: 70 for the place, star for the name, 120 for the optional prize, 140 for
		// the score, which moves to column 3 when the prize column exists.
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		if (prizeCol != null)
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
		var brush = header ? Brand("TextSecondaryBrush") : Brand("BrandOutlineBrush");
		var size = header ? 9.5 : 11;
		var placeCell = Text(place, size, prize && !header ? Brand("BrandLimeBrush") : brush, bold: prize && !header);
		var nameCell = Text(name, size, brush, bold: mine);
		var valueCell = Text(value, size, brush, alignRight: true);
		Grid.SetColumn(nameCell, 1);
		Grid.SetColumn(valueCell, prizeCol != null ? 3 : 2);
		grid.Children.Add(placeCell);
		grid.Children.Add(nameCell);
		grid.Children.Add(valueCell);
		if (prizeCol != null)
		{
			// Header captions keep the header size and colour; data cells use size 10, lime for
			// prize rows and grey for the rest.
			var prizeCell = Text(prizeCol, header ? size : 10, header ? brush : prize ? Brand("BrandLimeBrush") : Brand("TextSecondaryBrush"));
			Grid.SetColumn(prizeCell, 2);
			grid.Children.Add(prizeCell);
		}

		return new Border
		{
			Child = grid,
			Padding = new Thickness(8, 4, 8, 4),
			CornerRadius = new CornerRadius(3),
			Background = mine
				? new SolidColorBrush(Color.FromArgb(0x30, 0xBC, 0xFA, 0x06))
				: Brushes.Transparent
		};
	}

	private void SelectTab(string? tab)
	{
		_tab = tab;
		// Unlike the user-click handler, this also updates the strip, since the switch did not
		// come from the strip.
		TabStrip.SetItems(GetTabs(), tab);
		Render();
		BodyScroll.ScrollToTop();
	}

	private string PrizesLine(EventGoal goal)
	{
		// Goals without prizes return an empty string, which callers test to skip the line.
		if (goal.Prizes.Count == 0)
			return "";
		// Ranking goals list their prizes per place range.
		if (goal.Kind == "top")
			return L("Призы: ", "Prizes: ", "奖品：") + string.Join("; ", goal.Prizes.Select(p => PlacesText(p) + " — " + PrizeText(p)));
		return L("Награда: ", "Reward: ", "奖励：") + string.Join(", ", goal.Prizes.Select(PrizeText));
	}

	private string PrizeText(EventPrize p)
	{
		// A non-blank Label always wins; unknown kinds fall back to the raw Kind text.
		var name = !string.IsNullOrWhiteSpace(p.Label) ? p.Label : p.Kind switch
		{
			"gold" => L("Золото", "Gold", "金币"),
			"coupons" => L("Купоны", "Coupons", "优惠券"),
			"exp" => L("Опыт", "Experience", "经验"),
			"stone" => L("Камни", "Stones", "灵石"),
			"silver" => L("Серебро", "Silver", "银币"),
			"pgold" => L("Золото портала", "Portal gold", "门户金币"),
			_ => p.Kind
		};
		// Items read "Name ×5" without digit grouping; every other kind reads "Name: 1 000".
		return p.Kind == "item" ? $"{name} ×{p.Count}" : $"{name}: {Num(p.Count)}";
	}

	private string PlacesText(EventPrize p)
	{
		// A missing PlaceFrom means place 1 and a missing PlaceTo means a single place, e.g. from
		// 4 with no end gives "place 4".
		var from = p.PlaceFrom ?? 1;
		var to = p.PlaceTo ?? from;
		return from == to ? L($"{from} место", $"place {from}", $"第{from}名") : L($"{from}–{to} места", $"places {from}–{to}", $"第{from}–{to}名");
	}

	/// <summary>
	/// Digits are always grouped with ru-RU rules, whatever the UI locale, e.g. 1234567 becomes "1
	/// 234 567".
	/// </summary>
	private static string Num(long value) => value.ToString("N0", CultureInfo.GetCultureInfo("ru-RU"));

	// --- primitives ---

	private Brush Brand(string key) => (Brush)FindResource(key);

	/// <summary>
	/// Parses the hex string and returns a new brush on every call.
	/// </summary>
	private static Brush BrushFrom(string hex) =>
		new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

	/// <summary>
	/// Every body text block is built here, so font family, wrapping and alignment are the same
	/// throughout the page.
	/// </summary>
	private TextBlock Text(string text, double size, Brush foreground, bool bold = false, double top = 0, bool alignRight = false) => new()
	{
		Text = text,
		FontSize = size,
		Foreground = foreground,
		FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
		FontFamily = (FontFamily)FindResource("UiFontFamily"),
		TextWrapping = TextWrapping.Wrap,
		TextAlignment = alignRight ? TextAlignment.Right : TextAlignment.Left,
		Margin = new Thickness(0, top, 0, 0)
	};

	/// <summary>
	/// All goal and ranking cards share this frame; the bottom margin of 8 spaces consecutive cards
	/// apart.
	/// </summary>
	private Border Card(UIElement child) => new()
	{
		Child = child,
		Background = Brand("DarkOverlay75Brush"),
		CornerRadius = new CornerRadius(3),
		Padding = new Thickness(16, 12, 16, 12),
		Margin = new Thickness(0, 0, 0, 8)
	};

	private Border Notice(string text) => new()
	{
		Child = Text(text, 11, Brand("BrandOutlineBrush")),
		Background = Brand("BrandFillBrush"),
		BorderBrush = Brand("BrandLimeBrush"),
		BorderThickness = new Thickness(1),
		CornerRadius = new CornerRadius(3),
		Padding = new Thickness(14, 10, 14, 10),
		Margin = new Thickness(0, 0, 0, 8)
	};

	private TextBlock Hint(string text)
	{
		var t = Text(text, 10.5, Brand("TextSecondaryBrush"), top: 4);
		// Replaces the margin set by Text, so hints are indented 8 on both sides.
		t.Margin = new Thickness(8, 4, 8, 8);
		return t;
	}

	private UIElement ProgressBar(double fraction)
	{
		// Out-of-range fractions are clamped, e.g. 1.4 draws a full bar; 0.25 draws a 55-wide
		// fill.
		fraction = Math.Clamp(fraction, 0, 1);
		var track = new Grid { Height = 6, Width = ProgressWidth, Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
		// Track and fill share one grid cell, so the left-aligned fill is drawn over the faint
		// full-width track.
		track.Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF)), CornerRadius = new CornerRadius(3) });
		track.Children.Add(new Border { Background = Brand("BrandLimeBrush"), CornerRadius = new CornerRadius(3), Width = ProgressWidth * fraction, HorizontalAlignment = System.Windows.HorizontalAlignment.Left });
		return track;
	}

	private void BackLink_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => BackRequested?.Invoke();
	private void PortalLink_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
	{
		// The address is rebuilt at click time from the current provider and summary; null means
		// no link and nothing opens.
		var url = PortalEventUrl();
		if (url != null)
			Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
	}

	private void NewsLink_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
	{
		// Only absolute http or https addresses are opened, through the shell's default handler;
		// anything else is ignored without a message.
		if (_summary != null && !string.IsNullOrWhiteSpace(_summary.NewsUrl) && IsWebUrl(_summary.NewsUrl, out var uri))
			Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
	}

	/// <summary>
	/// The value is trimmed before parsing; relative addresses and other schemes such as "file:"
	/// fail the check.
	/// </summary>
	private static bool IsWebUrl(string value, out Uri uri) =>
		Uri.TryCreate(value.Trim(), UriKind.Absolute, out uri!)
		&& (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
}
