/*
 * A mutable struct of TCP connection counters: data and segment totals in each direction, soft
 * errors, send and receive sequence values, and byte counts.
 */
namespace MibeRen.Services;
public struct TcpData
{
    public ulong DataBytesOut;
    public ulong DataSegmentsOut;
    public ulong DataBytesIn;
    public ulong DataSegmentsIn;
    public ulong SegmentsOut;
    public ulong SegmentsIn;
    public uint SoftErrors;
    public uint SoftErrorReason;
    public uint SendUnacknowledged;
    public uint SendNext;
    public uint SendMaximum;
    public ulong BytesAcknowledged;
    public uint ReceiveNext;
    public ulong BytesReceived;
}
