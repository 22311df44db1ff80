/*
 * Waits for a helper task while polling the game-exit callback, enforcing a timeout and reporting
 * elapsed time. It throws if the game exits, time runs out or cancellation is requested, and
 * otherwise propagates the helper's own outcome.
 */
using System.Diagnostics;

namespace MibeRen.Services;

internal static class CriticalBridgeMonitor
{
    internal static async Task WaitAsync(
        Task helperExit,
        Func<bool> gameExited,
        TimeSpan timeout,
        Action<TimeSpan> progress,
        CancellationToken cancellation,
        TimeSpan? pollInterval = null)
    {
        var elapsed = Stopwatch.StartNew();
        var interval = pollInterval ?? TimeSpan.FromMilliseconds(500);
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            // Game exit is checked before helper completion, so it wins when both are true.
            if (gameExited()) throw new InvalidOperationException("필수 패치 준비 중 게임 프로세스가 종료되었습니다.");
            // A completed helper remains authoritative even when the deadline
            // falls between completion and the next explicit timeout check.
            if (helperExit.IsCompleted) { await helperExit; return; }
            if (elapsed.Elapsed >= timeout) throw new TimeoutException("필수 패치 준비 제한 시간을 초과했습니다.");
            progress(elapsed.Elapsed);
            var remaining = timeout - elapsed.Elapsed;
            if (remaining <= TimeSpan.Zero) throw new TimeoutException("필수 패치 준비 제한 시간을 초과했습니다.");
            // The wait ends early when the helper finishes and never sleeps past the deadline. For
            // example, with a 10 s timeout at 9.8 s elapsed, it waits 200 ms instead of 500 ms.
            await Task.WhenAny(helperExit, Task.Delay(remaining < interval ? remaining : interval, cancellation));
        }
    }
}
