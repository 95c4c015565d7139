/*
 * Pairs an article's NewsItem header with its unparsed JSON body for later reading.
 */
using System.Net.Http;
using System.Text.Json;

namespace Hub;

/// <summary>
/// Per-article envelope: head item plus the raw JSON body.
/// </summary>
internal sealed class NewsArticle
{
    public NewsItem Head { get; init; } = new();

    public JsonElement Body { get; set; }
}
