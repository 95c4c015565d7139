/*
 * Builds the colours, art, localised copy and status badges that the game detail view draws for
 * one game. For() always starts from a built-in theme picked by key and, when the catalogue has
 * that game, FromContent overwrites its copy, stage, accents and art in place on that fresh
 * instance. The view then reads the result through locale-taking helpers (TaglineText, Eyebrow,
 * Facts, Badges, NonEmpty) and through brush properties that build a new frozen brush on every
 * read. Every localised value is a (Ru, En, Zh) tuple whose order must match the Locales array,
 * because FromContent fills the tuples by array index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Hub.Wpf.Views;

/// <summary>
/// Per-game visual identity for the game detail view — the web app's
/// <c>GAME_THEMES[key]</c>. One per registered game. Adding a title is adding
/// an entry here plus its hero art, not writing another page.
///
/// ChibiReborn is electric cyan against magenta; NinjaWars and Fenix sit on
/// Hub's own accent, green.
/// </summary>
sealed class GameTheme
{ /// <summary>
    /// The game's theme, overlaid with the site's copy, art and metadata when the catalog
    /// has such a game — that is the whole point of the catalog: re-describing a game is a
    /// site push, not an app release. A theme Hub has no art for gets no compiled-in art.
    /// </summary>
    static GameTheme FromContent(GameTheme t, ContentGame game)
    {
        // Set first so that Eyebrow, which reads this flag, treats the overlaid Genre as the whole
        // eyebrow rather than a bare word.
        t.FromSite = true;
        // One entry per locale in Locales order, so index 0 is Russian, 1 English and 2 Chinese;
        // an entry may be null, and the helpers below treat that like blank text.
        ContentText[] text = [.. Locales.Select(l => HubContent.Text(t.Key, l))];
        (string, string, string) field(Func<ContentText, string> f)
        {
            // A missing locale entry or a whitespace-only value becomes "", which is not replaced
            // by another language's text.
            string plain(int i) => text[i] is { } x && !string.IsNullOrWhiteSpace(f(x)) ? f(x).Trim() : "";
            return (plain(0), plain(1), plain(2));
        }
        (string, string, string)[] lines(Func<ContentText, List<string>> f)
        {
            // Lists are padded rather than cut: with Russian holding 3 tags and English 2, Max
            // gives 3 rows, and the third row's En slot is "". NonEmpty later drops that row for
            // an English reader.
            var lists = text.Select(x => x is { } c ? f(c) ?? new List<string>() : new List<string>()).ToArray();
            string line(int lang, int i) => i < lists[lang].Count ? lists[lang][i].Trim() : "";
            return [.. Enumerable.Range(0, lists.Max(l => l.Count))
                .Select(i => (line(0, i), line(1, i), line(2, i)))];
        }

        // Tagline and Genre are replaced outright, so a site entry with no copy at all leaves them
        // empty instead of keeping the built-in text.
        t.Tagline = field(x => x.Tagline);
        t.Genre = field(x => x.Genre);
        t.Tags = lines(x => x.Tags);
        t.Features = lines(x => x.Features);
        // A new dictionary, so a locale whose catalogue rows are empty has no key and Facts
        // returns null for it.
        t._facts = new();
        for (var i = 0; i < Locales.Length; i++)
        {
            // Rows with a blank label are skipped; both label and value are trimmed.
            var rows = text[i]?.Facts;
            if (rows is { Count: > 0 })
                t._facts[Locales[i]] = rows.Where(f => !string.IsNullOrWhiteSpace(f.Label))
                                           .Select(f => (f.Label.Trim(), f.Value.Trim())).ToList();
        }
        // A null or unrecognised stage string falls to Live, which adds no stage badge.
        t.Stage = game.Stage switch
        {
            "open_test"   => GameStage.OpenTest,
            "closed_test" => GameStage.ClosedTest,
            "coming_soon" => GameStage.ComingSoon,
            _             => GameStage.Live,
        };
        t.IsNew = game.IsNew ?? false;
        // TryColor rejects anything that is not exactly "#RRGGBB", so a missing or malformed
        // primary gives Hub's accent.
        t.Accent = TryColor(game.Accent?.Primary) ?? HubAccent;
        // The rule falls back to the accent that was just resolved, so a site entry with only a
        // primary colour leaves Rule equal to Accent, and TaglineBrush then ends in white.
        t.Rule = TryColor(game.Accent?.Secondary) ?? t.Accent;
        // The compiled-in art and its layout values are cleared, so a catalogued game shows only
        // the site's art, or HeroImage's blank image when the site has none.
        t.HeroArt = "";
        t.LogoArt = null;
        t.RevealAt = 0;
        t.ArtRatio = 3d;
        // The hero image is taken only when the catalogue also reports positive dimensions. An
        // image without them is ignored and ArtRatio stays 3.
        if (HubContent.Art(t.Key, "hero") is { } heroImg
            && HubContent.ArtInfo(t.Key, "hero") is { Width: > 0, Height: > 0 } h)
        {
            t._heroImage = heroImg;
            // For example, a 1920×640 hero gives 3.0. The cast to double keeps the fraction, since
            // integer division would turn 1000×300 into 3 rather than 3.33.
            t.ArtRatio = (double)h.Width / h.Height;
        }
        // The logo needs no dimensions, because LogoAspect, not the image, sets its frame.
        if (HubContent.Art(t.Key, "logo") is { } logoImg) { t._logoImage = logoImg; }
        return t;
    }
    static Color? TryColor(string hex)
    {
        // Only the seven-character "#RRGGBB" form passes: "#12AB34" converts, while a
        // nine-character "#AARRGGBB" or a bare "12AB34" returns null before the converter runs.
        if (string.IsNullOrWhiteSpace(hex) || hex.Length != 7 || hex[0] != '#') return null;
        // The converter throws FormatException on bad hex digits, such as "#12ZZ34"; that is
        // turned into null so the caller's fallback colour applies.
        try { return (Color)ColorConverter.ConvertFromString(hex); }
        catch (FormatException) { return null; }
    }
    /// <summary>
    /// Because so many members are required, every construction must use an object initializer that
    /// sets them, as Builtin does.
    /// </summary>
    public GameTheme() { }

    /// <summary>Locales the site may localise a game's copy into.</summary>
    static readonly string[] Locales = ["ru", "en", "zh"];

    /// <summary>
    /// Set only by FromContent; when null, HeroImage and LogoImage fall back to the compiled-in
    /// paths.
    /// </summary>
    ImageSource _heroImage;
    ImageSource _logoImage;
    /// <summary>
    /// Null for built-in themes, which makes Facts return null.
    /// </summary>
    Dictionary<string, List<(string, string)>> _facts;

    /// <summary>
    /// Selects the built-in theme and is the lookup key for every catalogue text and art call.
    /// </summary>
    public required string Key { get; init; }

    /// <summary>
    /// Accent and Rule have setters rather than init because FromContent replaces them on an
    /// existing instance.
    /// </summary>
    public required Color Accent { get; set; }

    public required Color Rule { get; set; }

    /// <summary>
    /// Panel, Border, PlayStyle, Heading, SiteSlug, LeftScrim and LogoAspect are init-only and
    /// never touched by FromContent, so they always keep their built-in values. Panel and Border
    /// are "#AARRGGBB" values that carry their own alpha.
    /// </summary>
    public required Color Panel { get; init; }

    public required Color Border { get; init; }

    /// <summary>Name of the style resource for the play button.</summary>
    public required string PlayStyle { get; init; }

    /// <summary>Compiled-in hero art; empty when there is none.</summary>
    public required string HeroArt { get; set; }

    /// <summary>Fraction of the panel's width the hero art reveals on the right.</summary>
    public double RevealAt { get; set; }

    public bool LeftScrim { get; init; }

    /// <summary>Compiled-in wordmark art; null when there is none.</summary>
    public string LogoArt { get; set; }

    public required (string Ru, string En, string Zh) Tagline { get; set; }

    public required (string Ru, string En, string Zh) Heading { get; init; }

    public required string SiteSlug { get; init; }

    public GameStage Stage { get; set; }

    public bool IsNew { get; set; }

    /// <summary>Whether the site's catalog overlaid this theme.</summary>
    public bool FromSite { get; private set; }

    /// <summary>The site's hero art, else the compiled-in one, else a blank image.</summary>
    public ImageSource HeroImage
        => _heroImage ?? (HeroArt == "" ? DesktopUi.Blank : DesktopUi.Art(HeroArt));

    /// <summary>The site's wordmark, else the compiled-in one, else none.</summary>
    public ImageSource LogoImage
        => _logoImage ?? (LogoArt is null ? null : DesktopUi.Art(LogoArt));

    /// <summary>
    /// The site's fact rows for <paramref name="locale"/> (English for any other locale);
    /// null when the site has none.
    /// </summary>
    public IReadOnlyList<(string, string)> Facts(string locale)
        => _facts is not null
           && _facts.TryGetValue(locale is "ru" or "zh" ? locale : "en", out var rows)
           && rows.Count > 0
            ? rows : null;

    /// <summary><see cref="Tagline"/> in the reader's language, trimmed.</summary>
    public string TaglineText(string locale)
        => HubText.Pick(locale, Tagline.Ru, Tagline.En, Tagline.Zh).Trim();

    /// <summary>
    /// One short localised line about the game under the title — the genre
    /// caption room the web page has next to it. Empty means none.
    /// </summary>
    public required (string Ru, string En, string Zh) Genre { get; set; }

    /// <summary>Genre tags for the metadata column, HOYOVERSE style.</summary>
    public required (string Ru, string En, string Zh)[] Tags { get; set; }

    /// <summary>
    /// Selling points for the "Об игре" column, localised. Empty strings drop a row.
    /// </summary>
    public required (string Ru, string En, string Zh)[] Features { get; set; }

    /// <summary>
    /// <see cref="Genre"/> as the eyebrow over the title — "CHIBININJA · RPG".
    /// </summary>
    public string? Eyebrow(string locale)
    {
        // The genre is picked for the reader's locale and trimmed before the blank check. From the
        // site, an empty genre gives no eyebrow.
        var g = HubText.Pick(locale, Genre.Ru, Genre.En, Genre.Zh).Trim();
        // From the site the genre already IS the whole eyebrow ("MMORPG") — prefixing it with
        // the project again ("CHIBININJA · MMORPG") told the same thing twice. Hardcoded themes
        // keep the prefix: their Genre is a bare word and nothing else would name the platform.
        if (FromSite) return g == "" ? null : g.ToUpperInvariant();
        // On the built-in path, the first theme's key gets no eyebrow. Every other key gets the
        // fixed prefix, so an "MMORPG" genre becomes the prefix, a dot and "MMORPG".
        return Key == "ChibiReborn" ? null : $"CHIBININJA · {g.ToUpperInvariant()}";
    }

    /// <summary>
    /// Rows with nothing in the reader's language are dropped, exactly as the web app
    /// drops a fact whose active-locale value is empty.
    /// </summary>
    public static IEnumerable<(string Ru, string En, string Zh)> NonEmpty(
        IEnumerable<(string Ru, string En, string Zh)> items, string locale)
        => items.Where(x => !string.IsNullOrWhiteSpace(HubText.Pick(locale, x.Ru, x.En, x.Zh)));

    /// <summary>The accent over the hero image, as the brush every accented element uses.</summary>
    public SolidColorBrush AccentBrush => Freeze(Accent);

    /// <summary>Accent at the given alpha — the spotlight bloom and panel strokes.</summary>
    public SolidColorBrush AccentAlpha(byte a) => Freeze(Color.FromArgb(a, Accent.R, Accent.G, Accent.B));

    /// <summary>
    /// The accent/white/rule tagline gradient. When a game's two accents coincide (Fenix) the
    /// rule end would erase the effect entirely, so it falls back to white there.
    /// </summary>
    public LinearGradientBrush TaglineBrush
    {
        get
        {
            // Horizontal left-to-right gradient: accent at the start, white in the middle, rule
            // colour at the end.
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0), EndPoint = new Point(1, 0),
            };
            brush.GradientStops.Add(new GradientStop(Accent, 0));
            brush.GradientStops.Add(new GradientStop(Colors.White, 0.5));
            // With equal colours the accent-to-rule sweep would collapse into an
            // accent–white–accent band, so the last stop uses white instead.
            brush.GradientStops.Add(new GradientStop(Rule == Accent ? Colors.White : Rule, 1));
            // Frozen like the solid brushes, which makes it read-only. A new brush is built on
            // every read of the property.
            brush.Freeze();
            return brush;
        }
    }

    /// <summary>
    /// The game's status badges: "new", then either "coming soon" or its test stage.
    /// </summary>
    public IEnumerable<(string, Color)> Badges(string locale, bool comingSoon)
    {
        // Local shorthand so each badge lists its three translations in the same Ru, En, Zh order
        // as the theme's tuples.
        string pick(string ru, string en, string zh) => HubText.Pick(locale, ru, en, zh);

        // The "new" badge is yielded first whenever IsNew is set, whatever the stage or caller
        // flag.
        if (IsNew) yield return (pick("НОВИНКА", "NEW", "新游戏"), C("#F125B5"));
        // The caller's flag wins over Stage: with it set, only the coming-soon badge follows, and
        // no test badge is yielded.
        if (comingSoon)
        {
            yield return (pick("СКОРО", "COMING SOON", "即将推出"), C("#8F949D"));
            yield break;
        }
        // Live yields no stage badge. A theme that is new, in closed test and not flagged gives
        // two badges, new then closed test.
        switch (Stage)
        {
            case GameStage.ClosedTest:
                yield return (pick("ЗАКРЫТЫЙ ТЕСТ", "CLOSED TEST", "封闭测试"), C("#F5B53D"));
                break;
            case GameStage.OpenTest:
                yield return (pick("ОТКРЫТЫЙ ТЕСТ", "OPEN TEST", "公开测试"), C("#4DA3FF"));
                break;
            case GameStage.ComingSoon:
                // The same label and colour as the caller-flag case, so either path shows one
                // identical badge.
                yield return (pick("СКОРО", "COMING SOON", "即将推出"), C("#8F949D"));
                break;
        }
    }

    /// <summary>
    /// The family string is a fallback chain resolved against the pack URI base: the bundled face
    /// first, then the listed system fonts for glyphs it lacks.
    /// </summary>
    public static readonly FontFamily DisplayFont = new(
        new Uri("pack://application:,,,/Hub;component/"), "./Fonts/#Russo One, Microsoft YaHei UI, Segoe UI");
    public static readonly FontFamily UiFont = new("Segoe UI");

    /// <summary>
    /// Whether <paramref name="text"/> holds Thai or Vietnamese letters, so the caller
    /// can hand that one TextBlock a face that carries them.
    /// </summary>
    public static bool NeedsUiFont(string text)
        => text.Any(static c => c is >= '\u0e00' and <= '\u0e7f'
                              || c is >= '\u1e00' and <= '\u1eff'
                              || c is >= '\u01a0' and <= '\u01b0');

    /// <summary>
    /// The panel colour with its alpha forced to 0xFF, giving an opaque version of the translucent
    /// Panel.
    /// </summary>
    public SolidColorBrush SolidPanelBrush => Freeze(Color.FromArgb(0xFF, Panel.R, Panel.G, Panel.B));
    public SolidColorBrush PanelBrush => Freeze(Panel);
    public SolidColorBrush BorderBrush => Freeze(Border);
    public SolidColorBrush RuleBrush => Freeze(Rule);

    /// <summary>
    /// Frozen brushes cannot be modified afterwards and can be shared across threads. Each property
    /// read still makes a new brush.
    /// </summary>
    static SolidColorBrush Freeze(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Unlike TryColor, this throws on bad input, so it is used only on the hex literals written in
    /// this class.
    /// </summary>
    static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>Hub's own accent, for a game whose catalog entry carries none.</summary>
    static readonly Color HubAccent = C("#BCFA06");

    /// <summary>
    /// A fresh built-in theme is made on every call, so FromContent's in-place changes never reach
    /// another caller's instance.
    /// </summary>
    public static GameTheme For(string key)
    {
        var content = HubContent.Game(key);
        if (content is null) return Builtin(key);
        return FromContent(Builtin(key), content);
    }

    /// <summary>
    /// Any key other than the first two falls to the last branch, which keeps the requested key but
    /// uses that theme's art, copy and slug.
    /// </summary>
    static GameTheme Builtin(string key) => key switch
    {
        "ChibiReborn" => new GameTheme
        {
            Key = "ChibiReborn",
            Accent = C("#16E7EE"), Rule = C("#F125B5"),
            // Hub's surface family a step more translucent than the reference --
            // the art threads through the colour.
            Panel = C("#C8071423"), Border = C("#7368D7EB"),
            PlayStyle = "RebornPlayButtonStyle",
            HeroArt = "Reborn/hero-banner-clean.png",
            ArtRatio = 3d,
            RevealAt = 0.365,
            LogoArt = "Reborn/logo.png",  // source wordmark, no fallback type rendered at a size it was never set at
            LogoAspect = 0.51,       // sliced to the glyphs, so the frame is theirs
            Tagline = ("Новая глава твоей истории", "A new chapter in your story", "你故事的新篇章"),
            Heading = ("Мир шиноби ждёт тебя.", "The shinobi world awaits.", "忍者世界正等待着你。"),
            SiteSlug = "chibireborn",
            Stage = GameStage.ClosedTest, IsNew = true,
            Genre = ("RPG", "RPG", "角色扮演"),
            Tags = [("RPG", "RPG", "角色扮演"), ("Аниме", "Anime", "动漫"),
                    ("Браузерная", "Browser", "网页"), ("Бесплатно", "Free to play", "免费")],
            Features =
            [
                ("Собирай свой отряд", "Build your squad", "组建你的队伍"),
                ("Развивай героев", "Develop your heroes", "培养英雄"),
                ("Играй прямо в окне Hub", "Play right inside Hub", "直接在 Hub 中游戏"),
                ("Вход через аккаунт Dalratro Hub", "Sign in with Dalratro Hub", "使用 Dalratro Hub 账号登录"),
            ],
        },
        "NinjaWars" => new GameTheme
        {
            Key = "NinjaWars",
            Accent = C("#BCFA06"), Rule = C("#BCFA06"),
            // Hub's standard tokens.
            Panel = C("#D90E1116"), Border = C("#40FFFFFF"),
            PlayStyle = "HeroPlayButtonStyle",
            // Hub's OWN crop, composited to cover its full width (its native aspect) so it is
            // shown whole rather than cropped.
            HeroArt = "nw-hero.jpg",
            ArtRatio = 3.0851485148514852,     // its own aspect
            LeftScrim = true,
            Tagline = ("Отдельная игра во вселенной ChibiNinja", "A separate game in the ChibiNinja universe", "ChibiNinja 世界观下的独立游戏"),
            Heading = ("Играй прямо в Hub.", "Play right inside Hub.", "直接在 Hub 中游戏。"),
            SiteSlug = "ninjawars",
            Genre = ("RPG", "RPG", "角色扮演"),
            Tags = [("RPG", "RPG", "角色扮演"), ("Браузерная", "Browser", "网页"), ("Бесплатно", "Free to play", "免费")],
            Features =
            [
                ("Играй прямо в окне Hub, без установки", "Play inside Hub, no installation", "在 Hub 中游戏，无需安装"),
                ("Купоны за H-coin прямо в Hub", "Coupons for H-coin right in Hub", "在 Hub 中用 H-coin 购买点券"),
                ("События и награды", "Events and rewards", "活动与奖励"),
                ("Вход через аккаунт Dalratro Hub", "Sign in with Dalratro Hub", "使用 Dalratro Hub 账号登录"),
            ],
        },
        _ => new GameTheme          // Fenix — the default, as in the web app
        {
            Key = key,
            Accent = C("#BCFA06"), Rule = C("#BCFA06"),
            Panel = C("#D90E1116"), Border = C("#40FFFFFF"),
            PlayStyle = "HeroPlayButtonStyle",
            // Hub's OWN crop of Fenix's art, at its native aspect, so the full strip is
            // shown whole.
            HeroArt = "fenix-hero.jpg",
            ArtRatio = 2.9931034482758623,     // its own aspect
            LeftScrim = true,
            Tagline = ("Классический мир ChibiNinja на новом сервере", "The classic ChibiNinja world on a new server", "经典 ChibiNinja 世界，全新服务器"),
            Heading = ("Классический мир — снова онлайн.", "The classic world is back online.", "经典世界重新上线。"),
            SiteSlug = "chibininja",
            Genre = ("MMORPG", "MMORPG", "大型多人在线角色扮演"),
            Tags = [("MMORPG", "MMORPG", "MMORPG"), ("Аниме", "Anime", "动漫"),
                    ("Онлайн", "Online", "在线"), ("PvP", "PvP", "PvP"),
                    ("Бесплатно", "Free to play", "免费")],
            Features =
            [
                ("Классический мир ChibiNinja", "The classic ChibiNinja world", "经典 ChibiNinja 世界"),
                ("Арена и сезонный рейтинг", "Arena and season rankings", "竞技场与赛季排名"),
                ("Кланы и клановые войны", "Clans and clan wars", "家族与家族战"),
                ("События с целями сервера", "Events with server-wide goals", "全服目标活动"),
                ("Многоуровневый VIP", "Multi-level VIP", "多级 VIP"),
                ("Золото за H-coin прямо в Hub", "Gold for H-coin right in Hub", "在 Hub 中用 H-coin 购买金币"),
            ],
        },
    };

    /// <summary>Width ÷ height of <see cref="HeroArt"/>; 3.0 when unknown.</summary>
    public double ArtRatio { get; set; } = 3;

    /// <summary>
    /// Width ÷ height of the wordmark inside its art — the frame
    /// <see cref="LogoArt"/> makes the view tile, which is what pushes the
    /// hero's tagline down under it instead of sitting beside it.
    /// </summary>
    public double LogoAspect { get; init; } = 0.51;
}

/// <summary>A game's release stage as the site's catalogue names it.</summary>
internal enum GameStage
{
    Live,
    OpenTest,
    ClosedTest,
    ComingSoon,
}
