/*
 * Removes the Windows 7 and Windows 8 compatibility layer tokens from the per-executable
 * AppCompatFlags Layers registry values, for the running process and, when an install root is
 * given, the game binary and MibeRen.exe. Read scans both hives and both registry views and builds
 * before/after rows. Apply writes those rows with verification and rolls back on failure. Ensure
 * ties the two together under a named mutex, saves JSON backups into a fresh state folder, and
 * decides whether a launcher restart is required.
 */
using Microsoft.Win32;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MibeRen.Services;

internal static class StartupCompatibility
{
    internal const string LayerKey = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
    /// <summary>
    /// Matches a token only when it stands alone, bounded by whitespace or the ends of the string,
    /// so a value such as "XWIN7RTM" is not touched.
    /// </summary>
    private static readonly Regex Legacy = new("(?<!\\S)(?:WIN7RTM|WIN8RTM)(?!\\S)", RegexOptions.IgnoreCase);
    [DllImport("ntdll.dll", ExactSpelling = true)]
    private static extern int RtlGetVersion(ref VersionInfo version);
    private static bool _restartRequired;

    /// <summary>
    /// Returns the same string when nothing matches, so Read sees equal records and adds no row.
    /// Returns null when only '~' and whitespace would remain, which means the value should be
    /// deleted.
    /// </summary>
    internal static string? RemoveLegacy(string text)
    {
        if (!Legacy.IsMatch(text)) return text;
        var remaining = Legacy.Replace(text, "").Trim();
        // "~ RUNASADMIN WIN7RTM" becomes "~ RUNASADMIN", while "~ WIN8RTM" trims to "~" and yields
        // null. Inner spacing is not collapsed.
        return Regex.IsMatch(remaining, @"^[~\s]*$") ? null : remaining;
    }

