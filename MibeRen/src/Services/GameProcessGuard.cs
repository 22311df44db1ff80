/*
 * Decides whether a game client process still holds a given client folder, and turns the result
 * into a user message plus a log entry. FindBlockers lists processes, keeps those named like the
 * game, asks Inspect for each one's live state and image path, and filters them with BlocksRoot.
 * Finish formats the remaining entries with Describe and appends them to a size-capped log.
 * GetBlockReason scans once, while WaitForClearAsync rescans for a short time before reporting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace MibeRen.Services;

/// <summary>
/// Checks whether the game client is still running. Processes are opened with
/// SYNCHRONIZE and query-limited rights only.
/// </summary>
public static class GameProcessGuard {
    /// <summary>
    /// Unknown covers a process whose handles could not answer either way, and it is treated as
    /// blocking.
    /// </summary>
    internal enum State { Exited, Running, Unknown }
    /// <summary>
    /// Error is nonzero only for Unknown results, and Image is empty when the path could not be
    /// read.
    /// </summary>
    internal sealed record Observation(int Pid, State Status, string Image, int Error);
    const uint Synchronize=0x00100000,QueryLimited=0x00001000,Signaled=0,Timeout=258,StillActive=259;
    const int InvalidParameter=87;
    [DllImport("kernel32.dll",SetLastError=true)] static extern SafeProcessHandle OpenProcess(uint access,bool inherit,int pid);
    [DllImport("kernel32.dll",SetLastError=true)] static extern uint WaitForSingleObject(SafeProcessHandle process,uint milliseconds);
    [DllImport("kernel32.dll",SetLastError=true)] static extern bool GetExitCodeProcess(SafeProcessHandle process,out uint code);
    [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(SafeProcessHandle process,uint flags,StringBuilder path,ref int size);
    /// <summary>
    /// Two separate handles are used, so a right that is refused on one still leaves the other
    /// usable. An invalid-parameter error from OpenProcess means there is no such PID, which counts
    /// as exited. For example, if SYNCHRONIZE is refused but the query handle shows the exit code
    /// still active, the path is filled in and the result is Unknown with the open error, never
    /// Running.
    /// </summary>
    internal static Observation Inspect(int pid){
        using var wait=OpenProcess(Synchronize,false,pid);
        int waitError=Marshal.GetLastWin32Error();
        uint result=uint.MaxValue;
        // Signaled is also passed as the timeout, so this is a non-blocking poll.
        if(!wait.IsInvalid){result=WaitForSingleObject(wait,Signaled);waitError=Marshal.GetLastWin32Error();if(result==Signaled)return new(pid,State.Exited,"",0);}
        else if(waitError==InvalidParameter)return new(pid,State.Exited,"",0);
        using var query=OpenProcess(QueryLimited,false,pid);
        int queryError=Marshal.GetLastWin32Error();string image="";
        if(!query.IsInvalid){
            if(GetExitCodeProcess(query,out var code)&&code!=StillActive)return new(pid,State.Exited,"",0);
            // 32768 characters fits long extended-length paths. The size is in characters and
            // comes back as the written length.
            var path=new StringBuilder(32768);int size=path.Capacity;
            if(QueryFullProcessImageName(query,0,path,ref size))image=path.ToString();
        }else if(queryError==InvalidParameter)return new(pid,State.Exited,"",0);
        // The wait is repeated after the path lookup, so a process that exited meanwhile is
        // reported as exited, and only a timeout here yields Running.
        if(!wait.IsInvalid){
            result=WaitForSingleObject(wait,Signaled);
            if(result==Signaled)return new(pid,State.Exited,image,0);
            if(result==Timeout)return new(pid,State.Running,image,0);
            waitError=Marshal.GetLastWin32Error();
        }
        // The wait-side error is preferred, and the query error is used only when the wait side
        // recorded none.
        return new(pid,State.Unknown,image,waitError!=0?waitError:queryError);
    }
        /// <summary>
        /// ProcessName has no .exe suffix, so both the bare name and the .bin file name are
        /// accepted.
        /// </summary>
        internal static bool IsGameName(string name)=>name.Equals("aion",StringComparison.OrdinalIgnoreCase)||name.Equals("aion.bin",StringComparison.OrdinalIgnoreCase);
        static List<Observation> FindBlockers(string clientRoot=null){
                Process[] processes;
                // If enumeration itself fails, a single Unknown entry with PID 0 and the message
                // in Image is returned, so the caller still blocks.
                try{processes=Process.GetProcesses();}catch{return[new(0,State.Unknown,"프로세스 목록 조회 실패",0)];}
                var blockers=new List<Observation>();
                try{foreach(var process in processes){
                        string name;try{name=process.ProcessName;}catch{continue;}
                        if(!IsGameName(name))continue;
                        var item=Inspect(process.Id);
                        if(item.Status==State.Exited)continue;
                        // A readable image whose file name is not the game's is skipped, which
                        // drops a PID reused by another program; an empty image is kept. For
                        // example, C:\Game\bin64\aion.bin passes through its extension-less name
                        // aion.
                        if(item.Image.Length!=0&&!IsGameName(Path.GetFileNameWithoutExtension(item.Image))&&!IsGameName(Path.GetFileName(item.Image)))continue;
                        if(BlocksRoot(item,clientRoot))blockers.Add(item);
                }}finally{foreach(var process in processes)process.Dispose();}
                return blockers;
        }
        /// <summary>
        /// Returns null when nothing blocks and lists at most four entries. When any entry is
        /// Unknown, it switches the wording and adds a privilege hint.
        /// </summary>
        internal static string Describe(IReadOnlyList<Observation> blockers){
                if(blockers.Count==0)return null;
                bool unknown=blockers.Any(x=>x.Status==State.Unknown);
                string guidance=unknown?"게임 프로세스의 종료 여부를 확인하지 못했습니다.":"아이온 게임 프로세스가 아직 실행 중입니다.";
                var rows=blockers.Take(4).Select(x=>$"PID {x.Pid} · {(x.Status==State.Running?"실행 중":"상태 확인 불가")}"+(x.Image.Length==0?"":"\n"+x.Image));
                return guidance+"\n\n"+string.Join("\n\n",rows)+"\n\n표시된 게임의 종료를 확인한 뒤 다시 눌러 주세요."+(unknown?"\n권한이 다른 경우 게임과 런처를 모두 종료한 뒤 같은 권한으로 실행해 주세요.":"")+"\n게임이 보이지 않으면 작업 관리자에서 위 PID를 확인해 주세요.\n해결되지 않으면 error\\MibeRenProcess.log를 운영자에게 전달해 주세요.";
        }
        /// <summary>
        /// Logging happens only when there is something to report.
        /// </summary>
        static string Finish(List<Observation> blockers){
                string msg=Describe(blockers);
                if(msg==null)return null;
                // Diagnostics must never replace the user's actionable guidance.
                try{
                        var directory=Path.Combine(AppContext.BaseDirectory,"error");
                        Directory.CreateDirectory(directory);
                        string path=Path.Combine(directory,"MibeRenProcess.log");
                        // Once the log passes 1 MiB it replaces any earlier .previous copy, so at
                        // most two log files exist.
                        if(File.Exists(path)&&new FileInfo(path).Length>1024*1024)File.Move(path,path+".previous",true);
                        File.AppendAllText(path,$"{DateTimeOffset.Now:O} launcher={typeof(GameProcessGuard).Assembly.GetName().Version}\n"+string.Join("\n",blockers.Select(x=>$"pid={x.Pid} state={x.Status} error={x.Error} image={x.Image}"))+"\n");
                }catch{}
                return msg;
        }

        /// <summary>
        /// Without a client root or an image path, any live process blocks. The root gets exactly
        /// one trailing separator, so C:\Aion matches C:\Aion\bin64\aion.bin but not
        /// C:\Aion2\aion.bin. Any path error also counts as blocking.
        /// </summary>
        internal static bool BlocksRoot(Observation item,string clientRoot){
                if(item.Status==State.Exited)return false;
                if(string.IsNullOrWhiteSpace(clientRoot)||string.IsNullOrWhiteSpace(item.Image))return true;
                try{
                        var root=Path.GetFullPath(clientRoot).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar;
                        return Path.GetFullPath(item.Image).StartsWith(root,StringComparison.OrdinalIgnoreCase);
                }catch{return true;}
        }

        /// <summary>
        /// Scans once without waiting, and null means nothing blocks.
        /// </summary>
        public static string GetBlockReason(string clientRoot=null)=>Finish(FindBlockers(clientRoot));

        public static async Task<string> WaitForClearAsync(CancellationToken token,string clientRoot=null){
                token.ThrowIfCancellationRequested();
                var blockers=FindBlockers(clientRoot);
                // Give a running game a brief, bounded chance to exit;
                // diagnostics stay at the end.
                for(int retry=0;blockers.Count!=0&&retry<8;retry++){
                        await Task.Delay(250,token);
                        blockers=FindBlockers(clientRoot);
                }
                return Finish(blockers);
        }
}
