/*
 * Makes sure the update feed starts with an entry for the given launcher version, creating a
 * placeholder when none matches. It also decides whether a completion notice is due after an
 * update. EnsureCurrentVersion replaces feed.Updates with the reordered list, capped at the
 * history's entry limit.
 */
using MibeRen.Models;
using System.Text.RegularExpressions;

namespace MibeRen.Services;

/// <summary>
/// Ensures the customer-facing update history reflects the exact launcher build.
/// </summary>
public static class UpdateNoticeService
{
    public const string DetailsHint = "상세 내용은 디스코드에서 확인해 주세요.";

    public static LauncherFeedItem? EnsureCurrentVersion(LauncherFeed feed, string version)
    {
        version = version.Trim();
        // Version text that is too long or does not parse returns null and leaves the feed
        // unchanged.
        if (version.Length > 32 || !Version.TryParse(version, out _))
        {
            return null;
        }

        var current = feed.Updates.FirstOrDefault(item =>
            string.Equals(item.Version, version, StringComparison.OrdinalIgnoreCase)
            || Regex.IsMatch(item.Title, @"(?<![\d.])" + Regex.Escape(version) + @"(?![\d.])"));
        if (current is null)
        {
            current = new LauncherFeedItem
            {
                Category = "업데이트",
                Version = version,
                Title = version + " 업데이트 안내",
                Content = "최신 업데이트가 준비되었습니다.",
            };
        }

        current.Version = version;
        // The match goes first, and other items with the same version are dropped so it appears
        // only once.
        feed.Updates = new[] { current }
            .Concat(feed.Updates.Where(item =>
                item != current
                && !string.Equals(item.Version, version, StringComparison.OrdinalIgnoreCase)))
            .Take(UpdateHistory.MaximumEntries)
            .ToList();
        return current;
    }

    public static bool ShouldShowCompletion(string previousVersion, string completedVersion)
    {
        // True when the completed version parses and the previous one is either unparseable or
        // lower. For example, 1.2.0 after 1.1.9 is true, and equal versions give false.
        return Version.TryParse(completedVersion, out var completed)
            && (!Version.TryParse(previousVersion, out var previous) || completed > previous);
    }
}
