/*
 * Builds the whole profile page in code and rebuilds it from scratch whenever its state changes,
 * putting the new tree into a single scroll viewer. Callers push state in through SetData,
 * SetLocale, ShowOwn and ShowOther, and each of these calls Render. Render then chooses one of
 * four pages: the signed-out placeholder, another player's profile, the fully hidden preview, or
 * my own profile (which may be shown as the "as others see it" preview). Button presses never
 * change data here; they raise events for the host, which answers with new data. KeepScroll and
 * ScrollToTop share _keepOffset, so a refresh keeps the scroll position while deliberate jumps
 * still land at the top.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Hub.Wpf.Views;

/// <summary>The player profile page.</summary>
internal sealed class ProfileView : UserControl
{
    /// <summary>
    /// Shared by Card and the stats cells, so every block has the same panel fill and outline.
    /// </summary>
    private static readonly Brush Panel = DesktopUi.Brush("#E614171C");
    private static readonly Brush Line = DesktopUi.Brush("#14FFFFFF");
    private static readonly Brush Muted = DesktopUi.Brush("#8F949D");
    private static readonly Brush Soft = DesktopUi.Brush("#DFE3EA");
    private static readonly Color Lime = Color.FromRgb(188, 250, 6);

    /// <summary>
    /// The one permanent child of the control: Render replaces its Content. Horizontal scrolling is
    /// disabled so the page is measured to the viewer's width and the centred MaxWidth columns and
    /// wrapping text fit it.
    /// </summary>
    private readonly ScrollViewer _scroll = new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
    };

    /// <summary>
    /// Holds my own profile data. RenderOther swaps in the other player's data while it builds and
    /// puts this back in a finally block.
    /// </summary>
    private ProfileData _data = new();
    /// <summary>
    /// Read by L, RewardsText, LastLaunchText and the playtime formatting. It holds "ru" until
    /// SetLocale is called.
    /// </summary>
    private string _locale = "ru";

    /// <summary>Raised when the visitor presses "Sign in" in the signed-out placeholder.</summary>
    internal event Action? LoginRequested;

    /// <summary>Raised with a game key when its card is clicked.</summary>
    internal event Action<string>? GameSelected;

    /// <summary>Raised when "Top up" is pressed in the wallet.</summary>
    internal event Action? TopUpRequested;

    /// <summary>Raised when the account link is followed.</summary>
    internal event Action? SiteRequested;

    /// <summary>Raised when privacy settings are opened.</summary>
    internal event Action? PrivacyRequested;

    /// <summary>Raised when the player presses "To games" in the empty recent activity block.</summary>
    internal event Action? HomeRequested;

    /// <summary>Raised when the inventory is opened.</summary>
    internal event Action? InventoryRequested;

    /// <summary>Raised when the profile background changes.</summary>
    internal event Action? SettingsChanged;

    /// <summary>Raised when the visitor asks to show their public site profile.</summary>
    internal event Action? SiteProfileRequested;

    /// <summary>Raised when the player presses "ALL FRIENDS" on the profile strip.</summary>
    internal event Action? FriendsRequested;

    /// <summary>Raised when a friend's card is clicked, with their public id.</summary>
    internal event Action<string>? PlayerRequested;

    /// <summary>Raised when the visitor sends a friend request or accepts one.</summary>
    internal event Action<string>? FriendAddRequested;

    /// <summary>Raised when a friendship is removed or a request cancelled or declined.</summary>
    internal event Action<string>? FriendRemoveRequested;

    /// <summary>Localised title of the game a presence line points at; falls back to the raw key.</summary>
    internal Func<string, string> GameTitleOf { get; set; } = key => key;

    /// <summary>
    /// The first step of the two-step friend removal. When true, the friend row shows the question
    /// with Remove and No instead of the normal pair. ShowOther clears it, so a confirmation never
    /// carries over to a new load.
    /// </summary>
    private bool _confirmRemove;

    /// <summary>
    /// Where the scroll position must stay when a new version of the profile arrives.
    /// Without it data changes snap the page to the top under the visitor's hand.
    /// </summary>
    private double? _keepOffset;
    /// <summary>
    /// True while my own profile is shown as other players would see it. Render then hides the
    /// balance, wallet and friends, and applies my privacy settings.
    /// </summary>
    private bool _preview;

    // Another player's profile: their own avatar, name, banner, games and playtime,
    // respecting their privacy.
    private OtherProfileData? _other;
    /// <summary>
    /// Set only when another player could not be shown: it is non-null exactly when _other is null
    /// in that mode. ShowOther stores "" for a missing message so that ShowsOther still stays true.
    /// </summary>
    private string? _otherMessage;

    /// <summary>
    /// Renders at once, so the control has content even before any data or locale arrives.
    /// </summary>
    public ProfileView()
    {
        Content = _scroll;
        Render();
    }

    /// <summary>Switches the profile language; takes effect on the next render.</summary>
    internal void SetLocale(string locale)
    {
        // The page is rebuilt so that every label is picked again for the new locale.
        _locale = locale;
        Render();
    }

    /// <summary>Fills the page with the profile data. Called on the UI thread.</summary>
    internal void SetData(ProfileData data)
    {
        // Replaces the data wholesale and rebuilds. KeepScroll inside Render holds the current
        // offset, so a refreshed profile does not jump.
        _data = data;
        Render();
    }

    /// <summary>True while a profile other than my own is shown — loaded by
    /// link or opened from a friend's card of my profile.</summary>
    internal bool ShowsOther => _other != null || _otherMessage != null;

    /// <summary>Back to my own profile.</summary>
    internal void ShowOwn()
    {
        // Re-renders only when leaving the preview or another player's profile. The scroll to the
        // top happens on every call, so pressing the profile entry again also returns to the top.
        if (_preview || ShowsOther)
        {
            _preview = false;
            _other = null;
            _otherMessage = null;
            Render();
        }
        ScrollToTop();
    }

    /// <summary>Shows another player's data. The page scrolls to its top only when
    /// the shown player changes.</summary>
    internal void ShowOther(OtherProfileData? data, string? message)
    {
        // This is false only when the same player is shown again. For example, a refresh of public
        // id X while X is shown keeps the scroll position. A different id, no previous player, or
        // null data (a message) all count as a change.
        var changed = !(data != null && _other?.PublicId == data.PublicId);
        _preview = false;
        _other = data;
        // The empty string keeps ShowsOther true when both data and message are null, so the page
        // stays in other-player mode with a blank message card.
        _otherMessage = data != null ? null : message ?? "";
        _confirmRemove = false;
        Render();
        // Render first stores the current offset through KeepScroll. ScrollToTop then clears it,
        // so the deferred restore finds nothing and the top is kept.
        if (changed) ScrollToTop();
    }

    /// <summary>The one scroll path: the saved offset is dropped first, so that the
    /// restore "must stay" can't undo the scroll to the top.</summary>
    private void ScrollToTop()
    {
        _keepOffset = null;
        _scroll.ScrollToTop();
    }

    /// <summary>
    /// Picks one of the three strings for the current locale through HubText.Pick. Every visible
    /// label goes through here, so a new locale needs only a re-render.
    /// </summary>
    private string L(string ru, string en, string zh) => HubText.Pick(_locale, ru, en, zh);

    private void Render()
    {
        // The checks run in priority order: signed out beats everything, and another player's
        // profile beats my own preview. So ShowOther while signed out still shows the sign-in
        // placeholder.
        if (!_data.SignedIn)
        {
            _scroll.Content = SignedOut();
            return;
        }

        // Another player's profile takes over the page: own privacy setting doesn't apply to it.
        if (ShowsOther)
        {
            // RenderOther sets the scroll content itself, and my privacy settings are never read
            // on that path.
            RenderOther();
            return;
        }

        // Read on every render, so a change made in the privacy settings shows up on the next
        // render without extra wiring.
        var privacy = HubLocalSettings.LoadProfilePrivacy();

        // "My profile hidden" setting — a preview of how other players see my profile: avatar,
        // name and a hidden-stats stub.
        if (_preview && privacy.Who == "me")
        {
            _scroll.Content = Page(HiddenPreview());
            return;
        }

        // own is false both for the preview and for another player. The shared blocks branch on it
        // to drop the balance, the wallet, click handlers and the empty-state buttons.
        var own = !_preview;
        var page = new StackPanel();
        if (_preview) page.Children.Add(PreviewStrip());

        page.Children.Add(Header(own));
        var content = new StackPanel { MaxWidth = 1440, Margin = new Thickness(40, 0, 40, 64) };
        content.Children.Add(Stats(own, privacy));

        // A fluid left column for activity, showcase and achievements, a 24-unit gap, and a fixed
        // 400-unit right column. The right column is placed in grid column 2, so column 1 stays
        // empty as the gap.
        var columns = new Grid { Margin = new Thickness(0, 24, 0, 0) };
        columns.ColumnDefinitions.Add(new ColumnDefinition());
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(400) });

        var left = new StackPanel();
        left.Children.Add(Recent(own, privacy));
        left.Children.Add(Showcase(own));
        left.Children.Add(Achievements());

        var right = new StackPanel();
        // In the preview, characters show only if my privacy allows them. The wallet and friends
        // are never part of what others see.
        if (own || privacy.Characters) right.Children.Add(Characters());
        if (own) right.Children.Add(Wallet());
        if (own) right.Children.Add(Friends());

        columns.Children.Add(left);
        Grid.SetColumn(right, 2);
        columns.Children.Add(right);
        content.Children.Add(columns);
        page.Children.Add(content);
        // Must run before Content is replaced: it reads the offset of the old tree, which the new
        // tree would reset.
        KeepScroll();
        _scroll.Content = page;
    }

    // A new version of the profile must not throw the page to the top.
    private void KeepScroll()
    {
        // At the top there is nothing to keep, and no restore is scheduled.
        if (_scroll.VerticalOffset <= 0) return;
        // Only the first render of a burst schedules a restore. Later renders in the same burst
        // just update the offset, and the single callback then applies the latest one.
        var defer = _keepOffset == null;
        _keepOffset = _scroll.VerticalOffset;
        if (!defer) return;
        // The offset returns after the layout: restoring it now would lose to the scroll viewer
        // reacting to the new content.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            // The offset is cleared after use, so the next render starts a fresh burst. If
            // ScrollToTop cleared it meanwhile, nothing is restored.
            if (_keepOffset is { } offset) _scroll.ScrollToVerticalOffset(offset);
            _keepOffset = null;
        });
    }

    private static UIElement Page(UIElement content)
    {
        var page = new StackPanel();
        page.Children.Add(content);
        return page;
    }

    private UIElement Header(bool own)
    {
        // For my own profile the banner comes from the saved choice or the latest game. For
        // another player it is their banner key, then their first game. With no games it is null,
        // and a plain radial gradient is drawn instead.
        var banner = _other == null
            ? BannerKey()
            // Someone else's profile: their own banner if it set one, otherwise their first game.
            : _other.BannerKey ?? _other.Games.FirstOrDefault()?.Key;
        // The children of one Grid cell stack in order: the image or gradient first, then two dark
        // overlays that keep the name row readable. The 90-degree gradient darkens from top to
        // bottom, and the 0-degree one darkens the left edge.
        var head = new Grid { Height = 300 };
        if (banner != null)
        {
            head.Children.Add(new Border
            {
                Background = new ImageBrush(GameTheme.For(banner).HeroImage)
                {
                    Stretch = Stretch.UniformToFill,
                    AlignmentY = AlignmentY.Top,
                },
            });
        }
        else
        {
            head.Children.Add(new Border
            {
                Background = new RadialGradientBrush(Color.FromRgb(34, 49, 66), Color.FromRgb(11, 12, 15)),
            });
        }

        head.Children.Add(new Border
        {
            Background = new LinearGradientBrush(
                Color.FromArgb(64, 11, 12, 15), Color.FromArgb(255, 11, 12, 15), 90),
        });
        head.Children.Add(new Border
        {
            Background = new LinearGradientBrush(
                Color.FromArgb(176, 11, 12, 15), Color.FromArgb(0, 11, 12, 15), 0),
        });

        // Cycling the background needs at least two games. With one game, NextBanner would keep
        // choosing the same key.
        if (own && _data.Games.Count > 1)
        {
            var button = Pill("🖼  " + L("Сменить фон", "Change background", "更换背景"), NextBanner);
            button.HorizontalAlignment = HorizontalAlignment.Right;
            button.VerticalAlignment = VerticalAlignment.Top;
            button.Margin = new Thickness(0, 22, 40, 0);
            head.Children.Add(button);
        }

        // Name block, avatar and actions row.
        var row = new Grid { MaxWidth = 1440, Margin = new Thickness(40, -150, 40, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The row's negative top margin of 150 pulls it over the lower half of the 300-high
        // banner, so the avatar and name sit on the image.
        row.Children.Add(Avatar(148));

        var nameBlock = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(28, 0, 16, 6) };
        // Uses _data.Name, which is the other player's name while RenderOther has swapped _data.
        var name = DesktopUi.Text(_data.Name, 38, Brushes.White, true);
        name.Effect = new DropShadowEffect
        {
            Color = Colors.Black, BlurRadius = 16, ShadowDepth = 0, Opacity = 0.8,
        };
        nameBlock.Children.Add(name);
        // For another player the subtitle shows presence or membership, coloured by presence when
        // they have one. Otherwise it is a generic muted player line.
        var subtitle = DesktopUi.Text(
            _other != null ? OtherSubtitle(_other) : L("Игрок Dalratro Hub", "Dalratro Hub player", "Dalratro Hub 玩家"),
            14,
            _other?.Presence != null ? PresenceBrush(_other.Presence) : Muted,
            false);
        subtitle.Margin = new Thickness(0, 6, 0, 0);
        nameBlock.Children.Add(subtitle);
        // The tester badge appears only on my own non-preview profile.
        if (own && _data.Tester)
        {
            var testerBadge = DesktopUi.Badges([(L("ТЕСТЕР", "TESTER", "测试人员"), Color.FromRgb(245, 181, 61))]);
            testerBadge.Margin = new Thickness(0, 12, 0, 0);
            nameBlock.Children.Add(testerBadge);
        }
        Grid.SetColumn(nameBlock, 1);
        row.Children.Add(nameBlock);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 10),
        };
        if (own)
        {
            // Sets the preview flag, rebuilds, then scrolls to the top. Render keeps the old
            // offset first and ScrollToTop drops it, so the preview opens at its strip.
            actions.Children.Add(Pill("👁  " + L("Как видят другие", "How others see it", "他人视角"), () =>
            {
                _preview = true;
                Render();
                ScrollToTop();
            }));
            var privacyButton = Pill("🔒  " + L("Приватность", "Privacy", "隐私"), () => PrivacyRequested?.Invoke());
            privacyButton.Margin = new Thickness(10, 0, 0, 0);
            actions.Children.Add(privacyButton);
            // With a public URL the button asks for the public site profile; without one it points
            // at the account site instead.
            var site = _data.PublicUrl != null
                ? Pill(L("Профиль на сайте ↗", "Profile on the site ↗", "网站上的资料 ↗"), () => SiteProfileRequested?.Invoke())
                : Pill(L("Аккаунт Dalratro ↗", "Dalratro account ↗", "Dalratro 账号 ↗"), () => SiteRequested?.Invoke());
            site.Margin = new Thickness(10, 0, 0, 0);
            actions.Children.Add(site);
        }
        else if (_other != null)
        {
            // On another player's profile the row holds the friendship buttons chosen by their
            // relation. In the preview (own false, no other player) it stays empty.
            foreach (var action in RelationActions(_other)) actions.Children.Add(action);
        }

        Grid.SetColumn(actions, 2);
        row.Children.Add(actions);

        var stack = new StackPanel();
        stack.Children.Add(head);
        stack.Children.Add(row);
        return stack;
    }

    /// <summary>
    /// Draws the initial of _data.Name inside a circle, or "?" for an empty name, with the font at
    /// 42% of the diameter (about 62 for the 148 header size).
    /// </summary>
    private Border Avatar(double size)
    {
        var border = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Background = new LinearGradientBrush(Color.FromRgb(107, 92, 255), Color.FromRgb(34, 193, 195), 45),
            BorderBrush = DesktopUi.Brush("#0B0C0F"),
            BorderThickness = new Thickness(4),
            Effect = new DropShadowEffect { Color = Lime, BlurRadius = 30, ShadowDepth = 0, Opacity = 0.45 },
            Child = new TextBlock
            {
                Text = _data.Name.Length > 0 ? char.ToUpperInvariant(_data.Name[0]).ToString() : "?",
                FontSize = size * 0.42,
                FontWeight = FontWeights.ExtraBold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        return border;
    }

    /// <summary>Saved banner if it still points at a game in the library, otherwise the most recently played.</summary>
    private string? BannerKey()
    {
        // A saved banner is used only while its game is still in the library. Otherwise the game
        // with the latest LastLaunch wins. Never-launched games count as the minimum value, so
        // they lose to any launched game, and the stable sort keeps library order among ties.
        var saved = HubLocalSettings.ProfileBanner;
        if (saved != null && _data.Games.Any(g => g.Key == saved)) return saved;
        return _data.Games.OrderByDescending(g => g.LastLaunch ?? DateTimeOffset.MinValue).FirstOrDefault()?.Key;
    }

    private void NextBanner()
    {
        // Steps to the next game after the current banner in library order and saves it.
        var keys = _data.Games.Select(g => g.Key).ToList();
        if (keys.Count == 0) return;
        // IndexOf gives -1 when the current banner is not found, so the next index is 0. With 3
        // games and the banner at index 2, (2 + 1) % 3 = 0 wraps back to the first game.
        var index = keys.IndexOf(BannerKey() ?? "");
        HubLocalSettings.SaveProfileBanner(keys[(index + 1) % keys.Count]);
        // The page is rebuilt first so the new banner shows. Then the host is told that a local
        // setting changed.
        Render();
        SettingsChanged?.Invoke();
    }

    /// <summary>The strip over the "as others see it" preview, with the way back.</summary>
    private UIElement PreviewStrip()
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13.5, Foreground = DesktopUi.Brush("#E6F7B8") };
        text.Inlines.Add(new Run("👁  " + L(
            "Так ваш профиль видят другие игроки: без баланса, истории операций и настроек. Время в играх, «в сети» и персонажи — по вашим настройкам приватности.",
            "This is how other players see your profile: no balance, transaction history or settings. Playtime, online status and characters follow your privacy settings.",
            "其他玩家看到的您的资料：不含余额、交易记录和设置。游戏时长、在线状态和角色按您的隐私设置显示。") + "   "));
        // Leaving the preview here only clears the flag and re-renders. Unlike ShowOwn it does not
        // scroll to the top, so KeepScroll holds the position.
        var back = new Hyperlink(new Run(L("← Вернуться к моему профилю", "← Back to my profile", "← 返回我的资料")))
        {
            Foreground = new SolidColorBrush(Lime),
            FontWeight = FontWeights.Bold,
            TextDecorations = null,
            Cursor = Cursors.Hand,
        };
        back.Click += (_, _) =>
        {
            _preview = false;
            Render();
        };
        text.Inlines.Add(back);
        return new Border
        {
            Background = DesktopUi.Brush("#14BCFA06"),
            BorderBrush = DesktopUi.Brush("#59BCFA06"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(40, 12, 40, 12),
            Child = text,
        };
    }

    private UIElement Stats(bool own, HubLocalSettings.ProfilePrivacy privacy)
    {
        // The library count is always shown. The other cells depend on who is looking, and their
        // number sets the grid's column count.
        var items = new List<(string Label, UIElement Value)>
        {
            (L("Игр в библиотеке", "Games in library", "游戏库中的游戏"), Big(_data.Games.Count.ToString())),
        };
        if (own || privacy.Playtime)
        {
            // Total playtime is the sum of every game's ticks, formatted for the current locale.
            // It is hidden in the preview and on another profile unless playtime is allowed.
            items.Add((L("Время в играх", "Playtime", "游戏时长"),
                Big(Playtime.Format(TimeSpan.FromTicks(_data.Games.Sum(g => g.Playtime.Ticks)), _locale))));
        }
        // Event and reward totals belong only to my own data. Another player's swapped-in data has
        // no such figures, so they are left out there.
        if (_other == null)
        {
            items.Add((L("Событий с наградами", "Events with rewards", "获奖活动"), Big(_data.EventsWithRewards.ToString())));
            items.Add((L("Наград получено", "Rewards earned", "获得奖励"), Big(_data.Rewards.ToString())));
        }
        // The balance appears only on my own profile, never in the preview or on another player's
        // profile.
        if (own)
        {
            var balance = new StackPanel { Orientation = Orientation.Horizontal };
            var gem = CurrencyUi.Gem(22);
            gem.Margin = new Thickness(0, 0, 8, 0);
            gem.VerticalAlignment = VerticalAlignment.Center;
            balance.Children.Add(gem);
            balance.Children.Add(Big(_data.HCoin));
            items.Add((L("Баланс H-coin", "H-coin balance", "H-coin 余额"), balance));
        }

        // With one column per item, the cells share the width equally: 5 on my profile, 3 in a
        // preview without playtime, 1 or 2 for another player. The -6 side margins cancel each
        // cell's 6-unit margin so the outer edges line up with the cards below.
        var grid = new UniformGrid { Columns = items.Count, Margin = new Thickness(-6, 28, -6, 0) };
        foreach (var (label, value) in items)
        {
            var cell = new StackPanel();
            cell.Children.Add(DesktopUi.Text(label, 12, Muted, false));
            // Each value gets a top gap. The balance row is a StackPanel and is also a
            // FrameworkElement, so the gap applies to it as well.
            if (value is FrameworkElement element) element.Margin = new Thickness(0, 6, 0, 0);
            cell.Children.Add(value);
            grid.Children.Add(new Border
            {
                Background = Panel,
                BorderBrush = Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(18, 16, 18, 16),
                Margin = new Thickness(6, 0, 6, 0),
                Child = cell,
            });
        }
        return grid;
    }

    /// <summary>
    /// No wrapping, so a long number stays on one line and does not push the cell taller.
    /// </summary>
    private static TextBlock Big(string text)
    {
        var block = DesktopUi.Text(text, 24, Brushes.White, true);
        block.TextWrapping = TextWrapping.NoWrap;
        return block;
    }

    private UIElement Recent(bool own, HubLocalSettings.ProfilePrivacy privacy)
    {
        var panel = new StackPanel();
        panel.Children.Add(BlockTitle(own ? L("НЕДАВНЯЯ АКТИВНОСТЬ", "RECENT ACTIVITY", "最近动态") : L("ИГРЫ", "GAMES", "游戏")));
        // The latest launch comes first, and games never launched go to the end.
        var games = _data.Games.OrderByDescending(g => g.LastLaunch ?? DateTimeOffset.MinValue).ToList();
        // The empty text differs for another player and for me. Only my own profile gets the "To
        // games" button.
        if (games.Count == 0 && _other != null)
        {
            panel.Children.Add(Empty("🎮", L("Игр пока нет", "No games yet", "暂无游戏"),
                L("Игрок ещё не добавил игры в библиотеку Hub.", "The player has not added games to the Hub library yet.", "该玩家还没有在 Hub 游戏库中添加游戏。")));
        }
        else if (games.Count == 0)
        {
            panel.Children.Add(Empty("🎮", L("Вы ещё не играли", "You haven't played yet", "您还没有玩过游戏"),
                L("Выберите игру на главной — здесь появятся последний запуск и события.",
                    "Pick a game on the home page — last launch and events will show up here.",
                    "在首页选择游戏，这里将显示最近启动和活动。"),
                own ? (L("К играм", "To games", "前往游戏"), () => HomeRequested?.Invoke()) : null));
        }

        // The first row has no top divider and smaller top padding, so the list starts flush under
        // the title.
        var first = true;
        foreach (var game in games)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(184) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Game art cropped to a fixed 184 by 70 thumbnail, anchored to the right edge of the
            // image.
            row.Children.Add(new Border
            {
                Height = 70,
                CornerRadius = new CornerRadius(8),
                Background = new ImageBrush(GameTheme.For(game.Key).HeroImage)
                {
                    Stretch = Stretch.UniformToFill,
                    AlignmentX = AlignmentX.Right,
                },
            });

            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 12, 0) };
            info.Children.Add(DesktopUi.Text(game.Title, 16, Brushes.White, true));
            // When a game has no last event, a localised "no event rewards" line is shown instead.
            var lastEvent = DesktopUi.Text(game.LastEvent ?? L("Событий с наградами пока нет", "No event rewards yet", "暂无活动奖励"), 13, Muted, false);
            lastEvent.Margin = new Thickness(0, 4, 0, 0);
            info.Children.Add(lastEvent);
            Grid.SetColumn(info, 1);
            row.Children.Add(info);

            // The playtime column appears for me, or for others when playtime is allowed.
            if (own || privacy.Playtime)
            {
                var time = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                var hours = DesktopUi.Text(Playtime.Format(game.Playtime, _locale), 18, Brushes.White, true);
                hours.HorizontalAlignment = HorizontalAlignment.Right;
                time.Children.Add(hours);
                var status = game.Playing && (own || privacy.Online)
                    ? L("● в игре", "● playing", "● 游戏中")
                    : own ? LastLaunchText(game.LastLaunch) : "";
                if (status != "")
                {
                    // The green colour follows game.Playing alone. The status text is shown only
                    // when it is not empty.
                    var statusText = DesktopUi.Text(status, 13, game.Playing ? DesktopUi.Brush("#3DD68C") : Muted, false);
                    statusText.HorizontalAlignment = HorizontalAlignment.Right;
                    time.Children.Add(statusText);
                }
                Grid.SetColumn(time, 2);
                row.Children.Add(time);
            }

            // The transparent background makes the whole row, gaps included, respond to the mouse.
            // A null background would leave the empty areas unclickable.
            var item = new Border
            {
                Child = row,
                Padding = new Thickness(0, first ? 2 : 14, 0, 14),
                Background = Brushes.Transparent,
                BorderBrush = Line,
                BorderThickness = new Thickness(0, first ? 0 : 1, 0, 0),
            };
            // Rows open a game only on my own profile. The key is copied to a local so each
            // handler keeps its own game.
            if (own)
            {
                var key = game.Key;
                item.Cursor = Cursors.Hand;
                item.MouseLeftButtonUp += (_, _) => GameSelected?.Invoke(key);
            }
            panel.Children.Add(item);
            first = false;
        }
        return Card(panel);
    }

    private string LastLaunchText(DateTimeOffset? last)
    {
        // A null timestamp means the game was never launched.
        if (last is not { } value) return L("Ещё не запускали", "Not launched yet", "尚未启动");
        var local = value.LocalDateTime;
        // The count is of calendar days between local dates, not 24-hour spans. A launch at 23:50
        // seen at 00:10 the next day gives 1, so it shows "Yesterday, 23:50". Any other count,
        // including negative ones, falls back to a short date in the locale's order.
        return (DateTime.Today - local.Date).Days switch
        {
            0 => L("Сегодня, ", "Today, ", "今天 ") + local.ToString("HH:mm"),
            1 => L("Вчера, ", "Yesterday, ", "昨天 ") + local.ToString("HH:mm"),
            _ => local.ToString(_locale == "en" ? "MMM d" : "d MMM", HubLanguages.Culture(_locale)),
        };
    }

    private UIElement Showcase(bool own)
    {
        var panel = new StackPanel();
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        var title = BlockTitle(L("ВИТРИНА НАГРАД", "SHOWCASE", "奖励展柜"));
        title.Margin = new Thickness(0);
        titleRow.Children.Add(title);
        var soon = Soon();
        soon.Margin = new Thickness(10, 0, 0, 0);
        titleRow.Children.Add(soon);
        panel.Children.Add(titleRow);
        panel.Children.Add(DesktopUi.Text(own
            ? L("Здесь можно будет выставить лучшие награды из инвентаря — их увидят другие игроки.",
                "You'll be able to show off your best rewards from the inventory here.",
                "以后可以在这里展示背包中最好的奖励。")
            : L("Игрок пока ничего не выставил.", "Nothing on display yet.", "暂无展示。"), 13.5, Muted, false));
        if (own)
        {
            var inventory = Pill(L("Открыть инвентарь", "Open inventory", "打开背包"), () => InventoryRequested?.Invoke());
            inventory.HorizontalAlignment = HorizontalAlignment.Left;
            inventory.Margin = new Thickness(0, 14, 0, 0);
            panel.Children.Add(inventory);
        }
        return Card(panel);
    }

    private UIElement Achievements()
    {
        var panel = new StackPanel();
        panel.Children.Add(BlockTitle(L("ДОСТИЖЕНИЯ В СОБЫТИЯХ", "EVENT ACHIEVEMENTS", "活动成就")));
        if (_data.Achievements.Count == 0)
        {
            panel.Children.Add(Empty("🏅", L("Пока нет наград за события", "No event rewards yet", "暂无活动奖励"),
                L("Участвуйте в событиях игр — места в топах и награды появятся здесь.",
                    "Take part in game events — top places and rewards will appear here.",
                    "参加游戏活动，排名和奖励将显示在这里。")));
        }

        var first = true;
        // At most 8 achievements are listed, in the order the data gives them.
        foreach (var achievement in _data.Achievements.Take(8))
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            (Brush back, Brush fore, string mark) = achievement.Place switch
            {
                1 => (DesktopUi.Brush("#F5B53D"), Brushes.Black, "1"),
                2 => (DesktopUi.Brush("#C9CCD2"), Brushes.Black, "2"),
                3 => (DesktopUi.Brush("#C98A4A"), Brushes.Black, "3"),
                int place => (DesktopUi.Brush("#2A2F37"), Brushes.White, place.ToString()),
                null => (DesktopUi.Brush("#1F3A10"), new SolidColorBrush(Lime), "✓"),
            };
            // The badge comes from Place: 1 to 3 get medal fills with black text, any other place
            // shows its number, and no place shows a check mark. Marks longer than two characters
            // use a smaller font, so place 100 ("100") is drawn at 12 instead of 15.
            row.Children.Add(new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(20),
                Background = back,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = mark,
                    FontSize = mark.Length > 2 ? 12 : 15,
                    FontWeight = FontWeights.Black,
                    Foreground = fore,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            });

            var info = new StackPanel { Margin = new Thickness(14, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(DesktopUi.Text(achievement.Event, 15, Brushes.White, true));
            var detail = DesktopUi.Text(achievement.Detail, 12.5, Muted, false);
            detail.Margin = new Thickness(0, 3, 0, 0);
            info.Children.Add(detail);
            Grid.SetColumn(info, 1);
            row.Children.Add(info);

            // The reward count is shown with the plural form right for the locale.
            var rewards = DesktopUi.Text(RewardsText(achievement.Rewards), 13, Muted, false);
            rewards.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(rewards, 2);
            row.Children.Add(rewards);

            panel.Children.Add(new Border
            {
                Child = row,
                Padding = new Thickness(0, first ? 2 : 12, 0, 12),
                BorderBrush = Line,
                BorderThickness = new Thickness(0, first ? 0 : 1, 0, 0),
            });
            first = false;
        }
        return Card(panel);
    }

    private string RewardsText(int n)
    {
        // English and Chinese are formatted directly. Russian needs three plural forms. Any other
        // locale starts from the English form and goes through HubText.Translate.
        switch (_locale)
        {
            case "en":
                return n == 1 ? "1 reward" : $"{n} rewards";
            case "zh":
                return $"{n} 个奖励";
            case "ru":
                // Ends in 1 but not 11: 1, 21 and 101 take the singular form.
                if (n % 10 == 1 && n % 100 != 11) return $"{n} награда";
                var last = n % 10;
                // Ends in 2 to 4 but not 12 to 14: 3 and 22 take the second form, while 5, 11, 13
                // and 25 take the third.
                return last >= 2 && last <= 4 && (n % 100 < 12 || n % 100 > 14) ? $"{n} награды" : $"{n} наград";
            default:
                return HubText.Translate(_locale, n == 1 ? "1 reward" : $"{n} rewards");
        }
    }

    private UIElement Characters()
    {
        var panel = new StackPanel();
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        var title = BlockTitle(L("ПЕРСОНАЖИ В ИГРАХ", "CHARACTERS", "游戏角色"));
        title.Margin = new Thickness(0);
        titleRow.Children.Add(title);
        var soon = Soon();
        soon.Margin = new Thickness(10, 0, 0, 0);
        titleRow.Children.Add(soon);
        panel.Children.Add(titleRow);

        // One placeholder row per library game. Character details are not shown yet, so every row
        // carries the same "soon" line.
        foreach (var game in _data.Games)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            var icon = DesktopUi.Icon(game.Key, 36);
            icon.Margin = new Thickness(0, 0, 12, 0);
            row.Children.Add(icon);
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(DesktopUi.Text(game.Title, 14, Brushes.White, true));
            info.Children.Add(DesktopUi.Text(L("Ник, уровень и клан — скоро", "Nickname, level and clan — soon", "昵称、等级和公会——即将推出"), 12.5, Muted, false));
            Grid.SetColumn(info, 1);
            row.Children.Add(info);
            panel.Children.Add(row);
        }
        if (_data.Games.Count == 0)
        {
            panel.Children.Add(DesktopUi.Text(L("Персонажи появятся после первого входа в игру.",
                "Characters will appear after you first enter a game.",
                "首次进入游戏后将显示角色。"), 13.5, Muted, false));
        }
        return Card(panel);
    }

    private UIElement Wallet()
    {
        var panel = new StackPanel();
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        var title = BlockTitle(L("КОШЕЛЁК", "WALLET", "钱包"));
        title.Margin = new Thickness(0);
        titleRow.Children.Add(title);
        var onlyYou = DesktopUi.Text(L("· видите только вы", "· only you see this", "· 仅自己可见"), 12, Muted, false);
        onlyYou.Margin = new Thickness(8, 0, 0, 0);
        titleRow.Children.Add(onlyYou);
        panel.Children.Add(titleRow);

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var gem = CurrencyUi.Gem(28);
        gem.Margin = new Thickness(0, 0, 12, 0);
        gem.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(gem);
        var balance = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // HCoin is shown as the string it comes in, the same as the stats cell.
        balance.Children.Add(Big(_data.HCoin));
        balance.Children.Add(DesktopUi.Text(L("H-coin · общий для всех игр", "H-coin · shared by all games", "H-coin · 所有游戏通用"), 12, Muted, false));
        Grid.SetColumn(balance, 1);
        row.Children.Add(balance);
        var topUp = Pill("+ " + L("Пополнить", "Top up", "充值"), () => TopUpRequested?.Invoke(), true);
        topUp.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(topUp, 2);
        row.Children.Add(topUp);
        panel.Children.Add(row);
        return Card(panel);
    }

    private UIElement Friends()
    {
        var panel = new StackPanel();
        var friends = _data.Friends;
        var titleRow = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        var title = BlockTitle(L("ДРУЗЬЯ", "FRIENDS", "好友"));
        title.Margin = new Thickness(0);
        titleRow.Children.Add(title);
        // Friends being null means they are still loading. In that case there is no count in the
        // title, and the block stops after the loading line.
        if (friends != null)
        {
            // A friend counts as online when they have any presence. The "online" suffix appears
            // only when at least one friend is online.
            var online = friends.Friends.Count(x => x.Presence != null);
            var count = DesktopUi.Text(friends.Friends.Count.ToString()
                + (online > 0 ? " · " + L($"{online} в сети", $"{online} online", $"{online} 人在线") : ""), 13, Muted, false);
            count.HorizontalAlignment = HorizontalAlignment.Right;
            titleRow.Children.Add(count);
        }
        panel.Children.Add(titleRow);

        if (friends == null)
        {
            panel.Children.Add(DesktopUi.Text(L("Загружаем друзей…", "Loading friends…", "正在加载好友…"), 13, Muted, false));
            return Card(panel);
        }

        if (friends.Friends.Count == 0)
        {
            panel.Children.Add(DesktopUi.Text(L("Друзей пока нет. Добавьте игрока по нику в панели друзей.",
                "No friends yet. Add a player by nickname in the friends panel.",
                "还没有好友。在好友面板中按昵称添加玩家。"), 13, Muted, false));
        }
        else
        {
            var avatars = new WrapPanel();
            // Online friends come before offline ones, and among the online, those in a game come
            // first (false sorts before true). Only the first 6 are drawn.
            foreach (var friend in friends.Friends
                         .OrderBy(x => x.Presence == null)
                         .ThenBy(x => x.Presence?.Game == null)
                         .Take(6))
            {
                // The ring colour shows status: grey when offline, and otherwise PresenceBrush.
                // Any game presence is passed as the bare "game:" prefix, since only the prefix
                // matters there.
                var avatar = new Border
                {
                    Width = 40,
                    Height = 40,
                    CornerRadius = new CornerRadius(20),
                    Margin = new Thickness(0, 0, 8, 8),
                    Cursor = Cursors.Hand,
                    Background = NickGradient(friend.Player.Nickname),
                    BorderThickness = new Thickness(2),
                    BorderBrush = friend.Presence == null
                        ? DesktopUi.Brush("#4A4F57")
                        : PresenceBrush(friend.Presence.Game != null ? "game:" : friend.Presence.State),
                    ToolTip = friend.Player.Nickname,
                    Child = new TextBlock
                    {
                        Text = Initial(friend.Player.Nickname),
                        Foreground = Brushes.White,
                        FontWeight = FontWeights.ExtraBold,
                        FontSize = 15,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                };
                // The id is copied per friend so each avatar opens its own player.
                var id = friend.Player.PublicId;
                avatar.MouseLeftButtonUp += (_, _) => PlayerRequested?.Invoke(id);
                avatars.Children.Add(avatar);
            }
            panel.Children.Add(avatars);
        }

        // Incoming requests show only as a count here. Accepting or declining happens elsewhere.
        if (friends.Incoming.Count > 0)
        {
            var requests = DesktopUi.Text(L($"Заявки в друзья: {friends.Incoming.Count}",
                $"Friend requests: {friends.Incoming.Count}",
                $"好友请求：{friends.Incoming.Count}"), 13, new SolidColorBrush(Lime), false);
            requests.Margin = new Thickness(0, 4, 0, 0);
            panel.Children.Add(requests);
        }

        var all = Pill(L("Все друзья", "All friends", "全部好友"), () => FriendsRequested?.Invoke());
        all.HorizontalAlignment = HorizontalAlignment.Left;
        all.Margin = new Thickness(0, 14, 0, 0);
        panel.Children.Add(all);
        return Card(panel);
    }

    /// <summary>A stable gradient for a nickname: the hue comes from its FNV-1a hash.</summary>
    internal static Brush NickGradient(string nickname)
    {
        // 32-bit FNV-1a over the lower-cased nickname, so different capitalisations give the same
        // colours. The uint multiply wraps on overflow, which is part of the hash.
        var hash = 2166136261u;
        foreach (var ch in nickname.ToLowerInvariant())
            hash = (hash ^ ch) * 16777619u;
        // The hue is the hash modulo 360. The second stop is 40 degrees further round the wheel
        // and a little darker. An empty nickname keeps the starting value, which gives hue 61.
        double hue = hash % 360u;
        return new LinearGradientBrush(FromHsl(hue, 0.65, 0.55), FromHsl((hue + 40) % 360, 0.7, 0.42), 45);
    }

    internal static string Initial(string nickname) =>
        nickname.Length > 0 ? char.ToUpperInvariant(nickname[0]).ToString() : "?";

    private static Color FromHsl(double h, double s, double l)
    {
        // Standard HSL to RGB conversion: h in degrees from 0 to under 360, s and l from 0 to 1.
        // Chroma is the colour's strength, x is the middle component for the 60-degree sector, and
        // m lifts all channels to the lightness.
        var chroma = (1 - Math.Abs(2 * l - 1)) * s;
        var x = chroma * (1 - Math.Abs(h / 60 % 2 - 1));
        var m = l - chroma / 2;
        var (r, g, b) = h < 60 ? (chroma, x, 0.0)
            : h < 120 ? (x, chroma, 0.0)
            : h < 180 ? (0.0, chroma, x)
            : h < 240 ? (0.0, x, chroma)
            : h < 300 ? (x, 0.0, chroma)
            : (chroma, 0.0, x);
        // Casting to byte cuts off the fraction. For example, h 0, s 0.65 and l 0.55 give chroma
        // 0.585, x 0 and m 0.2575, which yields RGB (214, 65, 65).
        return Color.FromRgb((byte)((r + m) * 255), (byte)((g + m) * 255), (byte)((b + m) * 255));
    }

    private static Brush PresenceBrush(string presence)
    {
        // Any "game:" presence gets the lime colour, "away" gets its own colour, and every other
        // state is treated as online.
        if (presence.StartsWith("game:")) return new SolidColorBrush(Lime);
        return presence == "away" ? DesktopUi.Brush("#F5B53D") : DesktopUi.Brush("#3DD68C");
    }

    private string OtherSubtitle(OtherProfileData other)
    {
        var presence = other.Presence;
        if (presence != null)
        {
            // A presence without the game prefix is either away or plain online.
            if (!presence.StartsWith("game:"))
                return "● " + (presence == "away" ? L("Отошёл", "Away", "离开") : L("В сети", "Online", "在线"));
            // The title comes from the player's own games when the key matches, and otherwise from
            // GameTitleOf on the key after the five-character prefix. Its default returns the key
            // itself.
            var title = other.Games.FirstOrDefault(g => "game:" + g.Key == presence)?.Title
                        ?? GameTitleOf(presence.Substring(5));
            return "● " + L("Играет в ", "Playing ", "正在玩 ") + title;
        }

        // With no presence, the subtitle shows membership only when MemberSince has seven
        // characters and parses as a date once "-01" is appended. The month and year are then
        // formatted in the locale's culture. Anything else falls back to the generic line.
        var since = other.MemberSince;
        if (since != null && since.Length == 7
            && DateTime.TryParse(since + "-01", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            return L("С нами с ", "With us since ", "加入时间 ") + date.ToString("MMMM yyyy", HubLanguages.Culture(_locale));
        }
        return L("Игрок Dalratro Hub", "Dalratro Hub player", "Dalratro Hub 玩家");
    }

    /// <summary>Friendship buttons for another player's profile, by our relation to them.</summary>
    private List<UIElement> RelationActions(OtherProfileData other)
    {
        var id = other.PublicId;
        var list = new List<UIElement>();

        // Buttons after the first get a 10-unit left gap, so the row is spaced without a trailing
        // margin.
        void Add(Border button)
        {
            if (list.Count > 0) button.Margin = new Thickness(10, 0, 0, 0);
            list.Add(button);
        }

        // One relation value picks the button set. An unknown value gives no buttons at all.
        switch (other.Relation)
        {
            case "none":
                Add(Pill("+ " + L("Добавить в друзья", "Add friend", "加为好友"), () => FriendAddRequested?.Invoke(id), true));
                break;
            case "incoming":
                Add(Pill("✓ " + L("Принять заявку", "Accept request", "接受请求"), () => FriendAddRequested?.Invoke(id), true));
                Add(Pill(L("Отклонить", "Decline", "拒绝"), () => FriendRemoveRequested?.Invoke(id)));
                break;
            case "outgoing":
                // With a null action the pill is a plain label: no hover and no click.
                Add(Pill("✓ " + L("Заявка отправлена", "Request sent", "请求已发送"), null));
                Add(Pill(L("Отменить", "Cancel", "取消"), () => FriendRemoveRequested?.Invoke(id)));
                break;
            case "friend":
                // Removal takes two steps. The first press only sets the flag and re-renders; the
                // confirm row then raises the event, and No clears the flag again.
                if (_confirmRemove)
                {
                    Add(Pill(L("Удалить " + other.Name + " из друзей?", "Remove " + other.Name + " from friends?", "将 " + other.Name + " 从好友中删除？"), null));
                    Add(Pill(L("Удалить", "Remove", "删除"), () =>
                    {
                        // The flag is cleared before the host is told, so the next render of this
                        // profile shows the normal pair and not the question.
                        _confirmRemove = false;
                        FriendRemoveRequested?.Invoke(id);
                    }, true));
                    Add(Pill(L("Нет", "No", "否"), () =>
                    {
                        _confirmRemove = false;
                        Render();
                    }));
                }
                else
                {
                    Add(Pill("✓ " + L("В друзьях", "Friends", "好友"), null));
                    Add(Pill(L("Удалить из друзей", "Remove friend", "删除好友"), () =>
                    {
                        _confirmRemove = true;
                        Render();
                    }));
                }
                break;
        }
        return list;
    }

    /// <summary>The strip over another player's profile, with the way back to my own.</summary>
    private UIElement OtherStrip()
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13.5, Foreground = DesktopUi.Brush("#E6F7B8") };
        var back = new Hyperlink(new Run(L("← Вернуться к моему профилю", "← Back to my profile", "← 返回我的资料")))
        {
            Foreground = new SolidColorBrush(Lime),
            FontWeight = FontWeights.Bold,
            TextDecorations = null,
            Cursor = Cursors.Hand,
        };
        // Goes through ShowOwn, which clears the other player and scrolls to the top.
        back.Click += (_, _) => ShowOwn();
        text.Inlines.Add(back);
        return new Border
        {
            Background = DesktopUi.Brush("#14BCFA06"),
            BorderBrush = DesktopUi.Brush("#59BCFA06"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(40, 12, 40, 12),
            Child = text,
        };
    }

    private void RenderOther()
    {
        var page = new StackPanel();
        page.Children.Add(OtherStrip());
        // In message mode there is no header, only the strip and a card with the text. An empty
        // message gives a card with just the icon.
        if (_other == null)
        {
            var message = Card(Empty("👤", _otherMessage ?? "", ""));
            message.Margin = new Thickness(40, 40, 40, 40);
            message.MaxWidth = 1440;
            page.Children.Add(message);
            _scroll.Content = page;
            return;
        }

        // The shared blocks read _data: it points at the other player while they are built.
        var own = _data;
        // Header, Stats and Recent all read _data. The temporary copy holds only the other
        // player's name and games, so events, rewards, balance and friends have nothing of the
        // visitor's to show.
        _data = new ProfileData { SignedIn = true, Name = _other.Name, Games = _other.Games };
        try
        {
            page.Children.Add(Header(false));
            var content = new StackPanel { MaxWidth = 1440, Margin = new Thickness(40, 0, 40, 64) };
            if (_other.Hidden)
            {
                var hidden = Card(Empty("🔒", L("Профиль скрыт", "Profile is hidden", "资料已隐藏"),
                    L("Игрок открыл профиль только друзьям или только себе.",
                        "The player shows the profile only to friends or only to themselves.",
                        "该玩家仅向好友或仅自己公开资料。")));
                hidden.Margin = new Thickness(0, 28, 0, 0);
                content.Children.Add(hidden);
            }
            else
            {
                // Their privacy, as the data reports it, is fed through the same gates as mine:
                // playtime when visible, online status when a presence is present, and characters
                // off.
                var privacy = new HubLocalSettings.ProfilePrivacy("all", _other.PlaytimeVisible, _other.Presence != null, false);
                content.Children.Add(Stats(false, privacy));
                var recent = Recent(false, privacy);
                if (recent is FrameworkElement element) element.Margin = new Thickness(0, 24, 0, 0);
                content.Children.Add(recent);
            }
            page.Children.Add(content);
        }
        finally
        {
            // My own data comes back even if a block throws while building, so a failed render
            // cannot leave my profile showing someone else's name.
            _data = own;
        }
        // Runs after _data is restored and before the new tree goes in, so the same-player refresh
        // in ShowOther keeps its place.
        KeepScroll();
        _scroll.Content = page;
    }

    private UIElement SignedOut()
    {
        var panel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 460,
            Margin = new Thickness(0, 120, 0, 0),
        };
        var title = DesktopUi.Text(L("Войдите, чтобы открыть профиль", "Sign in to open your profile", "登录以查看资料"), 24, Brushes.White, true);
        title.TextAlignment = TextAlignment.Center;
        panel.Children.Add(title);
        var text = DesktopUi.Text(L(
            "Профиль — ваши игры, награды событий и кошелёк H-coin в одном месте. Вход — через аккаунт Dalratro Hub.",
            "Your games, event rewards and H-coin wallet in one place. Sign in with your Dalratro Hub account.",
            "您的游戏、活动奖励和 H-coin 钱包都在这里。使用 Dalratro Hub 账号登录。"), 15, Muted, false);
        text.TextAlignment = TextAlignment.Center;
        text.Margin = new Thickness(0, 12, 0, 24);
        panel.Children.Add(text);
        var signIn = Pill(L("Войти", "Sign in", "登录"), () => LoginRequested?.Invoke(), true);
        signIn.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(signIn);
        return panel;
    }

    /// <summary>A "profile as others see it" stub when the profile is hidden from everyone but me.</summary>
    private UIElement HiddenPreview()
    {
        var page = new StackPanel();
        page.Children.Add(PreviewStrip());
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(40, 60, 40, 28), MaxWidth = 1440 };
        // The same avatar as the header, dimmed and without its glow, to mark the profile as
        // hidden.
        var ghost = Avatar(120);
        ghost.Effect = null;
        ghost.Opacity = 0.7;
        head.Children.Add(ghost);
        var name = DesktopUi.Text(_data.Name, 34, Brushes.White, true);
        name.VerticalAlignment = VerticalAlignment.Center;
        name.Margin = new Thickness(24, 0, 0, 0);
        head.Children.Add(name);
        page.Children.Add(head);
        var card = Card(Empty("🔒", L("Профиль скрыт", "Profile is hidden", "资料已隐藏"),
            L("Вы выбрали «Только я»: другие игроки видят только ник и аватар — например, в топах событий.",
                "You chose “Only me”: others see only your nickname and avatar, e.g. in event tops.",
                "您选择了“仅自己”：其他人只能看到昵称和头像。")));
        card.Margin = new Thickness(40, 0, 40, 40);
        card.MaxWidth = 1440;
        page.Children.Add(card);
        return page;
    }

    /// <summary>The dark panel every profile block sits on.</summary>
    private static Border Card(UIElement content) => new()
    {
        Background = Panel,
        BorderBrush = Line,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(24, 22, 24, 22),
        Margin = new Thickness(0, 0, 0, 16),
        Child = content,
    };

    private static TextBlock BlockTitle(string text)
    {
        var title = DesktopUi.Text(text, 12, Muted, true);
        title.Margin = new Thickness(0, 0, 0, 14);
        return title;
    }

    private Border Soon()
    {
        // A small outlined tag placed beside titles of blocks whose content is still a
        // placeholder.
        var chip = new Border { BorderBrush = DesktopUi.Brush("#808F949D"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5), Padding = new Thickness(6, 1, 6, 2), VerticalAlignment = VerticalAlignment.Center };
        chip.Child = new TextBlock { Text = L("СКОРО", "SOON", "即将推出"), FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = Muted };
        return chip;
    }

    /// <summary>An empty-state placeholder: icon, title, text and an optional primary button.</summary>
    private static UIElement Empty(string icon, string title, string text, (string Label, Action Action)? button = null)
    {
        // Used both inside cards and as the body of the message and hidden cards. The button is
        // added only when given, and it is always a primary pill.
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 10) };
        panel.Children.Add(new TextBlock { Text = icon, FontSize = 30, HorizontalAlignment = HorizontalAlignment.Center });
        var heading = DesktopUi.Text(title, 16, Brushes.White, true);
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        heading.Margin = new Thickness(0, 6, 0, 0);
        panel.Children.Add(heading);
        var body = DesktopUi.Text(text, 13.5, Muted, false);
        body.TextAlignment = TextAlignment.Center;
        body.MaxWidth = 420;
        body.Margin = new Thickness(0, 6, 0, 0);
        panel.Children.Add(body);
        if (button is { } action)
        {
            var pill = Pill(action.Label, action.Action, true);
            pill.HorizontalAlignment = HorizontalAlignment.Center;
            pill.Margin = new Thickness(0, 14, 0, 0);
            panel.Children.Add(pill);
        }
        return panel;
    }

    /// <summary>A rounded button; without an action it is a plain label.</summary>
    private static Border Pill(string label, Action? action, bool primary = false)
    {
        // Primary pills use dark text on the lime fill, and the others use light text on a
        // translucent dark fill.
        var text = new TextBlock
        {
            Text = label,
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = primary ? Brushes.Black : Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(text);
        // Each pill gets its own pair of brushes, which the hover handlers switch between.
        var normal = primary ? new SolidColorBrush(Lime) : DesktopUi.Brush("#59000000");
        var hover = primary ? DesktopUi.Brush("#CCFF2E") : DesktopUi.Brush("#26FFFFFF");
        var border = new Border
        {
            Child = content,
            Padding = new Thickness(16, 0, 16, 0),
            Height = 36,
            CornerRadius = new CornerRadius(8),
            Background = normal,
            BorderBrush = primary ? Brushes.Transparent : DesktopUi.Brush("#73FFFFFF"),
            BorderThickness = new Thickness(1),
            Cursor = action == null ? Cursors.Arrow : Cursors.Hand,
        };
        // Only clickable pills get hover and click handlers. The action runs on mouse-up over the
        // pill, after the rest of the page has been built.
        if (action != null)
        {
            border.MouseEnter += (_, _) => border.Background = hover;
            border.MouseLeave += (_, _) => border.Background = normal;
            border.MouseLeftButtonUp += (_, _) => action();
        }
        return border;
    }
}
