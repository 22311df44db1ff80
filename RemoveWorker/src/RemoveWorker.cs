/*
 * Removes a fixed set of installed files for the uninstall job named by the single job.json
 * argument. Main checks the job, the per-user uninstall registration and a hash-pinned ownership
 * ledger, then waits for the parent launcher to exit and refuses to continue if a matching game
 * process runs under the game root. Each owned file is opened exclusively and rehashed, and it is
 * deleted only when its SHA-256 matches; changed files are kept and files that cannot be opened
 * count as busy. Only when nothing is busy are the ledger, an empty lock file, the registry key
 * and empty folders removed, and the outcome goes to result.json or failed.txt beside the job.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

[DataContract] public class Owned { [DataMember] public string Path; [DataMember] public string Sha256; }
[DataContract] public class Ledger { [DataMember] public int Schema; [DataMember] public string Product; [DataMember] public string AppRoot; [DataMember] public Owned[] Files; }
[DataContract] public class Job { [DataMember] public string Product; [DataMember] public string AppRoot; [DataMember] public string StateRoot; [DataMember] public int ParentPid; [DataMember] public long ParentStartTicks; [DataMember] public string LedgerHash; [DataMember] public string GameRoot; }
public static class RemoveWorker {
 /// <summary>
 /// These are the only paths the ledger may list. Child also accepts the ledger and lock file names
 /// and turns the forward slashes into backslashes.
 /// </summary>
 static readonly string[] Names = new[]{"MibeRen.exe","Assets/Installed/background.mp4","launcher-feed.json"};
 /// <summary>
 /// This mirrors FILE_DISPOSITION_INFO: a four-byte BOOL that, when true, deletes the file once its
 /// handle closes.
 /// </summary>
 [StructLayout(LayoutKind.Sequential)] struct Disposition { [MarshalAs(UnmanagedType.Bool)] public bool Delete; }
 [DllImport("kernel32.dll", SetLastError=true)] static extern bool SetFileInformationByHandle(SafeFileHandle h,int kind,ref Disposition info,uint size);
 [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern SafeFileHandle CreateFile(string path,uint access,uint share,IntPtr security,uint creation,uint attributes,IntPtr template);
 /// <summary>
 /// A drive root such as C:\ becomes C:, so root comparisons and prefix checks line up.
 /// </summary>
 static string Full(string p){return Path.GetFullPath(p).TrimEnd('\\');}
 static bool Same(string a,string b){return string.Equals(a,b,StringComparison.OrdinalIgnoreCase);}
 /// <summary>
 /// Walks up through every parent until GetDirectoryName returns null, and rejects any existing
 /// element that is a reparse point. Elements that do not exist are skipped.
 /// </summary>
 static void RequirePlain(string p){for(string x=Full(p);!string.IsNullOrEmpty(x);x=Path.GetDirectoryName(x)) if((File.Exists(x)||Directory.Exists(x))&&(File.GetAttributes(x)&FileAttributes.ReparsePoint)!=0) throw new IOException("Linked path rejected");}
 /// <summary>
 /// Appending a backslash to root keeps a sibling from passing the check: C:\Apps\X\file is
 /// accepted, while C:\Apps\XY\file is rejected.
 /// </summary>
 static string Child(string root,string relative){ if(!Names.Contains(relative)&&relative!="launcher-owned-files.json"&&relative!=".launcher-install.lock") throw new IOException("Unowned path"); string p=Full(Path.Combine(root,relative.Replace('/','\\')));RequirePlain(p); if(!p.StartsWith(Full(root)+"\\",StringComparison.OrdinalIgnoreCase))throw new IOException("Escaped root"); return p;}
 static T Read<T>(string p){RequirePlain(p);if(new FileInfo(p).Length>65536)throw new IOException("Oversized record"); using(var s=File.OpenRead(p))return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(s);}
 /// <summary>
 /// Returns uppercase hex without dashes. Callers compare ignoring case, so lowercase ledger hashes
 /// still match.
 /// </summary>
 static string Hash(Stream s){using(var a=SHA256.Create())return BitConverter.ToString(a.ComputeHash(s)).Replace("-","");}
 static string Hash(string p){using(var s=File.OpenRead(p))return Hash(s);} 
 /// <summary>
 /// Returns true when the file is absent or marked for deletion. It returns false with changed set
 /// when the hash differs, and false with changed clear when the file cannot be opened or marked.
 /// </summary>
 static bool DeleteVerified(string p,string hash,out bool changed){changed=false; if(!File.Exists(p))return true; RequirePlain(p);
  try{
  // This requests GENERIC_READ plus DELETE with share mode 0 and OPEN_EXISTING. No one else can
  // write between hashing and deleting, and a file held open elsewhere fails here and counts as
  // busy.
  using(var h=CreateFile(p,0x80000000|0x00010000,0,IntPtr.Zero,3,0x00000080,IntPtr.Zero)){
   // Info class 4 is FileDispositionInfo. The file disappears once the handle is disposed.
   if(h.IsInvalid)return false; using(var s=new FileStream(h,FileAccess.Read)){if(!Same(Hash(s),hash)){changed=true;return false;} var d=new Disposition{Delete=true};return SetFileInformationByHandle(h,4,ref d,4);}}
  }catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}
 }
 /// <summary>
 /// An empty game root skips the check. A matching process whose executable path cannot be read
 /// aborts the job instead of being assumed to lie outside the root.
 /// </summary>
 static void RequireNoGame(string root){ if(string.IsNullOrEmpty(root))return; foreach(Process pr in Process.GetProcesses()){using(pr){string name;try{name=pr.ProcessName;}catch{continue;} if(!Same(name,"aion")&&!Same(name,"aion.bin"))continue; string path;try{if(pr.HasExited)continue;path=pr.MainModule.FileName;}catch{throw new IOException("Game identity is unknown");} if(Full(path).StartsWith(Full(root)+"\\",StringComparison.OrdinalIgnoreCase)) throw new IOException("Game is still running");}}}
 [STAThread]
 public static int Main(string[] args){ string work=null;
  // work is set before the checks, so any later exception can still write failed.txt.
  try{ if(args.Length!=1)return 2; string json=Full(args[0]); work=Path.GetDirectoryName(json); RequirePlain(json); var job=Read<Job>(json);
  if(job.Product!="DorvoTix.Launcher" && job.Product!="DorvoTix.Launcher.QA20261025") throw new IOException("Invalid product");
  Guid id;if(!Guid.TryParseExact(Path.GetFileName(work),"N",out id)||!Same(Path.GetDirectoryName(work),Path.Combine(Full(job.StateRoot),"uninstall"))||Path.GetFileName(json)!="job.json"||!Same(Process.GetCurrentProcess().MainModule.FileName,Path.Combine(work,"remove.exe")))throw new IOException("Invalid worker boundary");
  string normal=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DorvoTix","Launcher"); if(job.Product=="DorvoTix.Launcher"&&!Same(job.StateRoot,normal)) throw new IOException("Invalid state root");
  if(job.Product!="DorvoTix.Launcher" && File.ReadAllText(Path.Combine(job.StateRoot,"MOON_ISOLATED_TEST.marker"))!="launcher_complete_20261025")throw new IOException("QA marker missing");
  // Rejects UNC paths, very short paths and drive roots. For example, C:\ trims to C:, which
  // equals its own trimmed path root.
  string root=Full(job.AppRoot);RequirePlain(root);if(root.Length<4||root.StartsWith("\\\\")||Same(root,Path.GetPathRoot(root).TrimEnd('\\')))throw new IOException("Invalid app root");
  string uninstallKey=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\"+job.Product;using(var key=Registry.CurrentUser.OpenSubKey(uninstallKey))if(key==null||!Same(key.GetValue("InstallLocation") as string,root))throw new IOException("Registration mismatch");
  // The ledger is hashed before it is parsed, so its contents must be exactly what the job
  // recorded.
  string ledgerPath=Child(root,"launcher-owned-files.json"); if(!Same(Hash(ledgerPath),job.LedgerHash))throw new IOException("Ledger changed"); var ledger=Read<Ledger>(ledgerPath);
  if(ledger.Schema!=1||ledger.Product!=job.Product||!Same(ledger.AppRoot,root)||ledger.Files.Length!=Names.Length||ledger.Files.Select(f=>f.Path).Distinct().Count()!=Names.Length||ledger.Files.Any(f=>!Names.Contains(f.Path)||f.Sha256.Length!=64||f.Sha256.Any(c=>!Uri.IsHexDigit(c))))throw new IOException("Invalid ownership record");
  // The parent is matched by start time and executable, then given 30 seconds to exit. An
  // ArgumentException means it has already exited.
  try{using(var parent=Process.GetProcessById(job.ParentPid)){ if(!parent.StartTime.ToUniversalTime().Ticks.Equals(job.ParentStartTicks)||!Same(parent.MainModule.FileName,Child(root,"MibeRen.exe")))throw new IOException("Parent identity mismatch");if(!parent.WaitForExit(30000))throw new IOException("Launcher has not exited");}}catch(ArgumentException){}
  RequireNoGame(job.GameRoot); int deleted=0,preserved=0,busy=0;
  foreach(var f in ledger.Files){var path=Child(root,f.Path); bool changed;bool existed=File.Exists(path); if(DeleteVerified(path,f.Sha256,out changed)){if(existed)deleted++;} else if(changed)preserved++;else busy++;}
  // Cleanup waits until nothing is busy, so a retry still finds the ledger and registration. The
  // lock file is deleted only when it is empty.
  if(busy==0){ bool changed;if(!DeleteVerified(ledgerPath,job.LedgerHash,out changed))throw new IOException("Ledger cleanup busy"); string lockPath=Child(root,".launcher-install.lock");if(File.Exists(lockPath)&&new FileInfo(lockPath).Length==0)File.Delete(lockPath); Registry.CurrentUser.DeleteSubKeyTree(uninstallKey,false);
   // Folders are removed deepest first and only when empty, so folders holding preserved files
   // stay.
   foreach(string d in new[]{Path.Combine(root,"Assets","Installed"),Path.Combine(root,"Assets"),root}) if(Directory.Exists(d)&&!Directory.EnumerateFileSystemEntries(d).Any())Directory.Delete(d,false);
  }
  // For example, two matching files and one changed file give REMOVED with deleted 2, preserved 1
  // and busy 0.
  File.WriteAllText(Path.Combine(work,"result.json"),"{\"status\":\""+(busy==0?"REMOVED":"BUSY_RETRY")+"\",\"deleted\":"+deleted+",\"preserved\":"+preserved+",\"busy\":"+busy+"}");
  // Exit codes are 0 for removed, 3 for busy, 2 for a bad argument count and 1 for any exception.
  return busy==0?0:3; }
  catch(Exception e){if(work!=null){try{File.WriteAllText(Path.Combine(work,"failed.txt"),e.Message);}catch{}} return 1;}
 }
}
