/*
 * Sets fixed values for listed keys in two configuration files under a root folder, keeping a
 * backup and a journal so an interrupted run can be rolled back. A lock file in a per-revision
 * backup directory is held for the whole run. In that directory, "complete.json" marks the
 * revision as done and "pending.json" marks a run that had started writing. Each file is rewritten
 * in memory, backed up, and recorded by before and after SHA-256 in the journal. It is then
 * replaced atomically and checked, and any failure restores both files from the backups through
 * Recover.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MibeRen.Models;

namespace MibeRen.Services;

// Upgrades only the listed graphics keys. Every other setting is preserved byte-for-byte.
internal static class RevenantGraphicsMigration
{
    /// <summary>
    /// Names the backup directory, so once a revision completes for a root it is not applied again.
    /// </summary>
    private const string Revision = "revenant-20261023-v1";
    /// <summary>
    /// Keys and values written to SystemOptionGraphics.cfg; keys match case-sensitively.
    /// </summary>
    internal static readonly Dictionary<string, string> Ui = new(StringComparer.Ordinal)
    {
        ["BACKUP_SHADER"]="2", ["WEATHER_FX"]="1", ["BACKGROUND"]="4", ["EFFECT"]="4", ["ENTITY_DISTANCE"]="4", ["USE_FSAA"]="0", ["GENERAL"]="3", ["BLOOM"]="0", ["GLOW"]="0", ["MG_BACKGROUND"]="4", ["MG_BUMP"]="4", ["MG_DISTANCE_FOCUS"]="1", ["MG_EFFECT"]="4", ["MG_ENTITY_DISTANCE"]="4", ["MG_FSAA"]="2", ["MG_GENERAL"]="-2", ["MG_BLOOM"]="1", ["MG_GLOW"]="2", ["MG_SHADER"]="4", ["MG_SHADOW"]="2", ["MG_SKILL_FX"]="1", ["MG_SUN"]="1", ["MG_TERRAIN_DISTANCE"]="4", ["MG_TEXTURE"]="4", ["MG_WATER"]="4", ["MG_WEATHER_LAYER"]="1", ["SHADER"]="4", ["SHADOW"]="4", ["SKILL_FX"]="0", ["TERRAIN_DISTANCE"]="4", ["TEXTURE"]="4", ["WATER"]="4", ["FSAA"]="1", ["USE_MG"]="1", ["VERTICAL_SYNC"]="0", ["FIXED_FRAME"]="0"
    };
    /// <summary>
    /// Keys and values written to system.cfg; keys match case-sensitively.
    /// </summary>
    internal static readonly Dictionary<string, string> Backend = new(StringComparer.Ordinal)
    {
        ["e_use_backup_shader"]="2", ["e_weather_fx_enable"]="1", ["g_cfg_video_BACKGROUND"]="4", ["g_cfg_video_EFFECT"]="4", ["g_cfg_video_ENTITY_DIST"]="4", ["g_cfg_video_FSAA"]="5", ["g_cfg_video_GENERAL"]="3", ["g_cfg_video_GLARE"]="5", ["g_cfg_video_GLOW"]="5", ["g_cfg_video_MRT_BACKGROUND"]="4", ["g_cfg_video_MRT_BUMP"]="4", ["g_cfg_video_MRT_DOF"]="6", ["g_cfg_video_MRT_EFFECT"]="4", ["g_cfg_video_MRT_ENTITY_DIST"]="4", ["g_cfg_video_MRT_FSAA"]="2", ["g_cfg_video_MRT_GENERAL"]="-2", ["g_cfg_video_MRT_GLARE"]="6", ["g_cfg_video_MRT_GLOW"]="2", ["g_cfg_video_MRT_SHADER"]="4", ["g_cfg_video_MRT_SHADOW"]="2", ["g_cfg_video_MRT_SKILLFX"]="6", ["g_cfg_video_MRT_SUNSHAFT"]="6", ["g_cfg_video_MRT_TERRAIN_DIST"]="4", ["g_cfg_video_MRT_TEXTURE"]="4", ["g_cfg_video_MRT_WATER"]="4", ["g_cfg_video_MRT_WEATHERLAYER"]="6", ["g_cfg_video_SHADER"]="4", ["g_cfg_video_SHADOW"]="4", ["g_cfg_video_SKILLFX"]="5", ["g_cfg_video_TERRAIN_DIST"]="4", ["g_cfg_video_TEXTURE"]="4", ["g_cfg_video_WATER"]="4", ["r_FSAA_samples"]="1", ["r_mrt_depthrender"]="1", ["r_VSync"]="0", ["sys_fixedframe"]="0"
    };
    internal static string Apply(string root) => OptionalGraphicsMigration.Run("REVENANT_GRAPHICS", () => ApplyCore(root));
    private static string ApplyCore(string root)
    {
        root = Path.GetFullPath(root);
        var directory = Path.Combine(root, "MoonClient", "settings-backups", Revision); Directory.CreateDirectory(directory);
        // Opened with FileShare.None and held until return, so a second run on the same root fails
        // here instead of interleaving.
        using var gate = new FileStream(Path.Combine(directory, "migration.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var complete = Path.Combine(directory, "complete.json"); var journal = Path.Combine(directory, "pending.json");
        if (File.Exists(complete)) return "REVENANT_GRAPHICS_ALREADY_APPLIED";
        // A leftover journal means an earlier run may have changed files, so they are restored
        // before starting again.
        if (File.Exists(journal)) Recover(root, directory, journal);
        var files = new[] { "SystemOptionGraphics.cfg", "system.cfg" };
        var entries = new List<Entry>();
        var rewrites = new List<byte[]>();
        foreach (var name in files)
        {
            var path = Path.Combine(root, name); var existed = File.Exists(path);
            // A missing file counts as empty content. Existed records this so recovery deletes the
            // created file instead of restoring it.
            var before = existed ? File.ReadAllBytes(path) : [];
            if (before.Length > 4 * 1024 * 1024) throw new InvalidDataException("Graphics configuration is too large.");
            var after = Rewrite(before, name == "SystemOptionGraphics.cfg" ? Ui : Backend);
            var backup = Path.Combine(directory, name + ".before");
            // An existing backup is reused only if it holds exactly the current content; otherwise
            // this throws and keeps the backup.
            if (File.Exists(backup)) { if (Hash(File.ReadAllBytes(backup)) != Hash(before)) throw new IOException("Uncommitted graphics backup differs; backup retained."); }
            else using (var s = new FileStream(backup, FileMode.CreateNew, FileAccess.Write)) { s.Write(before); s.Flush(true); }
            entries.Add(new Entry(name, existed, Hash(before), Hash(after))); rewrites.Add(after);
        }
        // The journal is written before any file is touched, so every later failure has a record
        // to roll back from.
        Atomic(journal, JsonSerializer.SerializeToUtf8Bytes(entries));
        try
        {
            for (var i = 0; i < entries.Count; i++)
            {
                var path = Path.Combine(root, entries[i].Name);
                // Rechecks each file just before replacing it, to catch edits made since it was
                // read.
                if (Hash(File.Exists(path) ? File.ReadAllBytes(path) : []) != entries[i].Before) throw new IOException("Graphics settings changed during migration.");
                Atomic(path, rewrites[i]);
                if (Hash(File.ReadAllBytes(path)) != entries[i].After) throw new IOException("Graphics settings verification failed.");
            }
            // Renaming the journal commits the migration; the ".before" backups stay in the
            // directory.
            File.Move(journal, complete);
            return "REVENANT_GRAPHICS_APPLIED backup=" + directory;
        }
        catch { Recover(root, directory, journal); throw; }
    }
    /// <summary>
    /// Works in two passes. The first validates every entry, backup and current file; the second
    /// restores both files. A bad entry therefore stops recovery before anything is written.
    /// </summary>
    private static void Recover(string root, string directory, string journal)
    {
        if (new FileInfo(journal).Length > 16 * 1024) throw new InvalidDataException("Graphics journal too large.");
        var entries = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllBytes(journal)) ?? throw new InvalidDataException("Invalid graphics journal.");
        // Exactly two entries with distinct names are required, one per file.
        if (entries.Count != 2 || entries.Any(e => e == null) || entries.Select(e => e.Name).Distinct(StringComparer.Ordinal).Count() != 2) throw new InvalidDataException("Invalid graphics journal entries.");
        var data = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var e in entries)
        {
            if (e.Name is not ("system.cfg" or "SystemOptionGraphics.cfg")) throw new InvalidDataException("Invalid graphics backup path.");
            // 64 is the length of a hex SHA-256 as produced by Hash.
            if (e.Before == null || e.After == null || e.Before.Length != 64 || e.After.Length != 64) throw new InvalidDataException("Invalid graphics journal checksum.");
            var path = Path.Combine(root, e.Name);
            var before = File.ReadAllBytes(Path.Combine(directory, e.Name + ".before")); data.Add(e.Name, before);
            if (Hash(before) != e.Before) throw new InvalidDataException("Graphics backup checksum mismatch.");
            // A file in neither its before nor its after state was changed by something else, so
            // recovery stops and the backup is kept.
            var now = Hash(File.Exists(path) ? File.ReadAllBytes(path) : []); if (now != e.Before && now != e.After) throw new IOException("Graphics settings changed after interrupted migration; backup retained.");
        }
        // Files that existed are written back from backup; files the migration created are
        // deleted.
        foreach (var e in entries) { var path = Path.Combine(root, e.Name); if (e.Existed) Atomic(path, data[e.Name]); else if (File.Exists(path)) File.Delete(path); }
        // Backups and the journal are removed only after both files are restored.
        foreach (var e in entries) File.Delete(Path.Combine(directory, e.Name + ".before")); File.Delete(journal);
    }
    /// <summary>
    /// Rewrites the content line by line, replacing only the integer value of listed keys. Every
    /// other byte is copied unchanged, including line endings.
    /// </summary>
    internal static byte[] Rewrite(byte[] raw, IReadOnlyDictionary<string,string> values)
    {
        using var output = new MemoryStream(); var seen = new HashSet<string>(StringComparer.Ordinal);
        var start = 0; int plainLines = 0, maskedLines = 0;
        while (start < raw.Length)
        {
            var end = Array.IndexOf(raw, (byte)10, start); if (end < 0) end = raw.Length;
            // A CR before the LF is kept out of the content and copied back with the terminator.
            var content = end; if (content > start && raw[content - 1] == 13) content--;
            var lineRaw = raw[start..content];
            // A line counts as masked when more than a third of its bytes are above 127, using
            // integer division: a 9-byte line needs at least 4 such bytes. Masked lines are XORed
            // with 0xFF to read and again to write.
            var masked = lineRaw.Length != 0 && lineRaw.Count(v => v > 127) > lineRaw.Length / 3;
            var plain = masked ? lineRaw.Select(v => (byte)(v ^ 0xFF)).ToArray() : lineRaw;
            var line = Encoding.Latin1.GetString(plain);
            // Groups: indentation, key, the "=" with spacing and an optional quote, a signed
            // integer, and the rest of the line.
            var match = System.Text.RegularExpressions.Regex.Match(line, "^(\\s*)([A-Za-z0-9_]+)(\\s*=\\s*\\\"?)(-?\\d+)(\\\"?.*)$");
            // Counts matched lines of each kind so appended keys can follow the majority form.
            if (match.Success) { if (masked) maskedLines++; else plainLines++; }
            if (match.Success && values.TryGetValue(match.Groups[2].Value, out var replacement))
            {
                // A listed key appearing on two lines throws instead of rewriting both.
                if (!seen.Add(match.Groups[2].Value)) throw new InvalidDataException("Duplicate graphics key: " + match.Groups[2].Value);
                // Only the number is swapped and spacing and quotes are kept, so `  SHADOW = "2"`
                // becomes `  SHADOW = "4"` with the Ui values.
                var replaced = line[..match.Groups[4].Index] + replacement + line[(match.Groups[4].Index + match.Groups[4].Length)..];
                var encoded = Encoding.Latin1.GetBytes(replaced);
                if (masked) for (var i=0;i<encoded.Length;i++) encoded[i] ^= 0xFF;
                output.Write(encoded);
            }
            else output.Write(lineRaw);
            // Copies the LF or CR LF that ended the line; a last line without a final newline gets
            // nothing.
            output.Write(raw.AsSpan(content, (end < raw.Length ? end + 1 : end) - content));
            start = end + 1;
        }
        // Listed keys not found in the content are appended.
        var missing = values.Where(p => !seen.Contains(p.Key)).ToArray();
        if (missing.Length != 0)
        {
            // If the content does not end with LF, a CRLF is added first so the first appended key
            // starts on its own line.
            if (raw.Length != 0 && raw[^1] != 10) output.Write([13,10]);
            foreach (var p in missing)
            {
                var line = Encoding.ASCII.GetBytes(p.Key + " = \"" + p.Value + "\"");
                // Appended lines are masked only when masked matched lines outnumber plain ones.
                // On a tie, or for empty input, they are written plain.
                if (maskedLines > plainLines) for (var i=0;i<line.Length;i++) line[i]^=0xFF;
                output.Write(line); output.Write([13,10]);
            }
        }
        return output.ToArray();
    }
    /// <summary>
    /// Uppercase hex, 64 characters, which is the form Recover checks for.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// Writes through a uniquely named temp file that is flushed to disk and moved over the target.
    /// The finally block deletes the temp file if the move did not happen.
    /// </summary>
    private static void Atomic(string path, byte[] bytes)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { using (var s = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write)) { s.Write(bytes); s.Flush(true); } File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Before and After are content hashes; Existed tells recovery whether to restore or delete the
    /// file.
    /// </summary>
    private sealed record Entry(string Name, bool Existed, string Before, string After);
}
