/*
 * Pages through update feed items ten at a time, keeps at most fifty entries that have titles, and
 * derives a one-line summary for each entry.
 */
using MibeRen.Models;

namespace MibeRen.Services;

public sealed class UpdateHistory
{
    public const int PageSize = 10;
    public const int MaximumPages = 5;
    public const int MaximumEntries = PageSize * MaximumPages;
    private readonly LauncherFeedItem[] _entries;

    public UpdateHistory(IEnumerable<LauncherFeedItem> entries)
    {
        // Items with blank titles are removed before the 50-entry cap, so the cap counts only
        // titled items.
        _entries = entries.Where(item => !string.IsNullOrWhiteSpace(item.Title)).Take(MaximumEntries).ToArray();
    }

    public int Count => _entries.Length;
    /// <summary>
    /// Ceiling division with a minimum of one page: 0 items give 1 page and 23 items give 3.
    /// </summary>
    public int PageCount => Math.Max(1, (Count + PageSize - 1) / PageSize);
    public int PageIndex { get; private set; }
    public bool HasPrevious => PageIndex > 0;
    public bool HasNext => PageIndex + 1 < PageCount;

    public IReadOnlyList<LauncherFeedItem> Entries => _entries.Skip(PageIndex * PageSize).Take(PageSize).ToArray();

    public void GoTo(int pageIndex)
    {
        // Out-of-range requests are clamped, so with 3 pages GoTo(7) lands on index 2.
        PageIndex = Math.Clamp(pageIndex, 0, PageCount - 1);
    }

    public static string Summary(LauncherFeedItem entry)
    {
        // Returns the first non-blank trimmed line that is not the details hint, or a fixed
        // fallback prompt when there is none.
        return (entry.Content ?? "")
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .FirstOrDefault(line => line.Length > 0 && line != UpdateNoticeService.DetailsHint)
            ?? "눌러서 업데이트 내용을 확인하세요.";
    }
}
