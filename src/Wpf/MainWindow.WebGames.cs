/*
 * Starts web games from the launcher and holds the static game catalogue and the tray menu
 * styling. A launch passes several gates in order: the game must not be marked coming soon, no
 * critical Hub update may be pending, and the game's view must allow play. After that it opens
 * either a signed-in session or a plain HTTPS page in a game window. Every opened window goes
 * through TrackWindowPlaytime, so the last launch is saved and play time runs until the window
 * closes. The _launching set keeps each key from starting twice at once.
 */
using System.Media;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Forms;
using Hub.Wpf.Views;
using Application = System.Windows.Application;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using ToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using Clipboard = System.Windows.Clipboard;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;
using MessageBox = System.Windows.MessageBox;
using Color = System.Windows.Media.Color;

namespace Hub.Wpf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// setEnabled and setStatus let the caller's button and status text follow the launch.
        /// Every early return leaves the button state untouched, except the session path, which
        /// always re-enables it in its finally block.
        /// </summary>
        private async Task PlayWebProjectAsync(ProjectDisplayInfo info, Action<bool> setEnabled, Action<string> setStatus)
        {
            if (IsComingSoon(info))
            {
                setStatus(Localize("Игра пока недоступна", "The game is not available yet", "游戏暂不可用"));
                return;
            }
            if (CriticalHubUpdatePending)
            {
                setStatus(Localize("Сначала обновите Hub — вышла важная версия.", "Update Hub first — an important version is out.", "请先更新 Hub —— 重要版本已发布。"));
                MaybePromptHubUpdate(true);
                return;
            }
            // A key with no view entry is not blocked here. Only a view that exists and reports it
            // cannot play stops the launch, and its BlockedNote is shown.
            if (_projectViews.TryGetValue(info.Key, out var gameView) && !gameView.CanPlay)
            {
                setStatus(gameView.BlockedNote);
                return;
            }
            // If the key has no local info, local stays null, so sso is null and the code falls
            // through to the plain URL path below.
            _projectInfo.TryGetValue(info.Key, out var local);
            var sso = local?.Sso;
            if (sso != null && sso.IsComplete)
            {
                // HashSet.Add returns false when the key is already launching, so a second click
                // during a launch does nothing. The finally block removes the key again on every
                // exit, including the early returns inside try.
                if (!_launching.Add(info.Key)) return;
                setEnabled(false);
                try
                {
                    // Re-check access before a session is created.
                    if (!string.IsNullOrWhiteSpace(sso.EffectiveStatusUrl) && _projectViews.TryGetValue(info.Key, out var fresh))
                    {
                        // Access is refreshed with force before any session is started. The launch
                        // then stops if the view looked up just before now reports that it cannot
                        // play.
                        await RefreshAccessAsync(force: true);
                        if (!fresh.CanPlay)
                        {
                            setStatus(fresh.BlockedNote);
                            return;
                        }
                    }

                    var result = await RunWithGameLaunchAsync<WebGameSsoClient.Result>(
                        sso,
                        setStatus,
                        async token =>
                        {
                            // Any locale other than ru or zh maps to en_us.
                            var locale = _currentLocale switch
                            {
                                "ru" => "ru_ru",
                                "zh" => "zh_cn",
                                _ => "en_us",
                            };
                            // The mapped locale is passed only for the two keys named in the
                            // condition. Every other game gets a null locale.
                            var started = await WebGameSsoClient.StartSessionAsync(
                                sso,
                                token,
                                info.Key is "NinjaWars" or "ChibiReborn" ? locale : null);
                            // Besides the started session, the lambda returns its status and
                            // reason for RunWithGameLaunchAsync to act on.
                            return (started.Status, started.Reason, started);
                        });
                    // A null result ends the launch without a window. The status text is left as
                    // the wrapper set it.
                    if (result is null) return;

                    // The window opens on the session's play URL with the session cookies
                    // preloaded.
                    var window = new GameWebViewWindow(info.Title, result.PlayUrl, result.Cookies, GameWindowIcon(info.Key), GameWindowAppId(info.Key));
                    TrackWindowPlaytime(info.Key, window);
                    window.Show();
                    setStatus("");
                }
                catch (Exception ex)
                {
                    setStatus(Localize("Ошибка: ", "Error: ", "错误：") + ex.Message);
                }
                finally
                {
                    _launching.Remove(info.Key);
                    setEnabled(true);
                }
                return;
            }
            // The URL is chosen in order: a non-blank local WebUrl, then info.DefaultWebUrl, then
            // the empty string. The empty string fails Uri.TryCreate below.
            var webUrl = string.IsNullOrWhiteSpace(local?.WebUrl) ? info.DefaultWebUrl ?? "" : local!.WebUrl!;
            if (!Uri.TryCreate(webUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                setStatus(Localize("Игра пока недоступна", "The game is not available yet", "游戏暂不可用"));
                return;
            }

            // This window gets null for cookies, so the page opens with no session.
            var plainWindow = new GameWebViewWindow(info.Title, uri.AbsoluteUri, null, GameWindowIcon(info.Key), GameWindowAppId(info.Key));
            TrackWindowPlaytime(info.Key, plainWindow);
            plainWindow.Show();
            setStatus("");
        }

        /// <summary>
        /// All keys but one use their own IconImage. For that key, bundled art is used unless
        /// HubContent reports site content. The bundled logo is cropped to the region starting at x
        /// 36, y 92, 1680 wide and 720 high. Site art falls back to IconImage when it is missing.
        /// </summary>
        private static ImageSource? RailIcon(ProjectDisplayInfo p)
        {
            if (p.Key != "ChibiReborn") return p.IconImage;
            if (!HubContent.FromSite(p.Key))
            {
                return new CroppedBitmap(Views.DesktopUi.Art("Reborn/logo.png"), new Int32Rect(36, 92, 1680, 720));
            }
            return HubContent.Art(p.Key, "logo") ?? p.IconImage;
        }

        /// <summary>
        /// Returns null for every other key, so the game window keeps its default icon.
        /// </summary>
        private static string? GameWindowIcon(string key) =>
            key == "ChibiReborn" ? Views.DesktopUi.ArtUri("Reborn/window.ico") : null;

        private static string? GameWindowAppId(string key) =>
            key == "ChibiReborn" ? "Altezo.DalratroHub.ChibiReborn" : null;

        /// <summary>
        /// Call this before Show. The last launch is saved first, then a play time session is
        /// started with window.Close handed to Playtime.Start. The Closed handler stops that same
        /// session object.
        /// </summary>
        private static void TrackWindowPlaytime(string key, Window window)
        {
            HubLocalSettings.SaveLastLaunch(key);
            var session = Playtime.Start(key, window.Close);
            window.Closed += (_, _) => Playtime.Stop(session);
        }
    }
} // namespace Hub.Wpf

