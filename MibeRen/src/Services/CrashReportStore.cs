/*
 * Keeps crash-diagnostic state for one client installation: a private store with an outbox of
 * automatic reports, a catalog of registered original dumps and a device identity made on first
 * use. The constructor resolves and checks every folder, and TryCreate wraps it, returning null on
 * I/O, access, JSON or security errors. RegisterAsync writes catalog records, which Originals and
 * Find read back, while Available checks that the dump on disk still matches its record. Enqueue
 * fills the outbox, and OwnedFiles gathers dumps and error-folder files that Maintain deletes and
 * Usage totals.
 */
using System.IO; using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Text.RegularExpressions; using System.Diagnostics; using System.IO.Compression; namespace MibeRen.Services;
internal sealed class CrashReportStore
{ static readonly Regex DumpName=new(@"^aion\.bin\.[0-9]+\.dmp$",RegexOptions.IgnoreCase);internal static event Action<string>? Queued;internal string Root{get;}internal string Outbox{get;}internal string Catalog{get;}internal string DumpFolder{get;}internal string ClientRoot{get;}internal string DeviceId{get;}internal string DeviceSecret{get;}
 /// <summary>
 /// The store folder key is the first 20 hex characters of SHA-256 over the upper-cased full client
 /// path, so each installation path gets its own store. The identity file is created with CreateNew
 /// only when it is absent, then always re-read and checked against the hex formats, so a damaged
 /// file throws instead of being replaced.
 /// </summary>
 internal CrashReportStore(string clientRoot,string? privateRoot=null,string? dumpFolder=null){ClientRoot=Path.GetFullPath(clientRoot);string key=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ClientRoot.ToUpperInvariant()))).Substring(0,20);Root=Path.GetFullPath(privateRoot??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MibeRen","Reports",key));Directory.CreateDirectory(Root);if(!DiagnosticFiles.IsPlain(Root))throw new IOException("Diagnostic store contains a link");Outbox=DiagnosticFiles.Child(Root,"outbox");Catalog=DiagnosticFiles.Child(Root,"originals");Directory.CreateDirectory(Outbox);Directory.CreateDirectory(Catalog);DumpFolder=Path.GetFullPath(dumpFolder??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MibeRen","CrashDumps"));string path=DiagnosticFiles.Child(Root,"identity.json");if(!File.Exists(path)){var identity=new{deviceId=Guid.NewGuid().ToString("N"),deviceSecret=Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant()};using var create=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);JsonSerializer.Serialize(create,identity,DiagnosticFiles.Json);}using var doc=JsonDocument.Parse(File.ReadAllText(path));DeviceId=doc.RootElement.GetProperty("deviceId").GetString()!;DeviceSecret=doc.RootElement.GetProperty("deviceSecret").GetString()!;if(!Regex.IsMatch(DeviceId,"^[a-f0-9]{32}$")||!Regex.IsMatch(DeviceSecret,"^[a-f0-9]{64}$"))throw new IOException("Invalid installation identity");}