    /// <summary>
    /// Produces one row per hive, view and case-insensitively distinct path whose value changes.
    /// Absent values produce no row.
    /// </summary>
    internal static List<Row> Read(IStore store, IEnumerable<string> paths)
    {
        var rows = new List<Row>();
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var before = store.Read(hive, view, path);
                    if (before is null) continue;
                    var text = RemoveLegacy(before.Text);
                    var after = text is null ? null : before with { Text = text };
                    // Record equality compares Text and Kind, and a null After always differs from
                    // an existing Before.
                    if (before != after) rows.Add(new(hive, view, path, before, after));
                }
        return rows;
    }

    /// <summary>
    /// Returns how many rows this call actually wrote. Any failure after before.json is saved ends
    /// in an IOException, after the written rows are restored.
    /// </summary>
    internal static int Apply(IStore store, IReadOnlyList<Row> rows, Action<string, object> save)
    {
        if (rows.Count == 0) return 0;
        // Sits outside the try, so a failed backup aborts the call before any registry write.
        save("before.json", new { version = 1, path = LayerKey, rows });
        var changed = new List<Row>();
        try
        {
            foreach (var row in rows)
            {
                var now = store.Read(row.Hive, row.View, row.Path);
                // Skips a value already in its target state, including one that another row for
                // the same key already changed.
                if (now == row.After) continue;
                if (now != row.Before) throw new IOException("확인 중 호환성 설정이 바뀌어 중단했습니다.");
                // The row is recorded before writing, so a write that throws midway is still
                // rolled back.
                changed.Add(row);
                store.Write(row, row.After);
                if (store.Read(row.Hive, row.View, row.Path) != row.After) throw new IOException("호환성 설정 저장을 확인하지 못했습니다.");
            }
            // Re-checks every row after all writes, catching later rows that reverted earlier
            // ones.
            foreach (var row in rows)
                if (store.Read(row.Hive, row.View, row.Path) != row.After)
                    throw new IOException("호환성 설정 최종 확인에 실패했습니다.");
            save("after.json", new { version = 1, changed = changed.Count, rows });
            return changed.Count;
        }
        catch (Exception original)
        {
            var problems = new List<string>();
            // Undoes rows in reverse order of writing. A value that is neither Before nor After
            // belongs to someone else and is left alone, with the reason collected in problems.
            foreach (var row in ((IEnumerable<Row>)changed).Reverse())
            {
                try
                {
                    var now = store.Read(row.Hive, row.View, row.Path);
                    if (now == row.Before) continue;
                    if (now != row.After) throw new IOException("다른 설정 변경을 보존했습니다.");
                    store.Write(row, row.Before);
                    if (store.Read(row.Hive, row.View, row.Path) != row.Before) throw new IOException("원복 확인 실패");
                }
                catch (Exception e) { problems.Add(e.Message); }
            }
            // Always throws: a plain message when every rollback succeeded, otherwise one listing
            // the problems. The original exception is kept as the inner exception.
            throw new IOException(problems.Count == 0
                ? "호환성 자동 복구를 완료하지 못해 이번 변경을 복구했습니다."
                : "호환성 자동 복구 중 추가 확인이 필요합니다. " + string.Join("; ", problems),
                original);
        }
    }

    /// <summary>
    /// Restart is sticky across calls in this process, and is also required when the running
    /// process shows a legacy layer or when a row targeted a file named MibeRen.exe.
    /// </summary>
    internal static bool NeedsRestart(IEnumerable<Row> rows, bool alreadyRequired, bool activeLegacy)
        => alreadyRequired || activeLegacy || rows.Any(r => Path.GetFileName(r.Path).Equals("MibeRen.exe", StringComparison.OrdinalIgnoreCase));

    internal static Result LauncherStartup() => Ensure(null);

    internal static Result BeforeGame(string root) => Ensure(InstalledPaths.Root(root));

    /// <summary>
    /// A null root checks only the running executable's path.
    /// </summary>
    private static Result Ensure(string? root)
    {
        // Candidate builds and isolated state roots make no registry changes and report zero
        // changes.
        if (CandidateBuild.Enabled || InstalledPaths.IsolatedStateRoot is not null)
            return new(0, false, "격리 검증", null);
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var current = Environment.ProcessPath;
        if (current is not null) paths.Add(Path.GetFullPath(current));
        if (root is not null)
            foreach (var rel in new[] { @"bin64\aion.bin", "MibeRen.exe" })
            {
                var target = Path.Combine(root, rel);
                if (!File.Exists(target)) continue;
                LauncherUpdateProtocol.RequireRegularPath(target);
                paths.Add(target);
            }
        using var mutex = new Mutex(false, @"Local\DorvoTixStartupCompatibilityRepair");
        // WaitOne(0) does not block, so a concurrent check fails at once. An abandoned mutex still
        // grants ownership, so that exception is ignored.
        try { if (!mutex.WaitOne(0)) throw new IOException("호환성 설정 확인이 진행 중입니다. 잠시 후 다시 시도해 주세요."); }
        catch (AbandonedMutexException) { }
        string? backup = null;
        try
        {
            IStore store = new RegistryStore();
            var rows = Read(store, paths);
            if (rows.Count > 0)
            {
                // The UTC timestamp plus a GUID keeps each backup folder unique. The folder exists
                // only when rows exist, which matches the only case in which Apply calls save.
                backup = Path.Combine(InstalledPaths.StateRoot, "compatibility-backups", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
                LauncherUpdateProtocol.RequireRegularPath(backup);
                Directory.CreateDirectory(backup);
            }
            bool active = ActiveLegacyProcess();
            int changed = Apply(store, rows, (name, value) =>
            {
                var file = Path.Combine(backup!, name);
                LauncherUpdateProtocol.RequireRegularPath(file);
                // FileMode.CreateNew refuses to overwrite an existing backup file, and Flush(true)
                // pushes the data to disk before any registry write follows.
                using var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                JsonSerializer.Serialize(stream, value, new JsonSerializerOptions { WriteIndented = true });
                stream.Flush(true);
            });
            // ActiveLegacyProcess is evaluated before Apply, so it reflects the layer this process
            // was started with.
            _restartRequired = NeedsRestart(rows, _restartRequired, active);
            var message = _restartRequired
                ? "Windows 호환성 설정을 확인했습니다. 런처를 완전히 닫고 평소 사용하는 바로가기로 다시 열어 주세요. 다시 연 뒤 게임 시작을 눌러 주세요."
                : changed > 0 ? "Windows 7/8 호환 설정을 자동 복구했습니다." : "호환성 설정 확인 완료";
            if (_restartRequired && changed > 0)
                message = "Windows 7/8 호환 설정을 자동 복구했습니다.\n런처를 완전히 닫고 평소 사용하는 바로가기로 다시 열어 주세요. 게임 파일과 관리자 실행 설정은 그대로입니다.";
            return new(changed, _restartRequired, message, backup);
        }
        catch (Exception ex)
        {
            throw new IOException("호환성 설정 자동 복구를 완료하지 못했습니다. 게임을 실행하지 않았습니다.\n런처를 관리자 권한으로 다시 실행해 주세요. 계속되면 오류게시판에 이 안내를 남겨 주세요." + (backup is null ? "" : "\n복구 기록: " + backup), ex);
        }
        finally { mutex.ReleaseMutex(); }
    }

    /// <summary>
    /// A legacy layer counts as active when __COMPAT_LAYER names it, or when RtlGetVersion reports
    /// a major version below 10 while the registry's CurrentBuildNumber is 10240 or more.
    /// </summary>
    private static bool ActiveLegacyProcess()
    {
        if (Legacy.IsMatch(Environment.GetEnvironmentVariable("__COMPAT_LAYER") ?? "")) return true;
        var native = NativeVersion();
        if (native.Major >= 10) return false;
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        return int.TryParse(key?.GetValue("CurrentBuildNumber") as string, out var build) && build >= 10240;
    }

    internal static (uint Major, uint Build) NativeVersion()
    {
        // RtlGetVersion requires Size to be set first. A negative NTSTATUS means failure.
        var info = new VersionInfo { Size = (uint)Marshal.SizeOf<VersionInfo>(), ServicePack = "" };
        if (RtlGetVersion(ref info) < 0) throw new IOException("실행 중인 Windows 호환 상태를 확인하지 못했습니다.");
        return (info.Major, info.Build);
    }

    internal sealed record Value(string Text, RegistryValueKind Kind);
    internal sealed record Row(RegistryHive Hive, RegistryView View, string Path, Value Before, Value? After);
    /// <summary>
    /// Reads and writes named values under the Layers key. Each call reopens the key, so no handle
    /// is held between calls.
    /// </summary>
    internal sealed class RegistryStore(string key = LayerKey) : IStore
    {
        public Value? Read(RegistryHive hive, RegistryView view, string path)
        {
            using var parent = RegistryKey.OpenBaseKey(hive, view);
            using var subKey = parent.OpenSubKey(key, false);
            // DoNotExpandEnvironmentNames keeps ExpandString text raw, so writing it back with the
            // same kind preserves it. Any non-string kind throws instead of being rewritten.
            var value = subKey?.GetValue(path, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (value is null) return null;
            var kind = subKey!.GetValueKind(path);
            if (value is not string text || kind is not (RegistryValueKind.String or RegistryValueKind.ExpandString))
                throw new IOException("호환성 설정 형식을 확인할 수 없습니다.");
            return new(text, kind);
        }

        public void Write(Row row, Value? value)
        {
            using var parent = RegistryKey.OpenBaseKey(row.Hive, row.View);
            using var subKey = parent.OpenSubKey(key, true) ?? throw new IOException("호환성 설정 경로가 변경됐습니다.");
            // A null value deletes the entry, and passing false means an already missing value
            // does not throw.
            if (value is null) subKey.DeleteValue(row.Path, false);
            else subKey.SetValue(row.Path, value.Text, value.Kind);
            subKey.Flush();
        }
    }
    internal interface IStore
    {
        Value? Read(RegistryHive hive, RegistryView view, string path);
        void Write(Row row, Value? value);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct VersionInfo
    {
        /// <summary>
        /// The sequential layout with a 128-character Unicode buffer matches the native version
        /// structure that RtlGetVersion fills.
        /// </summary>
        public uint Size, Major, Minor, Build, Platform;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string ServicePack;
    }
    internal sealed record Result(int Changed, bool RestartRequired, string Message, string? Backup);
}