namespace Hub.Wpf
{
    public partial class MainWindow
    {
        private static readonly TimeSpan GameCodeReuse = TimeSpan.FromSeconds(90);
        private static readonly TimeSpan ActivationCheckGap = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan UpdatePromptSnooze = TimeSpan.FromHours(6);

        // Games the launcher knows about.
        private static readonly ProjectDisplayInfo[] KnownProjects =
        [
            new("Fenix", ProjectKind.Flash, "Феникс", "Ф",
                "background/projects/Fenix/hero.jpg", "background/projects/Fenix/bg.jpg",
                "Феникс — возрождённый сервер ChibiNinja: классический мир на новом сервере, вход через аккаунт Dalratro Hub.",
                "Phoenix — the reborn ChibiNinja server: the classic world on a new server, sign in with your Dalratro Hub account.",
                "凤凰 —— 重生的 ChibiNinja 服务器：经典世界来到新服务器，使用 Dalratro Hub 账号登录。",
                IconImagePath: "icons/projects/fenix.png", IconSize: 48, EventsProject: "chibininja", EventsServer: "fenix",
                TitleEn: "Phoenix", TitleZh: "凤凰"),
            new("NinjaWars", ProjectKind.Web, "NinjaWars", "NW",
                "background/projects/NinjaWars/hero.jpg", "background/projects/NinjaWars/bg.jpg",
                "Отдельная игра во вселенной ChibiNinja — открывается прямо в окне Hub, без установки.",
                "A separate game in the ChibiNinja universe — play inside Hub, without installing a client.",
                "ChibiNinja 世界观下的独立游戏，直接在 Hub 中运行，无需安装客户端。",
                IconImagePath: "icons/projects/ninjawars.png", EventsProject: "ninjawars"),
            new("ChibiReborn", ProjectKind.Web, "Chibi Reborn", "R",
                "DesignAssets/Reborn/hero-banner-clean.png", "DesignAssets/Reborn/background.png",
                "CHIBI NINJA REBORN — возвращение легендарного мира шиноби в новом формате. Собирай отряд, развивай героев и открой новую главу!",
                "CHIBI NINJA REBORN — a new chapter in the legendary shinobi world. Build your squad and develop your heroes!",
                "CHIBI NINJA REBORN —— 传奇忍者世界的新篇章。组建队伍，培养英雄，开启冒险！",
                DefaultWebUrl: "https://s1.reborn.example/?app=hub"),
            new("Battlecards", ProjectKind.Installed, "BattleCards", "BC", "", "",
                "Карточная стратегия во вселенной Dalratro: собирай колоду и сражайся с игроками.",
                "A card strategy game in the Dalratro universe: build your deck and battle other players.",
                "Dalratro 世界观下的卡牌策略游戏：组建卡组，与其他玩家对战。")
        ];

