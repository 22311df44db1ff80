/*
 * Gathers helper bridge log files from the client's MoonClient_Server folder and turns their tails
 * into masked bytes. Find lists matching files newest first, ReadTail returns at most 16 KB from
 * the end of one file after masking, and Mask replaces the user profile path, other user folder
 * names, the machine name and IPv4-like addresses with placeholders. Relative and EntryName build
 * the two name forms used for a file.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace MibeRen.Services;

internal static class HelperBridgeLogs
{
    /// <summary>
    /// MaxFiles applies only to recent searches; full searches take up to 64 files.
    /// </summary>
    internal const int MaxFiles = 8;
    internal const int MaxBytesPerFile = 16 * 1024;
    internal static readonly TimeSpan Recent = TimeSpan.FromHours(24);
    /// <summary>
    /// Stricter than the enumeration pattern: it allows only 1 to 48 letters or digits between Moon
    /// and Bridge64.log.
    /// </summary>
    private static readonly Regex Name =
        new(@"^Moon[A-Za-z0-9]{1,48}Bridge64\.log$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Keeps the drive and Users prefix and replaces the next path segment. For example,
    /// C:\Users\someone\log becomes C:\Users\&lt;user&gt;\log.
    /// </summary>
    private static readonly Regex UserFolder = new(
        @"(?i)\b([a-z]:\\(?:users|documents and settings)\\)[^\\/:*?""<>|\r\n]+",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches any four dot-separated groups of 1 to 3 digits, including values above 255.
    /// </summary>
    private static readonly Regex Ipv4 =
        new(@"\b(?:\d{1,3}\.){3}\d{1,3}\b", RegexOptions.CultureInvariant);
    /// <summary>
    /// Files listed here are left out of Find.
    /// </summary>
    private static readonly HashSet<string> Covered = new(StringComparer.OrdinalIgnoreCase)
    { "MoonRetuneUiBridge64.log" };

    internal static string Relative(string fileName) => "MoonClient_Server/" + fileName;

    internal static string EntryName(string fileName) =>
        "MoonClient_Server_" + fileName;

    /// <summary>
    /// Any exception yields an empty list. Reparse points are skipped, and in recent mode only
    /// files written within the last 24 hours are kept.
    /// </summary>
    internal static IReadOnlyList<FileInfo> Find(
        string clientRoot, DateTime nowUtc, bool recentOnly = true)
    {
        try
        {
            var directory = Path.Combine(Path.GetFullPath(clientRoot), "MoonClient_Server");
            if (!Directory.Exists(directory) || !DiagnosticFiles.IsPlain(directory))
                return Array.Empty<FileInfo>();
            return new DirectoryInfo(directory)
                .EnumerateFiles("Moon*Bridge64.log", SearchOption.TopDirectoryOnly)
                .Where(f => Name.IsMatch(f.Name) &&
                    !Covered.Contains(f.Name) &&
                    (f.Attributes & FileAttributes.ReparsePoint) == 0 &&
                    (!recentOnly || nowUtc - f.LastWriteTimeUtc <= Recent))
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .ThenBy(f => f.Name, StringComparer.Ordinal)
                    .Take(recentOnly ? MaxFiles : 64)
                    .ToArray();
        }
        catch (Exception)
        {
            return Array.Empty<FileInfo>();
        }
    }

    /// <summary>
    /// from lets a caller read only bytes added since an earlier offset, and an offset outside the
    /// file resets to 0. For example, a 50000-byte file read from 0 starts at 33616 and then drops
    /// the partial first line. A 1000-byte file read from 200 keeps everything from 200.
    /// </summary>
    internal static byte[] ReadTail(string path, long from = 0)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        var length = stream.Length;
        if (from < 0 || from > length) from = 0;
        var start = Math.Max(from, length - MaxBytesPerFile);
        stream.Position = start;
        // length - start never exceeds MaxBytesPerFile, so the checked cast fits.
        var buffer = new byte[checked((int)(length - start))];
        var read = 0;
        while (read < buffer.Length)
        {
            var n = stream.Read(buffer, read, buffer.Length - read);
            // A zero read means the file shrank during the read, so the buffer is used only up to
            // read.
            if (n == 0) break;
            read += n;
        }
        var safeText = Encoding.UTF8.GetString(buffer, 0, read);
        // The read began mid-file, so the first, possibly partial, line is dropped.
        if (start > from)
        {
            var f = safeText.IndexOf('\n');
            safeText = f < 0 ? "" : safeText[(f + 1)..];
        }
        safeText = Mask(safeText);
        // Masking can change the length, so whole leading lines are removed until the UTF-8 size
        // fits again.
        while (Encoding.UTF8.GetByteCount(safeText) > MaxBytesPerFile)
        { var f = safeText.IndexOf('\n'); safeText = f < 0 ? "" : safeText[(f + 1)..]; }
        return Encoding.UTF8.GetBytes(safeText);
    }

    internal static string Mask(string text, string? profile = null,
        string? machine = null)
    {
        profile ??= SafeProfile();
        machine ??= Environment.MachineName;
        // Profiles of three characters or fewer, such as an empty value, are not replaced. A
        // trailing backslash is trimmed first.
        if (profile.Length > 3)
            text = text.Replace(profile.TrimEnd('\\'), "%USERPROFILE%",
                StringComparison.OrdinalIgnoreCase);
        text = UserFolder.Replace(text, "$1<user>");
        // Machine names shorter than 4 characters are left alone, and only whole-word matches are
        // replaced.
        if (machine.Length >= 4)
            text = Regex.Replace(text, $@"\b{Regex.Escape(machine)}\b", "<pc>",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        return Ipv4.Replace(text, "<ipv4>");
    }
    /// <summary>
    /// Returns an empty string if the lookup throws, which makes Mask skip the profile replacement.
    /// </summary>
    private static string SafeProfile() { try { return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); } catch { return ""; } }
}
