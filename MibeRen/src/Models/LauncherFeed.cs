/*
 * JSON shape of the launcher news feed: lists of notices and updates, each item carrying version,
 * category, title, date, content and link, plus links to fuller lists. The attributes map
 * properties to camel-case JSON keys.
 */
using System.Text.Json.Serialization;

namespace MibeRen.Models;

public sealed class LauncherFeed
{
    [JsonPropertyName("notices")]
    public List<LauncherFeedItem> Notices { get; set; } = new();

    [JsonPropertyName("updates")]
    public List<LauncherFeedItem> Updates { get; set; } = new();

    [JsonPropertyName("moreNoticesUrl")]
    public string MoreNoticesUrl { get; set; } = "";

    [JsonPropertyName("moreUpdatesUrl")]
    public string MoreUpdatesUrl { get; set; } = "";
}

public sealed class LauncherFeedItem
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("category")]
    public string Category { get; set; } = "공지";

    [JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [JsonPropertyName("date")]
    public string Date { get; set; } = "";

    [JsonPropertyName("content")]
    public string Content { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";
}
