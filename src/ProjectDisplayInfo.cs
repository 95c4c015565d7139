/*
 * Each project's display details come from the site when HubContent reports its key as
 * site-backed, and otherwise from the local fields and bundled resources. The static Locale is
 * shared by every instance, so changing it changes Title for all projects at once. Events and
 * rewards belong to a project by matching EventsProject, and also EventsServer when that is set.
 */
namespace Hub;

using System.Windows.Media;
using Hub.Wpf;

/// User-visible facts about one game/project in one source.
internal readonly record struct ProjectDisplayInfo(
    string Key, ProjectKind Kind, string TitleRu, string IconGlyph,
    string HeroImagePath, string BackgroundImagePath,
    string DescriptionRu, string DescriptionEn, string DescriptionZh,
    bool ComingSoon = false, string? IconImagePath = null,
    double IconSize = 38,
    string? EventsProject = null, string? EventsServer = null,
    string? DefaultWebUrl = null,
    string? TitleEn = null, string? TitleZh = null)
{
    /// Active language used for titles.
    public static string Locale { get; set; } = "ru";

    // The site's name wins; otherwise the locally known title for the active language.
    public string Title => HubContent.Name(Key, Locale)
        ?? (Locale switch { "ru" => TitleRu, "zh" => TitleZh ?? TitleRu, _ => TitleEn ?? TitleRu });

    /// Icon to draw: the site's icon for site-backed projects, otherwise the local image if any.
    public ImageSource? IconImage => HubContent.FromSite(Key)
        ? HubContent.Art(Key, "icon")
        : IconImagePath is { } p ? ResourceImages.TryLoad(p) : null;

    /// <summary>
    /// Uses the locale passed in, not the static Locale. A site-backed project with no site text
    /// yields an empty string. For local text, any locale other than "ru" or "zh" gets English.
    /// </summary>
    public string Description(string locale) => HubContent.FromSite(Key)
        ? HubContent.About(Key, locale) ?? ""
        : locale switch { "ru" => DescriptionRu, "zh" => DescriptionZh, _ => DescriptionEn };

    /// <summary>
    /// Site-backed projects take their background from DesktopUi by key; all others load
    /// BackgroundImagePath as a resource.
    /// </summary>
    public ImageSource? BackgroundArt => HubContent.FromSite(Key)
        ? Wpf.Views.DesktopUi.BackgroundImage(Key)
        : ResourceImages.TryLoad(BackgroundImagePath);

    /// Site-backed: site hero → site background → Blank. Otherwise a "DesignAssets/" path is
    /// drawn from the bundled design, any other path is loaded as a resource.
    public ImageSource? HeroArt => HubContent.FromSite(Key)
        ? HubContent.Art(Key, "hero") ?? HubContent.Art(Key, "background") ?? Wpf.Views.DesktopUi.Blank
        : HeroImagePath.StartsWith("DesignAssets/")
            ? Wpf.Views.DesktopUi.Art(HeroImagePath[13..])
            : ResourceImages.TryLoad(HeroImagePath);

    /// <summary>
    /// With no EventsProject the project owns no events. A null EventsServer accepts an event on
    /// any server; otherwise the event's Servers list must contain that server.
    /// </summary>
    public bool OwnsEvent(EventSummary e) =>
        EventsProject is not null && e.Project == EventsProject &&
        (EventsServer is null || e.Servers.Contains(EventsServer));

    /// <summary>
    /// Follows the same rule as OwnsEvent, but a reward has a single Server, so it must equal
    /// EventsServer.
    /// </summary>
    public bool OwnsReward(InventoryReward r) =>
        EventsProject is not null && r.Event.Project == EventsProject &&
        (EventsServer is null || r.Server == EventsServer);
}
