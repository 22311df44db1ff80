/*
 * Samples the IPv4 TCP connections that one process holds to a set of server addresses on one
 * remote port, and reads per-connection data counters for established ones. Read walks the
 * owner-PID table, turns on counter collection the first time it sees a connection, and keeps that
 * connection in _tracked so later reads only fetch counters. Dispose switches collection back off
 * for connections this instance enabled, then frees the three unmanaged buffers, so it must run
 * after the last Read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;

namespace MibeRen.Services;

/// <summary>
/// Non-established rows carry null Data with status 0. A nonzero StatisticsStatus is the result of
/// the failed enable or read step.
/// </summary>
public sealed record GameTcpSample(
    string Local,int LocalPort,string Remote,int RemotePort,uint State,
    TcpData? Data,uint StatisticsStatus);

/// <summary>
/// Per-process GetExtendedTcpTable plus PerTcpConnectionEStats dynamic counters.
/// </summary>
public sealed class GameTcpTelemetry:IDisposable {
    readonly int _pid;
    /// <summary>
    /// Addresses are compared as the exact strings produced by IPAddress.ToString, for example
    /// dotted IPv4 form.
    /// </summary>
    readonly HashSet<string> _servers;
    readonly int _port;
    // Unmanaged buffers are reused across reads; Dispose releases them.
    readonly IntPtr _table=Marshal.AllocHGlobal(1048576);
    /// <summary>
    /// One byte holds the read/write block, which is a single enable flag.
    /// </summary>
    readonly IntPtr _rw=Marshal.AllocHGlobal(1);
    readonly IntPtr _data=Marshal.AllocHGlobal(Marshal.SizeOf<TcpData>());
    /// <summary>
    /// Keyed by local and remote endpoint. It keeps the row needed to switch collection off later
    /// and whether this instance did the enabling.
    /// </summary>
    readonly Dictionary<string,(TcpRow Row,bool Enabled,uint EnableStatus)> _tracked=new();

    [DllImport("iphlpapi.dll")]static extern uint GetExtendedTcpTable(
        IntPtr table,ref int size,bool order,int family,int tableClass,uint reserved);
    [DllImport("iphlpapi.dll")]static extern uint GetPerTcpConnectionEStats(
        ref TcpRow row,int kind,IntPtr rw,uint rwVersion,uint rwSize,
        IntPtr ros,uint rosVersion,uint rosSize,IntPtr rod,uint rodVersion,uint rodSize);
    [DllImport("iphlpapi.dll")]static extern uint SetPerTcpConnectionEStats(
        ref TcpRow row,int kind,IntPtr rw,uint version,uint size,uint offset);

    public GameTcpTelemetry(int pid,IEnumerable<string> servers,int port=7777){
        _pid=pid;_servers=new(servers,StringComparer.Ordinal);_port=port;
    }

    public IReadOnlyList<GameTcpSample> Read(){
        var samples=new List<GameTcpSample>();
        var tcpCurrent=new HashSet<string>();
        // The buffer size is fixed, so a table larger than 1 MiB makes the call fail and Read
        // throws instead of growing the buffer.
        int tcpSize=1048576;
        uint tcpResult=GetExtendedTcpTable(_table,ref tcpSize,false,2,5,0);
        if(tcpResult!=0)throw new Win32Exception((int)tcpResult);
        var tcpCount=Marshal.ReadInt32(_table);
        // The row count must fit in the returned size, and long arithmetic keeps a huge count from
        // overflowing. For example, 10 rows need 4 + 240 = 244 bytes.
        if(tcpCount<0||4L+tcpCount*24L>tcpSize)throw new InvalidDataException("Invalid TCP table");
        for(int i=0;i<tcpCount;i++){
            // Each 24-byte row holds the five TcpRow fields followed by the owning PID at offset
            // 20.
            IntPtr p=IntPtr.Add(_table,4+i*24);
            if(Marshal.ReadInt32(p,20)!=_pid)continue;
            // Keeps an untouched copy for the sample, because row is passed by ref to the
            // statistics calls.
            var row=Marshal.PtrToStructure<TcpRow>(p);var identity=row;
            var remote=new IPAddress(row.RemoteAddress).ToString();
            if(!_servers.Contains(remote)||Port(row.RemotePort)!=_port)continue;
            var local=new IPAddress(row.LocalAddress).ToString();
            var key=$"{local}:{Port(row.LocalPort)}>{remote}:{_port}";
            tcpCurrent.Add(key);
            TcpData? data=null;var dataStatus=0u;
            // Counters are set up only for rows in state 5, and other matching rows are still
            // sampled without data.
            if(row.State==5){
                // On the first sighting, collection that is already on is left alone and not
                // marked as enabled here, so Dispose will not turn it off.
                if(!_tracked.TryGetValue(key,out var tracked)){
                    Marshal.WriteByte(_rw,0);
                    dataStatus=GetPerTcpConnectionEStats(ref row,1,_rw,0,1,IntPtr.Zero,0,0,_data,0,(uint)Marshal.SizeOf<TcpData>());
                    bool wasEnabled=dataStatus==0&&Marshal.ReadByte(_rw)!=0;
                    bool enabled=false;
                    if(!wasEnabled){
                        Marshal.WriteByte(_rw,1);
                        dataStatus=SetPerTcpConnectionEStats(ref row,1,_rw,0,1,0);
                        enabled=dataStatus==0;
                    }
                    tracked=(row,enabled,dataStatus);
                    _tracked[key]=tracked;
                }
                // A failed enable is reported again on every later read without a retry, until the
                // connection drops out of the table.
                dataStatus=tracked.EnableStatus;
                if(dataStatus==0){
                    dataStatus=GetPerTcpConnectionEStats(ref row,1,_rw,0,1,IntPtr.Zero,0,0,_data,0,(uint)Marshal.SizeOf<TcpData>());
                    if(dataStatus==0&&Marshal.ReadByte(_rw)!=0)
                        data=Marshal.PtrToStructure<TcpData>(_data);
                    else if(dataStatus==0)dataStatus=50;
                }
            }
            samples.Add(new GameTcpSample(local,Port(identity.LocalPort),remote,_port,identity.State,data,dataStatus));
        }
        // Forgets connections absent from this table read, so a key that reappears is probed
        // again.
        foreach(var stale in _tracked.Keys.Where(k=>!tcpCurrent.Contains(k)).ToArray())_tracked.Remove(stale);
        return samples;
    }

    public void Dispose(){
        // Only connections that this instance enabled are switched off.
        foreach(var item in _tracked.Values.Where(x=>x.Enabled)){
            var row=item.Row;Marshal.WriteByte(_rw,0);
            SetPerTcpConnectionEStats(ref row,1,_rw,0,1,0);
        }
        _tracked.Clear();Marshal.FreeHGlobal(_data);Marshal.FreeHGlobal(_rw);Marshal.FreeHGlobal(_table);
    }
    /// <summary>
    /// Ports sit in network byte order in the low 16 bits, so swapping the two bytes gives the host
    /// value; for example, 0x611E becomes 0x1E61, which is 7777.
    /// </summary>
    static int Port(uint port)=>((int)port&255)<<8|(int)(port>>>8&255);

    /// <summary>
    /// Matches the first 20 bytes of each table row and is the row shape that the statistics calls
    /// take.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]struct TcpRow{
        public uint State;public uint LocalAddress;public uint LocalPort;
        public uint RemoteAddress;public uint RemotePort;
    }
}
