/*
 * Holds the news list, banners and the all-news link, and picks the news items to show for one
 * game.
 */
using System.Text.Json;
using System.Windows;

namespace Hub;

/// <summary>
/// News, banners and the link to all news.
/// </summary>
internal sealed class NewsFeed
{
    /// <summary>
    /// Banners are never returned. An empty slug list matches every item, and an item without a
    /// slug shows for every game. With patchNotesOnly, only PatchNote items pass.
    /// </summary>
    public List<NewsItem> ForGame(IReadOnlyCollection<string> siteSlugs, bool patchNotesOnly = false) =>
        News.Where(n => n.Kind != PromoKind.Banner
                     && (siteSlugs.Count == 0 || n.SiteSlug is null || siteSlugs.Contains(n.SiteSlug))
                     && (!patchNotesOnly || n.Kind == PromoKind.PatchNote)).ToList();
    public List<NewsItem> News { get; set; } = [];
    public List<BannerItem> Banners { get; set; } = [];
    public string AllNewsUrl { get; set; } = "";
}
