/*
 * Container filled by the news client.
 */
namespace Hub;

internal sealed class NewsFeed
{
    public List<NewsItem> News { get; set; } = new();
    public List<BannerItem> Banners { get; set; } = new();
    public string AllNewsUrl { get; set; } = "";
}
