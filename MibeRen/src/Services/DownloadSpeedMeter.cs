/*
 * Estimates transfer speed in bytes per second over a window of roughly the last four seconds of
 * samples.
 */
namespace MibeRen.Services;

public sealed class DownloadSpeedMeter
{
    private readonly Queue<(double Time, long Bytes)> _samples = new();
    private double _lastTime;
    private long _lastBytes;

    public void Reset(long transferredBytes, double seconds)
    {
        _samples.Clear();
        _samples.Enqueue((seconds, transferredBytes));
        _lastTime = seconds;
        _lastBytes = transferredBytes;
    }

    /// <summary>
    /// Returns null on the first call, when bytes or time go backwards, or while the window spans
    /// under 0.25 s; 1,000,000 bytes at the oldest kept sample (2 s) and 3,000,000 at 4 s give
    /// 1,000,000 bytes per second.
    /// </summary>
    public double? Sample(long transferredBytes, double seconds)
    {
        if (_samples.Count == 0 || transferredBytes < _lastBytes || seconds < _lastTime)
        {
            Reset(transferredBytes, seconds);
            return null;
        }

        if (seconds > _lastTime)
            _samples.Enqueue((seconds, transferredBytes));
        _lastTime = seconds;
        _lastBytes = transferredBytes;
        while (_samples.Count > 1 && _samples.Peek().Time < seconds - 4)
            _samples.Dequeue();

        var first = _samples.Peek();
        var elapsed = seconds - first.Time;
        return elapsed < 0.25 ? null : Math.Max(0, (transferredBytes - first.Bytes) / elapsed);
    }
}