        private static readonly bool CurrencySplit = true;

        /// <summary>
        /// Chooses among the three strings with HubText.Pick, using the locale active at the time
        /// of the call.
        /// </summary>
        private string L(string ru, string en, string zh) =>
            HubText.Pick(_currentLocale, ru, en, zh);

        // Title of the known project that owns a reward, otherwise the event's project.
        internal static string MentionedProject(InventoryReward r)
        {
            // Array.FindIndex returns the first project that owns the reward, or -1 when none
            // does. In that case the event's own project name is used.
            var index = Array.FindIndex(KnownProjects, p => p.OwnsReward(r));
            return index >= 0 ? KnownProjects[index].Title : r.Event.Project;
        }

        /// <summary>
        /// Paints the Windows Forms tray menu in one dark palette. Backgrounds, the image margin,
        /// the hover state, text, separators and the border are all drawn here instead of by the
        /// professional renderer's gradients.
        /// </summary>
        private sealed class TrayMenuRenderer : ToolStripProfessionalRenderer
        {
            internal static readonly System.Drawing.Color Back = System.Drawing.Color.FromArgb(27, 30, 35);
            private static readonly System.Drawing.Color Hover = System.Drawing.Color.FromArgb(46, 51, 59);
            internal static readonly System.Drawing.Color Text = System.Drawing.Color.FromArgb(230, 232, 235);
            private static readonly System.Drawing.Color Line = System.Drawing.Color.FromArgb(52, 57, 65);
            private static readonly System.Drawing.Color Border = System.Drawing.Color.FromArgb(42, 46, 53);

            /// <summary>
            /// RoundedEdges is turned off so the square border drawn below matches the menu's
            /// corners.
            /// </summary>
            public TrayMenuRenderer() : base(new Colors()) { RoundedEdges = false; }

            protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
            {
                using var brush = new System.Drawing.SolidBrush(Back);
                e.Graphics.FillRectangle(brush, e.AffectedBounds);
            }

            protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
            {
                using var brush = new System.Drawing.SolidBrush(Back);
                e.Graphics.FillRectangle(brush, e.AffectedBounds);
            }

            protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
            {
                using var pen = new System.Drawing.Pen(Border);
                var bounds = e.AffectedBounds;
                // Width and height are reduced by one because DrawRectangle with a pen covers one
                // pixel past the given size. Without this, the right and bottom edges would fall
                // outside the bounds.
                e.Graphics.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
            }

            protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
            {
                // Item painting uses coordinates local to the item, so the rectangle starts at the
                // origin and takes the item's size.
                var rect = new System.Drawing.Rectangle(System.Drawing.Point.Empty, e.Item.Size);
                // Disabled items never show the hover colour, even when selected.
                using var brush = new System.Drawing.SolidBrush(e.Item.Selected && e.Item.Enabled ? Hover : Back);
                e.Graphics.FillRectangle(brush, rect);
            }

            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                e.TextColor = Text;
                // The colour is set on the event args first, so the base call draws the text in
                // the dark theme's light colour.
                base.OnRenderItemText(e);
            }

            protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
            {
                // The separator is one line across the full item width at half its height.
                var y = e.Item.Height / 2;
                using var pen = new System.Drawing.Pen(Line);
                e.Graphics.DrawLine(pen, 0, y, e.Item.Width, y);
            }

            /// <summary>
            /// Supplies the same palette to the parts the base renderer still takes from its colour
            /// table. This keeps gradients and selection borders from falling back to the default
            /// light colours.
            /// </summary>
            private sealed class Colors : ProfessionalColorTable
            {
                public override System.Drawing.Color ToolStripDropDownBackground => Back;
                public override System.Drawing.Color ImageMarginGradientBegin => Back;
                public override System.Drawing.Color ImageMarginGradientMiddle => Back;
                public override System.Drawing.Color ImageMarginGradientEnd => Back;
                public override System.Drawing.Color MenuBorder => Border;
                public override System.Drawing.Color MenuItemBorder => Hover;
                public override System.Drawing.Color MenuItemSelected => Hover;
                public override System.Drawing.Color SeparatorDark => Line;
                public override System.Drawing.Color SeparatorLight => Line;
            }
        }
    }
}
