/*
 * Installs, updates in place and removes the launcher in a per-user folder, tracking the files it
 * owns in a JSON ledger of relative paths and SHA-256 hashes. Install takes a named mutex, then
 * InstallCore finishes any interrupted run from the journal, stages every payload beside its
 * target, writes a journal of before/after hashes, moves the files in one by one with backups, and
 * then writes the ledger, the per-user uninstall registry entry and shortcuts. Removal deletes
 * only ledger files whose hash still matches, either directly or through an extracted helper
 * process given a job file. Shortcut helpers drive the WScript.Shell COM object, saving each link
 * to a staged file and checking that the destination did not change before moving it into place.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
namespace MibeRen.Services;

/// <summary>일반 사용자가 배포본을 받아 직접 설치·제거하는 경로.</summary>
public sealed class LauncherInstaller
{
    public const string ProductId = "DorvoTix.Launcher";
    const string LedgerName = "launcher-owned-files.json";
    /// <summary>
    /// The order matters: InstallCore moves files in this order, and the journal's Intent and After
    /// list index into it; every ledger or journal entry must name one of these paths.
    /// </summary>
    static readonly string[] PayloadNames = ["MibeRen.exe", "Assets/Installed/background.mp4", "launcher-feed.json"];
    const string JournalName = ".launcher-setup-journal.json";
    /// <summary>
    /// Before holds hashes of the payload files present before the run, and After holds the staged
    /// hashes in PayloadNames order. Intent is the index of the file about to be moved (-1 before
    /// any), and Committed becomes true only after the registry entry and shortcuts are done.
    /// </summary>
    public sealed record InstallIntent(int Schema, string Product, string Root, List<OwnedFile> Before, List<OwnedFile> After, int Intent = -1, bool Committed = false);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern void SHChangeNotify(uint eventId, uint flags, string? path, nint item2);
    public static string DefaultRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "DorvoTix");
    static string Key(string id) => @"Software\Microsoft\Windows\CurrentVersion\Uninstall\"+id;
    /// <summary>
    /// Normalises the root and rejects it when it equals, lies inside or contains the game root
    /// recorded for it. Appending a backslash keeps sibling names apart: with game root C:\Games\X,
    /// root C:\Games\X\L throws, while C:\Games\X2 passes.
    /// </summary>
    static string SafeRoot(string root)
    {
        root=InstalledPaths.Root(root);
        var game=InstalledPaths.LoadFor(root);
        if(game!=null && (root.Equals(game.GameRoot,StringComparison.OrdinalIgnoreCase)||
            root.StartsWith(game.GameRoot+"\\",StringComparison.OrdinalIgnoreCase)||
            game.GameRoot.StartsWith(root+"\\",StringComparison.OrdinalIgnoreCase)))
            throw new IOException("게임 폴더에는 런처를 설치할 수 없습니다.");
        return root; 
    }
    public sealed record OwnedFile(string Path,string Sha256);
    public sealed record Ledger(int Schema,string Product,string AppRoot,List<OwnedFile> Files);
    /// <summary>
    /// Returns null only when there is no ledger file. Any ledger that exists but fails a check
    /// throws instead, so install, update and removal stop rather than treat the folder as a fresh
    /// one. Checks: schema 1, matching product and root, at most 20 entries, each a payload name
    /// with a 64-character hex hash.
    /// </summary>
    static Ledger? Read(string root,string id)
    {
        var p=FullClientInstaller.Destination(root,LedgerName); if(!File.Exists(p)) return null;
        var ledger=JsonSerializer.Deserialize<Ledger>(File.ReadAllText(p));
        if(ledger==null || ledger.Schema!=1 || ledger.Product!=id||ledger.AppRoot!=root || ledger.Files.Count>20 || ledger.Files.Any(f=>!PayloadNames.Contains(f.Path) || f.Sha256.Length!=64 || !f.Sha256.All(Uri.IsHexDigit))) throw new IOException("런처 설치 기록 검증 실패");
        return ledger;
    }
    /// <summary>
    /// After an update job replaces the exe, the ledger's exe hash becomes the release hash in
    /// upper case. A ledger already holding the new hash is accepted, so a repeated call rewrites
    /// the same values. Single throws if the ledger has no exe entry.
    /// </summary>
    internal static void AcknowledgeUpdate(LauncherUpdateJob job,LauncherRelease release,string id=ProductId)
    {
        var root=Path.GetDirectoryName(job.Target)!; var ledger=Read(root,id); if(ledger==null) return;
        var old=ledger.Files.Single(f=>f.Path=="MibeRen.exe");
        if(old.Sha256!=job.OldSha256 && old.Sha256!=release.Sha256.ToUpperInvariant()) throw new IOException("런처 소유 기록이 업데이트 기준과 다릅니다.");
        ResumableDownload.WriteJson(FullClientInstaller.Destination(root,LedgerName),ledger with {Files=ledger.Files.Select(f=>f.Path=="MibeRen.exe"?f with {Sha256=release.Sha256.ToUpperInvariant()}:f).ToList()});
        using var key=Registry.CurrentUser.OpenSubKey(Key(id),true);
        // The version is written only when the registered InstallLocation is this exact folder.
        if(key?.GetValue("InstallLocation") is string keyRoot && keyRoot==root) key.SetValue("DisplayVersion",release.Version);
    }
    /// <summary>기록된 런처 파일이 모두 그대로 있을 때만 소유 설치로 간주한다.</summary>
    internal static bool IsOwnedInstallation(string root,string id=ProductId)
    {
        // True only when a ledger exists and every listed file is present with its recorded hash.
        var ledger=Read(InstalledPaths.Root(root),id);
        return ledger!=null && ledger.Files.All(f=>File.Exists(FullClientInstaller.Destination(root,f.Path)) &&
            LauncherUpdateProtocol.Hash(FullClientInstaller.Destination(root,f.Path))==f.Sha256);
    }
    /// <summary>마지막 예약 작업의 before/after를 함께 확인해 사용자가 바꾼 설치를 복구 대상에서 제외한다.</summary>
    internal static bool IsPendingUpdateInstallation(string root,LauncherUpdateJob job,LauncherRelease release,string id=ProductId)
    {
        // During an update the exe may legitimately hold either the old or the new hash, so only
        // it is matched against both; every other owned file must match its ledger hash exactly.
        var ledger=Read(root,id); if(ledger==null) return false;
        var exe=ledger.Files.Single(f=>f.Path=="MibeRen.exe");
        if(exe.Sha256!=job.OldSha256 && exe.Sha256!=release.Sha256.ToUpperInvariant()) return false;
        return ledger.Files.Where(f=>f.Path!="MibeRen.exe").All(f=>File.Exists(
            FullClientInstaller.Destination(root,f.Path)) && LauncherUpdateProtocol.Hash(
            FullClientInstaller.Destination(root,f.Path))==f.Sha256);
    }
    /// <summary>런처 또는 이전 대상 경로를 가리키는 바로가기를 새 설치 위치로 다시 만든다.</summary>
    internal static IReadOnlyList<string> MigrateShortcuts(string root,string legacyTarget,IEnumerable<string>? testPaths=null)
    {
        // Candidates are the two default shortcut paths plus every .lnk directly inside the
        // desktop and Start menu Programs folders, deduplicated case-insensitively. A missing
        // default path gets a new shortcut, an existing one is rewritten only if it targets the
        // new exe or legacyTarget, and all others are skipped.
        var moved=new List<string>();
        var paths=testPaths??ShortcutPaths().Concat(new[]{Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),Environment.GetFolderPath(Environment.SpecialFolder.Programs)}
            .Where(Directory.Exists).SelectMany(d=>Directory.EnumerateFiles(d,"*.lnk"))).Distinct(StringComparer.OrdinalIgnoreCase);
        foreach(var path in paths)
        {
            // The hash, or null for a missing file, is taken before staging and compared again
            // after saving, to detect a change in between.
            LauncherUpdateProtocol.RequireRegularPath(path); var hash=File.Exists(path)?LauncherUpdateProtocol.Hash(path):null;
            dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ?? throw new IOException("바로가기 구성 요소가 없습니다."))!;
            object existing=shell.CreateShortcut(path);
            // The staged link sits beside the original, so the final File.Move replaces it in one
            // step.
            var staged=path+".migration-"+Guid.NewGuid().ToString("N")+".lnk"; object? link=null;
            try
            {
                var target=Path.Combine(root,"MibeRen.exe");
                // A continue here still runs the finally block, which releases the COM objects and
                // deletes the staged file.
                if(File.Exists(path) && !string.Equals((string)((dynamic)existing).TargetPath,target,StringComparison.OrdinalIgnoreCase) && !string.Equals((string)((dynamic)existing).TargetPath,legacyTarget,StringComparison.OrdinalIgnoreCase)) continue;
                link=shell.CreateShortcut(staged); dynamic w=link;
                w.TargetPath=target; w.WorkingDirectory=root; w.Arguments=""; w.IconLocation=target+",0";
                // Description, hotkey and window style are carried over only from a shortcut that
                // already existed.
                if(hash!=null) { w.Description=((dynamic)existing).Description; w.Hotkey=((dynamic)existing).Hotkey; w.WindowStyle=((dynamic)existing).WindowStyle; }
                w.Save();
                if((File.Exists(path)?LauncherUpdateProtocol.Hash(path):null)!=hash) throw new IOException("바로가기가 변경되어 이관을 중단했습니다.");
                File.Move(staged,path,true); moved.Add(path);
            }
            finally { if(link!=null) Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(existing); Marshal.FinalReleaseComObject(shell); if(File.Exists(staged)) File.Delete(staged); }
        }
        return moved;
    }
    /// <summary>
    /// Only the real product id or the QA id is accepted, and test shortcut paths are allowed only
    /// with the QA id. The mutex is tried without waiting, and an abandoned mutex counts as
    /// acquired, so any process holding the same name blocks the install.
    /// </summary>
    public static void Install(string source,string root,string id=ProductId,bool shortcuts=true,IReadOnlyList<string>? shortcutPaths=null)
    {
        if(id!=ProductId && id!="DorvoTix.Launcher.QA20261025") throw new IOException("설치 제품 식별 오류");
        if(shortcutPaths!=null && id!="DorvoTix.Launcher.QA20261025") throw new IOException("바로가기 시험 경로는 격리 시험에서만 사용합니다.");
        root=SafeRoot(root);
        source=Path.GetFullPath(source); LauncherUpdateProtocol.RequireRegularPath(source);
        using var mutex=new Mutex(false,id==ProductId?LauncherUpdateProtocol.MutexName:@"Local\MOON-INSTALLER-QA-20261025");
        bool owns=false; try{owns=mutex.WaitOne(0);}catch(AbandonedMutexException){owns=true;}
        if(!owns) throw new IOException("실행 중인 런처를 종료한 뒤 설치해 주세요.");
        try { InstallCore(source,root,id,shortcuts,shortcutPaths); } finally { mutex.ReleaseMutex(); }
    }
    static void InstallCore(string source,string root,string id,bool shortcuts,IReadOnlyList<string>? shortcutPaths)
    {
        // Recovery must run before the ledger is read, since rolling back an interrupted run can
        // rewrite the ledger.
        RecoverInstall(root,id);
        var before=Read(root,id);
        // A fresh install needs an empty or missing folder. Only the setup lock file and the empty
        // folders left by an earlier run that was rolled back are tolerated.
        if(before==null && Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any(p=>Path.GetFileName(p)!=".launcher-install.lock" && !(Directory.Exists(p) && !Directory.EnumerateFiles(p,"*",SearchOption.AllDirectories).Any()))) throw new IOException("런처 새 설치에는 빈 폴더를 사용해 주세요.");
        // On an update, an owned file that is present but no longer matches its hash stops the
        // install; a missing owned file does not.
        if(before!=null) foreach(var file in before.Files) { var path=FullClientInstaller.Destination(root,file.Path); if(File.Exists(path) && LauncherUpdateProtocol.Hash(path)!=file.Sha256) throw new IOException("기존 런처 파일이 변경되어 설치를 중단했습니다: "+file.Path); }
        Directory.CreateDirectory(root);
        // Held with FileShare.None for the whole run, so a second installer cannot open the same
        // folder's lock; it is also the one file the empty-folder check allows.
        using var setupLock=new FileStream(FullClientInstaller.Destination(root,".launcher-install.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        // restoring tells the finally block whether a rollback is still unfinished; registeredOver
        // stays null until the registry key has been opened for writing.
        var staged=new Dictionary<string,string>(); var previous=new Dictionary<string,string>(); var movedFiles=new List<string>(); InstallIntent journal; bool restoring=false; string? registeredOver=null;
        try
        {
            foreach(var name in PayloadNames)
            {
                // Each payload is staged as its destination plus ".setup-new" in the same folder,
                // so the later move stays on one volume.
                var stage=FullClientInstaller.Destination(root,name)+".setup-new"; LauncherUpdateProtocol.RequireRegularPath(stage); Directory.CreateDirectory(Path.GetDirectoryName(stage)!);
                if(name=="MibeRen.exe") File.Copy(source,stage,true);
                else { using var input=typeof(LauncherInstaller).Assembly.GetManifestResourceStream("MibeRen.Installed."+name) ?? throw new IOException("설치 리소스가 없습니다: "+name); using var output=new FileStream(stage,FileMode.Create,FileAccess.Write,FileShare.None); input.CopyTo(output); output.Flush(true); }
                // The staged file is reopened and flushed so its contents reach the disk before
                // the journal names its hash.
                staged[name]=stage; using(var check=new FileStream(stage,FileMode.Open,FileAccess.ReadWrite,FileShare.Read)) check.Flush(true);
            }
            // Before lists only payloads that exist right now, and After hashes the staged copies;
            // the journal is on disk before any final file is touched.
            journal=new InstallIntent(1,id,root,PayloadNames.Where(n=>File.Exists(FullClientInstaller.Destination(root,n))).Select(n=>new OwnedFile(n,LauncherUpdateProtocol.Hash(FullClientInstaller.Destination(root,n)))).ToList(),PayloadNames.Select(n=>new OwnedFile(n,LauncherUpdateProtocol.Hash(staged[n]))).ToList());
            ResumableDownload.WriteJson(FullClientInstaller.Destination(root,JournalName),journal);
            foreach(var name in PayloadNames)
            {
                var final=FullClientInstaller.Destination(root,name);
                // The backup is a copy, so the final file stays in place until the staged file
                // replaces it.
                if(File.Exists(final)) { var old=final+".setup-previous"; LauncherUpdateProtocol.RequireRegularPath(old); File.Copy(final,old,true); using var oldCheck=new FileStream(old,FileMode.Open,FileAccess.ReadWrite,FileShare.Read); oldCheck.Flush(true); previous[name]=old; }
                // Intent is written before each move. A crash while moving the second file leaves
                // Intent=1, so recovery checks After[0] and After[1] and finds each one either
                // still at its before hash or at its after hash.
                journal=journal with {Intent=movedFiles.Count}; ResumableDownload.WriteJson(FullClientInstaller.Destination(root,JournalName),journal);
                File.Move(staged[name],final,true); movedFiles.Add(name);
            }
            // Hashes come from the final files after all moves, not from the staged copies.
            var ledger=new Ledger(1,id,root,PayloadNames.Select(n=>new OwnedFile(n,LauncherUpdateProtocol.Hash(FullClientInstaller.Destination(root,n)))).ToList());
            ResumableDownload.WriteJson(FullClientInstaller.Destination(root,LedgerName),ledger);
            // registeredOver keeps the previous DisplayVersion, or "" when there was none, before
            // any value is overwritten.
            using var key=Registry.CurrentUser.CreateSubKey(Key(id)); registeredOver=key.GetValue("DisplayVersion") as string??""; key.SetValue("DisplayName",id==ProductId?"DorvoTix Launcher":"DorvoTix Launcher QA"); key.SetValue("DisplayVersion",typeof(LauncherInstaller).Assembly.GetName().Version!.ToString()); key.SetValue("Publisher","DorvoTix"); key.SetValue("InstallLocation",root); key.SetValue("DisplayIcon",Path.Combine(root,"MibeRen.exe")); key.SetValue("UninstallString","\""+Path.Combine(root,"MibeRen.exe")+"\" --uninstall-launcher"); key.SetValue("NoModify",1,RegistryValueKind.DWord); key.SetValue("NoRepair",1,RegistryValueKind.DWord);
            if(shortcuts) CreateShortcuts(root,shortcutPaths);
            // Once committed, RecoverInstall only removes leftover staged and backup files.
            journal=journal with {Committed=true}; ResumableDownload.WriteJson(FullClientInstaller.Destination(root,JournalName),journal);
        }
        catch
        {
            restoring=true;
            // Files are put back in reverse order: backups move back over the new file, and files
            // that did not exist before are deleted.
            foreach(var name in movedFiles.AsEnumerable().Reverse()) { var final=FullClientInstaller.Destination(root,name); if(previous.TryGetValue(name,out var old)) File.Move(old,final,true); else File.Delete(final); }
            var ledgerPath=FullClientInstaller.Destination(root,LedgerName);
            if(before!=null) ResumableDownload.WriteJson(ledgerPath,before); else if(File.Exists(ledgerPath)) File.Delete(ledgerPath);
            // Reached only when the file and ledger rollback succeeded; if a move above throws,
            // restoring stays true and the finally block keeps backups and journal.
            restoring=false;
            // The uninstall entry this run wrote goes back too: removed on a fresh install or where
            // it had no version, its earlier version put back on an update.
            if(registeredOver!=null)
            {
                // A fresh install, or a key that had no version, loses the key entirely; otherwise
                // only the earlier DisplayVersion is written back.
                if(before==null||registeredOver=="") Registry.CurrentUser.DeleteSubKeyTree(Key(id),false);
                else { using var entry=Registry.CurrentUser.OpenSubKey(Key(id),true); entry?.SetValue("DisplayVersion",registeredOver); }
            }
            throw;
        }
        finally
        {
            // A rollback that failed keeps the backups and the journal, so RecoverInstall finishes it
            // on the next install.
            if(!restoring)
            {
                // Runs after success or a completed rollback, removing the staged files, the
                // backups and then the journal.
                foreach(var path in staged.Values.Concat(previous.Values)) if(File.Exists(path)) File.Delete(path);
                var journalPath=FullClientInstaller.Destination(root,JournalName); if(File.Exists(journalPath)) File.Delete(journalPath);
            }
        }
    }
    /// <summary>
    /// A journal that fails any check throws, which blocks the install instead of guessing how to
    /// undo it.
    /// </summary>
    static void RecoverInstall(string root,string id)
    {
        var path=FullClientInstaller.Destination(root,JournalName); if(!File.Exists(path)) return;
        var journal=JsonSerializer.Deserialize<InstallIntent>(File.ReadAllText(path)); if(journal==null || journal.Schema!=1 || journal.Product!=id || journal.Root!=root || journal.Before.Count>PayloadNames.Length || journal.After.Count!=PayloadNames.Length || journal.Intent<-1 || journal.Intent>=PayloadNames.Length || journal.Before.Concat(journal.After).Any(f=>!PayloadNames.Contains(f.Path) || f.Sha256.Length!=64 || !f.Sha256.All(Uri.IsHexDigit))) throw new IOException("설치 복구 기록 오류");
        // A committed journal skips straight to cleanup.
        if(!journal.Committed)
        {
            // 되돌리기 전에 이동된 파일과 복구본을 모두 검증한다.
            foreach(var file in journal.After.Take(journal.Intent+1))
            {
                // A file whose hash equals its before hash, including null for a file that was
                // absent and still is, is untouched or already restored. A hash equal to the after
                // hash means it was moved and needs a valid backup. Anything else throws before
                // any file is changed.
                var final=FullClientInstaller.Destination(root,file.Path); var saved=final+".setup-previous"; var before=journal.Before.FirstOrDefault(f=>f.Path==file.Path); var hash=File.Exists(final)?LauncherUpdateProtocol.Hash(final):null;
                if(hash==before?.Sha256) continue; if(hash!=file.Sha256) throw new IOException("다른 작업의 파일이 있어 설치 복구를 보류합니다.");
                if(before!=null && (!File.Exists(saved) || LauncherUpdateProtocol.Hash(saved)!=before.Sha256)) throw new IOException("설치 복구본 검증 실패");
            }
            // Restoring runs in reverse order and only after every file has passed the check
            // above. Copying keeps the backup until the cleanup below.
            foreach(var file in journal.After.Take(journal.Intent+1).Reverse())
            {
                var final=FullClientInstaller.Destination(root,file.Path); var saved=final+".setup-previous"; var before=journal.Before.FirstOrDefault(f=>f.Path==file.Path);
                var hash=File.Exists(final)?LauncherUpdateProtocol.Hash(final):null; if(hash==before?.Sha256) continue;
                if(before==null) File.Delete(final); else File.Copy(saved,final,true);
            }
            // The new ledger may already be written, so it is put back to the restored files.
            if(journal.Before.Count>0) ResumableDownload.WriteJson(FullClientInstaller.Destination(root,LedgerName),new Ledger(1,id,root,journal.Before));
        }
        // Leftover staged and backup files are removed for both committed and rolled-back
        // journals. The journal is deleted last, so a failure earlier leaves it in place for the
        // next attempt.
        foreach(var name in PayloadNames) foreach(var suffix in new[]{".setup-new",".setup-previous"}) { var p=FullClientInstaller.Destination(root,name)+suffix; if(File.Exists(p)) File.Delete(p); }
        File.Delete(path);
    }
    /// <summary>앱 폴더 전체가 아니라 기록된 런처 파일과 제품 레지스트리만 제거한다.</summary>
    public static (int Removed,int Protected) Remove(string root,string id=ProductId)
    {
        if(id!=ProductId && id!="DorvoTix.Launcher.QA20261025") throw new IOException("제거 제품 식별 오류");
        root=SafeRoot(root); var ledger=Read(root,id); if(ledger==null) throw new IOException("설치 기록이 없어 자동 제거를 중단했습니다.");
        // Removal stops when the game recorded for this folder fails RequireNoGame.
        var game=InstalledPaths.LoadFor(root); if(game!=null) LauncherUpdateProtocol.RequireNoGame(game.GameRoot);
        int removed=0,protectedFiles=0;
        foreach(var file in ledger.Files)
        {
            var path=FullClientInstaller.Destination(root,file.Path); if(!File.Exists(path)) continue;
            if(LauncherUpdateProtocol.Hash(path)!=file.Sha256) { protectedFiles++; continue; }
            File.Delete(path); removed++;
        }
        // The ledger, lock file and registry key are removed even when some files were protected.
        File.Delete(FullClientInstaller.Destination(root,LedgerName));
        var setupLock=FullClientInstaller.Destination(root,".launcher-install.lock"); if(File.Exists(setupLock)) File.Delete(setupLock);
        Registry.CurrentUser.DeleteSubKeyTree(Key(id),false);
        // Shortcuts are cleaned only for the real product id.
        if(id==ProductId) RemoveShortcuts(root);
        // Folders are deleted innermost first and only when empty, so any file the user added
        // keeps the root in place.
        foreach(var path in new[]{Path.Combine(root,"Assets","Installed"),Path.Combine(root,"Assets"),root})
        {
            LauncherUpdateProtocol.RequireRegularPath(path);
            if(Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any()) Directory.Delete(path,false);
        }
        return (removed,protectedFiles);
    }
    /// <summary>실행 중인 EXE가 잠겨 있어도 제거되도록 별도 제거 도우미에 제거를 맡긴다.</summary>
    public static void StartRemoval()
    {
        string root=InstalledPaths.AppRoot;
        using var registryKey=Registry.CurrentUser.OpenSubKey(Key(ProductId)); if(registryKey?.GetValue("InstallLocation") as string!=root) throw new IOException("등록된 설치 경로와 실행 위치가 다릅니다.");
        using var current=Process.GetCurrentProcess();
        var (_,owner)=BeginRemoval(root,ProductId,current); owner.Dispose();
        RemoveShortcuts(root);
    }
    /// <summary>
    /// Extracts the embedded helper into a new GUID-named folder under the state root (CreateNew
    /// throws if the file exists), writes the job file and starts the helper with the job path as
    /// its only argument. The caller owns the returned Process.
    /// </summary>
    internal static (string Job,Process Process) BeginRemoval(string root,string id,Process parent)
    {
        root=SafeRoot(root); if(Read(root,id)==null) throw new IOException("런처 소유 기록이 없습니다.");
        if(id!=ProductId && id!="DorvoTix.Launcher.QA20261025") throw new IOException("제거 제품 식별 오류");
        using var registryKey=Registry.CurrentUser.OpenSubKey(Key(id)); if(registryKey?.GetValue("InstallLocation") as string!=root) throw new IOException("등록된 설치 경로가 다릅니다.");
        var profile=InstalledPaths.Load();
        if (profile!=null) LauncherUpdateProtocol.RequireNoGame(profile.GameRoot);
        var jobRoot=Path.Combine(InstalledPaths.StateRoot,"uninstall",Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(jobRoot); LauncherUpdateProtocol.RequireRegularPath(jobRoot);
        var worker=Path.Combine(jobRoot,"remove.exe");
        using(var input=typeof(LauncherInstaller).Assembly.GetManifestResourceStream("MibeRen.RemoveWorker") ?? throw new IOException("제거 도우미가 없습니다."))
        using(var output=new FileStream(worker,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { input.CopyTo(output); output.Flush(true); }
        var jobPath=WriteRemovalJob(jobRoot,root,id,parent);
        var psi=new ProcessStartInfo(worker){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden}; psi.ArgumentList.Add(jobPath);
        return (jobRoot,Process.Start(psi) ?? throw new IOException("제거 도우미를 시작하지 못했습니다."));
    }
    /// <summary>
    /// The worker's job.json, under the exact names of RemoveWorker's Job contract.
    /// </summary>
    internal static string WriteRemovalJob(string jobRoot,string root,string id,Process parent)
    {
        // The parent's id together with its UTC start ticks identify that exact process instance,
        // and LedgerHash records the ledger as it stood at handoff.
        var job=new {Product=id,AppRoot=root,StateRoot=InstalledPaths.StateRoot,ParentPid=parent.Id,ParentStartTicks=parent.StartTime.ToUniversalTime().Ticks,LedgerHash=LauncherUpdateProtocol.Hash(FullClientInstaller.Destination(root,LedgerName)),GameRoot=InstalledPaths.Load()?.GameRoot};
        var jobPath=Path.Combine(jobRoot,"job.json"); ResumableDownload.WriteJson(jobPath,job);
        return jobPath;
    }
    static IEnumerable<string> ShortcutPaths()=>[Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"DorvoTix.lnk"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"DorvoTix.lnk")];
    /// <summary>
    /// Each created shortcut is recorded with the bytes it replaced, or null, and its new hash, so
    /// a failure later in the call can undo the earlier ones.
    /// </summary>
    internal static IReadOnlyList<string> CreateShortcuts(string root,IEnumerable<string>? requestedPaths=null)
    {
        var target=Path.Combine(root,"MibeRen.exe"); var created=new List<(string Path,byte[]? Old,string Hash)>();
        try
        {
            foreach(var raw in requestedPaths??ShortcutPaths())
            {
                var path=Path.GetFullPath(raw); var folder=Path.GetDirectoryName(path)!;
                // Both checks apply to the raw input, so a relative path is rejected even though
                // GetFullPath resolved it.
                if(!Path.IsPathFullyQualified(raw) || !path.EndsWith(".lnk",StringComparison.OrdinalIgnoreCase)) throw new IOException("바로가기 경로가 올바르지 않습니다.");
                Directory.CreateDirectory(folder); bool createdThis=false;
                // Up to 64 names are tried: the requested path, then "DorvoTix 런처.lnk", then
                // numbered names such as "DorvoTix 런처 (2).lnk" for i=2.
                for(int i=0;i<64;i++)
                {
                    var final=i==0?path:Path.Combine(folder,i==1?"DorvoTix 런처.lnk":$"DorvoTix 런처 ({i}).lnk");
                    // Directories and reparse-point files under a candidate name are skipped, not
                    // overwritten.
                    if(Directory.Exists(final) || File.Exists(final) && (File.GetAttributes(final)&FileAttributes.ReparsePoint)!=0) continue;
                    dynamic shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ?? throw new IOException("바로가기 구성 요소가 없습니다."))!;
                    object current=shell.CreateShortcut(final); object? link=null;
                    var stage=Path.Combine(folder,".moon-shortcut-"+Guid.NewGuid().ToString("N")+".lnk");
                    try
                    {
                        var existed=File.Exists(final) ? File.ReadAllBytes(final) : null;
                        // An existing shortcut that points elsewhere is kept, and the loop tries
                        // the next name.
                        if(existed!=null && !string.Equals((string)((dynamic)current).TargetPath,target,StringComparison.OrdinalIgnoreCase)) continue;
                        link=shell.CreateShortcut(stage); dynamic w=link;
                        w.TargetPath=target; w.WorkingDirectory=root; w.Arguments=""; w.IconLocation=$"{target},0"; w.Description="DorvoTix 런처";
                        w.Save();
                        // If the destination appeared, disappeared or changed bytes while the link
                        // was being staged, creation stops.
                        if(existed==null ? File.Exists(final) : !File.Exists(final) || !File.ReadAllBytes(final).SequenceEqual(existed)) throw new IOException("바로가기가 변경되어 생성을 중단했습니다.");
                        // Overwriting is allowed only when a shortcut to the same target already
                        // existed there.
                        var finalHash=LauncherUpdateProtocol.Hash(stage); File.Move(stage,final,existed!=null); created.Add((final,existed,finalHash));
                        SHChangeNotify(0x2000,5,final,0); SHChangeNotify(0x2000,5,target,0); createdThis=true;
                        break;
                    }
                    finally { if(link!=null) Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(current); Marshal.FinalReleaseComObject(shell); if(File.Exists(stage)) File.Delete(stage); }
                }
                // Throwing here triggers the rollback below for every shortcut already created in
                // this call.
                if(!createdThis) throw new IOException("바로가기 이름을 확보하지 못했습니다. 바탕화면의 DorvoTix 바로가기를 확인해 주세요.");
            }
            return created.Select(x=>x.Path).ToArray();
        }
        catch
        {
            foreach(var item in created.AsEnumerable().Reverse())
            {
                // A shortcut changed since this call created it is left alone; otherwise it is
                // deleted or its old bytes are written back.
                if(!File.Exists(item.Path) || LauncherUpdateProtocol.Hash(item.Path)!=item.Hash) continue;
                if(item.Old==null) File.Delete(item.Path); else File.WriteAllBytes(item.Path,item.Old);
            }
            throw;
        }
    }
    /// <summary>
    /// Deletes the requested shortcuts and the numbered fallback names CreateShortcuts uses in the
    /// same folders, but only those whose target is this root's exe.
    /// </summary>
    internal static void RemoveShortcuts(string root,IEnumerable<string>? testPaths=null)
    {
        var requested=(testPaths??ShortcutPaths()).ToArray();
        // 설치 때 다른 이름으로 만든 바로가기도 같은 폴더에서 찾아 정리한다.
        var directories=requested.Select(Path.GetDirectoryName).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(d=>d!=null && Directory.Exists(d));
        foreach(var path in requested.Concat(directories.SelectMany(d=>Directory.EnumerateFiles(d!,"DorvoTix 런처*.lnk"))).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if(!File.Exists(path) || (File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0) continue;
            // Without the WScript.Shell COM class a path is skipped silently, whereas shortcut
            // creation throws.
            if(!(Type.GetTypeFromProgID("WScript.Shell") is { } shellType)) continue;
            dynamic shell=Activator.CreateInstance(shellType)!; object? link=null;
            try {
                link=shell.CreateShortcut(path); dynamic dynamicLink=link!;
                if(string.Equals((string)dynamicLink.TargetPath,Path.Combine(root,"MibeRen.exe"),StringComparison.OrdinalIgnoreCase))
                    File.Delete(path);
            } finally { if(link!=null) Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(shell); }
        }
    }
}
