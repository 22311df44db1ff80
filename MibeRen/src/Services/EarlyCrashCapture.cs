/*
 * Sets up, checks and later collects Windows Error Reporting LocalDumps crash dumps for aion.bin,
 * then turns a matching dump into JSON evidence. A launcher first calls PrepareForLaunchAsync or
 * PrepareAsync. Both confirm the HKLM policy, probe the dump folder and return a capture; the
 * first returns null when capture is deferred, and the second configures the policy, elevating if
 * needed. Bind must run once the game process exists, because CollectAsync and DumpPending use the
 * pid and start time it stores to pick out this run's dump. CollectAsync polls for the dump,
 * checks it with Validate, writes stack context through FaultDumpContext and registers the
 * original file with CrashReportStore.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
namespace MibeRen.Services;
/// <summary>Validated pre/first-instruction WER LocalDumps policy and original dump snapshot.</summary>
public sealed class EarlyCrashCapture
{
    /// <summary>
    /// PrepareAsync passes this switch when it relaunches the running executable elevated, so that
    /// instance runs Configure.
    /// </summary>
    internal const string ConfigureFlag="--configure-early-crash-dumps";
    /// <summary>
    /// Per-image LocalDumps subkey, so WER applies it only to processes named aion.bin. Every
    /// access opens it through the 64-bit registry view.
    /// </summary>
    internal const string KeyPath=@"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\aion.bin";
    /// <summary>
    /// Stored unexpanded as an expandable string; ReadConfiguration expands it with the current
    /// process environment to find the folder it probes.
    /// </summary>
    internal const string DefaultFolder=@"%LOCALAPPDATA%\MibeRen\CrashDumps";
    /// <summary>
    /// _pid and _created keep their defaults until Bind; while _pid is 0, CollectAsync returns
    /// early and DumpPending is false.
    /// </summary>
    private readonly string _root,_folder; private int _pid; private DateTime _created;
    /// <summary>
    /// "ready" once Bind has tied the capture to the started game, so its dump can be found.
    /// </summary>
    internal string Status{get;private set;}="configured";
    /// <summary>
    /// Fingerprints of dumps already present when the capture was created, so a leftover dump for a
    /// reused pid is not collected.
    /// </summary>
    private readonly HashSet<string> _previous=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Snapshots existing aion.bin.*.dmp files only if the folder exists; a missing folder leaves
    /// the set empty.
    /// </summary>
    internal EarlyCrashCapture(string root,string folder){_root=root;_folder=folder;if(Directory.Exists(folder))foreach(var p in Directory.EnumerateFiles(folder,"aion.bin.*.dmp"))_previous.Add(Fingerprint(p));}
    /// <summary>
    /// Path, size and UTC write ticks together, so a file rewritten at the same path with a new
    /// size or time counts as new, e.g. "d\aion.bin.42.dmp|1024|5".
    /// </summary>
    private static string Fingerprint(string path){var i=new FileInfo(path);return path+"|"+i.Length+"|"+i.LastWriteTimeUtc.Ticks;}
    internal static bool IsAdministrator()=>new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
    /// <summary>
    /// Accepts the policy only when DumpType and DumpCount are both DWORD 2 and DumpFolder is a
    /// non-blank expandable string; any other shape returns false with folder empty.
    /// </summary>
    internal static bool ReadConfiguration(out string folder){
        folder=""; using var n=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64);using var k=n.OpenSubKey(KeyPath);if(k is null||k.GetValue("DumpType") is not int t||t!=2||k.GetValue("DumpCount") is not int c||c!=2)return false;
        if(k.GetValue("DumpFolder",null,RegistryValueOptions.DoNotExpandEnvironmentNames) is not string raw||string.IsNullOrWhiteSpace(raw)||k.GetValueKind("DumpFolder")!=RegistryValueKind.ExpandString)return false;
        // GetFullPath normalizes the expanded text, so a relative result resolves against the
        // current working directory.
        folder=Path.GetFullPath(Environment.ExpandEnvironmentVariables(raw));return true;
    }
    /// <summary>
    /// Returns 5 without touching the registry when not elevated, and 0 once the three values are
    /// written and ReadConfiguration accepts them; other failures throw.
    /// </summary>
    internal static int Configure(){if(!IsAdministrator())return 5;using RegistryKey n=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64);
        using RegistryKey source=n.OpenSubKey(KeyPath);var before=new Dictionary<string,RegistryBackup>();foreach(var name in new[]{"DumpFolder","DumpType","DumpCount"})before[name]=source is not null&&source.GetValueNames().Contains(name)?new RegistryBackup(true,source.GetValueKind(name).ToString(),source.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames)):new RegistryBackup(false,"None",null);
        // Before any write, saves whether the key existed and, for each value, whether it existed,
        // its kind and its raw unexpanded data, as a uniquely named JSON file under ProgramData.
        var diag=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"MibeRen","Diagnostics");Directory.CreateDirectory(diag);File.WriteAllText(Path.Combine(diag,"wer-aion-before-"+DateTime.UtcNow.ToString("yyyyMMddHHmmss")+"-"+Guid.NewGuid().ToString("N")+".json"),JsonSerializer.Serialize(new{keyExisted=source is not null,key=KeyPath,values=before},Json));
        using RegistryKey k=n.CreateSubKey(KeyPath,true)??throw new IOException("WER key creation failed");
        // Flush pushes the writes out before the readback check.
        try{k.SetValue("DumpFolder",DefaultFolder,RegistryValueKind.ExpandString);k.SetValue("DumpType",2,RegistryValueKind.DWord);k.SetValue("DumpCount",2,RegistryValueKind.DWord);k.Flush();
            // If a write or the readback fails, the catch puts each value back with its saved kind
            // and data, deletes values that did not exist before, then rethrows; a newly created
            // key is left in place.
            if(!ReadConfiguration(out _))throw new IOException("WER setting readback failed");return 0;
        }catch{foreach(var name in new[]{"DumpFolder","DumpType","DumpCount"})if(before[name].existed)k.SetValue(name,before[name].value,Enum.Parse<RegistryValueKind>(before[name].kind));else k.DeleteValue(name,false);k.Flush();throw;}
    }
    /// <summary>
    /// Non-elevating variant: never writes the registry. A missing policy, or an IO, access,
    /// security or Win32 error, becomes a logged DEFERRED line and a null result. Cancellation is
    /// checked only on entry.
    /// </summary>
    internal static Task<EarlyCrashCapture> PrepareForLaunchAsync(string root,Action<string> log,CancellationToken token){
        token.ThrowIfCancellationRequested();
        try{
            if(!ReadConfiguration(out var folder)){log("EARLY_DIAGNOSTIC_DEFERRED reason=not_configured game_preserved=True");return Task.FromResult<EarlyCrashCapture>(null);}
            Directory.CreateDirectory(folder);
            // A junction or symlink folder would send dumps to another location, so it is
            // rejected.
            if((File.GetAttributes(folder)&FileAttributes.ReparsePoint)!=0)throw new IOException("Crash dump folder must not be a link");
            // 1L<<30 is 1 GiB of required free space; DumpType 2 asks WER for full dumps.
            if(new DriveInfo(Path.GetPathRoot(folder)!).AvailableFreeSpace<1L<<30)throw new IOException("Crash dump disk space below1GB");
            // CreateNew with DeleteOnClose proves the folder is writable and removes the probe
            // file when the stream closes.
            using(new FileStream(Path.Combine(folder,"write-test-"+Guid.NewGuid().ToString("N")),FileMode.CreateNew,FileAccess.Write,FileShare.None,1,FileOptions.DeleteOnClose)){}
            var capture=new EarlyCrashCapture(root,folder);capture.SaveReadiness("configured_before_process_creation");return Task.FromResult(capture);
        }catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or System.ComponentModel.Win32Exception){log("EARLY_DIAGNOSTIC_DEFERRED reason="+ex.GetType().Name+": "+ex.Message+" game_preserved=True");return Task.FromResult<EarlyCrashCapture>(null);}
    }
    /// <summary>
    /// Elevating variant: a missing policy is configured, directly when admin or else through a
    /// UAC-elevated copy of this executable, then read back. Any failure throws instead of
    /// returning null.
    /// </summary>
    internal static async Task<EarlyCrashCapture> PrepareAsync(string root,CancellationToken token){
        bool read=ReadConfiguration(out var folder);
        if(!read){
            // Configure returns non-zero only when not elevated, which IsAdministrator has just
            // ruled out.
            if(IsAdministrator()){if(Configure()!=0)throw new IOException("초기 충돌 진단 설정을 저장하지 못했습니다.");}
            else{var start=new ProcessStartInfo(Environment.ProcessPath??throw new IOException("Launcher path missing")){UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden};start.ArgumentList.Add(ConfigureFlag);
                // Waits at most 60 seconds for the helper, and any non-zero exit code fails. 1223
                // is the Win32 cancelled code, raised when the UAC prompt is declined.
                try{using var helper=Process.Start(start)??throw new IOException("진단 설정 도구를 시작하지 못했습니다.");await helper.WaitForExitAsync(token).WaitAsync(TimeSpan.FromSeconds(60),token);if(helper.ExitCode!=0)throw new IOException("초기 충돌 진단 설정 실패: "+helper.ExitCode);}catch(System.ComponentModel.Win32Exception ex)when(ex.NativeErrorCode==1223){throw new IOException("초기 충돌을 기록하려면 관리자 권한 확인이 필요합니다. 게임은 아직 실행하지 않았습니다.",ex);}
            }read=ReadConfiguration(out folder);
        }
        // Even after the helper exits with 0, the key must pass validation again.
        if(!read)throw new IOException("초기 충돌 진단 설정을 확인하지 못했습니다. 게임은 아직 실행하지 않았습니다.");
        Directory.CreateDirectory(folder);
        if((File.GetAttributes(folder)&FileAttributes.ReparsePoint)!=0)throw new IOException("Crash dump folder must not be a link");
        // Same checks as PrepareForLaunchAsync, but the write probe comes before the space check
        // and failures propagate.
        using(new FileStream(Path.Combine(folder,"write-test-"+Guid.NewGuid().ToString("N")),FileMode.CreateNew,FileAccess.Write,FileShare.None,1,FileOptions.DeleteOnClose)){}
        if(new DriveInfo(Path.GetPathRoot(folder)!).AvailableFreeSpace<1L<<30)throw new IOException("충돌 진단을 저장할 드라이브에 1GB 이상의 여유 공간이 필요합니다.");
        var capture=new EarlyCrashCapture(root,folder);capture.SaveReadiness("configured_before_process_creation");return capture;
    }
    /// <summary>
    /// Each call overwrites error\MoonEarlyCrashCapture.json under the root. Before Bind it records
    /// pid 0 and a default startUtc.
    /// </summary>
    private void SaveReadiness(string state){var dir=Path.Combine(_root,"error");Directory.CreateDirectory(dir);File.WriteAllText(Path.Combine(dir,"MoonEarlyCrashCapture.json"),JsonSerializer.Serialize(new{timestamp=DateTimeOffset.Now,state,pid=_pid,startUtc=_created,driver="Windows Error Reporting LocalDumps",capability=true,required=true,optional=false,folder=_folder,dumpType=2,dumpCount=2,customHandlerDetected=false,guiNativeBoundary=false,fullMemoryNative=false,note="Configuration and write probe verified before game creation. Actual native dump is independently validated after a fault; custom handlers, WER policy or disk failure may prevent capture."},Json));}
    /// <summary>
    /// StartTime is converted to UTC because Validate and CollectAsync compare it with UTC dump
    /// data.
    /// </summary>
    internal void Bind(Process process){_pid=process.Id;_created=process.StartTime.ToUniversalTime();SaveReadiness("configured_before_first_game_instruction");Status="ready";}
    /// <summary>
    /// True as soon as a file named for the bound pid exists; unlike CollectAsync it checks neither
    /// freshness nor content.
    /// </summary>
    internal bool DumpPending=>_pid>0&&Directory.Exists(_folder)&&Directory.EnumerateFiles(_folder,"aion.bin."+_pid+".dmp").Any();
    internal static object Validate(Stream stream,int pid,DateTime created,string expectedImage=null){
        // The header holds signature, version, stream count and directory RVA. Directory entries
        // are 12 bytes, so with 3 streams the directory RVA must be at most the length minus 36.
        using var r=new BinaryReader(stream,Encoding.UTF8,true);if(stream.Length<32||r.ReadUInt32()!=0x504D444Du)throw new InvalidDataException("Not a Windows minidump");r.ReadUInt32();var streams=r.ReadUInt32();var dir=r.ReadUInt32();if(streams==0||streams>1024||(long)dir>stream.Length-(long)(streams*12ul))throw new InvalidDataException("Invalid dump directory");
        // Type 6 is the exception stream, 15 misc info, 4 the module list; a later entry of the
        // same type replaces an earlier one.
        long exception=-1,identity=-1,modules=-1;uint exLen=0,idLen=0,moduleLen=0;for(int i=0;i<streams;i++){stream.Position=dir+i*12L;var type=r.ReadUInt32();var len=r.ReadUInt32();var off=r.ReadUInt32();if((long)off>stream.Length-len)throw new InvalidDataException("Dump stream outside file");if(type==6){exception=off;exLen=len;}if(type==15){identity=off;idLen=len;}if(type==4){modules=off;moduleLen=len;}}
        // 168 bytes reaches the context location at offset 160; 24 bytes covers the four misc-info
        // fields read next.
        if(exception<0||exLen<168||identity<0||idLen<24)throw new InvalidDataException("Fault context or identity stream missing");
        // Flags bits 1 and 2 mark pid and process times as present. The dump's creation time, in
        // Unix seconds, may differ from Bind's by one second at most: expected 1000 accepts 999 to
        // 1001.
        stream.Position=identity;var idSize=r.ReadUInt32();var flags=r.ReadUInt32();var idPid=r.ReadUInt32();var time=r.ReadUInt32();var expected=new DateTimeOffset(created.ToUniversalTime()).ToUnixTimeSeconds();if(idSize<24||(flags&3)!=3||(long)idPid!=pid||Math.Abs(time-expected)>1)throw new InvalidDataException("Dump PID/start does not match this game");
        // The code sits 8 bytes in, after thread id and alignment; the address sits at 24, after
        // code, flags and nested-record pointer.
        stream.Position=exception+8;var code=r.ReadUInt32();stream.Position=exception+24;ulong address=r.ReadUInt64();string module="",offsetText="";
        // Only the context's size and location are checked; its bytes are not parsed.
        stream.Position=exception+160;var ctxSize=r.ReadUInt32();var ctxRva=r.ReadUInt32();if(ctxSize<64||(long)ctxRva>stream.Length-ctxSize)throw new InvalidDataException("Native exception context missing");
        // Module entries are 108 bytes, with base at 0, size at 8 and name RVA at 20; names are
        // length-prefixed UTF-16, so an odd length is rejected. One full path must equal
        // expectedImage. The module containing the address gives faultOffset: base 0x400000 and
        // address 0x401234 give 0x1234.
        if(expectedImage is not null){if(modules<0||moduleLen<4)throw new InvalidDataException("Dump image identity missing");stream.Position=modules;var c=r.ReadUInt32();if(c>4096||4ul+c*108>moduleLen)throw new InvalidDataException("Dump module list invalid");bool match=false;for(int i=0;i<c;i++){stream.Position=modules+4+i*108;ulong b=r.ReadUInt64();uint size=r.ReadUInt32();stream.Position=modules+4+i*108+20;uint nameRva=r.ReadUInt32();if((ulong)nameRva>(ulong)stream.Length-4)throw new InvalidDataException("Invalid module string");stream.Position=nameRva;uint n=r.ReadUInt32();if(n>65534||(n&1)!=0||(long)(nameRva+4ul)>stream.Length-n)throw new InvalidDataException("Invalid module name bounds");string name=Encoding.Unicode.GetString(r.ReadBytes((int)n));if(string.Equals(name,expectedImage,StringComparison.OrdinalIgnoreCase))match=true;if(address>=b&&address-b<size){module=Path.GetFileName(name);offsetText="0x"+(address-b).ToString("X");}}if(!match)throw new InvalidDataException("Dump executable does not match this installation");}
        // processStartUtc is the dump's own Unix-seconds value.
        return new{valid=true,freshDumpForThisProcess=true,pid,processStartUtc=time,exceptionCode="0x"+code.ToString("X8"),exceptionAddress="0x"+address.ToString("X"),contextStreamBytes=ctxSize,faultModule=module,faultOffset=offsetText};
    }
    /// <summary>
    /// The readiness file is copied even when no process was bound.
    /// </summary>
    internal async Task<OriginalDump> CollectAsync(string incident){var readiness=Path.Combine(_root,"error","MoonEarlyCrashCapture.json");if(File.Exists(readiness))File.Copy(readiness,Path.Combine(incident,"early-crash-readiness.json"),true);
        if(_pid==0)return null;
        string path=Path.Combine(_folder,"aion.bin."+_pid+".dmp");Exception last=null;var clock=Stopwatch.StartNew();
        do{
            try{
                // Only a dump missing from the startup snapshot and written no earlier than two
                // seconds before process start is accepted.
                if(File.Exists(path)&&!_previous.Contains(Fingerprint(path))&&File.GetLastWriteTimeUtc(path)>=_created.AddSeconds(-2)){
                    if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Crash dump is a link");
                    // The dump's module list must contain root\bin64\aion.bin.
                    // FaultDumpContext.Write moves the shared stream, so its position is reset
                    // afterwards.
                    await using var source=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,1048576,true);object evidence=Validate(source,_pid,_created,Path.Combine(_root,"bin64","aion.bin"));FaultDumpContext.Write(source,incident);source.Position=0;
                    var catalog=CrashReportStore.TryCreate(_root)??throw new IOException("Original dump catalog unavailable");var dump=await catalog.RegisterAsync(path,_pid,_created);
                    File.WriteAllText(Path.Combine(incident,"native-fault.json"),JsonSerializer.Serialize(new{evidence,dumpId=dump.Id,dumpBytes=dump.Bytes,dumpSha256=dump.Sha256,originalDumpFileName=dump.FileName,immediateCapture=true,automaticAttach=false},Json));return dump;
                }
            }catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){last=ex;}
            // IO and access errors are kept in last and retried every 250 ms. Other exceptions,
            // such as InvalidDataException from Validate, leave the method.
            await Task.Delay(250);
        }while(clock.Elapsed<TimeSpan.FromSeconds(20));
        // After 20 seconds with no accepted dump, it records the last IO message or a generic
        // reason and returns null.
        File.WriteAllText(Path.Combine(incident,"native-fault.json"),JsonSerializer.Serialize(new{validatedFaultTimeEvidence=false,pid=_pid,processStartUtc=_created,expectedDump=path,reason=last?.Message??@"Windows did not produce a matching fault dump within20seconds; external termination, custom crash handling or WER policy may not generate one",immediateCapture=true,automaticAttach=false},Json));return null;
    }
    private static readonly JsonSerializerOptions Json=new(){WriteIndented=true};
    /// <summary>
    /// The kind is stored as the enum name so Configure's catch can parse it back when restoring.
    /// </summary>
    private sealed record RegistryBackup(bool existed,string kind,object value);
}
/// <summary>
/// Writes the faulting thread, exception location and candidate stack addresses from a minidump as
/// native-fault-context.json in the given folder.
/// </summary>
internal static class FaultDumpContext{
    /// <summary>
    /// The reader leaves the caller's stream open. Any exception, including a missing exception
    /// stream, produces a contextCaptured=false file instead of propagating.
    /// </summary>
    internal static void Write(Stream stream,string folder){try{using var r=new BinaryReader(stream,Encoding.UTF8,true);
        // U and Q reject reads past the end, so a corrupt RVA raises InvalidDataException instead
        // of returning a partial value.
        uint U(long p){if(p<0||p>stream.Length-4)throw new InvalidDataException("Dump integer outside file");stream.Position=p;return r.ReadUInt32();}
        ulong Q(long p){if(p<0||p>stream.Length-8)throw new InvalidDataException("Dump address outside file");stream.Position=p;return r.ReadUInt64();}
        // Header offsets 8 and 12 hold the stream count and directory RVA.
        uint n=U(8),dir=U(12);if(n>1024)throw new InvalidDataException("Dump streams exceed bound");var streams=new Dictionary<uint,(uint Rva,uint Size)>();
        for(int i=0;i<n;i++){long p=dir+i*12L;uint type=U(p),size=U(p+4),rva=U(p+8);if((long)rva+size>stream.Length)throw new InvalidDataException("Dump stream outside file");streams[type]=(rva,size);}
        // Caps context size at 4096, tighter than Validate.
        var ex=streams[6];if(ex.Size<168)throw new InvalidDataException("Exception stream truncated");uint tid=U(ex.Rva),code=U(ex.Rva+8),ctxSize=U(ex.Rva+160),ctxRva=U(ex.Rva+164);ulong addr=Q(ex.Rva+24);if(ctxSize>4096||ctxSize<64||(long)ctxRva+ctxSize>stream.Length)throw new InvalidDataException("Context bounds");
        // Module sizes are clamped to int.MaxValue for SocketHistory.Module.
        var modules=new List<SocketHistory.Module>();if(streams.TryGetValue(4,out var ms)){uint c=U(ms.Rva);if(c>4096||4L+c*108>ms.Size)throw new InvalidDataException("Module count");for(int i=0;i<c;i++){long p=ms.Rva+4L+i*108;ulong baseAddr=Q(p);uint size=U(p+8),nameRva=U(p+20),l=U(nameRva);if(l>65534||(l&1)!=0||nameRva+4L>stream.Length-l)throw new InvalidDataException("Module name");stream.Position=nameRva+4;string name=Encoding.Unicode.GetString(r.ReadBytes((int)l));modules.Add(new SocketHistory.Module(baseAddr,(int)Math.Min(size,int.MaxValue),name));}}
        // System info begins with the processor architecture: 9 is x64, 0 x86. If it is absent,
        // the value stays ushort.MaxValue and the scan reads 4-byte words. The scan takes the
        // 48-byte thread entry whose id matches the exception thread, reads up to 8192 stack bytes
        // and keeps at most 128 values that SocketHistory.Locate maps to a module.
        ushort machine=ushort.MaxValue;if(streams.TryGetValue(7,out var ss)&&ss.Size>=2){stream.Position=ss.Rva;machine=r.ReadUInt16();}
        // Capture a bounded stack window. Module hits are candidates; they are not a full unwind.
        var frames=new List<object>();ulong stackBase=0;uint captured=0;if(streams.TryGetValue(3,out var ts)){uint c=U(ts.Rva);if(c>4096||4L+c*48>ts.Size)throw new InvalidDataException("Thread count");for(int i=0;i<c;i++){long p=ts.Rva+4L+i*48L;if(U(p)!=tid)continue;stackBase=Q(p+24);uint ssize=U(p+32),srva=U(p+36);if(srva>stream.Length-ssize)throw new InvalidDataException("Thread stack");captured=Math.Min(ssize,8192u);int word=machine==9?8:4;for(uint offset=0;offset+word<=captured&&frames.Count<128;offset+=(uint)word){ulong value=word==8?Q(srva+offset):U(srva+offset);var attribution=SocketHistory.Locate(value,modules);if(attribution.Module is not null)frames.Add(new{offset,attribution});}break;}}
        var report=new{schema=1,evidence="validated_fault_time_dump",thread=tid,exceptionCode=$"0x{code:X8}",exceptionAddress=SocketHistory.Locate(addr,modules),architecture=machine==9?"x64":machine==0?"x86":"unknown",contextBytes=ctxSize,stackBase=$"0x{stackBase:X}",capturedStackBytes=captured,possibleCalls=frames,limitation="Stack-address candidates are module-range matches, not an unwound call stack. Exception module/address is fault-time evidence. No full memory or arbitrary file content is copied.",privilegedNativeResolver=false};
        // The failure file is written without indentation.
        File.WriteAllText(Path.Combine(folder,"native-fault-context.json"),JsonSerializer.Serialize(report,new JsonSerializerOptions{WriteIndented=true}));}catch(Exception ex){File.WriteAllText(Path.Combine(folder,"native-fault-context.json"),JsonSerializer.Serialize(new{contextCaptured=false,error=ex.GetType().Name+": "+ex.Message}));}}
}
