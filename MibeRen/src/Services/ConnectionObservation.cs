namespace MibeRen.Services;

public sealed class ConnectionObservation
{
    private bool _connected;
    public int Generation { get; private set; }
    public bool Connected => _connected;
    /// <summary>
    /// Samples where the TCP table showed no established connection while the socket journal
    /// still held it open; the connection was then kept.
    /// </summary>
    public int SuppressedConflicts { get; private set; }

    /// <summary>
    /// An established row to the server means connected. With no row, a journal that saw the
    /// connection open and no end since keeps it, as a suppressed conflict. The reason names the
    /// journal's last outcome when that outcome ended the connection.
    /// </summary>
    internal string? Observe(IReadOnlyList<GameTcpSample> rows, SocketHint hint, bool intentional)
    {
        bool established = rows.Any(row => row.State == 5);
        if (!established && _connected && !intentional && hint.Available && hint.Open)
        {
            SuppressedConflicts++;
            established = true;
        }
        string? reason = Observe(established, intentional);
        return reason is not null && hint.LastOutcome is { } outcome && SocketConnectionObserver.Ended.Contains(outcome)
            ? "connection_ended_" + outcome : reason;
    }

    public string? Observe(bool established, bool intentional)
    {
        if (intentional) { _connected = false; return null; }
        // Generation rises only when a connection starts, not on repeats.
        if (established) { if (!_connected) Generation++; _connected = true; return null; }
        // An end is reported once per connection.
        if (!_connected) return null;
        _connected = false;
        return "connection_ended_unclassified";
    }
}
