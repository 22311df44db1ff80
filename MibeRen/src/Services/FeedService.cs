/*
 * Loads the launcher's notice and update feed, either from an http or https URL or, when no URL is
 * given, from a launcher-feed.json file next to the application. Both sources go through
 * DeserializeAsync. It accepts case-insensitive property names, trailing commas and comments,
 * drops items whose title is blank, and keeps at most 5 notices and 50 updates.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using MibeRen.Models;

namespace MibeRen.Services;

public sealed class FeedService
{
    private readonly HttpClient _httpClient = LauncherHttp.Create(TimeSpan.FromSeconds(8));
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    public async Task<LauncherFeed> LoadAsync(string feedUrl, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(feedUrl))
        {
            // A blank or whitespace URL is not an error; it falls back to the bundled local feed.
            return await LoadLocalAsync(cancellationToken);
        }

        // Relative addresses and schemes such as file or ftp are rejected before any request is
        // made.
        if (!Uri.TryCreate(feedUrl, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https"))
        {
            throw new InvalidDataException("공지 피드 주소는 http 또는 https 주소여야 합니다.");
        }

        await using var stream = await _httpClient.GetStreamAsync(uri, cancellationToken);
        return await DeserializeAsync(stream, cancellationToken);
    }

    public async Task<LauncherFeed> LoadLocalAsync(CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "launcher-feed.json");
        if (!File.Exists(path))
        {
            // A missing local file gives an empty feed instead of an exception.
            return new LauncherFeed();
        }

        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            8192,
            true);
        return await DeserializeAsync(stream, cancellationToken);
    }

    private async Task<LauncherFeed> DeserializeAsync(Stream stream, CancellationToken cancellationToken)
    {
        // A JSON body that is the literal null deserializes to null, so it is replaced with an
        // empty feed.
        var feed = await JsonSerializer.DeserializeAsync<LauncherFeed>(stream, _jsonOptions, cancellationToken)
                   ?? new LauncherFeed();
        // Filtering runs before Take, so the caps count only titled items; for example, 7 notices
        // with 2 untitled ones keep the 5 valid ones.
        feed.Notices = feed.Notices.Where(IsValidItem).Take(5).ToList();
        feed.Updates = feed.Updates.Where(IsValidItem).Take(50).ToList();
        return feed;
    }

    private static bool IsValidItem(LauncherFeedItem item)
    {
        return !string.IsNullOrWhiteSpace(item.Title);
    }
}
