/*
 * Watches one launched game client process for its whole run and turns detected trouble into
 * evidence folders and verified ZIP archives under an "error" folder next to the client. The
 * constructor creates a per-launch session folder, writes session.json and starts MonitorAsync.
 * Once a second, MonitorAsync samples TCP rows for the configured server, socket hints and window
 * responsiveness, and lifecycle callbacks from the crash guard set flags that decide whether an
 * exit or disconnect counts as an incident. Incidents run as background tasks, at most three in
 * flight, and a one-slot semaphore serializes them; each one writes JSON evidence, queues
 * automatic reports, zips the folder after checksum checks and keeps only the two newest archives.
 * A shared lock guards the event ring buffers, the capture task list and the TCP statistics flags,
 * and FinishAsync stops everything in a fixed order and may delete a session that produced no
 * incident folder.
 */
using System.Text;
using System.Text.Json;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace MibeRen.Services;

/// <summary>
/// One instance serves one launched process. The constructor starts monitoring at once, so callers
/// must later await FinishAsync to stop the monitor and drain pending captures.
/// </summary>
public sealed class LauncherDiagnostics
{
    private readonly System.Diagnostics.Process _game;
    /// <summary>
    /// Process start time in UTC ticks. The monitor compares it on every sample and throws if it
    /// changes, so a reused PID is never mistaken for the same client.
    /// </summary>
    private readonly long _start;
    /// <summary>
    /// Full path of the "error" folder under the client root. Session folders, ZIPs and the
    /// readiness file all live here.
    /// </summary>
    private readonly string _root;
    private readonly string _session;
    private readonly string _server;
    private readonly int _port;
    private int _probeCount;
    /// <summary>
    /// Ring buffer of at most 180 event objects, guarded by _sync. With one sample a second it
    /// holds at most about three minutes of samples, fewer when other events are mixed in.
    /// </summary>
    private readonly Queue<object> _recent = new();
    /// <summary>
    /// Separate 180-entry buffer for window checks, so frequent window samples never push TCP
    /// samples out of _recent. It is saved as window-history.json per incident.
    /// </summary>
    private readonly Queue<object> _windowRecent = new();
    private readonly Task _monitor;
    /// <summary>
    /// Capture tasks started by QueueIncident. Completed tasks are pruned on each queue call, and
    /// FinishCoreAsync awaits a snapshot of the list.
    /// </summary>
    private readonly List<Task> _backgroundCaptures = [];
    private readonly CancellationTokenSource _stop = new();
    private readonly ConnectionObservation _state = new();
    private readonly TransmitIdleObservation _transmitIdle = new();
    /// <summary>
    /// One-permit gate, so only one SaveIncidentCoreAsync runs at a time. Captures share the
    /// session folder, the probe counters, LatestZip and Status.
    /// </summary>
    private readonly SemaphoreSlim _captureGate = new(1, 1);
    private readonly object _sync = new();
    /// <summary>
    /// Together with _probeCount, this limits IncidentProbe to eight runs per session, at least 30
    /// seconds apart. MinValue lets the first probe pass.
    /// </summary>
    private DateTimeOffset _lastProbe = DateTimeOffset.MinValue;
    /// <summary>
    /// Set from any thread by MarkIntentionalStop. While it is non-null, incident saves, window
    /// checks and status updates are skipped, and it becomes the exit reason.
    /// </summary>
    private volatile string? _intent;
    private int _incidents;
    /// <summary>
    /// A 0/1 flag flipped with Interlocked.Exchange, so a launch failure is captured only once even
    /// when reported concurrently.
    /// </summary>
    private int _launchFailureRecorded;
    public string Status { get; private set; } = "자동 진단 대기 중";
    public string? LatestZip { get; private set; }
    private OwnedCrashGuard? _guard;
    public string? FaultZip { get; private set; }
    public Task Completion => _monitor;
    public string ExceptionCaptureState => _faultRecorder.State;
    internal bool NativeDumpPending => _early?.DumpPending ?? false;
    private readonly ClientFaultRecorder _faultRecorder;
    private readonly EarlyCrashCapture? _early;
    private readonly StartupEvidence _startupEvidence;
    private readonly string _clientVersion;
    private volatile bool _criticalBridgeVerified;
    private readonly CubicDiagnostics _cubicDiagnostics;
    private readonly string? _startupRecovery;
    private Task? _cubicCapture;
    /// <summary>
    /// Memoizes FinishCoreAsync, so repeated FinishAsync calls share one shutdown.
    /// </summary>
    private Task? _finish;
    /// <summary>
    /// True after a native_quit that followed a connection or a ready quit probe. It suppresses
    /// incidents for the following disconnect or zero exit, and MonitorAsync clears it 30000 ms
    /// after _quitRequestedAt.
    /// </summary>
    private bool _normalQuit;
    /// <summary>
    /// Allows at most one connection-driven incident per connection generation. MonitorAsync resets
    /// it when _state.Generation changes.
    /// </summary>
    private bool _generationIncident;
    private bool _wasConnected;
    private bool _quitProbeReady;
    private long _quitRequestedAt;
    /// <summary>
    /// Counts consecutive unresponsive window checks. Fifteen in a row trigger one hang incident,
    /// and any responsive check resets the count.
    /// </summary>
    private int _hungSamples;
    private bool _windowWasResponsive;
    private bool _hangCaptured;
    private bool _tcpStatisticsObserved;
    /// <summary>
    /// Distinct nonzero StatisticsStatus codes seen on rows with State 5. Each incident summary
    /// gets them sorted.
    /// </summary>
    private readonly HashSet<uint> _tcpStatisticsErrors = [];
    /// <summary>
    /// Capture queued by a native_error_quit callback. It is awaited before an exit is classified
    /// and again during finish, so the exit path never overlaps it.
    /// </summary>
    private Task? _pendingLifecycleCapture;
    /// <summary>
    /// Order matters: the session folder must exist before ClientFaultRecorder, session.json and
    /// StartupEvidence use it, and the monitor task starts last so it sees every field assigned.
    /// </summary>
    public LauncherDiagnostics(System.Diagnostics.Process game, string root, string architecture,
        string server, int port = 7777, EarlyCrashCapture? early = null, string clientVersion = "",
        string? startupRecovery = null)
    {
        _game = game;
        _start = game.StartTime.ToUniversalTime().Ticks;
        _early = early;
        _clientVersion = clientVersion;
        _root = Path.Combine(Path.GetFullPath(root), "error");
        _server = server; _port = port; _startupRecovery = startupRecovery;
        _cubicDiagnostics = new(root) { StartupRecovery = startupRecovery };
        Directory.CreateDirectory(_root);
        // A reparse point (link or junction) in place of the error folder is rejected, so evidence
        // cannot be redirected to another location.
        if ((File.GetAttributes(_root) & FileAttributes.ReparsePoint) != 0) throw new IOException("error 폴더는 실제 클라이언트 폴더 안에 있어야 합니다.");
        // The name holds a local timestamp, the PID and a 32-hex-digit GUID, so two launches in
        // the same second never collide. CleanupNormalSession checks the "MibeRenSession_" prefix
        // before deleting.
        _session = Path.Combine(_root, $"MibeRenSession_{DateTime.Now:yyyyMMdd_HHmmss}_{game.Id}_{Guid.NewGuid():N}");
        Directory.CreateDirectory(_session);
        _faultRecorder = new ClientFaultRecorder(game, _session, architecture);
        // session.json must exist before any capture, because SaveIncidentCoreAsync copies it into
        // every incident folder. The fixed false flags state what this launcher does not collect.
        WriteJson(Path.Combine(_session, "session.json"), new { at = DateTimeOffset.Now, pid = game.Id, processStartUtcTicks = _start, architecture,
            server, launcher = typeof(LauncherDiagnostics).Assembly.GetName().Version?.ToString(), adminElevated = false,
            startupObserved = true, nativeDumpPending = early != null, nativeExceptionRecorder = false,
            goodbyePollingStartReason = "socket_metadata_after_owned_next_launch",
            packetBytesObservesSeconds = 180, initialSocketMetadata = NetworkEvidence.Snapshot(),
            capturePid = false, pssCaptured = false, windowTraceCaptured = false,
            notes = "Native exception journal starts after the supported client loader is ready. First-chance context survives process exit; coverage/readiness are recorded separately. Live PSS snapshots are disabled to avoid diagnostic clone-process residue." });
        _startupEvidence = new(game, _session);
        _monitor = Task.Run(MonitorAsync);
    }
    /// <summary>
    /// Only the reason is stored. From then on, the exit is logged with it and no incident is
    /// saved.
    /// </summary>
    public void MarkIntentionalStop(string reason) => _intent = reason;
    /// <summary>
    /// The flag is set before stopping startup evidence, so the next connected sample can start the
    /// _cubicDiagnostics capture. Incident facts and summaries also report it.
    /// </summary>
    public async Task MarkCriticalBridgeVerifiedAsync()
    {
        _criticalBridgeVerified = true;
        await _startupEvidence.StopAsync("critical_bridge_verified");
    }
    /// <summary>
    /// Call after construction. The fault recorder starts first so its Ready/State land in recent
    /// history, then the guard is created with OnLifecycle. WaitAsync throws TimeoutException if
    /// the guard is not ready within 10 seconds.
    /// </summary>
    public async Task StartCrashGuardAsync()
    {
        await _faultRecorder.StartAsync();
        Remember(new { at = DateTimeOffset.Now, kind = "exception_recorder", _faultRecorder.Ready, _faultRecorder.State });
        _guard = new OwnedCrashGuard(_game, OnLifecycle, true);
        await _guard.Ready.WaitAsync(TimeSpan.FromSeconds(10));
    }
    private void OnLifecycle(string kind)
    {
        Remember(new { at = DateTimeOffset.Now, kind });
        // Once the quit probe is ready, a native_quit counts as normal even if the client never
        // connected.
        if (kind == "quit_probe_ready") { _quitProbeReady = true; return; }
        // An error quit cancels any normal-quit classification and queues at most one incident per
        // generation. The alive flag reflects HasExited at this moment.
        if (kind == "native_error_quit")
        {
            _normalQuit = false;
            if (!_generationIncident) { _generationIncident = true; _pendingLifecycleCapture = QueueIncident("native_reconnect_auto_quit", !_game.HasExited); }
            return;
        }
        if (kind != "native_quit") return;
        try
        {
            // If an incident was already raised in this generation, the quit stays abnormal.
            if (!_generationIncident)
            {
                // The timestamp starts the 30-second window after which MonitorAsync stops
                // treating the connection loss as a normal quit.
                if (_wasConnected || _quitProbeReady)
                { _normalQuit = true; _quitRequestedAt = Environment.TickCount64; }
            }
        }
        catch (Exception ex) { Remember(new { @event = "quit_classification_error", kind = ex.Message }); }
    }
    /// <summary>
    /// Detection time and the recent history are taken before the lock, so evidence reflects the
    /// moment of detection rather than when the capture later gets the gate. Beyond three in-flight
    /// captures, the incident is only logged as incident_queue_limited and a completed task is
    /// returned.
    /// </summary>
    private Task QueueIncident(string reason, bool alive)
    {
        var detectedAt = DateTimeOffset.UtcNow;
        object[] recent = Recent();
        lock (_sync)
        {
            _backgroundCaptures.RemoveAll(t => t.IsCompleted);
            if (_backgroundCaptures.Count >= 3)
            {
                Remember(new { at = detectedAt, @event = "incident_queue_limited", reason });
                return Task.CompletedTask;
            }
            var capture = Task.Run(() => SaveIncidentAsync(reason, alive, detectedAt, recent));
            _backgroundCaptures.Add(capture);
            return capture;
        }
    }
    public Task FinishAsync()
    {
        // Idempotent: every caller awaits the same shutdown task.
        lock (_sync) return _finish ??= FinishCoreAsync();
    }
    /// <summary>
    /// The guard is disposed before cancelling, so no lifecycle callback races the shutdown.
    /// Cancelling _stop ends the monitor's timer wait and the cubic capture token. Both 45-second
    /// waits throw TimeoutException on expiry, and then the cleanup below is not reached.
    /// </summary>
    private async Task FinishCoreAsync()
    {
        await _startupEvidence.StopAsync("diagnostic_session_finished");
        if (_guard is not null) await _guard.DisposeAsync();
        _stop.Cancel();
        if (_cubicCapture is not null) await _cubicCapture;
        await _monitor.WaitAsync(TimeSpan.FromSeconds(45));
        if (_pendingLifecycleCapture is not null) await _pendingLifecycleCapture;
        Task[] captures;
        lock (_sync) captures = [.. _backgroundCaptures];
        await Task.WhenAll(captures).WaitAsync(TimeSpan.FromSeconds(45));
        // Cleanup runs when no launch failure was recorded, or when the latest archive carries the
        // MibeRenDiag_ prefix produced by SaveIncidentCoreAsync. Even then, any remaining
        // incident_* folder (left after a failed ZIP) keeps the session.
        if (_launchFailureRecorded == 0 ||
            (LatestZip is not null && Path.GetFileName(LatestZip).StartsWith("MibeRenDiag_")))
        {
            if (!Directory.EnumerateDirectories(_session, "incident_*").Any()) CleanupNormalSession();
        }
    }
    private async Task MonitorAsync()
    {
        // Telemetry is filtered to this PID and the single server/port pair. The using statements
        // dispose it and the timer when the loop ends.
        using var tcp = new GameTcpTelemetry(_game.Id, [_server], _port);
        var socketObserver = new SocketConnectionObserver(_session, _game.Id, _server, _port);
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        DateTimeOffset lastFlush = DateTimeOffset.MinValue;
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                // Drained at the start of each iteration, before the exit check reads the quit and
                // incident flags.
                _guard?.Drain();
                // Refresh is required, or HasExited, memory counters and the main window handle
                // would return cached values.
                _game.Refresh();
                if (_game.HasExited)
                {
                    // A capture queued by an error quit finishes before the exit is classified.
                    if (_pendingLifecycleCapture is not null) await _pendingLifecycleCapture;
                    var reason = _intent ?? (_game.ExitCode == 0 ? "client_exit_zero_unclassified" : "client_exit_nonzero");
                    Remember(new { at = DateTimeOffset.Now, reason, code = _game.ExitCode });
                    // The exit is not an incident after an intentional stop, or on exit code 0
                    // when this generation already had an incident, the quit was normal, or no
                    // connection was ever seen. For example, exit 0 while connected with no quit
                    // signal saves "client_exit_zero_unclassified", and any nonzero exit saves
                    // "client_exit_nonzero". The save is awaited inline with alive=false, and the
                    // finally block still runs after return.
                    if (_intent is not null || (_game.ExitCode == 0 && (_generationIncident || _normalQuit || !_wasConnected))) break;
                    await SaveIncidentAsync(reason, false); return;
                }
                if (_game.StartTime.ToUniversalTime().Ticks != _start) throw new IOException("Client identity changed");
                _faultRecorder.RefreshModules(false);
                try
                {
                    var rows = tcp.Read();
                    var socketHint = socketObserver.Read(DateTime.UtcNow);
                    var previousGeneration = _state.Generation;
                    // Observe returns an incident reason when it detects a connection change worth
                    // capturing, or null otherwise. The intent flag is passed in so an intentional
                    // stop can be taken into account.
                    string? incident = _state.Observe(rows, socketHint, _intent is not null);
                    bool connected = _state.Connected;
                    // Rows with State 5 feed the session-wide statistics flags under the lock,
                    // because SaveIncidentCoreAsync reads them from capture threads.
                    lock (_sync) foreach (var row in rows.Where(r => r.State == 5))
                    {
                        if (row.Data is not null) _tcpStatisticsObserved = true;
                        if (row.StatisticsStatus != 0) _tcpStatisticsErrors.Add(row.StatisticsStatus);
                    }
                    // A new generation is a new connection, so the per-generation flags reset and
                    // a later failure can be captured again.
                    if (_state.Generation != previousGeneration)
                    { _normalQuit = false; _generationIncident = false; _hangCaptured = false; }
                    Remember(new { at = DateTimeOffset.Now, @event = "sample", tcp = rows, socket = socketHint, _state.SuppressedConflicts, privateBytes = _game.PrivateMemorySize64, cpuMs = _game.TotalProcessorTime.TotalMilliseconds });
                    _wasConnected = connected;
                    // Starts the cubic capture only once per session, and only after the client is
                    // connected and the critical bridge is verified.
                    if (connected && _criticalBridgeVerified && _intent is null && _cubicCapture is null)
                        _cubicCapture = Task.Run(() => _cubicDiagnostics.CaptureAsync(_game, _start, _clientVersion, _stop.Token));
                    // Example: quit requested at tick T while still connected; at T+31 seconds the
                    // flag is cleared, so a later disconnect is captured.
                    if (_normalQuit && Environment.TickCount64 - _quitRequestedAt > 30000) _normalQuit = false;
                    // Queued without awaiting, so sampling continues while the capture runs.
                    if (incident is not null && !_normalQuit && !_generationIncident) { _generationIncident = true; QueueIncident(incident, true); }
                    // Not gated by _generationIncident, so it can add a second incident in the
                    // same generation. The three-capture cap still applies.
                    if (_intent is null && !_normalQuit && _transmitIdle.Observe(socketHint))
                        QueueIncident("client_send_idle_receiving_120s", true);
                    // Connected with a State-5 row lacking Data selects the missing-statistics
                    // text. Otherwise, connected picks text by _faultRecorder.Ready, and
                    // disconnected shows the waiting text.
                    if (_intent is null)
                        Status = connected ? rows.Any(r => r.State == 5 && r.Data is null) ? "자동 진단 일부 수집 실패 · TCP 상세 통계 없음" : _faultRecorder.Ready ? "자동 진단 중 · 충돌 위치 기록 준비됨" : "진단 일부 수집 · 충돌 위치 기록 미준비" : "자동 진단 대기 · 재접속 시 감지 재개";
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { Remember(new { at = DateTimeOffset.Now, @event = "sample_error", error = ex.Message }); Status = "자동 진단 일부 조회 실패 · 오류 기록 중"; }
                // The window check has its own try, so a failing Win32 call neither stops sampling
                // nor skips the flush below.
                try { await CheckWindowAsync(); }
                catch (Exception windowError) { Remember(new { at = DateTimeOffset.UtcNow, @event = "window_sample_error", error = windowError.GetType().Name }); }
                // recent.json is rewritten at most once per 15 seconds. Incidents flush it
                // themselves.
                if (DateTimeOffset.Now - lastFlush > TimeSpan.FromSeconds(15)) { FlushRecent(); lastFlush = DateTimeOffset.Now; }
                // Cancelling _stop makes this wait throw OperationCanceledException, which the
                // outer catch swallows as a normal stop.
                if (!await timer.WaitForNextTickAsync(_stop.Token)) break;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Remember(new { at = DateTimeOffset.Now, @event = "monitor_error", error = ex.ToString() }); }
        finally
        {
            // finished.json records the incident count and latest ZIP. All errors are swallowed so
            // shutdown always completes.
            try { Remember(new { at = DateTimeOffset.Now, @event = "monitor_finished", intent = _intent }); FlushRecent(); WriteJson(Path.Combine(_session, "finished.json"), new { at = DateTimeOffset.Now, reason = _intent ?? "client_ended_or_monitor_error", incidents = _incidents, latestZip = LatestZip }); } catch { }
        }
    }
    private void Remember(object value)
    {
        lock (_sync) { _recent.Enqueue(value); while (_recent.Count > 180) _recent.Dequeue(); }
    }
    private object[] Recent() { lock (_sync) return _recent.ToArray(); }
    /// <summary>
    /// The write happens under the lock, so Remember cannot change the buffer mid-serialization.
    /// </summary>
    private void FlushRecent() { lock (_sync) WriteJson(Path.Combine(_session, "recent.json"), _recent.ToArray()); }
    /// <summary>
    /// Finds the game window and measures whether it answers a message within 250 ms. A hang is
    /// declared only after the window had answered at least once before.
    /// </summary>
    private async Task CheckWindowAsync()
    {
        if (_intent is not null) return;
        nint window = _game.MainWindowHandle;
        // With no main window handle, every visible top-level window owned by this PID is checked,
        // and the largest by area wins. Example: an 800x600 window (480000) beats a 300x200 one
        // (60000). The long cast keeps area arithmetic from overflowing int.
        if (window == nint.Zero)
        {
            long largest = 0;
            EnumWindows((candidate, _) =>
            {
                GetWindowThreadProcessId(candidate, out uint pid);
                if (pid == (uint)_game.Id && IsWindowVisible(candidate) && GetWindowRect(candidate, out var rect))
                {
                    long area = (long)(rect.Right - rect.Left) * (rect.Bottom - rect.Top);
                    if (area > largest) { window = candidate; largest = area; }
                }
                return true;
            }, nint.Zero);
        }
        if (window == nint.Zero) { RememberWindow(new { at = DateTimeOffset.UtcNow, available = false, reason = "no_visible_game_window" }); return; }
        var sw = System.Diagnostics.Stopwatch.StartNew();
        uint threadId = GetWindowThreadProcessId(window, out _);
        // A zero return means the message was not processed within 250 ms or the call failed, and
        // both count as unresponsive.
        bool responsive = SendMessageTimeout(window, 0, 0, 0, 0x0002, 250, out _) != nint.Zero;
        RememberWindow(new { at = DateTimeOffset.UtcNow, available = true, responsive, threadId, hwnd = window.ToInt64(), visible = IsWindowVisible(window), minimized = IsIconic(window), foreground = GetForegroundWindow() == window, elapsedMs = sw.ElapsedMilliseconds });
        if (responsive) { _windowWasResponsive = true; _hungSamples = 0; _hangCaptured = false; return; }
        // Example: after a responsive check, fifteen consecutive failures (about 15 seconds at one
        // check a second) queue one hang incident. Later failures do nothing until a responsive
        // check clears _hangCaptured.
        if (!_windowWasResponsive || ++_hungSamples < 15 || _hangCaptured) return;
        // Marking the generation as having an incident keeps a following disconnect from being
        // captured separately.
        _hangCaptured = true; _generationIncident = true; QueueIncident("window_unresponsive_15_samples", true);
        await Task.CompletedTask;
    }
    private void RememberWindow(object value)
    {
        lock (_sync) { _windowRecent.Enqueue(value); while (_windowRecent.Count > 180) _windowRecent.Dequeue(); }
    }
    /// <summary>
    /// Deletes the session only after the client exits, and only when the folder is a
    /// MibeRenSession_ folder directly inside _root.
    /// </summary>
    private void CleanupNormalSession()
    {
        if (!_game.HasExited) return;
        string root = Path.GetFullPath(_session);
        if (Path.GetDirectoryName(root) != _root || !Path.GetFileName(root).StartsWith("MibeRenSession_"))
            return;
        var residual = new List<string>();
        foreach (string file in Directory.EnumerateFiles(root))
        {
            try { File.Delete(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { residual.Add(Path.GetFileName(file)); }
        }
        // If any top-level file cannot be deleted, the folder is kept with cleanup-pending.json
        // naming the leftovers.
        if (residual.Count > 0)
        {
            try { WriteJson(Path.Combine(root, "cleanup-pending.json"), new { at = DateTimeOffset.Now, residual }); }
            catch { }
            return;
        }
        string checkpoint = Path.Combine(root, "checkpoint");
        if (Directory.Exists(checkpoint))
        {
            foreach (string part in Directory.EnumerateFiles(checkpoint)) File.Delete(part);
            Directory.Delete(checkpoint, false);
        }
        // Non-recursive delete: it throws if any other subfolder or file remains.
        Directory.Delete(root, false);
    }
    /// <summary>
    /// Captured at most once per session and awaited inline. Marking the generation as having an
    /// incident stops the monitor from capturing the same failure again.
    /// </summary>
    public async Task RecordLaunchFailureAsync(string error)
    {
        Remember(new { at = DateTimeOffset.Now, @event = "launch_failed", error });
        if (_intent is null && Interlocked.Exchange(ref _launchFailureRecorded, 1) == 0)
        { _generationIncident = true; await SaveIncidentAsync("launch_failed", !_game.HasExited); }
    }
    /// <summary>
    /// Not deduplicated: every call saves a new incident.
    /// </summary>
    internal async Task RecordResidualCleanupAsync(string reason)
    {
        Remember(new { at = DateTimeOffset.Now, reason, residual = true, intentional = false });
        await SaveIncidentAsync(reason, !_game.HasExited);
    }
    /// <summary>
    /// Returns early after an intentional stop. If the detailed capture throws, a StartupAttempt
    /// rooted at the client folder records a basic failure, and LatestZip and Status switch to its
    /// result.
    /// </summary>
    private async Task SaveIncidentAsync(string reason, bool alive,
        DateTimeOffset? detected = null, object[]? recent = null)
    {
        if (_intent is not null) return;
        var detectedAt = detected ?? DateTimeOffset.UtcNow;
        recent ??= Recent();
        await _captureGate.WaitAsync();
        try { await SaveIncidentCoreAsync(reason, alive, detectedAt, recent); }
        catch (Exception ex)
        {
            Remember(new { at = DateTimeOffset.Now, @event = "incident_capture_failed", reason, error = ex.ToString() });
            var fallback = new StartupAttempt(Path.GetDirectoryName(_root)!);
            fallback.Stage("incident_capture_failed", _game, reason);
            string? zip = fallback.Fail(ex.ToString(), _game);
            LatestZip = fallback.LatestZip;
            Status = zip is null ? "진단 저장 실패 · " + fallback.SaveError : "기본 오류 기록 저장 완료 · 상세 수집 일부 실패";
        }
        finally { _captureGate.Release(); }
    }
    /// <summary>
    /// Builds one incident folder, queues automatic reports, then zips and verifies the folder.
    /// </summary>
    private async Task SaveIncidentCoreAsync(string reason, bool alive,
        DateTimeOffset detectedAt, object[] recent)
    {
        // The id is taken first, so failed captures still consume numbers. Example: id 7 gives a
        // folder named incident_007_<HHmmss>.
        int id = Interlocked.Increment(ref _incidents);
        // Once the target is gone or its exit is signalled, startup evidence is stopped so its
        // export below is final.
        if (!alive || ProcessExitSignal.IsSet(_game)) await _startupEvidence.StopAsync("target_ended");
        string folder = Path.Combine(_session, $"incident_{id:D3}_{DateTime.Now:HHmmss}");
        var appRoot = Directory.GetParent(_root)!.FullName;
        string startupCalls = StartupCallEvidence.Read(appRoot, _game.Id, _start);
        string directFailure = StartupCallEvidence.DirectFailure(startupCalls);
        int? code = _game.HasExited ? _game.ExitCode : null;
        // The store may be null, so every use below is null-conditional or checked.
        CrashReportStore? store = CrashReportStore.TryCreate(Path.GetDirectoryName(_root)!);
        var facts = new List<string>
        {
            "incident=" + reason, "exitCode=" + code, "rootCauseConfirmed=false",
            "evidenceStage=initial", "directFailure=" + directFailure,
            "criticalBridgeVerified=" + _criticalBridgeVerified
        };
        if (_startupRecovery is not null) facts.Add("startupRecovery=" + _startupRecovery);
        // The initial report is queued before the slow collection steps, so a report exists even
        // if later steps throw.
        var initial = new AutomaticCrashReport(Guid.NewGuid().ToString("N"), detectedAt.ToString("O"),
            ClassifyIncident(reason, alive, code, directFailure), "",
            StartupCallEvidence.TimedOutModule(startupCalls), "",
            _clientVersion, typeof(LauncherDiagnostics).Assembly.GetName().Version?.ToString() ?? "", facts.ToArray(), null);
        try { store?.Enqueue(initial); }
        catch (Exception ex) { Remember(new { @event = "automatic_report_queue_failed", kind = ex.GetType().Name }); }
        Status = "접속 상태 변화 감지 · error 폴더에 진단 저장 중";
        FlushRecent();
        Directory.CreateDirectory(folder);
        WriteJson(Path.Combine(folder, "recent.json"), recent);
        lock (_sync) WriteJson(Path.Combine(folder, "window-history.json"), _windowRecent.ToArray());
        Task<object>? startedProbe = null;
        // Rate limit on detection times. Example: incidents detected at 0, 20 and 40 seconds get
        // probes at 0 and 40; the one at 20 gets a rate_limited incident-probe.json.
        if (_probeCount < 8 && detectedAt - _lastProbe >= TimeSpan.FromSeconds(30))
        {
            _probeCount++; _lastProbe = detectedAt;
            // The probe runs concurrently with the remaining collection and is awaited just before
            // summary.json is written.
            startedProbe = IncidentProbe.CollectAsync(_game, _start, folder, detectedAt);
        }
        else DiagnosticFiles.AtomicJson(folder, "incident-probe.json", new { at = detectedAt, @event = "rate_limited", endpointAttempted = false });
        File.Copy(Path.Combine(_session, "session.json"), Path.Combine(folder, "session.json"), true);
        if (startupCalls.Length > 0) File.WriteAllText(Path.Combine(folder, "startup-calls.log"), startupCalls);
        object startupEvidence = _startupEvidence.Export(folder);
        File.WriteAllText(Path.Combine(folder, "automatic-report.json"), JsonSerializer.Serialize(initial, DiagnosticFiles.Json));
        int? exitCode = _game.HasExited ? _game.ExitCode : null;
        bool tcpStatisticsObserved; uint[] tcpStatisticsErrors;
        // Both values are copied under the lock, giving a consistent snapshot while the monitor
        // keeps sampling.
        lock (_sync) { tcpStatisticsObserved = _tcpStatisticsObserved; tcpStatisticsErrors = [.. _tcpStatisticsErrors.OrderBy(x => x)]; }
        object socketHistory = SocketHistory.Export(_session, folder, _game.Id);
        // Kept as a mutable dictionary so later steps can add the dump, log, event and probe
        // results.
        var summary = new Dictionary<string, object?>
        {
            ["at"] = detectedAt, ["captureStartedAt"] = DateTimeOffset.UtcNow,
            ["reason"] = reason, ["pid"] = _game.Id, ["processStartUtcTicks"] = _start,
            ["connectionGeneration"] = _state.Generation, ["rootCauseConfirmed"] = false,
            ["normality"] = _intent ?? "unknown",
            ["capture"] = "Pre-start configured Windows native fault dump + bounded native journal + TCP/window/lifecycle + Windows error events; no live PSS snapshot in any automatic diagnostic path",
            ["exitCode"] = exitCode, ["startupEvidence"] = startupEvidence,
            ["directFailure"] = directFailure,
            ["terminationClassification"] = directFailure == "remote_call_timeout" &&
                !_criticalBridgeVerified ? "startup_guard_path; confirm FAIL_CLOSED in same-PID bridge log" : "unclassified",
            ["exceptionEvidence"] = _faultRecorder.Export(folder, exitCode),
            ["objectPacketEvidence"] = ClientObjectEvidence.Export(_session, folder, _game.Id),
            ["nativeQuitProbeReady"] = _quitProbeReady,
            ["criticalBridgeVerified"] = _criticalBridgeVerified,
            ["livePssSnapshots"] = false, ["packetHistoryAvailable"] = false,
            ["socketHistory"] = socketHistory, ["decodedPacketHistorySource"] = "server packet trace on next server startup",
            ["tcpStatisticsObservedDuringSession"] = tcpStatisticsObserved, ["tcpStatisticsErrors"] = tcpStatisticsErrors,
            ["evidenceLimitation"] = "State dumps and sampled TCP status are not a packet timeline. Missing statistics are unknown, not zero traffic.",
            ["dumpValid"] = false
        };
        OriginalDump? faultDump = null;
        // A fault-time dump is collected only when early capture is ready and the process is dead,
        // exited with a negative code, or has a dump pending. A null exit code makes the
        // comparison false.
        if (_early is { Status: "ready" } && (!alive || exitCode < 0 || _early.DumpPending))
        { faultDump = await _early.CollectAsync(folder); summary["faultTimeDump"] = faultDump is not null; }
        else if (_early is not null)
        {
            string readiness = Path.Combine(_root, "MoonEarlyCrashCapture.json");
            if (File.Exists(readiness)) File.Copy(readiness, Path.Combine(folder, "early-crash-readiness.json"), true);
            summary["faultTimeDump"] = false; summary["faultDumpStatus"] = "No native fault reported for this owned launch termination";
        }
        summary["dumpSkipped"] = "fault_time_original_reference_only_no_live_snapshot";
        summary["logCoverage"] = CopyLogTails(folder);
        WriteJson(Path.Combine(folder, "network-adapters.json"), NetworkEvidence.Snapshot());
        summary["windowsErrorEvents"] = await ClientWindowsErrorEvidence.CollectAsync(_game, folder);
        summary["incidentEvidence"] = IncidentEvidence.Write(folder, _game.Id, _start);
        summary["reportId"] = initial.ReportId;
        if (startedProbe is not null) summary["incidentProbe"] = await startedProbe;
        else summary["incidentProbe"] = new { status = "rate_limited", endpointAttempted = false };
        WriteJson(Path.Combine(folder, "summary.json"), summary);
        WriteJson(Path.Combine(folder, "coverage.json"), new { schemaVersion = 5, initial.ReportId, incidentProbe = summary["incidentProbe"], windowHistory = "window-history.json", startupEvidence, directFailure,
            goodbyeEvidence = socketHistory, packetDirectionEvidence = summary["objectPacketEvidence"], exceptionPath = _faultRecorder.Ready,
            exceptionStatus = _faultRecorder.State, nativeQuitProbe = _quitProbeReady,
            tcpStatisticsObservedDuringSession = tcpStatisticsObserved, tcpStatisticsErrors,
            nativeFaultDump = faultDump is not null,
            artifacts = summary["logCoverage"],
            primarySnapshotSources = new[] { "session.json", "recent.json", "summary.json", "windows-error-events.json", "exception-evidence.json", "socket-history.json", "incident-evidence.json", "window-history.json", "incident-probe.json" }, liveMemoryCaptured = false, liveProcessStackWalked = false });
        // Report queueing failures are only logged, so zipping still happens.
        try
        {
            string? exceptionCode = ""; string? module = "";
            string? offset = "";
            if (faultDump is not null)
            {
                // Reads the fault fields from native-fault.json, which the dump collection wrote
                // into this folder.
                using var doc = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(folder, "native-fault.json")));
                var evidence = doc.RootElement.GetProperty("evidence");
                exceptionCode = evidence.GetProperty("exceptionCode").GetString() ?? "";
                module = evidence.GetProperty("faultModule").GetString() ?? "";
                offset = evidence.GetProperty("faultOffset").GetString() ?? "";
            }
            if (faultDump is not null && store is not null)
            {
                // A separate "crash" report, linked to the initial one through the evidenceFor
                // fact and carrying the dump reference.
                var faultReport = initial with
                {
                    ReportId = Guid.NewGuid().ToString("N"), Kind = "crash", ExceptionCode = exceptionCode, Module = module, Offset = offset,
                    Facts = ["incident=" + reason, "evidenceFor=" + initial.ReportId, "faultTimeOriginal=true", "rootCauseConfirmed=false"],
                    Dump = new ReportDump(faultDump.Id, faultDump.Bytes, faultDump.Sha256, true),
                    DiagnosticExpected = false
                };
                store.Enqueue(faultReport);
            }
            // When the process died with a negative code but no dump was collected, the initial
            // report is handed to LateCrashOriginal.Track together with the process start time.
            if (store is not null && faultDump is null && !alive && code < 0)
                LateCrashOriginal.Track(store, initial.ReportId, _game.Id, new(_start, DateTimeKind.Utc), initial);
            store?.Maintain();
        }
        catch (Exception ex) { Remember(new { @event = "automatic_report_queue_failed", kind = ex.GetType().Name }); }
        // The GUID keeps names unique. The archive is built under a ".partial" name and moved only
        // after verification, so a file with the final name has passed every check.
        string zip = Path.Combine(_root, $"MibeRenDiag_{DateTime.Now:yyyyMMdd_HHmmss}_{_game.Id}_{id:D3}_{Guid.NewGuid():N}.zip");
        string tmp = zip + ".partial";
        try
        {
            string[] zippedFiles = DiagnosticFiles.CreateReferenceZip(folder, tmp);
            using (var archive = ZipFile.OpenRead(tmp))
            {
                // The checks: summary.json must be present, each listed evidence file that exists
                // must be archived with an identical SHA-256, no .dmp entry may appear, and
                // native-fault.json is required when a dump was collected.
                if (archive.GetEntry("summary.json") is null) throw new IOException("Diagnostic ZIP summary missing");
                foreach (string required in new[] { "exception-journal.bin", "exception-evidence.json", "windows-error-events.json" })
                    if (File.Exists(Path.Combine(folder, required)))
                    {
                        ZipArchiveEntry member = archive.GetEntry(required) ?? throw new IOException("Diagnostic ZIP evidence missing: " + required);
                        using FileStream original = File.OpenRead(Path.Combine(folder, required));
                        using Stream archived = member.Open();
                        if (!SHA256.HashData(original).SequenceEqual(SHA256.HashData(archived)))
                            throw new IOException("Diagnostic ZIP evidence checksum mismatch: " + required);
                    }
                if (archive.Entries.Any(entry => Path.GetExtension(entry.FullName).Equals(".dmp", StringComparison.OrdinalIgnoreCase)))
                    throw new IOException("Raw memory must not be duplicated in diagnostic ZIPs");
                if (faultDump is not null && archive.GetEntry("native-fault.json") is null)
                    throw new IOException("Native fault reference missing");
            }
            // Move without overwrite; the GUID in the name avoids a clash.
            File.Move(tmp, zip);
            LatestZip = zip;
            try { if (store is not null) DiagnosticArchives.Stage(store, zip); }
            catch (Exception ex) { Remember(new { @event = "diagnostic_archive_queue_failed", kind = ex.GetType().Name }); }
            if (faultDump is not null) FaultZip = zip;
            Status = "진단 ZIP 저장 완료 · error 폴더";
            // Only the zipped files are deleted. The folder is removed only when empty, and a
            // non-empty folder also keeps the session from cleanup.
            foreach (string file in zippedFiles) File.Delete(file);
            if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder, false);
            // Each successful archive prunes older ones, so at most two full archives remain.
            RetainLatestTwoArchives(_root);
        }
        catch (Exception ex)
        { Remember(new { at = DateTimeOffset.Now, @event = "zip_failed", error = ex.Message, incidentFolder = folder }); Status = "ZIP 저장 실패 · error 폴더의 원본 기록은 보존됨"; }
    }
    /// <summary>
    /// Copies the last 64 KiB of each known log, opened with read/write/delete sharing so logs
    /// still held open by the client can be read. Example: a 200000-byte log is read from position
    /// 134464. Output names flatten '/' to '_', so bin64/AIONClnt.err becomes bin64_AIONClnt.err,
    /// and each log gets a coverage row.
    /// </summary>
    private object[] CopyLogTails(string folder)
    {
        string appRoot = Path.GetDirectoryName(_root)!;
        var rows = new List<object>();
        foreach (string relative in new[] { "AIONClnt.err", "aion.err", "Client.log",
            "bin32/AIONClnt.err", "bin64/AIONClnt.err",
            "error/MoonClientLauncher.log", "error/launcher-error.log",
            "MoonClient_Server/MoonClientLauncher.log", "MoonClient_Server/MoonRetuneUiBridge32.log",
            "MoonClient_Server/MoonRetuneUiBridge64.log", "MoonClient_Server/MoonCubicUi.log",
            "MoonClient_Server/Thunderer/loader.log" })
        {
            string source = Path.Combine(appRoot, relative);
            if (!File.Exists(source)) { rows.Add(new { relative, status = "not_present", bytes = 0 }); continue; }
            try
            {
                using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                input.Position = Math.Max(0, input.Length - 65536);
                using var output = File.Create(Path.Combine(folder, relative.Replace('/', '_')));
                var buffer = new byte[65536]; int read = input.Read(buffer); output.Write(buffer, 0, read);
                rows.Add(new { relative, status = "captured", bytes = read });
            }
            catch (Exception ex) { rows.Add(new { relative, status = "read_failed", kind = ex.GetType().Name }); Remember(new { @event = "log_copy_failed", relative, ex.Message }); }
        }
        // Helper bridge logs are found dynamically and tail-copied through HelperBridgeLogs;
        // failures add a read_failed row.
        foreach (FileInfo bridgeLog in HelperBridgeLogs.Find(appRoot, DateTime.UtcNow, true))
        {
            string relative = HelperBridgeLogs.Relative(bridgeLog.Name);
            try
            {
                byte[] tail = HelperBridgeLogs.ReadTail(bridgeLog.FullName);
                File.WriteAllBytes(Path.Combine(folder, HelperBridgeLogs.EntryName(bridgeLog.Name)), tail);
                rows.Add(new { relative, status = "captured", bytes = tail.Length });
            }
            catch (Exception ex) { rows.Add(new { relative, status = "read_failed", kind = ex.GetType().Name }); }
        }
        return rows.ToArray();
    }
    /// <summary>
    /// Sums top-level MibeRenDiag_* file sizes plus every file in session folders that are not
    /// links. Recursion skips reparse points, and IgnoreInaccessible=false lets access errors
    /// propagate.
    /// </summary>
    public static long EvidenceBytes(string root)
    {
        long total = 0;
        foreach (string zip in Directory.EnumerateFiles(root, "MibeRenDiag_*")) total += new FileInfo(zip).Length;
        var enumeration = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = false };
        foreach (string session in Directory.EnumerateDirectories(root, "MibeRenSession_*"))
            if ((File.GetAttributes(session) & FileAttributes.ReparsePoint) == 0)
                foreach (string file in Directory.EnumerateFiles(session, "*", enumeration)) total += new FileInfo(file).Length;
        return total;
    }
    /// <summary>
    /// Keeps the two newest archives by last write time, with name as the tie-breaker, and deletes
    /// the rest. Example: five ZIPs leave the two newest and delete three. Links are excluded, and
    /// a linked root or a path outside root throws.
    /// </summary>
    public static void RetainLatestTwoArchives(string root)
    {
        root = Path.GetFullPath(root);
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new IOException("Diagnostic root is a link");
        foreach (FileInfo file in Directory.EnumerateFiles(root, "MibeRenDiag_*.zip", SearchOption.TopDirectoryOnly)
            .Select(path => new FileInfo(path))
            .Where(file => (file.Attributes & FileAttributes.ReparsePoint) == 0)
            .OrderByDescending(file => file.LastWriteTimeUtc).ThenByDescending(file => file.Name).ToArray().Skip(2))
        {
            if (Path.GetDirectoryName(Path.GetFullPath(file.FullName)) != root) throw new IOException("Diagnostic cleanup path escaped root");
            file.Delete();
        }
    }
    /// <summary>
    /// IncludeFields lets value tuples and field-only types serialize.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, IncludeFields = true };
    /// <summary>
    /// Writes to a .tmp file, then moves it over the target, so readers see either the old file or
    /// a complete new one, never partial JSON. The encoding is UTF-8 without a BOM.
    /// </summary>
    private static void WriteJson(string file, object value)
    {
        string temp = file + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Json), new UTF8Encoding(false));
        File.Move(temp, file, true);
    }
    /// <summary>
    /// The order of tests decides the kind. Example: "window_unresponsive_15_samples" while alive
    /// gives "hang", but the same reason with alive=false and exit code -1 gives "crash". A null
    /// exit code never counts as a crash.
    /// </summary>
    public static string ClassifyIncident(string reason, bool alive, int? exitCode, string directFailure)
    {
        if (directFailure != "unclassified" || reason == "launch_failed") return "launch_failure";
        if (!alive && exitCode < 0) return "crash";
        if (reason.Contains("unresponsive")) return "hang";
        return reason == "client_send_idle_receiving_120s" ? "unknown" : "disconnect";
    }
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SendMessageTimeout(nint window, uint message, nint wparam, nint lparam, uint flags, uint timeout, out nint result);
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(WindowCallback callback, nint value);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint pid);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint window, out Rect rect);
    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint window);
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
    /// <summary>
    /// Sequential layout of four ints matching the Win32 RECT passed to GetWindowRect.
    /// </summary>
    private struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
    /// <summary>
    /// The EnumWindows callback; returning true continues the enumeration.
    /// </summary>
    private delegate bool WindowCallback(nint window, nint value);
}
