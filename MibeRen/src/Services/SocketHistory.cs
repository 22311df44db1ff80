/*
 * Turns a fixed-size binary ring journal of socket calls into a JSON evidence file. Export loads
 * module ranges, calls Read, and writes the result to the destination folder. Read loads the
 * journal bytes twice and hands both copies to Decode. Decode checks the header, keeps only
 * records that match in both copies, and labels each one with an outcome. Locate maps each code
 * address to a module name and offset.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;

namespace MibeRen.Services;

/// <summary>Decodes the bounded owned-socket metadata journal.</summary>
internal static class SocketHistory
{
    /// <summary>
    /// The journal must be exactly 64 + 2048 × 200 = 409,664 bytes; Read and Decode both reject any
    /// other length.
    /// </summary>
    internal const int HeaderBytes = 64, RecordBytes = 200, Capacity = 2048;
    /// <summary>
    /// A record's kind field indexes this array. Index 0 and values past the end are skipped, so
    /// the order must match the journal's numbering.
    /// </summary>
    private static readonly string[] Kinds =
    [
        "unknown", "send_begin", "send_return", "recv_begin", "recv_return", "connect_begin", "connect_return",
        "close_begin", "close_return", "shutdown_begin", "shutdown_return", "wsa_send_begin", "wsa_send_return",
        "wsa_recv_begin", "wsa_recv_return", "overlapped_return", "fd_close", "tcp_info", "tcp_policy"
    ];
    internal sealed record Module(ulong Base, int Size, string Path);
    internal sealed record Address(string Value, string? Module, string? Offset);
    internal sealed record Entry(
        uint Sequence, DateTime At, string Kind, uint Thread, string Socket, int Requested, int Result,
        uint Error, string Outcome, Address Caller, string Local, int LocalPort, string Remote,
        int RemotePort, Address[] CallStack, TcpInfo? Tcp = null);
    /// <summary>Point-in-time kernel TCP state. It is evidence only: not a transfer-rate or ownership claim.</summary>
    internal sealed record TcpInfo(
        uint State, uint Mss, ulong ConnectionTimeMs, bool TimestampsEnabled,
        uint RttUs, uint MinRttUs, uint BytesInFlight, uint Cwnd, uint SndWnd, uint RcvWnd, uint RcvBuf,
        ulong BytesOut, ulong BytesIn, uint BytesReordered, uint BytesRetrans,
        uint FastRetrans, uint DupAcksIn, uint TimeoutEpisodes, byte SynRetrans);
    internal sealed record Evidence(bool Ready, string State, uint Hooks, uint Error, uint Observed, uint Dropped,
        List<Entry> Events, string Coverage, string Limitation);

    /// <summary>
    /// Returns a short summary object. On any exception it writes a fallback document with Ready
    /// false and the exception type and message instead.
    /// </summary>
    internal static object Export(string session, string destination, int pid)
    {
        try
        {
            var evidence = Read(session, pid, ReadModules(session));
            File.WriteAllText(Path.Combine(destination, "socket-history.json"), JsonSerializer.Serialize(evidence, new JsonSerializerOptions { WriteIndented = true }));
            return new { evidence.Ready, evidence.Events.Count, evidence.State, evidence.Hooks, evidence.Dropped };
        }
        catch (Exception ex)
        {
            var unavailable = new { Ready = false, State = "socket_history_unavailable", Error = ex.GetType().Name + ": " + ex.Message };
            File.WriteAllText(Path.Combine(destination, "socket-history.json"), JsonSerializer.Serialize(unavailable));
            return unavailable;
        }
    }

    /// <summary>
    /// Reads the session's journal twice and decodes it. Throws when it is missing or malformed.
    /// </summary>
    internal static Evidence Read(string session, int pid, IEnumerable<Module> modules)
    {
        // Sharing write and delete lets the journal be read while another process still holds it
        // open for writing.
        using var stream = new FileStream(Path.Combine(session, "socket-journal.bin"), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        if (stream.Length != HeaderBytes + Capacity * RecordBytes) throw new InvalidDataException("Socket journal length mismatch");
        var data = new byte[stream.Length]; var again = new byte[stream.Length];
        // Both reads cover the whole file. Decode drops any record whose bytes differ between
        // them, so a record that changes between the two reads is left out.
        stream.ReadExactly(data); stream.Position = 0; stream.ReadExactly(again);
        return Decode(data, again, pid, modules);
    }

    internal static List<Module> ReadModules(string session)
    {
        try
        {
            // A missing or unparsable module list gives an empty list, so addresses are reported
            // without a module or offset.
            return JsonSerializer.Deserialize<List<Module>>(File.ReadAllText(Path.Combine(session, "exception-modules.json"))) ?? [];
        }
        catch { return []; }
    }
    internal static Address Locate(ulong address, IEnumerable<Module> modules)
    {
        // A negative Size counts as zero, so that module never matches. If ranges overlap, the
        // module with the highest base wins. Example: with base 0x140000000 and size 0x1000,
        // address 0x140000010 gives offset 0x10.
        var module = modules.Where(m => address >= m.Base && address - m.Base < (ulong)Math.Max(m.Size, 0)).OrderByDescending(m => m.Base).FirstOrDefault();
        return new($"0x{address:X}", module is null ? null : Path.GetFileName(module.Path), module is null ? null : $"0x{address - module.Base:X}");
    }
    internal static Evidence Decode(byte[] data, byte[] again, int pid, IEnumerable<Module> modules)
    {
        uint U32(int i) => BitConverter.ToUInt32(data, i);
        ulong U64(int i) => BitConverter.ToUInt64(data, i);
        // The header needs the "MOONSK01" signature, 1 at offset 8, the expected pid, the record
        // size and capacity at 20 and 24, and 32 or 64 at offset 12.
        if (data.Length != HeaderBytes + Capacity * RecordBytes || again.Length != data.Length ||
            Encoding.ASCII.GetString(data, 0, 8) != "MOONSK01" || U32(8) != 1 || U32(16) != pid ||
            U32(20) != RecordBytes || U32(24) != Capacity || U32(12) is not (32 or 64))
            throw new InvalidDataException("Socket journal identity mismatch");
        var entries = new List<Entry>();
        for (var i = 0; i < Capacity; i++)
        {
            var o = HeaderBytes + i * RecordBytes;
            // A slot is skipped unless its first word is zero, its sequence is nonzero, and both
            // reads agree on it.
            if (U32(o) != 0 || U32(o + 4) == 0 || !data.AsSpan(o, RecordBytes).SequenceEqual(again.AsSpan(o, RecordBytes))) continue;
            var kind = U32(o + 8); var level = U32(o + 28);
            // The stack depth at +28 may be at most 16, because 16 eight-byte frames from +72 fill
            // the rest of the 200-byte record. The word at +68 is the remote port, and only 7777
            // is kept.
            if (kind == 0 || kind >= Kinds.Length || level > 16 || U32(o + 68) != 7777) continue;
            var result = BitConverter.ToInt32(data, o + 20); var error = U32(o + 24);
            // The odd kinds 1 to 13 are the *_begin entries. They are labelled call_started
            // whatever their error value.
            bool started = kind is 1 or 3 or 5 or 7 or 9 or 11 or 13;
            // The branches are tested in order, so error codes come before end-of-file checks.
            // Example: kind 4 with error 0, result 0 and a requested length above 0 gives
            // peer_eof.
            var outcome = kind == 17 ? (result == 0 ? "tcp_statistics" : "tcp_statistics_unavailable")
                : kind == 18 ? (result >= 0 ? "tcp_policy_readback" : "tcp_policy_unavailable")
                : started ? "call_started"
                : error == 997 ? "overlapped_pending" : error is 996 or 10035 ? "not_ready" : error == 10054 ? "connection_reset"
                : error == 10053 ? "connection_aborted" : error == 10060 ? "timed_out" : error != 0 ? "socket_error"
                : kind is 4 or 14 && result == 0 && U32(o + 16) > 0 ? "peer_eof" : kind == 16 ? "peer_close_event"
                : kind == 8 ? "local_close_completed" : kind == 10 ? "local_shutdown_completed" : "call_completed";
            TcpInfo? tcp = null;
            // TCP statistics are decoded only from successful tcp_info records whose length field
            // at +16 is at least 88. They reuse the bytes from +72 that other kinds use for stack
            // frames.
            if (kind == 17 && result == 0 && error == 0 && U32(o + 16) >= 88)
            {
                int n = o + 72;
                tcp = new(U32(n), U32(n + 4), U64(n + 8), data[n + 16] != 0, U32(n + 20), U32(n + 24), U32(n + 28),
                    U32(n + 32), U32(n + 36), U32(n + 40), U32(n + 44), U64(n + 48), U64(n + 56), U32(n + 64), U32(n + 68),
                    U32(n + 72), U32(n + 76), U32(n + 80), data[n + 84]);
            }
            // The time at +32 is read as a UTC FILETIME. The checked cast throws if the requested
            // length is above int.MaxValue, and Export catches that exception.
            entries.Add(new(U32(o + 4), DateTime.FromFileTimeUtc((long)U64(o + 32)), Kinds[(int)kind], U32(o + 12),
                $"0x{U64(o + 40):X}", checked((int)U32(o + 16)), result, error, outcome, Locate(U64(o + 48), modules),
                new IPAddress(U32(o + 56)).ToString(), (int)U32(o + 60), new IPAddress(U32(o + 64)).ToString(), (int)U32(o + 68),
                Enumerable.Range(0, (int)level).Select(j => Locate(U64(o + 72 + j * 8), modules)).ToArray(), tcp));
        }
        // Slot order follows ring position, not time, so entries are sorted by timestamp and then
        // by sequence.
        entries = [.. entries.OrderBy(e => e.At).ThenBy(e => e.Sequence)];
        // Ready depends only on the header word at 28 being 1. The counters come from header
        // offsets 48, 52, 40 and 44.
        return new(U32(28) == 1, U32(28) == 1 ? "ready_owned_game_socket_metadata" : "installation_failed", U32(48), U32(52), U32(40), U32(44), entries,
            "Owned game process TCP port7777 only; Winsock connect/send/recv/close/shutdown/WSASend/WSARecv/WSAGetOverlappedResult/FD_CLOSE plus rate-limited SIO_TCP_INFO and actual TCP_MAXRT readback. No payload or chat.",
            "API byte counts are socket operations, not decoded game packets or proof of peer delivery. Pending overlapped requests are not completed transfers. IOCP/callback-only completion paths are not observed by WSAGetOverlappedResult. TCP statistics are sampled on socket activity, at most once per second plus close; absence is not proof of a healthy or failed path. Ring retains the newest2048 events; missing records are not zero traffic. Caller/module offsets are observed code locations, not a causal verdict.");
    }
}
