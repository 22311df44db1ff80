using System.Net;
using System.Text;
using System.Text.Json;
using MibeRen.Services;

namespace MibeRen.Tests;

public sealed class SessionMonitorTests
{
    private static readonly DateTime Now = new(2026, 12, 14, 4, 0, 0, DateTimeKind.Utc);
    private static readonly GameTcpSample Established = new("10.0.0.2", 50000, "127.0.0.1", 7777, 5, null, 0);
    private static readonly SocketHint NoJournal = new(Now, false, "unavailable: journal_not_present");

    /// <summary>
    /// Times are seconds after Now, and the last send and receive are counted back from that
    /// moment.
    /// </summary>
    private static SocketHint Hint(int seconds, bool open = true, int sentAgo = 0, int receivedAgo = 0) =>
        new(Now.AddSeconds(seconds), true, "ready", open, "call_completed",
            Now.AddSeconds(seconds - sentAgo), Now.AddSeconds(seconds - receivedAgo));

    /// <summary>A socket journal in the hook's layout: a 64-byte header, then 200-byte records.</summary>
    private static void Journal(string session, int pid, params (uint Kind, int Result, DateTime At)[] records)
    {
        // The buffer is sized for a full journal even when only a few records are written.
        var data = new byte[SocketHistory.HeaderBytes + SocketHistory.Capacity * SocketHistory.RecordBytes];
        void U32(int at, uint value) => BitConverter.TryWriteBytes(data.AsSpan(at), value);
        Encoding.ASCII.GetBytes("MOONSK01").CopyTo(data, 0);
        // Header fields: version, header size, owner pid, record size and capacity, all matching
        // SocketHistory.
        U32(8, 1); U32(12, 64); U32(16, (uint)pid); U32(20, SocketHistory.RecordBytes); U32(24, SocketHistory.Capacity); U32(28, 1);
        // The address bytes are packed in their network order, as the record stores them.
        uint server = BitConverter.ToUInt32(IPAddress.Loopback.GetAddressBytes());
        for (int i = 0; i < records.Length; i++)
        {
            int o = SocketHistory.HeaderBytes + i * SocketHistory.RecordBytes;
            // Record sequence numbers start at 1.
            U32(o + 4, (uint)i + 1); U32(o + 8, records[i].Kind); U32(o + 16, 100);
            BitConverter.TryWriteBytes(data.AsSpan(o + 20), records[i].Result);
            BitConverter.TryWriteBytes(data.AsSpan(o + 32), records[i].At.ToFileTimeUtc());
            U32(o + 64, server); U32(o + 68, 7777);
        }
        File.WriteAllBytes(Path.Combine(session, "socket-journal.bin"), data);
    }

    [Fact]
    public void ConnectionEndIsReportedOncePerConnectionAndNeverWhileStoppingOnPurpose()
    {
        var state = new ConnectionObservation();

        // The first sight of a connection raises no event.
        Assert.Null(state.Observe([Established], NoJournal, false));
        Assert.Equal("connection_ended_unclassified", state.Observe([], NoJournal, false));
        // An end is reported once, not again on later empty samples.
        Assert.Null(state.Observe([], NoJournal, false));
        Assert.Null(state.Observe([Established], NoJournal, false));
        // Reconnecting starts a new connection, so the count reaches 2.
        Assert.Equal(2, state.Generation);
        // Ending while stopping on purpose reports nothing.
        Assert.Null(state.Observe([], NoJournal, true));
        Assert.False(state.Connected);

        // An open journal keeps a connection the TCP table missed, and counts the conflict.
        Assert.Null(state.Observe([Established], NoJournal, false));
        Assert.Null(state.Observe([], Hint(0), false));
        Assert.True(state.Connected);
        Assert.Equal(1, state.SuppressedConflicts);
    }

