/*
 * Defines the crash report records and helpers that keep diagnostic files inside one owned
 * directory with no reparse point (link or junction) anywhere on their path. Child checks a leaf
 * name against a root, and Delete and AtomicJson reach disk only through it. The archive builder
 * checks each path with IsPlain instead.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace MibeRen.Services;

internal sealed record ReportDump(string Id, long Bytes, string Sha256, bool Available);

internal sealed record AutomaticCrashReport(string ReportId, string OccurredUtc, string Kind,
string ExceptionCode, string Module, string Offset, string ClientVersion, string LauncherVersion,
string[] Facts, ReportDump Dump, bool DiagnosticExpected = false);

internal static class DiagnosticFiles
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    internal static bool IsPlain(string path)
    {
        path = Path.GetFullPath(path);
        // Walks from the full path up to the drive root and rejects the path if any existing
        // ancestor is a reparse point. Components that do not exist yet are skipped.
        for (string? item = path; !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
            if ((File.Exists(item) || Directory.Exists(item))
                && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                return false;
        return true;
    }

    internal static string Child(string root, string leaf)
    {
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // The leaf must be a bare file name. For example, "a/b.json" fails because GetFileName
        // returns "b.json".
        if (leaf != Path.GetFileName(leaf) || string.IsNullOrWhiteSpace(leaf) || !IsPlain(root))
            throw new IOException("Diagnostic path is not an owned plain directory");
        string path = Path.GetFullPath(Path.Combine(root, leaf));
        // Rechecks after resolving. The leaf ".." passes the first test, but it resolves to the
        // parent of root, so its directory is no longer root and the call throws.
        if ((Path.GetDirectoryName(path) ?? "") != root || !IsPlain(path))
            throw new IOException("Diagnostic file escaped its owned directory");
        return path;
    }

    internal static bool Delete(string root, string leaf)
    {
        try
        {
            string path = Child(root, leaf);
            // A missing file counts as deleted.
            if (!File.Exists(path)) return true;
            // Disposing the handle deletes the file. FileShare.None makes the open fail if another
            // handle has the file open, and Delete then returns false.
            using var handle = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None, 1,
                FileOptions.DeleteOnClose);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    internal static void AtomicJson<T>(string root, string leaf, T value)
    {
        Directory.CreateDirectory(root);
        string path = Child(root, leaf), temp = Child(root, leaf + ".tmp");
        // Writing to a .tmp sibling first means an interrupted write leaves only the temp file,
        // never a truncated report.
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Json));
        File.Move(temp, path, true);
    }

    internal static string[] CreateReferenceZip(string sourceRoot, string destination)
    {
        if (!IsPlain(sourceRoot) || !IsPlain(destination)) throw new IOException("Diagnostic archive contains a link");
        // Only top-level files are included, and dump files are excluded. The returned array lists
        // exactly the files placed in the archive.
        string[] files = Directory.EnumerateFiles(sourceRoot)
            .Where(file => IsPlain(file) && !Path.GetExtension(file).Equals(".dmp", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        using (var archive = ZipFile.Open(destination, ZipArchiveMode.Create))
            foreach (string file in files)
                archive.CreateEntryFromFile(file, Path.GetFileName(file), CompressionLevel.Fastest);
        return files;
    }
}
