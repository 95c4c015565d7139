namespace Hub;

// Per-project display data the hub stamps onto the shared game cards. Descriptions come in Ru/En/Zh;
// HeroImagePath, BackgroundImagePath and IconImagePath are optional art overrides.
internal readonly record struct ProjectDisplayInfo(
    string Key,
    ProjectKind Kind,
    string Title,
    string IconGlyph,
    string? HeroImagePath,
    string? BackgroundImagePath,
    string DescriptionRu,
    string DescriptionEn,
    string DescriptionZh,
    bool ComingSoon = false,
    // Glyph-slot override for the shelf tile; null uses IconGlyph.
    string? IconImagePath = null,
    // Glyph override size for the shelf tile.
    double IconSize = 38,
    // The project whose event feed this card's rewards and events are matched against.
    string? EventsProject = null,
    // Narrows EventsProject's feed to one server.
    string? EventsServer = null)
{
    // Does this card's project host rewards stamped with r's server? Unscoped projects own every reward of the feed.
    public bool OwnsReward(InventoryReward r) =>
        EventsProject != null && r.Event.Project == EventsProject && (EventsServer == null || r.Server == EventsServer);

    // Does the event feed attribute e to this card's project?
    public bool OwnsEvent(EventSummary e) =>
        EventsProject != null && e.Project == EventsProject && (EventsServer == null || e.Servers.Contains(EventsServer));

    // Localized copy, unknown locales falling back to Ru (the hub's base language).
    public string Description(string locale) => locale switch
    {
        "en" => DescriptionEn,
        "zh" => DescriptionZh,
        _ => DescriptionRu,
    };
}