    [Fact]
    public void SendIdleFiresOncePerStretchAndReArmsAfterASend()
    {
        var idle = new TransmitIdleObservation();

        Assert.False(idle.Observe(Hint(0, sentAgo: 119, receivedAgo: 1)));
        // The idle event fires at 120 seconds without a send, and not at 119.
        Assert.True(idle.Observe(Hint(1, sentAgo: 120, receivedAgo: 1)));
        Assert.False(idle.Observe(Hint(2, sentAgo: 121, receivedAgo: 1)));
        // It stays silent for the rest of the same stretch, even with a receive.
        Assert.False(idle.Observe(Hint(3, sentAgo: 200, receivedAgo: 30)));
        // A send at 100 starts a new stretch.
        Assert.False(idle.Observe(Hint(100, sentAgo: 0, receivedAgo: 0)));
        Assert.True(idle.Observe(Hint(220, sentAgo: 120, receivedAgo: 2)));
        // A closed socket never counts as idle.
        Assert.False(idle.Observe(Hint(221, open: false, sentAgo: 121, receivedAgo: 1)));
    }

    [Fact]
    public void SocketObserverReadsTheJournalsLastOutcome()
    {
        using var folder = new TestFolder();
        string session = folder.Sub("session");
        var observer = new SocketConnectionObserver(session, 4242, "127.0.0.1", 7777);
        // Without a journal file the observer reports nothing available.
        Assert.False(observer.Read(Now).Available);

        // connect, send 10 bytes, receive 20, then a receive of 0 bytes: the peer closed.
        Journal(session, 4242, (6, 0, Now.AddSeconds(-4)), (2, 10, Now.AddSeconds(-3)),
            (4, 20, Now.AddSeconds(-2)), (4, 0, Now.AddSeconds(-1)));
        var hint = observer.Read(Now);

        Assert.True(hint.Available);
        Assert.Equal("peer_eof", hint.LastOutcome);
        Assert.False(hint.Open);
        // The zero-byte receive at -1 second marks the peer's close but does not count as a
        // receive.
        Assert.Equal(Now.AddSeconds(-3), hint.LastSendUtc);
        Assert.Equal(Now.AddSeconds(-2), hint.LastReceiveUtc);
        var state = new ConnectionObservation();
        state.Observe([Established], NoJournal, false);
        Assert.Equal("connection_ended_peer_eof", state.Observe([], hint, false));
    }

    [Fact]
    public async Task CrashGuardHandsEventsOnlyOnDrain()
    {
        using var game = System.Diagnostics.Process.GetCurrentProcess();
        var seen = new List<string>();
        await using var guard = new OwnedCrashGuard(game, seen.Add, true);
        // No helper is embedded here, so the guard says so through Ready.
        await Assert.ThrowsAsync<IOException>(() => guard.Ready);

        guard.Post("native_quit");
        guard.Post("native_error_quit");
        // Post only queues. Events reach the handler on the thread that calls Drain.
        Assert.Empty(seen);
        guard.Drain();
        Assert.Equal(["native_quit", "native_error_quit"], seen);
        // A second Drain delivers nothing, so each event is handed over once.
        guard.Drain();
        Assert.Equal(2, seen.Count);
    }

    [Fact]
    public void FaultJournalExportSkipsOnlyASlotWithBrokenMemorySamples()
    {
        using var folder = new TestFolder();
        string session = folder.Sub("session"), incident = folder.Sub("incident");
        using var game = System.Diagnostics.Process.GetCurrentProcess();
        // A version 2 journal: a 64-byte header, then 64 records of 24104 bytes.
        var data = new byte[64 + 64 * 24104];
        void U32(int at, uint value) => BitConverter.TryWriteBytes(data.AsSpan(at), value);
        Encoding.ASCII.GetBytes("MOONFX02").CopyTo(data, 0);
        U32(8, 2); U32(12, 64); U32(16, (uint)game.Id); U32(20, 24104); U32(24, 64); U32(28, 1);
        U32(64 + 4, 1); U32(64 + 8, 0xC0000005);
        // The second slot claims 19 memory samples, one more than its area holds.
        U32(64 + 24104 + 4, 2); U32(64 + 24104 + 4368, 19);
        File.WriteAllBytes(Path.Combine(session, "exception-journal.bin"), data);

        new ClientFaultRecorder(game, session, "64").Export(incident, null);

        var evidence = JsonDocument.Parse(File.ReadAllText(Path.Combine(incident, "exception-evidence.json"))).RootElement;
        Assert.True(evidence.GetProperty("CopiedFromKernel").GetBoolean());
        // Only the first slot is exported, and its code keeps eight uppercase hex digits.
        Assert.Equal("0xC0000005", Assert.Single(evidence.GetProperty("Records").EnumerateArray()).GetProperty("Code").GetString());
    }
}
