/*
 * Runs a journaled, per-file patch over an install root so that an interrupted or failed patch can
 * be rolled back. Begin records each target's current hash (null if absent) and its expected hash,
 * and Apply expects the new contents already placed under Stage. Apply checks every hash, marks
 * the journal Applying, then for each file saves a backup, records its index in Intent, moves the
 * staged file over the target and reads it back. Recover, which Begin also calls, undoes files
 * 0..Intent in reverse from the backups when the phase is Applying. Cleanup then deletes the stage
 * and backup copies and the journal.
 */
using System.IO;
using System.Text.Json;

namespace MibeRen.Services;

/// <summary>
/// 부분 패치만 원본 파일을 교체하고, 파일별로 복구 지점을 저장한다.
/// 실패 또는 갑작스러운 종료는 저널로 원래 파일을 되돌린다.
/// </summary>
public sealed class PatchTransaction(string root)
{
    private readonly string _root = InstalledPaths.Root(root);
    private readonly string _work = FullClientInstaller.Destination(InstalledPaths.Root(root), ".moon-patch");
    /// <summary>
    /// The journal sits inside the same work directory as the stage and backup folders, so one
    /// directory holds the whole recovery state.
    /// </summary>
    private readonly string _journal = FullClientInstaller.Destination(FullClientInstaller.Destination(InstalledPaths.Root(root), ".moon-patch"), "journal.json");
    public string Stage => FullClientInstaller.Destination(_work, "stage");
    private string Backup => FullClientInstaller.Destination(_work, "backup");
    /// <summary>
    /// A null Before means the target did not exist before patching. Read accepts only 64-character
    /// hex strings for both hashes.
    /// </summary>
    public sealed record Entry(string Path, string? Before, string After);
    public sealed class Journal
    {
        public int Schema { get; set; } = 1;
        public string Id { get; set; } = "";
        public string Phase { get; set; } = "Staging";
        /// <summary>
        /// This is the index of the last file whose backup was saved and whose replacement may have
        /// started. -1 means no file has been touched yet.
        /// </summary>
        public int Intent { get; set; } = -1;
        public List<Entry> Files { get; set; } = [];
    }
    /// <summary>사용자 설정과 런처 파일은 패치 대상에서 제외한다.</summary>
    public static bool IsProtected(string path) { var p = path.Replace('\\', '/').ToLowerInvariant(); var n = Path.GetFileName(p); return p.StartsWith(".moon-") || p.StartsWith("error/") || p.StartsWith("screenshot/") || p.StartsWith("screenshots/") || p.StartsWith("config/") || p.StartsWith("settings/") || p.StartsWith("user/") || n is "miberen.exe" or "launcher-config.json" or "launcher-feed.json" or "system.cfg" or "system.ovr" or "systemoptionsgraphics.cfg" or "systemoptions.cfg"; }
    /// <summary>
    /// Returns null for a missing file or folder, so a new file's current hash compares equal to
    /// its null Before.
    /// </summary>
    private static string? Hash(string path) => PatchFileIo.Run(() => { try { return LauncherUpdateProtocol.Hash(path); } catch (FileNotFoundException) { return null; } catch (DirectoryNotFoundException) { return null; } }, [path]);
    private static bool IsReadOnly(string path) => (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0;
    private static void SetReadOnly(string path, bool value) { var attrs = File.GetAttributes(path); var next = value ? attrs | FileAttributes.ReadOnly : attrs & ~FileAttributes.ReadOnly; if (next != attrs) File.SetAttributes(path, next); }
    private static void MakeWritableIfPresent(string path) { if (File.Exists(path)) SetReadOnly(path, false); }
    /// <summary>
    /// After copying, the backup is reopened for writing so Flush(true) can push it to disk. Any
    /// read-only flag is cleared for that step and set back afterwards, so the backup keeps the
    /// source's flag, which Recover later compares.
    /// </summary>
    private static void SaveBackup(string source, string backup)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
        MakeWritableIfPresent(backup);
        File.Copy(source, backup, true);
        var ro = IsReadOnly(backup);
        if (ro) SetReadOnly(backup, false);
        try { using var f = new FileStream(backup, FileMode.Open, FileAccess.ReadWrite, FileShare.Read); f.Flush(true); }
        finally { if (ro) SetReadOnly(backup, true); }
    }
    /// <summary>
    /// Every journal path, whether new or read back from disk, passes through this check, so
    /// protected or invalid paths never reach a file operation.
    /// </summary>
    private string Target(string p) { FullClientInstaller.ValidateRelative(p); if (IsProtected(p)) throw new IOException("사용자 파일은 패치 대상이 될 수 없습니다: " + p); return FullClientInstaller.Destination(_root, p); }
    private Journal? Read()
    {
        if (!File.Exists(_journal)) return null;
        LauncherUpdateProtocol.RequireRegularPath(_journal);
        // A journal larger than 32 MiB is rejected before it is read into memory.
        if (new FileInfo(_journal).Length > 32L * 1024 * 1024) throw new IOException("패치 복구 기록 크기 오류");
        var j = JsonSerializer.Deserialize<Journal>(File.ReadAllText(_journal)) ?? throw new IOException("패치 복구 기록 오류");
        // Keeping Intent between -1 and Files.Count-1 keeps Take(Intent + 1) and Files[i] in
        // Recover within range.
        if (j.Schema != 1 || !Guid.TryParseExact(j.Id, "N", out _) || j.Phase is not ("Staging" or "Applying" or "Committed") || j.Intent < -1 || j.Intent >= j.Files.Count) throw new IOException("패치 복구 기록 형식 오류");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in j.Files)
        {
            Target(e.Path);
            // Duplicates are caught after slash normalization and without regard to case, so
            // "Data\x.pak" and "data/X.pak" clash.
            if (!paths.Add(e.Path.Replace('\\', '/')) || e.After.Length != 64 || !e.After.All(Uri.IsHexDigit) || e.Before is not null && (e.Before.Length != 64 || !e.Before.All(Uri.IsHexDigit))) throw new IOException("패치 복구 파일 명세 오류");
        }
        return j;
    }
    private void Save(Journal j) { Directory.CreateDirectory(_work); ResumableDownload.WriteJson(_journal, j); }
    /// <summary>
    /// Only an Applying journal counts as pending. In a Staging journal no target has been replaced
    /// yet.
    /// </summary>
    public bool HasPending => Read() is { Phase: "Applying" };
    public bool HasJournal => File.Exists(_journal);
    /// <summary>적용 단계만 되돌리고, 교체 전이면 현재 파일을 보존한다.</summary>
    public void Recover()
    {
        var j = Read(); if (j is null) return;
        LauncherUpdateProtocol.RequireNoGame(_root);
        // For Staging or Committed journals, no rollback is done and only Cleanup runs.
        if (j.Phase is "Applying")
        {
            // Every touched file is checked before anything is changed. A file edited by someone
            // else, or a bad backup, stops recovery without leaving a half rollback.
            foreach (var e in j.Files.Take(j.Intent + 1))
            {
                var h = Hash(Target(e.Path));
                if (h != e.Before && h != e.After) throw new IOException("다른 작업이 변경한 파일이 있어 복구를 보류합니다: " + e.Path);
                if (h != e.Before && e.Before is not null && Hash(FullClientInstaller.Destination(Backup, e.Path)) != e.Before) throw new IOException("복구본 검증 실패: " + e.Path);
            }
            // Files are undone in reverse order, starting with the one that may have been
            // mid-replacement.
            for (var i = j.Intent; i >= 0; i--)
            {
                var e = j.Files[i]; var dest = Target(e.Path); var bak = FullClientInstaller.Destination(Backup, e.Path);
                // A target that already matches Before needs no content change, though its
                // read-only flag may still differ from the backup's. An absent new file also lands
                // here because null equals null.
                if (Hash(dest) == e.Before)
                {
                    if (e.Before is not null && File.Exists(bak) && IsReadOnly(dest) != IsReadOnly(bak))
                    {
                        if (Hash(bak) != e.Before) throw new IOException("복구본 검증 실패: " + e.Path);
                        SetReadOnly(dest, IsReadOnly(bak));
                    }
                    continue;
                }
                // The file did not exist before the patch, so rolling back means deleting it. The
                // hash is re-checked inside the guarded call just before the delete.
                if (e.Before is null)
                {
                    MakeWritableIfPresent(dest);
                    PatchFileIo.Run(() => { if (Hash(dest) != e.After) throw new IOException("복구 대기 중 대상이 변경되었습니다: " + e.Path); File.Delete(dest); }, null, [dest], () => LauncherUpdateProtocol.RequireNoGame(_root));
                    continue;
                }
                // The backup is copied to a scratch file and that copy is moved in. The backup
                // itself stays intact, so a failed move can be retried.
                var restore = FullClientInstaller.Destination(Stage, "restore-" + i);
                Directory.CreateDirectory(Stage);
                MakeWritableIfPresent(restore);
                File.Copy(bak, restore, true);
                MakeWritableIfPresent(dest);
                PatchFileIo.Run(() => { if (Hash(dest) != e.After) throw new IOException("복구 대기 중 대상이 변경되었습니다: " + e.Path); File.Move(restore, dest, true); }, null, [restore, dest], () => LauncherUpdateProtocol.RequireNoGame(_root));
            }
        }
        Cleanup(j);
    }
    public void Begin(IEnumerable<(string Path, string Expected)> files)
    {
        // A leftover journal is resolved first, because Save below overwrites it.
        Recover();
        var j = new Journal { Id = Guid.NewGuid().ToString("N") };
        // Before is captured at this point, and Apply requires the target to still match it. After
        // is uppercased to match the hex form of the hashes.
        foreach (var (p, expected) in files) j.Files.Add(new(p, Hash(Target(p)), expected.ToUpperInvariant()));
        Save(j);
    }
    public void Apply(Action<int>? afterFile = null, string targetVersion = "")
    {
        // Tags any failure with a stage label, the entry and the target version, then rethrows it
        // unchanged.
        void Traced(string stage, Entry? entry, Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                LauncherFailureReport.Annotate(ex, new LauncherFailureReport.Context(stage, entry?.Path ?? "", entry?.After ?? "", 0L, targetVersion, ""));
                throw;
            }
        }
        var j = Read() ?? throw new IOException("패치 준비 기록이 없습니다.");
        if (j.Phase is not "Staging") throw new IOException("이전 패치를 먼저 복구해 주세요.");
        // All checks run while the phase is still Staging. If one fails, nothing has been
        // replaced, and Recover only cleans up.
        foreach (var e in j.Files) { Traced("patch_commit_installed_before", e, () => { if (Hash(Target(e.Path)) != e.Before) throw new IOException("패치 준비 후 대상이 변경되었습니다: " + e.Path); }); Traced("patch_commit_staged_after", e, () => { if (Hash(FullClientInstaller.Destination(Stage, e.Path)) != e.After) throw new IOException("패치 준비 파일 검증 실패: " + e.Path); }); }
        j.Phase = "Applying"; Traced("patch_commit_journal", null, () => Save(j));
        // 준비 단계를 통과했더라도 다른 프로세스가 게임을 다시 띄웠을 수 있어 파일마다 다시 확인한다.
        for (var i = 0; i < j.Files.Count; i++)
        {
            var e = j.Files[i]; var dest = Target(e.Path); var backup = FullClientInstaller.Destination(Backup, e.Path);
            Traced("patch_commit_guard", e, () => LauncherUpdateProtocol.RequireNoGame(_root));
            Traced("patch_commit_installed_recheck", e, () => { if (Hash(dest) != e.Before) throw new IOException("패치 대상이 변경되었습니다: " + e.Path); });
            if (e.Before is not null) Traced("patch_commit_backup", e, () =>
            {
                PatchFileIo.Run(() => SaveBackup(dest, backup), [dest], [backup]);
                if (Hash(backup) != e.Before) throw new IOException("복구본 저장 실패: " + e.Path);
            });
            // Intent is saved before the move. A crash during the move is therefore covered by
            // rolling back file i, whose backup already exists.
            j.Intent = i;
            Traced("patch_commit_journal", e, () => Save(j));
            var staged = FullClientInstaller.Destination(Stage, e.Path);
            // 교체 파일의 읽기 전용 속성은 이동 후에도 유지되므로 원본의 읽기 전용 상태를 준비 파일에 옮긴다.
            Traced("patch_commit_attributes", e, () =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                if (e.Before is not null && IsReadOnly(backup)) { SetReadOnly(staged, true); SetReadOnly(dest, false); }
            });
            Traced("patch_commit_move", e, () => PatchFileIo.Run(() =>
            {
                LauncherUpdateProtocol.RequireNoGame(_root);
                // Both hashes are checked again inside the guarded move to catch changes made
                // since the earlier checks.
                if (Hash(dest) != e.Before || Hash(staged) != e.After) throw new IOException("패치 교체 대기 중 파일이 변경되었습니다: " + e.Path);
                File.Move(staged, dest, true);
            }, null, [staged, dest]));
            Traced("patch_commit_readback", e, () => { if (Hash(dest) != e.After) throw new IOException("패치 적용 검증 실패: " + e.Path); });
            // The callback receives the index of each file only after its read-back check has
            // passed.
            afterFile?.Invoke(i);
        }
        // Committed is saved before cleanup. If cleanup is interrupted, Recover finds a Committed
        // journal and only cleans up.
        j.Phase = "Committed"; Traced("patch_commit_journal", null, () => Save(j)); Cleanup(j, (e, action) => Traced("patch_commit_cleanup", e, action));
    }
    private void Cleanup(Journal j, Action<Entry?, Action>? traced = null)
    {
        void RemoveJournal() { if (File.Exists(_journal)) File.Delete(_journal); }
        // Missing copies are ignored, so an interrupted cleanup can run again. The journal is
        // removed last.
        foreach (var e in j.Files) foreach (var dir in new[] { Stage, Backup })
        {
            var p = FullClientInstaller.Destination(dir, e.Path);
            if (traced is null) RemoveReadOnly();
            else traced(e, RemoveReadOnly);
            void RemoveReadOnly() => PatchFileIo.Run(() => { try { SetReadOnly(p, false); File.Delete(p); } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { } }, null, [p]);
        }
        if (traced is null) RemoveJournal();
        else traced(null, RemoveJournal);
    }
}
