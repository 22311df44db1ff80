/*
 * Runs an external startup observer beside a launched game, reads its call journals, and decides
 * whether a failed launch gets one automatic retry. StartupEvidence copies an embedded helper
 * executable into the session folder and keeps a read handle on it. It starts the helper with the
 * game's and this process's ids and start times, then polls the helper's native log every 500 ms
 * in a background task until a limit, a timeout, an exit or StopAsync ends it. It writes the
 * status JSON when the helper starts and when the watch ends, and Export copies the bounded
 * evidence elsewhere. StartupCallEvidence parses space-separated key=value journal lines, and
 * StartupRecovery runs a launch at most twice.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace MibeRen.Services;

internal sealed class StartupEvidence
{
    private readonly string _session;
    private readonly Process _game;
    private readonly Task _watch;
    /// <summary>
    /// Caches the task from the first StopAsync, so later calls get the same task and cannot change
    /// the stop reason or cancel again.
    /// </summary>
    private Task? _finished;
    private OwnedGameProcess? _worker;
    /// <summary>
    /// Opened after the write handle closes; FileShare.Read lets other handles read the extracted
    /// executable but not write or delete it, until the watcher's finally releases it.
    /// </summary>
    private FileStream? _lease;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();
    private string _stopReason = "completed";
    internal string State { get; private set; } = "not_started";
    internal StartupEvidence(Process game, string session)
    {
        _game = game; _session = session;
        try
        {
            using Stream? resource = typeof(StartupEvidence).Assembly.GetManifestResourceStream("MibeRen.Diagnostics.MoonStartupEvidence.exe") ?? throw new IOException("startup observer resource missing");
            using MemoryStream copied = new(); resource.CopyTo(copied); byte[] bytes = copied.ToArray();
            // Only the first 12 hex characters of the SHA-256 go into the name. FileMode.CreateNew
            // throws if that file already exists in the session, and the catch below then reports
            // the observer as unavailable.
            string hash = Convert.ToHexString(SHA256.HashData(bytes))[..12], exe = DiagnosticFiles.Child(session, "MoonStartupEvidence_" + hash + ".exe");
            using (FileStream write = new(exe, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) write.Write(bytes);
            _lease = new(exe, FileMode.Open, FileAccess.Read, FileShare.Read);
            using Process self = Process.GetCurrentProcess();
            // Four space-separated values: game pid, game start time as a UTC file time, own pid,
            // own start time as a UTC file time.
            string creation = $"{game.Id} {game.StartTime.ToUniversalTime().ToFileTimeUtc()} {self.Id} {self.StartTime.ToUniversalTime().ToFileTimeUtc()}";
            _worker = OwnedGameProcess.Start(exe, creation, session, null, true);
            State = "started_before_critical_bridge";
            SaveStatus();
            // Starts only after _worker is set, which is why WatchAsync dereferences it with the
            // null-forgiving operator.
            _watch = Task.Run(WatchAsync);
        }
        catch (Exception ex)
        {
            State = "unavailable: " + ex.GetType().Name + ": " + ex.Message;
            // Completing _watch here means StopAsync still returns a finished task when setup
            // failed.
            _worker?.Dispose(); _lease?.Dispose(); SaveStatus(); _watch = Task.CompletedTask;
        }
    }
    private void SaveStatus()
    {
        // All errors are swallowed, so a failed status write never aborts the constructor or the
        // watcher's cleanup.
        try
        {
            DiagnosticFiles.AtomicJson(_session, "startup-probe-status.json", new
            {
                at = DateTimeOffset.UtcNow, state = State, targetPid = _game.Id,
                helperPid = _worker?.Process.Id, mode = "owned next launch; read-only external observer",
                removeWaitRelease = false, bridgeSuspended = false, nativeEvidenceWritten = false,
                freezeCapability = "not_collected_no_suspend", targetPreserved = true, noMemoryWrites = false,
            });
        }
        catch { }
    }
    private async Task WatchAsync()
    {
        // life enforces the 10-minute budget; unchanged restarts whenever the log size changes.
        Stopwatch life = Stopwatch.StartNew(), unchanged = Stopwatch.StartNew();
        // Starting at -1 makes the first poll always count as a change, even when the log is
        // absent and measured as 0.
        long lastSize = -1;
        try
        {
            while (!_stop.IsCancellationRequested && !_worker!.ExitSignaled)
            {
                FileInfo probeEvidence = new(Path.Combine(_session, "startup-native.log"));
                long size = probeEvidence.Exists ? probeEvidence.Length : 0;
                if (size != lastSize) { lastSize = size; unchanged.Restart(); }
                if (size > 2097152) { State = "probe_size_limit"; break; }
                // Example: if the log stays at 4096 bytes for about 30 polls of 500 ms, more than
                // 15 s pass without a change and the watch stops.
                if (unchanged.Elapsed > TimeSpan.FromSeconds(15)) { State = "probe_query_timed_out; target_preserved"; break; }
                if (life.Elapsed > TimeSpan.FromMinutes(10)) { State = "probe_observation_budget_exhausted"; break; }
                if (ProcessExitSignal.IsSet(_game)) { State = "target_exited"; break; }
                // A stop during the delay throws OperationCanceledException. A stop between polls
                // ends the loop without it, and State keeps its earlier value unless the helper
                // has exited.
                await Task.Delay(500, _stop.Token);
            }
            // A helper exit overrides any break state set above, such as target_exited.
            if (_worker!.ExitSignaled) State = "probe_exited:" + _worker.Process.ExitCode;
        }
        catch (OperationCanceledException) { State = "stopped:" + _stopReason; }
        catch (Exception ex) { State = "probe_monitor_error:" + ex.GetType().Name; }
        finally
        {
            try
            {
                // The helper is terminated only if it has not exited. A cleanup failure is
                // appended to State, and the status is still saved before both handles are
                // released.
                if (_worker is not null && !_worker.ExitSignaled) await _worker.TerminateAsync();
            }
            catch (Exception ex)
            {
                State = State + "; helper_cleanup:" + ex.GetType().Name;
            }
            finally { SaveStatus(); _worker?.Dispose(); _lease?.Dispose(); }
        }
    }
    /// <summary>
    /// The returned task completes only after WatchAsync's finally has saved the status.
    /// </summary>
    internal Task StopAsync(string reason) { lock (_gate) { if (_finished is not null) return _finished; _stopReason = reason; _stop.Cancel(); return _finished = _watch; } }
    internal object Export(string destination)
    {
        List<object> files = [];
        // Each file is handled independently, so a failure on one is recorded and the other is
        // still copied.
        foreach (string name in new[] { "startup-native.log", "startup-probe-status.json" })
        {
            try
            {
                string source = DiagnosticFiles.Child(_session, name);
                if (!File.Exists(source)) { files.Add(new { file = name, state = "not_present" }); continue; }
                using FileStream reader = new(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // 2097152 bytes (2 MiB), the same cap the watcher uses. A larger file is reported
                // as unavailable with IOException.
                if (reader.Length > 2097152) throw new IOException("evidence budget exceeded");
                using FileStream writer = File.Create(DiagnosticFiles.Child(destination, name));
                reader.CopyTo(writer); files.Add(new { file = name, state = "captured", bytes = writer.Length });
            }
            catch (Exception ex) { files.Add(new { file = name, state = "unavailable", error = ex.GetType().Name }); }
        }
        return new { state = State, files, bounded = true, targetTerminated = false };
    }
}

internal static class StartupCallEvidence
{
    internal static string Name(int pid, long ticks) => $"MoonStartupCalls_{pid}_{ticks}.log";
    internal static string Read(string root, int pid, long ticks)
    {
        try
        {
            // Journals live in the root's error subfolder under a name built from pid and ticks.
            string source = DiagnosticFiles.Child(Path.Combine(root, "error"), Name(pid, ticks));
            // An empty string means no journal. A read failure or a file over 262144 bytes returns
            // "EVIDENCE_UNAVAILABLE" followed by the exception type instead.
            if (!File.Exists(source)) return "";
            using FileStream file = new(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (file.Length > 262144) throw new IOException("startup call evidence too large");
            using StreamReader reader = new(file, System.Text.Encoding.UTF8);
            return reader.ReadToEnd();
        }
        catch (Exception ex) { return "EVIDENCE_UNAVAILABLE " + ex.GetType().Name; }
    }
    /// <summary>
    /// Matches "state=timeout" anywhere in the journal, not just in the last line.
    /// </summary>
    internal static string DirectFailure(string journal) => journal.Contains("state=timeout") ? "remote_call_timeout" : "unclassified";
    internal static string TimedOutModule(string journal)
    {
        // Only the last timeout line counts; with none the result is empty.
        string? line = journal.Split('\n').LastOrDefault(l => l.Contains("state=timeout")); if (line is null) return "";
        string module = Value(line, "module"), entry = Value(line, "callEntry");
        // For a native_initializer timeout, the latest stage_begin line with the same callEntry
        // supplies the module. Example: "state=timeout module=native_initializer callEntry=7"
        // after "state=stage_begin module=core callEntry=7" gives "core". Without such a line,
        // native_initializer is kept.
        if (module == "native_initializer" && entry.Length> 0)
        {
            string? parent = journal.Split('\n')
                .LastOrDefault(l => l.Contains("state=stage_begin") && Value(l, "callEntry") == entry);
            if (parent is not null) module = Value(parent, "module");
        }
        // Names longer than 160 characters are replaced by an empty string.
        return module.Length <= 160 ? module : "";
    }
    /// <summary>
    /// Takes the first token beginning with key followed by "=" and returns the rest of it, so
    /// values cannot contain spaces. A missing key gives "".
    /// </summary>
    internal static string Value(string text, string key) => text.Split(' ').FirstOrDefault(p => p.StartsWith(key + "="))?[(key.Length + 1)..] ?? "";
}

internal sealed record EarlyStartupCrash(uint ExitCode, TimeSpan ProcessAge, bool CriticalBridgeVerified, bool CleanupConfirmed, bool Cancelled)
{
    /// <summary>
    /// All five conditions must hold. Example: the same exit code at 16 s, or with zero age, gives
    /// false.
    /// </summary>
    internal bool CanRetry => ExitCode == 0xC0000374 && ProcessAge > TimeSpan.Zero && ProcessAge <= TimeSpan.FromSeconds(15)
        && !CriticalBridgeVerified && CleanupConfirmed && !Cancelled;
}

internal static class StartupRecovery
{
    internal const string RetriedNotice = "자동으로 한 번 다시 시작했지만 게임 시작을 완료하지 못했습니다.\n";
    internal static Task<GameLaunchResult> RunAsync(Func<int, Task<GameLaunchResult>> launch, Action<string> status, Action<string> log,
        CancellationToken cancellation, TimeSpan? retryDelay = null)
        => RunAsync((retry, _) => launch(retry), status, log, cancellation, retryDelay);
    internal static async Task<GameLaunchResult> RunAsync(
        Func<int, GameLaunchResult?, Task<GameLaunchResult>> launch,
        Action<string> status, Action<string> log,
        CancellationToken cancellation, TimeSpan? retryDelay = null)
    {
        // Attempt 0 gets no earlier result; attempt 1 receives this first result.
        GameLaunchResult first = await launch(0, null);
        if (first.Success || cancellation.IsCancellationRequested) return first;
        CriticalBridgeFailure? blocked = first.CriticalBridge;
        // When both the crash and the bridge failure allow a retry, the crash wording is used for
        // the log and status.
        bool startupCrash = first.EarlyCrash?.CanRetry == true;
        if (!startupCrash &&
            blocked?.CanRetry != true)
        {
            // The skip is logged only when a bridge failure exists; other failures return
            // silently.
            if (blocked is not null)
                log($"STARTUP_RECOVERY_SKIPPED critical_bridge kind={blocked.Kind} " +
                    $"retryable={blocked.Retryable} cleanup_confirmed={blocked.CleanupConfirmed} " +
                    $"security_blocked={blocked.SecurityBlocked} cancelled={blocked.Cancelled}");
            return first;
        }
        log(startupCrash
            ? "STARTUP_RECOVERY_SCHEDULED natural_exit=0xC0000374 cleanup_confirmed=true retry=1/1"
            : $"STARTUP_RECOVERY_SCHEDULED critical_bridge kind={blocked!.Kind} cleanup_confirmed=true retry=1/1 first_attempt={first.AttemptId ?? "none"}");
        status(startupCrash
            ? "게임 초기화 오류를 복구하고 있습니다 · 한 번 다시 시작합니다"
            : "필수 모듈 적용을 확인하지 못해 게임을 한 번 다시 시작합니다");
        // Defaults to 750 ms. Cancellation during the wait returns the first result without a
        // second launch.
        try { await Task.Delay(retryDelay ?? TimeSpan.FromMilliseconds(750), cancellation);}
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return first;}
        GameLaunchResult r = await launch(1, first);
        log($"STARTUP_RECOVERY_FINISHED success={r.Success} retry=1/1");
        // Only a failed bridge retry gets RetriedNotice prefixed to its message; a crash retry's
        // result is returned unchanged.
        return !startupCrash && !r.Success ? r with { Message = RetriedNotice + r.Message } : r;
    }
    internal static string Describe(GameLaunchResult? first)
    {
        // A bridge failure takes precedence over an early crash. Example: ExitCode 0xC0000374 with
        // no bridge failure gives "natural_exit:0xC0000374".
        string kind = first?.CriticalBridge is { } b ? "critical_bridge:" + b.Kind
            : first?.EarlyCrash is { } e ? $"natural_exit:0x{e.ExitCode:X8}" : "unknown";
        return "retry=1/1 first=" + kind + " firstAttempt=" + (first?.AttemptId ?? "none");
    }
}

public sealed record UiScalePatchResult(bool Applied, int MatchCount, string Message);
