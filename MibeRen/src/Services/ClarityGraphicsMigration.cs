/*
 * Sets fixed numeric values in SystemOptionGraphics.cfg and system.cfg with a journaled,
 * reversible procedure. Apply hands ApplyCore to OptionalGraphicsMigration.Run. ApplyCore holds an
 * exclusive lock file in a per-revision backup directory and stops early if complete.json exists.
 * It then computes each file's new bytes with Rewrite and keeps a .before backup of each file.
 * Next it writes a pending.json journal of SHA-256 hashes, replaces each file atomically and
 * checks the result by hash. If any step fails, or an earlier run was interrupted, Recover puts
 * the backed-up bytes back.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MibeRen.Services;

internal static class ClarityGraphicsMigration
{
    /// <summary>
    /// The backup directory is named after Revision, so a different value looks for a different
    /// complete.json marker.
    /// </summary>
    private const string Revision = "clarity-20261023-v1";
    /// <summary>
    /// Ui is applied to names[0], SystemOptionGraphics.cfg; Backend is applied to system.cfg.
    /// </summary>
    internal static readonly Dictionary<string, string> Ui = new(StringComparer.Ordinal)
    {
        ["USE_MG"] = "1",
        ["MG_DISTANCE_FOCUS"] = "0",
    };
    internal static readonly Dictionary<string, string> Backend =
        new(StringComparer.Ordinal)
        {
            ["r_mrt_depthrender"] = "1",
            ["g_cfg_video_MRT_DOF"] = "5",
            ["r_Texture_Anisotropic_Level"] = "16",
            ["r_mrt_sharpen"] = "0.9",
        };

    internal static string Apply(string root)
    {
        return OptionalGraphicsMigration.Run(
            "CLARITY_GRAPHICS",
            () => ApplyCore(root));
    }

    private static string ApplyCore(string root)
    {
        root = Path.GetFullPath(root);
        string directory = Path.Combine(root, "MoonClient", "settings-backups", Revision);
        Directory.CreateDirectory(directory);
        // FileShare.None makes a second concurrent run fail to open the lock for as long as this
        // stream stays undisposed, which is until the method returns.
        using var operationLock = new FileStream(Path.Combine(directory, "migration.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        string complete = Path.Combine(directory, "complete.json"), pending = Path.Combine(directory, "pending.json");
        if (File.Exists(complete)) return "CLARITY_GRAPHICS_ALREADY_APPLIED";
        // A leftover journal means an earlier run stopped before finishing, so the originals are
        // restored before anything is recomputed.
        if (File.Exists(pending)) Recover(root, directory, pending);
        string[] names = ["SystemOptionGraphics.cfg", "system.cfg"];
        var entries = new List<Entry>();
        var finals = new List<byte[]>();
        foreach (string name in names)
        {
            string path = Path.Combine(root, name);
            bool existed = File.Exists(path);
            byte[] before = existed ? File.ReadAllBytes(path) : [];
            // 4 << 20 is 4 MiB.
            if (before.Length > 4 << 20) throw new InvalidDataException("Graphics configuration is too large.");
            byte[] after = Rewrite(before, name == names[0] ? Ui : Backend);
            string backup = Path.Combine(directory, name + ".before");
            // A backup left by an uncommitted run is kept only if it matches the current bytes;
            // otherwise the run stops rather than overwrite it.
            if (File.Exists(backup)) { if (Hash(File.ReadAllBytes(backup)) != Hash(before)) throw new IOException("Uncommitted graphics backup differs; backup retained."); }
            else { using var f = new FileStream(backup, FileMode.CreateNew, FileAccess.Write); f.Write(before); f.Flush(true); }
            entries.Add(new Entry(name, existed, Hash(before), Hash(after)));
            finals.Add(after);
        }
        // The journal is written before any target changes, so any later failure can be rolled
        // back from it.
        Atomic(pending, JsonSerializer.SerializeToUtf8Bytes(entries));
        // The catch restores both files through Recover and then rethrows the original exception.
        try
        {
            for (int i = 0; i < entries.Count; i++)
            {
                string path = Path.Combine(root, entries[i].Name);
                // Comparing with the hash taken earlier detects edits made between backup and
                // write.
                if (Hash(File.Exists(path) ? File.ReadAllBytes(path) : []) != entries[i].Before) throw new IOException("Graphics settings changed during migration.");
                Atomic(path, finals[i]);
                if (Hash(File.ReadAllBytes(path)) != entries[i].After) throw new IOException("Graphics settings verification failed.");
            }
            // Renaming the journal to complete.json marks success; the .before backups are left in
            // the directory.
            File.Move(pending, complete);
            return "CLARITY_GRAPHICS_APPLIED backup=" + directory;
        }
        catch { Recover(root, directory, pending); throw; }
    }

    private static void Recover(string root, string directory, string journal)
    {
        if (new FileInfo(journal).Length > 16 * 1024) throw new InvalidDataException("Graphics journal too large.");
        var entries = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllBytes(journal)) ?? throw new InvalidDataException("Invalid graphics journal.");
        // The journal must hold exactly two non-null entries with distinct names.
        if (entries.Count is not 2 || entries.Any(e => e is null) || entries.Select(e => e.Name).Distinct(StringComparer.Ordinal).Count() is not 2)
            throw new InvalidDataException("Invalid graphics journal entries.");
        var data = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (Entry entry in entries)
        {
            if (entry.Name is not ("system.cfg" or "SystemOptionGraphics.cfg")) throw new InvalidDataException("Invalid graphics backup path.");
            // 64 is the length of a SHA-256 hash written as hex, since 32 bytes give 64
            // characters.
            if (entry.Before is null || entry.After is null || entry.Before.Length != 64 || entry.After.Length != 64) throw new InvalidDataException("Invalid graphics journal checksum.");
            string path = Path.Combine(root, entry.Name);
            byte[] backup = File.ReadAllBytes(Path.Combine(directory, entry.Name + ".before"));
            data[entry.Name] = backup;
            if (Hash(backup) != entry.Before) throw new InvalidDataException("Graphics backup checksum mismatch.");
            string current = Hash(File.Exists(path) ? File.ReadAllBytes(path) : []);
            // Each file must be in either its original or its rewritten state; any other content
            // means it was edited elsewhere, and both files are then left untouched.
            if (current != entry.Before && current != entry.After) throw new IOException("Graphics settings changed after interrupted migration; backup retained.");
        }
        // Restoring starts only after every entry has passed its checks.
        foreach (Entry entry in entries)
        {
            string path = Path.Combine(root, entry.Name);
            // Files that did not exist before the migration are deleted instead of restored.
            if (entry.Existed) Atomic(path, data[entry.Name]);
            else if (File.Exists(path)) File.Delete(path);
        }
        // Backups and the journal are deleted only after restoring, so an interruption here leaves
        // the journal for the next run.
        foreach (Entry entry in entries) File.Delete(Path.Combine(directory, entry.Name + ".before"));
        File.Delete(journal);
    }

    internal static byte[] Rewrite(byte[] raw, IReadOnlyDictionary<string, string> values)
    {
        using var output = new MemoryStream(); var seen = new HashSet<string>(StringComparer.Ordinal);
        int start = 0, xor = 0, plain = 0;
        while (start < raw.Length)
        {
            int end = Array.IndexOf(raw, (byte)'\n', start); if (end < 0) end = raw.Length;
            int contentEnd = end; if (contentEnd > start && raw[contentEnd - 1] == '\r') contentEnd--;
            byte[] original = raw[start..contentEnd];
            // A line counts as masked when more than a third of its bytes are above 127. For
            // example, a 9-byte line with 4 such bytes gives 4 > 3, so XOR 0xFF inverts every
            // byte.
            bool masked = original.Length != 0 && original.Count(v => v > 127) > original.Length / 3;
            byte[] plainBytes = masked ? original.Select(v => (byte)(v ^ 0xffu)).ToArray() : original;
            string text = Encoding.Latin1.GetString(plainBytes);
            // The groups capture indentation, key, the separator with an optional quote, a numeric
            // value, and the remainder. Only group 4 is replaced, so `r_mrt_sharpen = "0.5"`
            // becomes `r_mrt_sharpen = "0.9"`; lines with non-numeric values pass through
            // unchanged.
            var match = Regex.Match(text, @"^(\s*)([A-Za-z0-9_]+)(\s*=\s*\""?)([+-]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][+-]?\d+)?)(\""?.*)$");
            if (match.Success) { if (masked) xor++; else plain++; }
            if (match.Success && values.TryGetValue(match.Groups[2].Value, out string? replacement))
            {
                // A target key that appears twice is rejected rather than rewritten twice.
                if (!seen.Add(match.Groups[2].Value)) throw new InvalidDataException("Duplicate graphics key: " + match.Groups[2].Value);
                string rewritten = text[..match.Groups[4].Index] + replacement + text[(match.Groups[4].Index + match.Groups[4].Length)..];
                byte[] encoded = Encoding.Latin1.GetBytes(rewritten);
                if (masked) for (int i = 0; i < encoded.Length; i++) encoded[i] ^= 0xff;
                output.Write(encoded);
            }
            else output.Write(original);
            // The original line ending, CR LF or LF, is copied as it was; a final line without a
            // newline gets none.
            output.Write(raw[contentEnd..(end < raw.Length ? end + 1 : end)]);
            start = end + 1;
        }
        var missing = values.Where(p => !seen.Contains(p.Key)).ToArray();
        if (missing.Length > 0)
        {
            // A CR LF is added when the file lacks a trailing newline, so the first appended key
            // starts on its own line.
            if (raw.Length != 0 && raw[^1] != '\n') output.Write(new byte[] { 13, 10 });
            foreach (var pair in missing)
            {
                byte[] line = Encoding.ASCII.GetBytes(pair.Key + " = \"" + pair.Value + "\"");
                // Appended lines are masked only when masked matching lines strictly outnumber
                // plain ones; a tie, including an empty file, writes plain text.
                if (xor > plain) for (int i = 0; i < line.Length; i++) line[i] ^= 0xff;
                output.Write(line); output.Write([13, 10]);
            }
        }
        return output.ToArray();
    }

    /// <summary>
    /// Entry is the journal record: Before and After hold the hex SHA-256 of a file's bytes before
    /// and after rewriting.
    /// </summary>
    private sealed record Entry(string Name, bool Existed, string Before, string After);
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// Atomic writes the bytes to a uniquely named temporary file, flushes it to disk and moves it
    /// over the target. The finally block deletes the temporary file if the move did not happen.
    /// </summary>
    private static void Atomic(string path, byte[] bytes)
    {
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { using (var f = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write)) { f.Write(bytes); f.Flush(true); } File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