/// <summary>
/// The dump must match the dump-name pattern and sit directly in DumpFolder. The stream is rewound
/// after validation so hashing covers the whole file. A record with the same name, hash and
/// last-write ticks is returned as is, so registering twice does not add a duplicate.
/// </summary>
internal async Task<OriginalDump> RegisterAsync(string path,int pid,DateTime created)
{ if(!DumpName.IsMatch(Path.GetFileName(path))||Path.GetFullPath(path)!=DiagnosticFiles.Child(DumpFolder,Path.GetFileName(path)))throw new IOException("Original dump path mismatch");await using var source=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,1048576,true);EarlyCrashCapture.Validate(source,pid,created,Path.Combine(ClientRoot,"bin64","aion.bin"));source.Position=0;byte[] hash=await SHA256.HashDataAsync(source);string value=Convert.ToHexString(hash);OriginalDump? same=Originals().FirstOrDefault(x=>x.FileName==Path.GetFileName(path)&&x.Sha256==value&&x.LastWriteUtcTicks==File.GetLastWriteTimeUtc(path).Ticks);if(same is not null)return same;OriginalDump added=new(Guid.NewGuid().ToString("N"),Path.GetFileName(path),source.Length,value,DateTimeOffset.UtcNow,File.GetLastWriteTimeUtc(path).Ticks);DiagnosticFiles.AtomicJson(Catalog,added.Id+".json",added);return added;}
/// <summary>
/// At most 1000 catalog files are read. Entries whose name, id, hash format or file name disagree
/// are skipped, as are unreadable or malformed ones. The result is ordered newest capture first, an
/// order Maintain relies on.
/// </summary>
internal List<OriginalDump> Originals()
{ List<OriginalDump>values=[];if(!Directory.Exists(Catalog)||!DiagnosticFiles.IsPlain(Catalog))return values;foreach(string file in Directory.EnumerateFiles(Catalog,"*.json").Take(1000))try{if(!DiagnosticFiles.IsPlain(file)||!Regex.IsMatch(Path.GetFileName(file),"^[a-f0-9]{32}\\.json$"))continue;OriginalDump? value=JsonSerializer.Deserialize<OriginalDump>(File.ReadAllText(file),DiagnosticFiles.Json);if(value is not null&&value.FileName is not null&&value.Id is not null&&value.Sha256 is not null&&DumpName.IsMatch(value.FileName)&&value.Id+".json"==Path.GetFileName(file)&&Regex.IsMatch(value.Sha256,"^[A-F0-9]{64}$"))values.Add(value);}catch(IOException){}catch(JsonException){}return values.OrderByDescending(x=>x.CapturedUtc).ToList();}
/// <summary>
/// A record counts as available only while the dump's size and last-write ticks still equal the
/// recorded values, so a rewritten dump of the same name no longer matches.
/// </summary>
internal bool Available(OriginalDump value){try{FileInfo file=new(DiagnosticFiles.Child(DumpFolder,value.FileName));return file.Exists&&file.Length==value.Bytes&&file.LastWriteTimeUtc.Ticks==value.LastWriteUtcTicks;}catch(IOException){return false;}}
/// <summary>
/// Ids not shaped like 32 lowercase hex characters return null without reading the catalog.
/// </summary>
internal OriginalDump? Find(string id)=>Regex.IsMatch(id,"^[a-f0-9]{32}$")?Originals().FirstOrDefault(x=>x.Id==id&&Available(x)):null;
/// <summary>
/// Each text field is stripped of control characters and cut to a fixed length, with at most 16
/// facts of 240 characters each. The serialized report must fit in 64 KiB. After the write and the
/// Queued event, only the 200 newest outbox reports by write time are kept.
/// </summary>
internal void Enqueue(AutomaticCrashReport report) { if(!Regex.IsMatch(report.ReportId,"^[a-f0-9]{32}$"))throw new IOException("Invalid automatic report identifier");report=report with{ExceptionCode=Sanitize(report.ExceptionCode,24),Module=Sanitize(Path.GetFileName(report.Module),100),Offset=Sanitize(report.Offset,24),ClientVersion=Sanitize(report.ClientVersion,40),LauncherVersion=Sanitize(report.LauncherVersion,40),Facts=report.Facts.Take(16).Select(fact=>Sanitize(fact,240)).ToArray()};if(JsonSerializer.SerializeToUtf8Bytes(report,DiagnosticFiles.Json).Length>65536)throw new IOException("Automatic report exceeds its size budget");DiagnosticFiles.AtomicJson(Outbox,report.ReportId+".json",report);Queued?.Invoke(Root);foreach(FileInfo old in new DirectoryInfo(Outbox).EnumerateFiles("*.json").Where(x=>Regex.IsMatch(x.Name,@"^[a-f0-9]{32}\.json$")).OrderByDescending(x=>x.LastWriteTimeUtc).Skip(200))DiagnosticFiles.Delete(Outbox,old.Name); }
/// <summary>
/// An isolated state root puts both reports and dumps under it. Otherwise the dump folder comes
/// from the capture configuration, and an empty value falls back to the default folder.
/// </summary>
internal static CrashReportStore? TryCreate(string root)
{ try { if(InstalledPaths.IsolatedStateRoot is {} isolated)return new CrashReportStore(root,Path.Combine(isolated,"reports"),Path.Combine(isolated,"dumps")); EarlyCrashCapture.ReadConfiguration(out string? folder); return new CrashReportStore(root,null,String.IsNullOrEmpty(folder)?null:folder); } catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException or System.Security.SecurityException) { Trace.WriteLine(ex);return null; } }
/// <summary>
/// Control characters are removed before the cut, so "a\nb" with maximum 2 gives "ab".
/// </summary>
internal static string Sanitize(string value,int maximum)=>new(value.Where(character=>!Char.IsControl(character)).Take(maximum).ToArray());
(List<FileInfo> Protected,List<FileInfo> Ordinary)OwnedFiles()
{ List<FileInfo>protectedFiles=[],ordinary=[];if(Directory.Exists(DumpFolder)&&DiagnosticFiles.IsPlain(DumpFolder))protectedFiles.AddRange(new DirectoryInfo(DumpFolder).EnumerateFiles("aion.bin.*.dmp").Where(x=>DumpName.IsMatch(x.Name)&&DiagnosticFiles.IsPlain(x.FullName)));string errorRoot=Path.Combine(ClientRoot,"error");if(Directory.Exists(errorRoot)&&DiagnosticFiles.IsPlain(errorRoot))foreach(FileInfo file in new DirectoryInfo(errorRoot).EnumerateFiles())if(DiagnosticFiles.IsPlain(file.FullName)){if(file.Name.StartsWith("MibeRenDiag_",StringComparison.Ordinal)&&file.Extension==".zip"){try{using ZipArchive archive=ZipFile.OpenRead(file.FullName);if(archive.GetEntry("native-fault.dmp") is not null||archive.GetEntry("client-state.dmp") is not null)protectedFiles.Add(file);else ordinary.Add(file);}catch(IOException){ordinary.Add(file);}catch(InvalidDataException){ordinary.Add(file);}}else if(file.Name is "launcher-error.log" or "MoonClientLauncher.log"||Regex.IsMatch(file.Name,@"^Moon(StartupFailure|LaunchAttempt)_[0-9A-Za-z_]+\.(zip|json)$"))ordinary.Add(file);}
// Only session folders whose name carries a process id are considered. A still-running process
// skips the folder. A missing process (ArgumentException) counts as ended, while an access error
// skips the folder.
if(Directory.Exists(errorRoot)&&DiagnosticFiles.IsPlain(errorRoot))foreach(DirectoryInfo session in new DirectoryInfo(errorRoot).EnumerateDirectories("MibeRenSession_*"))
{ Match m=Regex.Match(session.Name,@"^MibeRenSession_[0-9]{8}_[0-9]{6}_([0-9]+)_[a-f0-9]{32}$");if(!m.Success||!Int32.TryParse(m.Groups[1].Value,out int pid)||!DiagnosticFiles.IsPlain(session.FullName))continue;try{using Process process=Process.GetProcessById(pid);if(!process.HasExited)continue;}catch(ArgumentException){}catch(System.ComponentModel.Win32Exception){continue;}
// Files in the session folder and its matching incident folders are split by name: the three dump
// names are protected, and everything else is ordinary.
List<DirectoryInfo>dirs=[session];dirs.AddRange(session.EnumerateDirectories("incident_*").Where(x=>Regex.IsMatch(x.Name,"^incident_[0-9]{3}_[0-9]{6}$")&&DiagnosticFiles.IsPlain(x.FullName)));foreach(DirectoryInfo dir in dirs)foreach(FileInfo file in dir.EnumerateFiles().Take(1000))if(DiagnosticFiles.IsPlain(file.FullName))if(file.Name is "native-fault.dmp" or "client-state.dmp" or "last-live-state.dmp")protectedFiles.Add(file);else ordinary.Add(file);}
return (protectedFiles,ordinary);
}
/// <summary>
/// Returns how many files were deleted and how many deletions failed.
/// </summary>
internal (int Removed,int Failures) Maintain(bool clear=false)
{ (List<FileInfo> protectedFiles,List<FileInfo> ordinary)=OwnedFiles();
 int removed=0,failures=0;
 // Clearing also removes diagnostic archives, and their counts are added to the totals.
 if(clear){ var (files,archiveFailures)=DiagnosticArchives.Clear(this);removed+=files;failures+=archiveFailures; }
 // Without clear, the two newest protected files are kept and ordinary files stay untouched. For
 // example, with four dumps only the two oldest are deleted. With clear, every protected and
 // ordinary file is a candidate.
 var candidates=protectedFiles.OrderByDescending(x=>x.LastWriteTimeUtc).ThenBy(x=>x.Name).Skip(clear?0:2).Concat(clear?ordinary:Enumerable.Empty<FileInfo>());
 foreach(FileInfo file in candidates)if(DiagnosticFiles.Delete(file.DirectoryName!,file.Name))removed++;else failures++;
 // The two newest catalog records are always kept. Older records whose dump no longer matches are
 // deleted, and these deletions are not counted in the result.
 foreach(OriginalDump unavailable in Originals().Skip(2))if(!Available(unavailable))DiagnosticFiles.Delete(Catalog,unavailable.Id+".json");
 return (removed,failures);
}
internal (int Files,long Bytes) Usage()
{ var (protectedFiles,ordinary)=OwnedFiles();long bytes=0;int count=0;
 // Refresh updates the cached state, so files deleted since enumeration are skipped. DistinctBy
 // keeps a path that shows up twice from being counted twice.
 foreach(FileInfo file in protectedFiles.Concat(ordinary).DistinctBy(value=>value.FullName))try{file.Refresh();if(file.Exists){count++;bytes+=file.Length;}}catch(IOException){}
 return (count,bytes);
}
}
