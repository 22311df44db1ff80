namespace MibeRen.Services;

/// <summary>
/// What the session's socket journal says about the game's connection at At. Open means the
/// journal saw activity in the last 30 seconds and no end since. Unavailable when the journal
/// can't be read; State then says why.
/// </summary>
internal sealed record SocketHint(DateTime At, bool Available, string State, bool Open = false,
    string? LastOutcome = null, DateTime? LastSendUtc = null, DateTime? LastReceiveUtc = null);

/// <summary>
/// Reads the socket journal that the in-game hook writes into the session folder, through
/// SocketHistory's decoder, for the connection to server:port.
/// </summary>
internal sealed class SocketConnectionObserver(string session, int pid, string server, int port)
{
    private static readonly TimeSpan Recent = TimeSpan.FromSeconds(30);
    internal static readonly HashSet<string> Ended =
    [
        "connection_reset", "connection_aborted", "timed_out", "peer_eof", "peer_close_event",
        "local_close_completed", "local_shutdown_completed", "socket_error"
    ];

    internal SocketHint Read(DateTime utcNow)
    {
        try
        {
            if (!File.Exists(Path.Combine(session, "socket-journal.bin")))
                return new(utcNow, false, "unavailable: journal_not_present");
            var evidence = SocketHistory.Read(session, pid, []);
            if (!evidence.Ready) return new(utcNow, false, "unavailable: " + evidence.State);
            var events = evidence.Events.Where(e => e.Remote == server && e.RemotePort == port).ToList();
            var outcomes = events.Where(e => e.Outcome is not ("call_started" or "overlapped_pending" or "not_ready")
                && !e.Outcome.StartsWith("tcp_")).ToList();
            string? last = outcomes.LastOrDefault()?.Outcome;
            DateTime? lastSend = events.LastOrDefault(e => e.Kind is "send_return" or "wsa_send_return" && e.Result > 0)?.At;
            DateTime? lastReceive = events.LastOrDefault(e => e.Kind is "recv_return" or "wsa_recv_return" && e.Result > 0)?.At;
            bool open = last is not null && !Ended.Contains(last) && utcNow - outcomes[^1].At <= Recent;
            return new(utcNow, true, "ready", open, last, lastSend, lastReceive);
        }
        catch (Exception error) { return new(utcNow, false, "unavailable: " + error.Message); }
    }
}

/// <summary>
/// Fires once per stretch in which the connection is open, nothing has been sent for 120 seconds
/// and data still arrived in the last 10. A new send, or the connection closing, re-arms it.
/// </summary>
internal sealed class TransmitIdleObservation
{
    private static readonly TimeSpan Idle = TimeSpan.FromSeconds(120), Receiving = TimeSpan.FromSeconds(10);
    private DateTime? _firedAfterSend;

    internal bool Observe(SocketHint hint)
    {
        if (!hint.Available || !hint.Open) { _firedAfterSend = null; return false; }
        if (hint.LastSendUtc is not { } sent || hint.LastReceiveUtc is not { } received) return false;
        if (hint.At - sent < Idle || received <= sent || hint.At - received > Receiving || _firedAfterSend == sent)
            return false;
        _firedAfterSend = sent;
        return true;
    }
}
