/*
 * Watches a started game process through Win32 window enumeration to decide whether it has a
 * usable window and whether that window answers messages. FindCandidate walks the top-level
 * windows, keeps the visible ones owned by the process that are at least 200x100, and picks the
 * largest by area, judging minimized windows by their restored size. Observe probes that candidate
 * with a blocking SendMessageTimeout and checks the owner again afterwards, producing a
 * ReadinessSample with a reason code. WaitReadyCoreAsync polls every 250 ms until one handle has
 * stayed ready for the stable interval, and throws on exit, cancellation or timeout. LifetimeState
 * and Activate are separate one-shot queries.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace MibeRen.Services;

/// <summary>
/// 게임이 실제 프로세스를 유지할 뿐 아니라 사용자가 조준할 창도 만들었는지 확인한다.
/// </summary>
internal static class GameWindow
{
    /// <summary>
    /// Windows narrower or shorter than these limits are never chosen as candidates, and
    /// LifetimeState does not count them as present unless they are minimized.
    /// </summary>
    private const int MinimumVisibleWidth = 200;
    private const int MinimumVisibleHeight = 100;
    /// <summary>
    /// Win32 SW_RESTORE command for ShowWindowAsync.
    /// </summary>
    private const int ShowRestore = 9;
    /// <summary>
    /// SMTO_BLOCK and SMTO_ABORTIFHUNG. Observe combines them so the probe fails fast on a hung
    /// window instead of waiting out the full timeout.
    /// </summary>
    private const uint SendMessageBlock = 0x1;
    private const uint SendMessageAbortIfHung = 0x2;
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// A WAIT line is logged again after this long even if the reason has not changed.
    /// </summary>
    private static readonly TimeSpan DiagnosticInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// A default instance has a zero Handle, which callers treat as no window found.
    /// </summary>
    private readonly record struct Candidate(
        nint Handle, uint Thread, bool Minimized, int Width, int Height);
    /// <summary>
    /// Reason is one of no_candidate, window_changed, responsive or probe_failed, or test_observer
    /// when WaitReadyAsync is given an observer. Error is the last Win32 error captured right after
    /// the probe.
    /// </summary>
    internal readonly record struct ReadinessSample(
        bool Ready, nint Handle, string Reason, uint Thread, bool Minimized,
        int Width, int Height, long ResponseMs, int Error)
    {
        /// <summary>
        /// This text forms the tail of every diagnostic line that Log writes.
        /// </summary>
        public override string ToString() =>
            $"reason={Reason} hwnd=0x{Handle.ToInt64():X} tid={Thread} minimized={Minimized} " +
            $"size={Width}x{Height} responseMs={ResponseMs} error={Error}";
    }

    /// <summary>
    /// Three-way answer. Any window of the process that is minimized, or is at least the minimum
    /// size, gives Present; visibility is not checked here. Absent is returned only when
    /// enumeration succeeded and every rectangle read worked. An exited process, a failed
    /// enumeration or a failed rectangle read gives Unknown.
    /// </summary>
    internal static LifetimeWindowState LifetimeState(Process process)
    {
        var found = false;
        var unknown = false;
        if (process.HasExited) return LifetimeWindowState.Unknown;
        var enumerated = EnumWindows((window, _) =>
        {
            GetWindowThreadProcessId(window, out var pid);
            if (pid != process.Id) return true;
            // A minimized window counts as present without its current rectangle being checked.
            if (IsIconic(window))
            {
                found = true;
                return true;
            }
            if (!GetWindowRect(window, out var rectangle))
            {
                unknown = true;
                return true;
            }
            // For example, an 800x600 window sets found, but a 150x600 one does not.
            if (rectangle.Right - rectangle.Left >= MinimumVisibleWidth
                && rectangle.Bottom - rectangle.Top >= MinimumVisibleHeight)
                found = true;
            // Returning true keeps the enumeration going, so one failed rectangle still marks the
            // result unknown even after a match.
            return true;
        }, nint.Zero);
        if (found) return LifetimeWindowState.Present;
        // enumerated is false when EnumWindows itself reported failure.
        return enumerated && !unknown
            ? LifetimeWindowState.Absent
            : LifetimeWindowState.Unknown;
    }

    /// Finds the largest visible game window belonging to the started process.
    internal static nint Find(Process process) => FindCandidate(process).Handle;

    private static Candidate FindCandidate(Process process)
    {
        // Refresh makes HasExited reflect the process's current state instead of a cached one.
        process.Refresh();
        if (process.HasExited) return default;
        var candidate = default(Candidate);
        long area = 0;
        EnumWindows((window, _) =>
        {
            var threadId = GetWindowThreadProcessId(window, out var pid);
            if (pid != process.Id || !IsWindowVisible(window) ||
                !GetWindowRect(window, out var rectangle)) return true;
            var minimized = IsIconic(window);
            if (minimized)
            {
                // GetWindowPlacement requires Length to hold the structure size before the call.
                var placement = new Placement
                { Length = (uint)Marshal.SizeOf<Placement>() };
                if (!GetWindowPlacement(window, ref placement)) return true;
                // The restored rectangle stands in for the current one, so a minimized game window
                // is judged by its normal size.
                rectangle = placement.Normal;
            }
            var width = rectangle.Right - rectangle.Left;
            var height = rectangle.Bottom - rectangle.Top;
            // The product uses long so large sizes cannot overflow int. For example, 1920x1080
            // gives 2073600.
            var pixels = (long)width * height;
            // With pixels <= area, a tie keeps the window that was enumerated first.
            if (width < MinimumVisibleWidth || height < MinimumVisibleHeight ||
                pixels <= area) return true;
            candidate = new(window, threadId, minimized, width, height);
            area = pixels;
            return true;
        }, nint.Zero);
        return candidate;
    }

    /// A visible game window counts as responsive when it answers a message in time.
    internal static bool Responsive(Process process) => Observe(process).Ready;

    internal static ReadinessSample Observe(Process process)
    {
        var candidate = FindCandidate(process);
        if (candidate.Handle == IntPtr.Zero)
            return new(false, IntPtr.Zero, "no_candidate", 0, false, 0, 0, 0, 0);
        // The owner is read again right before the probe, and if it no longer matches, the message
        // is never sent.
        GetWindowThreadProcessId(candidate.Handle, out var candidateProcessId);
        var clock = Stopwatch.StartNew();
        // The error is reset so the value read afterwards comes only from the probe. When the
        // probe is skipped, it stays 0.
        Marshal.SetLastPInvokeError(0);
        // Message 0 is WM_NULL, and the timeout is 1000 ms. A nonzero return means the window
        // processed the message in time.
        var responded = candidateProcessId == process.Id &&
            SendMessageTimeout(candidate.Handle, 0, IntPtr.Zero, IntPtr.Zero,
                SendMessageBlock | SendMessageAbortIfHung,
                1_000, out _) != IntPtr.Zero;
        var error = Marshal.GetLastWin32Error();
        // The owner is checked once more, because the handle may have been destroyed and reused
        // during the blocking probe.
        GetWindowThreadProcessId(candidate.Handle, out var ownerAfterProbe);
        var sameOwner = candidateProcessId == process.Id &&
            ownerAfterProbe == process.Id;
        // window_changed takes priority over the probe outcome. A sample is ready only when the
        // probe succeeded and both ownership checks matched.
        return new(responded && sameOwner, candidate.Handle,
            !sameOwner ? "window_changed" : responded ? "responsive" : "probe_failed",
            candidate.Thread, candidate.Minimized, candidate.Width, candidate.Height,
            clock.ElapsedMilliseconds, error);
    }

    /// Returns once the game window has stayed responsive for the stable interval.
    internal static Task WaitReadyAsync(
        Process process, TimeSpan timeout, CancellationToken token,
        Func<Process, bool>? observe = null, TimeSpan? stable = null,
        Action<string>? diagnostic = null) =>
        Task.Run(() => WaitReadyCoreAsync(
            process, timeout, token, observe, stable, diagnostic), token);

    /// <summary>
    /// Readiness needs an unbroken streak of ready samples on one handle lasting the stable
    /// interval, which is 2 s by default. For example, if the first ready sample comes at 1.0 s and
    /// polls run every 250 ms, the loop returns at about 3.0 s. The timeout is checked only after
    /// the delay, so at least one sample is always taken.
    /// </summary>
    private static async Task WaitReadyCoreAsync(Process process, TimeSpan timeout, CancellationToken token,
        Func<Process, bool>? observe, TimeSpan? stable, Action<string>? diagnostic)
    {
        var clock = Stopwatch.StartNew();
        // Elapsed time at which the current ready streak began, or null when there is no streak.
        TimeSpan? first = null;
        nint previous = 0;
        var lastReason = "";
        // MinValue marks that nothing has been logged yet, so the first iteration always logs.
        var lastLog = TimeSpan.MinValue;
        var samples = 0;
        // Longest ready streak seen so far, in milliseconds, reported in each log line.
        var longest = 0.0;
        var sample = default(ReadinessSample);
        // Exceptions from the diagnostic callback are only traced, so logging can never abort the
        // wait.
        void Log(string kind)
        {
            try
            {
                diagnostic?.Invoke(
                    $"GAME_WINDOW_{kind} pid={process.Id} elapsedMs={clock.ElapsedMilliseconds} " +
                    $"samples={samples} stableMaxMs={longest:0} {sample}");
            }
            catch (Exception x)
            {
                Trace.WriteLine(x);
            }
        }
        do
        {
            token.ThrowIfCancellationRequested();
            process.Refresh();
            if (process.HasExited)
                throw new IOException("게임 화면이 열리기 전에 종료되었습니다. 종료 코드: " +
                    $"{process.ExitCode}");
            // A test observer gets a fixed handle of 1, so the handle-change check never resets
            // its streak.
            sample = observe is null ? Observe(process) :
                new(observe(process), new IntPtr(1), "test_observer", 0, false,
                    0, 0, 0, 0);
            ++samples;
            // A new handle restarts the streak, even if it is ready.
            if (sample.Handle != previous) first = null;
            previous = sample.Handle;
            if (!sample.Ready) first = null;
            else
            {
                first ??= clock.Elapsed;
                longest = Math.Max(longest, (clock.Elapsed - first.Value).TotalMilliseconds);
                if (clock.Elapsed - first.Value >= (stable ?? TimeSpan.FromSeconds(2)))
                {
                    // The process is checked again at the moment of success, so a game that exits
                    // at the end of the streak is reported as exited, not ready.
                    token.ThrowIfCancellationRequested();
                    process.Refresh();
                    if (process.HasExited)
                        throw new IOException("게임 화면 확인 중 게임이 종료되었습니다. 종료 코드: " +
                            $"{process.ExitCode}");
                    Log("READY");
                    return;
                }
            }
            // Logs on the first pass, whenever the reason changes, and at least every
            // DiagnosticInterval.
            if (lastReason != sample.Reason || lastLog == TimeSpan.MinValue ||
                clock.Elapsed - lastLog >= DiagnosticInterval) { Log("WAIT"); lastReason = sample.Reason; lastLog = clock.Elapsed; }
            // Cancelling the token during the delay ends the wait with a cancellation exception.
            await Task.Delay(PollInterval, token).ConfigureAwait(false);
        } while (clock.Elapsed < timeout);
        Log("TIMEOUT");
        throw new TimeoutException(
            "게임 화면 표시를 확인하지 못했습니다. 이번 실행을 정리한 뒤 다시 시도해 주세요.");
    }

    /// Restores and focuses the game window so the user can immediately see the UI.
    internal static bool Activate(Process process)
    {
        try
        {
            // Process members can throw InvalidOperationException, which the filter below turns
            // into false.
            var window = Find(process);
            if (window == IntPtr.Zero) return false;
            // A minimized window is asked to restore before it is brought forward. The result
            // reflects only SetForegroundWindow.
            if (IsIconic(window)) ShowWindowAsync(window, ShowRestore);
            return SetForegroundWindow(window);
        }
        catch (Exception x) when (x is InvalidOperationException or Win32Exception) { return false; }
    }

    [DllImport("user32.dll", EntryPoint = "EnumWindows")]
    private static extern bool EnumWindows(EnumProc callback, nint argument);

    [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint pid);

    [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
    private static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
    private static extern bool GetWindowRect(nint window, out Rect rectangle);

    /// <summary>
    /// Only this import sets SetLastError, which Observe depends on to report the probe's error
    /// code.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessageTimeout", SetLastError = true)]
    private static extern nint SendMessageTimeout(
        nint window, uint message, nint wparam, nint lparam,
        uint flags, uint timeout, out nint result);

    [DllImport("user32.dll", EntryPoint = "GetWindowPlacement")]
    private static extern bool GetWindowPlacement(
        nint window, ref Placement placement);

    [DllImport("user32.dll", EntryPoint = "IsIconic")]
    private static extern bool IsIconic(nint window);

    [DllImport("user32.dll", EntryPoint = "ShowWindowAsync")]
    private static extern bool ShowWindowAsync(nint window, int command);

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(nint window);

    private delegate bool EnumProc(nint window, nint argument);
    private struct Point
    { public int X; public int Y; }
    /// <summary>
    /// The field order follows the Win32 WINDOWPLACEMENT layout, and reordering it would corrupt
    /// GetWindowPlacement results.
    /// </summary>
    private struct Placement
    {
        public uint Length;
        public uint Flags;
        public uint Show;
        public Point Minimum;
        public Point Maximum;
        public Rect Normal;
    }
    /// <summary>
    /// Same layout as the Win32 RECT, in screen coordinates.
    /// </summary>
    private struct Rect { public int Left, Top, Right, Bottom; }
}
