/*
 * Keeps crash reports on disk so that a process dump appearing later can be attached to them.
 * Track writes each report as a JSON record named by its report id, with a two-day expiry.
 * ReconcileAsync scans those records and looks in the store's dump folder for a dump named after
 * the record's pid. If one is there, it registers the dump, enqueues a follow-up report and
 * deletes the record.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace MibeRen.Services;
internal sealed record PendingCrashOriginal(string ReportId,int Pid,DateTime CreatedUtc,DateTimeOffset ExpiresUtc,AutomaticCrashReport Report);
internal static class LateCrashOriginal
{
 internal static void Track(CrashReportStore store,string reportId,int pid,DateTime created,AutomaticCrashReport report)
 {
  // Only 32 lowercase hex ids and positive pids are accepted, so the id can serve directly as the
  // file name.
  if(!Regex.IsMatch(reportId,"^[a-f0-9]{32}$")||pid<=0)throw new IOException("Invalid pending original identity");
  string dir=DiagnosticFiles.Child(store.Root,"pending-originals");Directory.CreateDirectory(dir);
  DiagnosticFiles.AtomicJson(dir,reportId+".json",new PendingCrashOriginal(reportId,pid,created,DateTimeOffset.UtcNow.AddDays(2),report));
   // Keeps the 200 most recently written records and deletes older ones.
   foreach(var f in new DirectoryInfo(dir).EnumerateFiles("*.json").OrderByDescending(f=>f.LastWriteTimeUtc).Skip(200))DiagnosticFiles.Delete(dir,f.Name);
 }
 internal static async Task ReconcileAsync(CrashReportStore store)
 {
  string pending=DiagnosticFiles.Child(store.Root,"pending-originals");if(!Directory.Exists(pending))return;
  foreach(string file in Directory.EnumerateFiles(pending,"*.json").Take(200))
  {
   // Skips files not named like a Track record or failing the IsPlain check.
   if(!Regex.IsMatch(Path.GetFileName(file),@"^[a-f0-9]{32}\.json$")||!DiagnosticFiles.IsPlain(file))continue;
   try
   {if(new FileInfo(file).Length>100_000)throw new JsonException("Invalid pending original size");
    var p=JsonSerializer.Deserialize<PendingCrashOriginal>(await File.ReadAllTextAsync(file),DiagnosticFiles.Json)??throw new JsonException();
    if(p.ReportId+".json"!=Path.GetFileName(file)||p.Report.ReportId!=p.ReportId||p.Pid<=0)throw new JsonException();
    if(p.ExpiresUtc<DateTimeOffset.UtcNow){DiagnosticFiles.Delete(pending,Path.GetFileName(file));continue;}
    // When no dump exists yet, the record stays for a later pass until it expires.
    string dump=DiagnosticFiles.Child(store.DumpFolder,"aion.bin."+p.Pid+".dmp");if(!File.Exists(dump))continue;
    var d=await store.RegisterAsync(dump,p.Pid,p.CreatedUtc);
    // The follow-up id hashes the original id, so the same record always yields the same id.
    string followUpId=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(p.ReportId+":late-original"))).Substring(0,32).ToLowerInvariant();
    // Facts keep at most the first 14 entries plus two markers.
    store.Enqueue(p.Report with{ReportId=followUpId,Dump=new ReportDump(d.Id,d.Bytes,d.Sha256,true),Facts=[.. p.Report.Facts.Take(14),"lateOriginalFor="+p.ReportId,"validatedPidStartImage=true"]});
    DiagnosticFiles.Delete(pending,Path.GetFileName(file));DiagnosticFiles.Delete(pending,Path.GetFileName(file)+".deferred");
   }
   catch(JsonException){File.Move(file,file+".invalid",true);}
   catch(Exception x) when(x is IOException or InvalidDataException or UnauthorizedAccessException){Trace.WriteLine("Late original deferred: "+x.Message);DiagnosticFiles.AtomicJson(pending,Path.GetFileName(file)+".deferred",new{Time=DateTimeOffset.UtcNow,Error=x.Message});}
  }
 }
}
