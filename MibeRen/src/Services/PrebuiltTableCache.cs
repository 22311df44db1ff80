using System.Text.RegularExpressions;
using MibeRen.Models;

namespace MibeRen.Services;

/// <summary>
/// The client's table dump, checked and put in place before each launch.
/// </summary>
internal static class PrebuiltTableCache
{
    /// <summary>
    /// False, with the reason as the last logged message, when the game must not be started.
    /// Cancellation throws.
    /// </summary>
    internal static Task<bool> TryPrepareAsync(string root, string architecture, Action<string> log,
        CancellationToken token, Action<LaunchProgress> progress)
    {
        token.ThrowIfCancellationRequested();
        progress(new LaunchProgress("데이터·캐시 검사 중"));
        try
        {
            PrepareClientCache(root, architecture, log);
            return Task.FromResult(true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            log(error.Message);
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Keeps Data\dump\tables.dmp and its config.ini matching the required bitness. BitSize is 8
    /// for "64" and 4 otherwise. A dump is only usable when it is over 100 MiB, written no earlier
    /// than the newest .pak, and marked ValidTableDump=1.
    /// </summary>
    private static void PrepareClientCache(string root, string architecture, Action<string> log, bool forceRebuild = false)
    {
        int requiredBit = architecture == "64" ? 8 : 4;
        string dumpDirectory = Path.Combine(root, "Data", "dump");
        string activeDump = Path.Combine(dumpDirectory, "tables.dmp");
        string dumpConfig = Path.Combine(dumpDirectory, "config.ini");
        string cacheDirectory = Path.Combine(root, "MoonClient_Server", "cache");
        string savedCache = Path.Combine(cacheDirectory, "tables_" + architecture + "_kor.dmp");
        Directory.CreateDirectory(dumpDirectory);
        Directory.CreateDirectory(cacheDirectory);
        string configText = File.Exists(dumpConfig) ? File.ReadAllText(dumpConfig) : "";
        long heapSize = GetConfigNumber(configText, "HeapSize", 143676528);
        long tempHeapSize = GetConfigNumber(configText, "TempHeapSize", 104660392);
        int dumpBit = (int)GetConfigNumber(configText, "BitSize", 0);
        int configuredValidDump = (int)GetConfigNumber(configText, "ValidTableDump", 0);
        DateTime newestPakUtc = GetNewestPakTimeUtc(root);
        // A BitSize other than 4 or 8 makes the active dump invalid, whatever the file holds.
        bool activeDumpValid = !forceRebuild
            && IsValidTableDump(activeDump, newestPakUtc)
            && (dumpBit == 4 || dumpBit == 8);
        bool activeDumpIsComplete = activeDumpValid && configuredValidDump == 1;
        if (activeDumpIsComplete)
        {
            // The cache name uses bits, not bytes: BitSize 8 gives tables_64_kor.dmp, BitSize 4
            // gives tables_32_kor.dmp.
            string nativeCache = Path.Combine(cacheDirectory, $"tables_{dumpBit * 8}_kor.dmp");
            string validatedHash = TableHash(activeDump);
            string sidecar = nativeCache + ".ini";
            string expectedSidecar = configText.TrimEnd() + Environment.NewLine
                + "TableSha256=" + validatedHash + Environment.NewLine;
            bool sidecarCurrent = File.Exists(sidecar)
                && File.ReadAllText(sidecar) == expectedSidecar;
            bool nativePayloadMatches = File.Exists(nativeCache)
                && TableHash(nativeCache) == validatedHash;
            // The sidecar is the current config plus the dump's hash. The dump is copied only when
            // the sidecar text or the hash differs, so an unchanged dump isn't copied on every
            // launch.
            if (!sidecarCurrent || !nativePayloadMatches)
            {
                File.Copy(activeDump, nativeCache, overwrite: true);
                File.WriteAllText(sidecar, expectedSidecar, new System.Text.UTF8Encoding(false));
                log($"NATIVE_CACHE_CAPTURE bitness={dumpBit * 8}");
            }
        }
        bool cacheUsable = activeDumpIsComplete && dumpBit == requiredBit;
        if (forceRebuild || !cacheUsable)
        {
            // A saved cache is used only if its sidecar has positive heap sizes, the valid flag,
            // the same BitSize and a matching SHA-256.
            if (!forceRebuild && TryReadSavedCache(savedCache, newestPakUtc, requiredBit, out long heap, out long temp))
            {
                File.Copy(savedCache, activeDump, true);
                heapSize = heap;
                tempHeapSize = temp;
                WriteDumpConfig(dumpConfig, heapSize, tempHeapSize, requiredBit, 1);
                cacheUsable = true;
            }
        }
        if (!cacheUsable)
        {
            // If no matching cache exists, seed with an existing table so that
            // aion.bin can rebuild it.
            string currentGameCache = Path.Combine(root, "MoonClient", "cache", "tables_" + architecture + "_kor.dmp");
            // The active dump may seed only when its bitness already matches. Candidates are tried
            // in order, and the first existing one over 100 MiB wins. With none, this throws.
            string seed = new[] { savedCache, currentGameCache, activeDump }
                .Where(path => dumpBit == requiredBit || !Path.GetFullPath(path).Equals(Path.GetFullPath(activeDump), StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault(path => File.Exists(path) && new FileInfo(path).Length > 100L * 1024 * 1024)
                ?? throw new InvalidOperationException(architecture + "비트 테이블 재생성용 캐시가 없습니다: " + savedCache);
            if (!Path.GetFullPath(seed).Equals(Path.GetFullPath(activeDump), StringComparison.OrdinalIgnoreCase))
                File.Copy(seed, activeDump, true);
            // ValidTableDump=0 marks the dump as needing a rebuild.
            WriteDumpConfig(dumpConfig, heapSize, tempHeapSize, requiredBit, 0);
            log($"NATIVE_CACHE_REBUILD bitness={architecture} seed={seed} newestPak={newestPakUtc:O}");
            return;
        }
        // The config is rewritten only when bitness or the valid flag is wrong.
        if (dumpBit != requiredBit || configuredValidDump != 1)
            WriteDumpConfig(dumpConfig, heapSize, tempHeapSize, requiredBit, 1);
    }

    private static DateTime GetNewestPakTimeUtc(string root)
    {
        var directories = new[] { Path.Combine(root, "Data"), Path.Combine(root, "L10N", "KOR", "Data") };
        // With no .pak files this stays MinValue, so every dump passes the age check.
        DateTime newest = DateTime.MinValue;
        foreach (var directory in directories)
        {
            if (!Directory.Exists(directory)) continue;
            foreach (var path in Directory.EnumerateFiles(directory, "*.pak", SearchOption.AllDirectories))
            {
                var time = File.GetLastWriteTimeUtc(path);
                if (time > newest) newest = time;
            }
        }
        return newest;
    }
    /// <summary>
    /// A dump written before the newest .pak counts as outdated.
    /// </summary>
    private static bool IsValidTableDump(string path, DateTime minimumUtc) =>
        File.Exists(path) && new FileInfo(path).Length > 100L * 1024 * 1024
        && File.GetLastWriteTimeUtc(path) >= minimumUtc;

    private static string TableHash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    private static bool TryReadSavedCache(string path, DateTime minimumUtc, int bitSize, out long heapSize, out long tempHeapSize)
    {
        heapSize = tempHeapSize = 0;
        string configPath = path + ".ini";
        if (!IsValidTableDump(path, minimumUtc) || !File.Exists(configPath)) return false;
        string text = File.ReadAllText(configPath);
        heapSize = GetConfigNumber(text, "HeapSize", 0);
        tempHeapSize = GetConfigNumber(text, "TempHeapSize", 0);
        // Convert.ToHexString gives uppercase hex, so the hash is matched with (?i) and compared
        // ignoring case.
        var integrity = Regex.Match(text, @"(?im)^TableSha256=([0-9a-f]{64})\s*$");
        return heapSize > 0 && tempHeapSize > 0
            && GetConfigNumber(text, "ValidTableDump", 0) == 1
            && GetConfigNumber(text, "BitSize", 0) == bitSize
            && integrity.Success
            && integrity.Groups[1].Value
                .Equals(TableHash(path), StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Only a whole "name = digits" line matches. "HeapSize=-1", "HeapSize=12k" or a number too big
    /// for long return the fallback.
    /// </summary>
    private static long GetConfigNumber(string text, string name, long fallback)
    {
        var match = Regex.Match(text, @"(?im)^\s*" + Regex.Escape(name) + @"\s*=\s*(\d+)\s*$");
        return match.Success && long.TryParse(match.Groups[1].Value, out long number) ? number : fallback;
    }
    private static void WriteDumpConfig(string path, long heapSize, long tempHeapSize, int bitSize, int validTableDump)
    {
        // NormalStop is always written as 0.
        string contents =
            "[Game]" + Environment.NewLine +
            $"HeapSize={heapSize}" + Environment.NewLine +
            $"TempHeapSize={tempHeapSize}" + Environment.NewLine +
            $"ValidTableDump={validTableDump}" + Environment.NewLine +
            $"BitSize={bitSize}" + Environment.NewLine +
            "NormalStop=0" + Environment.NewLine;

        // Clear a read-only attribute before writing; if the write is still
        // refused, fall back to writing beside the file and moving it into place.
        if (File.Exists(path))
        {
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
        }
        try
        {
            File.WriteAllText(path, contents, new System.Text.UTF8Encoding(false));
        }
        catch (UnauthorizedAccessException)
        {
            // Last resort: write beside it and swap it into place.
            string swap = path + $".moon.{Environment.ProcessId}.tmp";
            // File names carry the process id, so two launchers don't share a temp or backup file.
            // The old file is kept as a backup before the swap.
            string backup = path + $".pre_moon.{Environment.ProcessId}.bak";
            File.WriteAllText(swap, contents, new System.Text.UTF8Encoding(false));
            if (File.Exists(path))
                File.Move(path, backup, overwrite: true);
            File.Move(swap, path, overwrite: true);
        }
    }
}
