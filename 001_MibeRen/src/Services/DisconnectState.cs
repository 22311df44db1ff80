namespace MibeRen.Services;

public sealed class DisconnectState
{
    private bool _connected;
    public int Generation { get; private set; }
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
