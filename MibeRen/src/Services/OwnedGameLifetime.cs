using System.Diagnostics;

namespace MibeRen.Services;

/// <summary>
/// How often the watch looks, and how long the game's window must stay absent before the session
/// counts as over.
/// </summary>
internal sealed record LifetimeOptions(TimeSpan Poll, TimeSpan AbsentGrace)
{
    internal static LifetimeOptions Default { get; } = new(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(10));
}

internal sealed record LifetimeEnd(string Reason);

internal static class OwnedGameLifetime
{
    /// <summary>
    /// Returns when the game's exit is signalled or its window stays Absent for the grace period;
    /// Unknown never counts as Absent. Nothing ends the watch while a native dump is pending.
    /// Cancellation throws.
    /// </summary>
    internal static async Task<LifetimeEnd> WatchAsync(Process game, Func<bool> nativeDumpPending,
        CancellationToken token, LifetimeOptions? options = null)
    {
        options ??= LifetimeOptions.Default;
        Stopwatch? absent = null;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            if (!nativeDumpPending())
            {
                if (ProcessExitSignal.IsSet(game)) return new("exited");
                if (WindowState(game) == LifetimeWindowState.Absent)
                {
                    absent ??= Stopwatch.StartNew();
                    if (absent.Elapsed >= options.AbsentGrace) return new("window_absent");
                }
                else absent = null;
            }
            await Task.Delay(options.Poll, token);
        }
    }

    private static LifetimeWindowState WindowState(Process game) =>
        OperatingSystem.IsWindows() ? GameWindow.LifetimeState(game) : LifetimeWindowState.Unknown;
}
