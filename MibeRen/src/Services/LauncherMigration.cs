/*
 * Moves a launcher that runs from a legacy location into an installed application root and carries
 * its game-folder state files along. TryHandleAsync decides at startup whether to migrate.
 * ExecuteAsync stages before/after copies of the state files and a job.json in a GUID folder under
 * the migration root, installs the executable, and applies each state file with its intent
 * recorded. It then starts the installed copy with an activation flag and waits for a ready.json
 * acknowledgement before committing and writing a receipt. In that child, BeginActivation
 * validates the job and keeps its path in the static Activation field, which AcknowledgeStartup
 * later consumes to write ready.json. Rollback and RecoverPending use the recorded before/after
 * hashes to restore state after a failed job.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using MibeRen.Models;
namespace MibeRen.Services;

internal static class LauncherMigration
{
 /// <summary>
 /// Passed to the installed copy followed by the job path; TryHandleAsync accepts it only as
 /// exactly two arguments.
 /// </summary>
 internal const string ActivateFlag="--moon-activate-installed";
 /// <summary>
 /// ExecuteAsync passes this flag with the isolated state root, then the job path, so it takes two
 /// values rather than one.
 /// </summary>
 internal const string QaActivateFlag="--isolated-migration-activation";
 internal const string QaLegacyFlag="--isolated-legacy-update";
 /// <summary>
 /// Compared for exact equality with the whole contents of the isolated marker file.
 /// </summary>
 internal const string QaMarker="launcher_auto_migration_20261025";
 /// <summary>
 /// Written into the state root only after a job reaches COMMITTED.
 /// </summary>
 const string ReceiptName="installed-migration-v1.json";
 /// <summary>
 /// Job path validated by BeginActivation and waiting for AcknowledgeStartup; null means there is
 /// nothing to acknowledge.
 /// </summary>
 static string? Activation;
 /// <summary>
 /// Each job lives in its own GUID-named subfolder here, which is the only layout ReadJob accepts.
 /// </summary>
 static string Root=>Path.Combine(InstalledPaths.StateRoot,"migration");
 static bool Same(string a,string b)=>string.Equals(a,b,StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// The separator suffix stops sibling prefixes from matching: C:\app2 is not inside C:\app, but
 /// C:\app\x is; comparison ignores case.
 /// </summary>
 static bool Inside(string a,string b)=>Same(a,b)||a.StartsWith(b+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// A null result means the file is absent, so a null recorded hash still matches a file that has
 /// not appeared yet.
 /// </summary>
 static string? Hash(string path)=>File.Exists(path)?LauncherUpdateProtocol.Hash(path):null;
 static string CheckFile(string path,int max)
 {
  // Path and size are checked before reading, so oversized files are rejected without being
  // loaded.
  LauncherUpdateProtocol.RequireRegularPath(path);
  if(new FileInfo(path).Length>max)throw new IOException("전환 파일 크기 제한을 초과했습니다.");
  return File.ReadAllText(path);
 }
 internal static LauncherConfig ReadExistingStateConfig(string path,string game,out bool needsClientRootRepair)
 {
  LauncherConfig config;
  // JSON errors are rewrapped as IOException so callers deal with one failure type.
  try{config=JsonSerializer.Deserialize<LauncherConfig>(CheckFile(path,65536),Json)??throw new IOException("기존 런처 설정이 비어 있습니다.");}
  catch(JsonException ex){throw new IOException("기존 런처 설정 형식을 확인하지 못했습니다.",ex);}
  var existingRoot=config.ClientRoot?.Trim()??string.Empty;
  // A blank ClientRoot is repaired by filling in the game folder; a non-blank one must be absolute
  // and resolve to that same game root, or migration stops.
  needsClientRootRepair=string.IsNullOrWhiteSpace(existingRoot);
  if(!needsClientRootRepair)
  {
   if(!Path.IsPathFullyQualified(existingRoot))throw new IOException("기존 런처 설정의 게임 폴더가 절대 경로가 아닙니다.");
   if(!Same(InstalledPaths.Root(existingRoot),game))throw new IOException("기존 런처 설정이 다른 게임 폴더를 가리켜 자동 전환을 중단했습니다.");
  }
  if(needsClientRootRepair)config.ClientRoot=game;
  return config;
 }
 static void Save(string path,Job job)=>ResumableDownload.WriteJson(path,job);
 static void PutVerified(string prepared,string destination,string? before)
 {
  LauncherUpdateProtocol.RequireRegularPath(destination);
  // The temp file sits beside the destination with a unique suffix, so the final move stays in the
  // same folder and concurrent writers do not collide.
  var temp=destination+".migration-"+Guid.NewGuid().ToString("N");
  try
  {
   File.Copy(prepared,temp,false);
   // Flushes the copy to disk before the swap so the replaced file is not left half-written.
   using(var fs=new FileStream(temp,FileMode.Open,FileAccess.ReadWrite,FileShare.Read))fs.Flush(true);
   // Rechecks the destination just before replacing it; a null expected hash means the destination
   // must still be absent.
   if(Hash(destination)!=before)throw new IOException("전환 설정이 저장 직전에 변경되었습니다.");
   File.Move(temp,destination,true);
  }
  finally{if(File.Exists(temp))File.Delete(temp);}
 }
 static bool Alive(int pid,long ticks,string image)
 {
  if(pid<=0)return false;
  // Process identity is pid plus UTC start ticks plus main module path, so a reused pid for
  // another program does not count as alive.
  try{using var p=Process.GetProcessById(pid);return !p.HasExited&&p.StartTime.ToUniversalTime().Ticks==ticks&&Same(p.MainModule?.FileName??"",image);}
  catch(ArgumentException){return false;}
  catch(InvalidOperationException){return false;}
  catch{throw new IOException("전환 대상 프로세스의 종료 여부를 확인할 수 없습니다.");}
 }
 internal static string? FindLegacyGame(string source,bool includePinnedLocation=true)
 {
  // Lookup order: the configured ClientRoot beside the executable, then the executable's own
  // folder, then the pointer file if allowed; the first that has game files wins.
  var folder=Path.GetDirectoryName(Path.GetFullPath(source))!;
  var config=ReadLegacyConfig(folder);
  if(!string.IsNullOrWhiteSpace(config?.ClientRoot))
  {
   var configured=Environment.ExpandEnvironmentVariables(config!.ClientRoot.Trim());
   // Relative configured roots are resolved against the executable's folder after environment
   // variables are expanded.
   if(!Path.IsPathFullyQualified(configured))configured=Path.GetFullPath(configured,folder);
   if(HasGame(configured))return InstalledPaths.Root(configured);
  }
  if(HasGame(folder))return InstalledPaths.Root(folder);
  if(includePinnedLocation&&LegacyPointer() is { } location&&HasGame(location))
   return InstalledPaths.Root(location);
  return null;
 }
 /// <summary>
 /// The folder named by the older launcher's pointer file, or null.
 /// </summary>
 internal static string? LegacyPointer()
 {
  // A missing file or a missing directory key yields null; the file is capped at 8192 bytes before
  // parsing.
  var pointer=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DorvoTix","installation.json");
  return File.Exists(pointer)&&JsonSerializer.Deserialize<Dictionary<string,string>>(CheckFile(pointer,8192))
    is { } legacy&&legacy.TryGetValue("directory",out var location)?location:null;
 }
 /// <summary>
 /// Requires the client files and also an L10N subfolder.
 /// </summary>
 static bool HasGame(string? path)=>FullClientInstaller.HasClientFiles(path)&&Directory.Exists(Path.Combine(path!,"L10N"));
 static LauncherConfig? ReadLegacyConfig(string directory)
 {
  var path=Path.Combine(directory,"launcher-config.json");
  return File.Exists(path)?JsonSerializer.Deserialize<LauncherConfig>(CheckFile(path,65536),Json):null;
 }
 internal static Job ReadJob(string path,bool qa)
 {
  path=Path.GetFullPath(path);var identity=Path.GetDirectoryName(path)!;
  // Accepts only <Root>/<32-hex GUID>/job.json, so a crafted path cannot point the job anywhere
  // else.
  if(Path.GetFileName(path)!="job.json"||!Same(Path.GetDirectoryName(identity)!,Root)||!Guid.TryParseExact(Path.GetFileName(identity),"N",out _))throw new IOException("전환 작업 경로가 잘못되었습니다.");
  var job=JsonSerializer.Deserialize<Job>(CheckFile(path,65536),Json)??throw new IOException("전환 기록이 없습니다.");
  // At most two state entries with distinct known names, 64-character hashes, and Intent from -1
  // up to count minus one; Before may be null for a file that did not exist.
  if(job.Schema!=1||job.Qa!=qa||job.State.Count>2||job.State.Select(s=>s.Name).Distinct().Count()!=job.State.Count
   ||job.State.Any(s=>!StateNames.Contains(s.Name)||s.After.Length!=64||(s.Before!=null&&s.Before.Length!=64))
   ||job.Intent<-1||job.Intent>=job.State.Count||job.SourceHash.Length!=64||job.PayloadHash.Length!=64)throw new IOException("전환 작업 검증 실패");
  if(qa)
  {
   if(File.ReadAllText(Path.Combine(InstalledPaths.StateRoot,"MOON_MIGRATION_QA.marker"))!=QaMarker||job.Product!="DorvoTix.Launcher.QA20261025")throw new IOException("격리 전환 표식이 없습니다.");
   // The sandbox is the parent of the isolated state root; all job paths must stay inside it.
   var sandbox=Path.GetDirectoryName(InstalledPaths.StateRoot)!;
   if(!Inside(job.AppRoot,sandbox)||!Inside(job.Source,sandbox)||!Inside(job.GameRoot,sandbox))throw new IOException("격리 전환 경계 밖입니다.");
  }
  else if(job.Product!=LauncherInstaller.ProductId||!Same(job.AppRoot,LauncherInstaller.DefaultRoot)||!Same(job.ParentImage,job.Source))throw new IOException("설치형 전환 대상이 다릅니다.");
  InstalledPaths.ValidateGameRootFor(job.GameRoot,job.AppRoot);
  LauncherUpdateProtocol.RequireRegularPath(job.Source);LauncherUpdateProtocol.RequireRegularPath(job.AppRoot);
  return job;
 }
 internal static void BeginActivation(string path,bool qa)
 {
  var job=ReadJob(path,qa);var current=Environment.ProcessPath!;
  // Runs in the installed child and requires stage STATE_APPLIED, this process being that
  // installed executable with the recorded hash, the parent still alive, and an owned
  // installation.
  if(job.Stage!="STATE_APPLIED"||!Same(current,Path.Combine(job.AppRoot,"MibeRen.exe"))||Hash(current)!=job.PayloadHash
   ||!Alive(job.ParentPid,job.ParentTicks,job.ParentImage)||!LauncherInstaller.IsOwnedInstallation(job.AppRoot,job.Product))
   throw new IOException("전환 시작 프로세스 또는 파일이 일치하지 않습니다.");
  // Every applied state file must still carry its After hash, so changes made after ExecuteAsync
  // wrote them stop activation.
  foreach(var state in job.State)if(Hash(Path.Combine(InstalledPaths.StateRoot,state.Name))!=state.After)throw new IOException("전환 설정이 변경되었습니다.");
  var profile=InstalledPaths.Load();if(profile is null||!Same(profile.GameRoot,job.GameRoot))throw new IOException("기존 게임 연결을 확인하지 못했습니다.");
  // Set only after every check passes; AcknowledgeStartup reads it later.
  Activation=path;
 }
 internal static async Task HandleLegacyQaAsync(string state,string oldJob)
 {
  // Set first so StateRoot and the migration root resolve inside the sandbox for everything below.
  InstalledPaths.IsolatedStateRoot=InstalledPaths.Root(state);
  if(File.ReadAllText(Path.Combine(state,"MOON_MIGRATION_QA.marker"))!=QaMarker)throw new IOException("격리 표식 오류");
  var old=LauncherUpdateProtocol.ReadJob(oldJob,true);var current=Path.GetFullPath(Environment.ProcessPath!);var sandbox=Path.GetDirectoryName(state)!;
  // Accepts the old update only if it targeted this executable, its release hash matches
  // (uppercased to compare with Hash), previous.exe matches the old hash, and a commit marker
  // exists.
  if(!Same(old.Job.Target,current)||!Inside(current,sandbox)||Hash(current)!=old.Release.Sha256.ToUpperInvariant()
   ||Hash(Path.Combine(old.Directory,"previous.exe"))!=old.Job.OldSha256||!File.Exists(Path.Combine(old.Directory,"commit")))
   throw new IOException("격리 구버전 업데이트 증빙 오류");
  // The pointer-file location is excluded so the host's real installation is never picked up here.
  var game=FindLegacyGame(current,false)??throw new IOException("격리 게임 없음");
  await ExecuteAsync(current,game,new(Path.Combine(sandbox,"app"),"DorvoTix.Launcher.QA20261025",true,[]),oldJob);
 }
 internal static void AcknowledgeStartup()
 {
  // No-op unless BeginActivation succeeded earlier in this process.
  if(Activation is null)return;
  var job=ReadJob(Activation,InstalledPaths.IsolatedStateRoot is not null);
  if(!Same(Environment.ProcessPath!,Path.Combine(job.AppRoot,"MibeRen.exe"))||Hash(Environment.ProcessPath!)!=job.PayloadHash
   ||!Alive(job.ParentPid,job.ParentTicks,job.ParentImage))throw new IOException("전환 시작 확인의 기준이 다릅니다.");
  using var p=Process.GetCurrentProcess();
  var ready=Path.Combine(Path.GetDirectoryName(Activation)!,"ready.json");
  // ExecuteAsync compares these four values with its own view of the child before it treats the
  // child as started.
  LauncherUpdateProtocol.WriteNew(ready,JsonSerializer.Serialize(new Ready(p.Id,p.StartTime.ToUniversalTime().Ticks,Environment.ProcessPath!,job.PayloadHash)));
  // Cleared so a second call does nothing.
  Activation=null;
 }
 internal static async Task<bool> TryHandleAsync(string[] args)
 {
  // The child continues normal startup after activation, hence false.
  if(args.Length==2&&args[0]==ActivateFlag){BeginActivation(args[1],false);return false;}
  // Migrates only with no arguments or with the update-complete flag and a job path; isolated,
  // candidate and in-place runs are skipped.
  if(InstalledPaths.IsolatedStateRoot is not null||CandidateBuild.Enabled||InstalledPaths.IsInPlace
    ||!((args.Length==0)||(args.Length==2&&args[0]==LauncherUpdateProtocol.CompleteFlag)))return false;
  // Already running from the installed root, so no migration is needed.
  var current=Path.GetFullPath(Environment.ProcessPath!);if(ContinueInstalled(current,args,LauncherInstaller.DefaultRoot,LauncherInstaller.ProductId))return false;
  string? oldJob=null;
  if(args.Length==2)
  {
   var old=LauncherUpdateProtocol.ReadJob(args[1],true);
   if(!Same(old.Job.Target,current)||Hash(current)!=old.Release.Sha256.ToUpperInvariant()
    ||Hash(Path.Combine(old.Directory,"previous.exe"))!=old.Job.OldSha256||!File.Exists(Path.Combine(old.Directory,"commit")))
    throw new IOException("기존 업데이트 전환 증빙이 일치하지 않습니다.");
   // Kept so ExecuteAsync can acknowledge the old update after commit.
   oldJob=args[1];
  }
  var game=FindLegacyGame(current);
  if(game is null)
  {
   // With an old update job present, failing loudly replaces silently carrying on as if no
   // migration were due.
   if(oldJob!=null)throw new IOException("기존 게임 폴더를 확인하지 못해 원래 런처로 복구합니다.");
   return false;
  }
  await ExecuteAsync(current,game,new(LauncherInstaller.DefaultRoot,LauncherInstaller.ProductId),oldJob);
  // True tells the caller this process ran the migration instead of normal startup.
  return true;
 }
 internal static bool ContinueInstalled(string source,string[] args,string applicationRoot,string product)
 {
  // Returns false for sources outside the root, true for owned installs or a verified pending
  // update, and throws for anything else in the root.
  if(!Same(Path.GetDirectoryName(source)!,applicationRoot))return false;
  if(LauncherInstaller.IsOwnedInstallation(applicationRoot,product))return true;
  if(args.Length==2&&args[0]==LauncherUpdateProtocol.CompleteFlag)
  {
   var job=LauncherUpdateProtocol.ReadJob(args[1],false);
   if(!Same(job.Job.Target,source)||!LauncherInstaller.IsPendingUpdateInstallation(applicationRoot,job.Job,job.Release,product))
    throw new IOException("설치형 업데이트 소유 기록이 일치하지 않습니다.");
   LauncherUpdateProtocol.VerifyFile(source,job.Release);return true;
  }
  throw new IOException("설치형 런처 파일이 소유 기록과 달라 전환을 중단했습니다.");
 }
 internal static async Task<string> ExecuteAsync(string source,string game,Options options,string? oldUpdateJob=null,Action<string>? fault=null)
 {
  // Both roots are normalized first so every later Same and Inside comparison sees canonical
  // paths.
  source=Path.GetFullPath(source);game=InstalledPaths.Root(game);var appRoot=InstalledPaths.Root(options.AppRoot);
  if(options.Qa&&InstalledPaths.IsolatedStateRoot is null)throw new IOException("격리 설정이 필요합니다.");
  if(options.Qa&&!(Inside(game,Path.GetDirectoryName(InstalledPaths.StateRoot)!)&&Inside(appRoot,Path.GetDirectoryName(InstalledPaths.StateRoot)!)
    &&Inside(source,Path.GetDirectoryName(InstalledPaths.StateRoot)!)))throw new IOException("격리 전환 경계 밖입니다.");
  if(!options.Qa&&!Same(source,Environment.ProcessPath!))throw new IOException("현재 전환 실행 파일이 아닙니다.");
  InstalledPaths.ValidateGameRootFor(game,appRoot);if(!HasGame(game))throw new IOException("기존 게임 파일을 확인하지 못했습니다.");
  // Holding the source open with read-only sharing keeps it from being replaced while it is hashed
  // and installed.
  LauncherUpdateProtocol.RequireRegularPath(source);using var sourceLock=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read);
  // An exclusive lock file in the state root lets only one migration run at a time.
  Directory.CreateDirectory(InstalledPaths.StateRoot);using var stateLock=new FileStream(Path.Combine(InstalledPaths.StateRoot,"migration.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
  // Earlier unfinished jobs are rolled back before this one reads profile state.
  RecoverPending(options);var existingProfile=InstalledPaths.LoadFor(appRoot);
  if(existingProfile is not null&&!Same(existingProfile.GameRoot,game))throw new IOException("이미 연결된 다른 게임 폴더를 보존했습니다. 설치 관리에서 확인해 주세요.");
  // Preferred config source: beside the executable, then in the game folder, then defaults;
  // ClientRoot is always forced to the game.
  var desired=ReadLegacyConfig(Path.GetDirectoryName(source)!)??ReadLegacyConfig(game)??new LauncherConfig();desired.ClientRoot=game;
  var payloadHash=Hash(source)??throw new IOException("전환 원본이 없습니다.");
  var backup=Path.Combine(Root,Guid.NewGuid().ToString("N"));Directory.CreateDirectory(backup);
  var jobPath=Path.Combine(backup,"job.json");var owned=LauncherInstaller.IsOwnedInstallation(appRoot,options.Product);
  Process? child=null;var current=Process.GetCurrentProcess();
  try
  {
  var plan=new List<StateFile>();var payloads=new Dictionary<string,string>();
  // State files are written only when no profile exists; an existing launcher-config.json is
  // rewritten only when its ClientRoot is blank.
  if(existingProfile is null)
  {
   payloads["installation-v2.json"]=JsonSerializer.Serialize(new InstallationProfile(2,Guid.NewGuid().ToString("N"),game,"ExistingAdopted"));
   var existingConfig=Path.Combine(InstalledPaths.StateRoot,"launcher-config.json");
   if(File.Exists(existingConfig))
   {
    var repaired=ReadExistingStateConfig(existingConfig,game,out var needsClientRootRepair);
    if(needsClientRootRepair)payloads["launcher-config.json"]=JsonSerializer.Serialize(repaired,Json);
   }
   else payloads["launcher-config.json"]=JsonSerializer.Serialize(desired,Json);
  }
  foreach(var item in payloads)
  {
   var existing=Path.Combine(InstalledPaths.StateRoot,item.Key);var prepared=Path.Combine(backup,"after-"+item.Key);
   // The prior contents are copied as before-<name> so Rollback can restore them; a null hash
   // means none existed.
   var beforeHash=Hash(existing);if(beforeHash!=null)File.Copy(existing,Path.Combine(backup,"before-"+item.Key));
   LauncherUpdateProtocol.WriteNew(prepared,item.Value);
   plan.Add(new(item.Key,beforeHash,Hash(prepared)!));
  }
  // SourceHash and PayloadHash both start as the source hash; PayloadHash becomes the installed
  // executable's hash after install.
  var job=new Job(1,appRoot,options.Product,source,payloadHash,payloadHash,game,current.Id,current.StartTime.ToUniversalTime().Ticks,Environment.ProcessPath!,options.Qa,plan);
  Save(jobPath,job);
  try
  {
   fault?.Invoke("prepared");
   // Installs when the root is not owned yet or the installed executable has a lower file version
   // than the source.
   if(!owned||LauncherUpdateProtocol.FileVersion(Path.Combine(appRoot,"MibeRen.exe"))<LauncherUpdateProtocol.FileVersion(source))
    LauncherInstaller.Install(source,appRoot,options.Product,false);
   if(!LauncherInstaller.IsOwnedInstallation(appRoot,options.Product))throw new IOException("설치된 런처 소유 검증 실패");
   job=job with{PayloadHash=Hash(Path.Combine(appRoot,"MibeRen.exe"))!,Stage="INSTALLED"};Save(jobPath,job);
   fault?.Invoke("installed");
   for(int i=0;i<plan.Count;i++)
   {
    var p=plan[i];var target=Path.Combine(InstalledPaths.StateRoot,p.Name);
    if(Hash(target)!=p.Before)throw new IOException("전환 직전에 설정이 변경되었습니다.");
    // Intent is saved before each write, so Rollback examines entries up to Intent; failing during
    // the second file leaves Intent=1, covering both.
    job=job with{Intent=i};Save(jobPath,job);
    // The prepared copy is rehashed so a tampered staging file is never applied.
    if(Hash(Path.Combine(backup,"after-"+p.Name))!=p.After)throw new IOException("준비된 설정이 변경되었습니다.");
    PutVerified(Path.Combine(backup,"after-"+p.Name),target,p.Before);
    fault?.Invoke("state-"+i);
   }
   job=job with{Stage="STATE_APPLIED"};Save(jobPath,job);
   fault?.Invoke("state-applied");
   var childInfo=new ProcessStartInfo(Path.Combine(appRoot,"MibeRen.exe")){UseShellExecute=false,WorkingDirectory=appRoot};
   if(options.Qa){childInfo.ArgumentList.Add(QaActivateFlag);childInfo.ArgumentList.Add(InstalledPaths.StateRoot);}
   else childInfo.ArgumentList.Add(ActivateFlag);
   childInfo.ArgumentList.Add(jobPath);child=Process.Start(childInfo)??throw new IOException("설치형 런처를 시작하지 못했습니다.");
   // The child identity is saved so RecoverPending can tell whether the child is still running.
   job=job with{ChildPid=child.Id,ChildTicks=child.StartTime.ToUniversalTime().Ticks};Save(jobPath,job);
   bool ready=false;var sw=Stopwatch.StartNew();
   // Polls every 100 ms for up to 25 seconds; the child exiting early ends the wait with an error.
   while(sw.Elapsed<TimeSpan.FromSeconds(25))
   {
    if(child.HasExited)throw new IOException("설치형 런처가 준비 중 종료되었습니다.");
    var readyPath=Path.Combine(backup,"ready.json");
    if(File.Exists(readyPath)){Ready? acknowledgement=null;
     try{acknowledgement=JsonSerializer.Deserialize<Ready>(CheckFile(readyPath,8192));}
     catch(IOException){await Task.Delay(100);continue;}
     if(acknowledgement?.Pid!=child.Id||acknowledgement.StartTicks!=child.StartTime.ToUniversalTime().Ticks
      ||!Same(acknowledgement.Image,childInfo.FileName)||acknowledgement.Hash!=job.PayloadHash)throw new IOException("설치형 시작 확인 정보가 다릅니다.");
     ready=true;break;
    }
    await Task.Delay(100);
   }
   if(!ready)throw new IOException("설치형 런처 시작 확인 시간이 초과되었습니다.");
   var shortcutWarnings=new List<string>();string? shortcutFault=null;
   // Shortcut problems are recorded in the receipt rather than aborting a migration that already
   // succeeded.
   try{shortcutWarnings.AddRange(LauncherInstaller.MigrateShortcuts(appRoot,source,options.Qa?options.Shortcuts??[]:null));}catch(Exception shortcutEx){shortcutFault=shortcutEx.Message;}
   job=job with{Stage="COMMITTED"};Save(jobPath,job);
   ResumableDownload.WriteJson(Path.Combine(InstalledPaths.StateRoot,ReceiptName),
    new{Schema=1,AppRoot=appRoot,GameRoot=game,PreviousSource=source,PreviousSourceHash=payloadHash,PayloadHash=job.PayloadHash,ShortcutWarnings=shortcutWarnings,ShortcutFault=shortcutFault,MigrationJob=jobPath});
   if(oldUpdateJob!=null)
   {
    var old=LauncherUpdateProtocol.ReadJob(oldUpdateJob,true);
    LauncherUpdateProtocol.VerifyFile(source,old.Release);
    LauncherUpdateWorker.Acknowledge(old.Directory,current);
    var supportStart=Stopwatch.StartNew();
    while(supportStart.Elapsed<TimeSpan.FromSeconds(10)
     && !File.Exists(Path.Combine(old.Directory,"result.json")))
     await Task.Delay(100);
   }
   return jobPath;
  }
  catch(Exception ex)
  {
   // A committed migration stands: a later failure, such as the older updater's acknowledgement,
   // neither relabels nor rolls it back.
   if(job.Stage=="COMMITTED")throw;
   // While the child runs, files are left alone and the job is marked RECOVERY_PENDING;
   // RecoverPending refuses to touch it while the child is alive.
   if(child is not null&&!child.HasExited){Save(jobPath,job with{Stage="RECOVERY_PENDING"});throw new IOException("전환 결과 확인이 필요합니다. 실행 중인 새 런처와 복구본을 보존했습니다.",ex);}
   // Removes the installation only if this run created it.
   Rollback(jobPath,job);if(!owned&&LauncherInstaller.IsOwnedInstallation(appRoot,options.Product))LauncherInstaller.Remove(appRoot,options.Product);throw;
  }
  finally{child?.Dispose();}
  }
  finally{current.Dispose();}
 }
 internal static void Rollback(string path,Job j)
 {
  var backup=Path.GetDirectoryName(path)!;
  // Only entries up to Intent can have been written.
  var attempted=j.State.Take(j.Intent+1).ToArray();
  // 디스크에 과거 시도가 남아 있고 사용자가 설치 이후 직접 설정을 바꾼 경우를 구별한다.
  // 둘 중 하나가 일치하지 않으면 임의 덮어쓰기 대신 복구본을 보존하고 중단한다.
  foreach(var state in attempted)
  {var current=Hash(Path.Combine(InstalledPaths.StateRoot,state.Name));
   if(current!=state.Before&&current!=state.After)throw new IOException("다른 작업의 설정 변경을 보존하기 위해 복구를 보류했습니다.");
   if(state.Before!=null&&Hash(Path.Combine(backup,"before-"+state.Name))!=state.Before)throw new IOException("전환 설정 복구본 검증 실패");
  }
  // Every entry is validated before anything is changed, then restored in reverse order of
  // application.
  foreach(var state in attempted.Reverse())
  {
   var target=Path.Combine(InstalledPaths.StateRoot,state.Name);
   // Files already at their prior state are skipped, so rollback can run again after a partial
   // attempt.
   if(Hash(target)==state.Before)continue;
   // A null Before means the file did not exist, so it is deleted; otherwise the backup is written
   // only while the file still matches After.
   if(state.Before is null)File.Delete(target);else PutVerified(Path.Combine(backup,"before-"+state.Name),target,state.After);
  }
  Save(path,j with{Stage="ROLLED_BACK"});
 }
 static void RecoverPending(Options options)
 {
  if(!Directory.Exists(Root))return;
  // Reads one directory past the limit to detect more than 64 jobs without enumerating all of
  // them.
  var dirs=Directory.EnumerateDirectories(Root).Take(65).ToArray();
  if(dirs.Length>64)throw new IOException("전환 기록이 많아 자동 복구를 중단했습니다.");
  foreach(var dir in dirs)
  {
   var path=Path.Combine(dir,"job.json");if(!File.Exists(path))continue;
   // Finished jobs are left as they are.
   var job=ReadJob(path,options.Qa);if(job.Stage=="COMMITTED"||job.Stage=="ROLLED_BACK")continue;
   // Jobs for another app root or with a live parent or child are preserved by stopping instead of
   // rolling back.
   if(!Same(job.AppRoot,options.AppRoot)||Alive(job.ParentPid,job.ParentTicks,job.ParentImage)||Alive(job.ChildPid,job.ChildTicks,Path.Combine(job.AppRoot,"MibeRen.exe")))throw new IOException("진행 중인 런처 전환을 보존했습니다.");
   Rollback(path,job);
  }
 }
 /// <summary>
 /// Shortcuts is passed to shortcut migration only in isolated runs.
 /// </summary>
 internal sealed record Options(string AppRoot,string Product,bool Qa=false,IReadOnlyList<string>? Shortcuts=null);
 internal sealed record StateFile(string Name,string? Before,string After);
 /// <summary>
 /// Intent -1 means no state file was attempted; Stage moves PREPARED, INSTALLED, STATE_APPLIED,
 /// COMMITTED, or ends at RECOVERY_PENDING or ROLLED_BACK.
 /// </summary>
 internal sealed record Job(int Schema,string AppRoot,string Product,string Source,string SourceHash,string PayloadHash,string GameRoot,
  int ParentPid,long ParentTicks,string ParentImage,bool Qa,List<StateFile> State,int Intent=-1,string Stage="PREPARED",int ChildPid=0,long ChildTicks=0);
 internal sealed record Ready(int Pid,long StartTicks,string Image,string Hash);
 /// <summary>
 /// The only state file names ReadJob accepts.
 /// </summary>
 static readonly string[] StateNames=["launcher-config.json","installation-v2.json"];
 /// <summary>
 /// Case-insensitive property names apply when reading; indentation applies when writing.
 /// </summary>
 static readonly JsonSerializerOptions Json=new(){PropertyNameCaseInsensitive=true,WriteIndented=true};
}
