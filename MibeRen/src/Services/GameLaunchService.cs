/*
 * Launches one game client that this class owns, tracks it while it runs and tears it down when it
 * ends. LaunchAsync holds `_launchGate`, brings an already running owned game to the front instead
 * of starting another, and cleans up any leftover session. It then runs LaunchCoreAsync through
 * StartupRecovery. LaunchCoreAsync walks staged steps: block check, compatibility, name
 * resolution, cache preparation, graphics migrations, process creation with a callback that sets
 * up diagnostics, a required helper, optional helpers, and finally a wait for the game window; any
 * exception after creation aborts the process and cleans up. After a successful start,
 * ObserveExitAsync watches the process and runs CleanOwnedSessionAsync under the same gate, while
 * `_cleanupPending` blocks a new launch until an exit is confirmed. Every status change flows
 * through SetStatus into LaunchStatus, Progress and StatusChanged.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using MibeRen.Models;

namespace MibeRen.Services;

public sealed class GameLaunchService
{
    /// <summary>
    /// Sent as the second argument to the critical helper and as the -LauncherGuard value to the
    /// preparation script.
    /// </summary>
    private const string LauncherGuard = "MIBEREN-1.3.6-GUARD";
    /// <summary>
    /// Cancelled only by ShutdownAsync; its token ends gate waits, the exit watcher, name
    /// resolution, cache preparation and the helper waits.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Single slot held by launch, retry cleanup, shutdown and the exit watcher's cleanup, so
    /// CleanOwnedSessionAsync never overlaps a launch.
    /// </summary>
    private readonly SemaphoreSlim _launchGate = new(1, 1);
    /// <summary>
    /// Every helper started through this is stopped together before each launch and in every
    /// cleanup.
    /// </summary>
    private readonly OwnedHelpers _helpers = new();
    /// <summary>
    /// Stays set while an exit is unconfirmed, which is what keeps LaunchAsync from starting a
    /// second copy.
    /// </summary>
    private OwnedGameProcess? _ownedGame;
    private LauncherDiagnostics? _diagnostics;
    /// <summary>
    /// Evidence path recorded on failure; LatestEvidence falls back to it when StartupAttempt finds
    /// nothing under the root.
    /// </summary>
    private string? _lastEvidence;
    private Task? _exitMonitor;
    /// <summary>
    /// Set at the start of each cleanup and by a failing exit watcher; cleared only when a cleanup
    /// finishes without errors. While set, TryActivateOwnedGame refuses and LaunchAsync cleans up
    /// first.
    /// </summary>
    private bool _cleanupPending;
    public string? LatestEvidence(string root) => StartupAttempt.LatestEvidence(root) ?? _lastEvidence;
    public event Action<string>? StatusChanged;
    public string LaunchStatus { get; private set; } = "게임 시작 대기";
    /// <summary>
    /// Replaced with a new record on each report; the cache preparation callback and the bridge
    /// monitor write it from other threads.
    /// </summary>
    private LaunchProgress _progress = new("게임 실행 준비 중");
    /// <summary>
    /// Volatile read pairs with the volatile write below, so a reader on another thread sees the
    /// latest record.
    /// </summary>
    public LaunchProgress Progress => Volatile.Read(ref _progress);
    private void ReportProgress(LaunchProgress value) => Volatile.Write(ref _progress, value);
    public bool HasOwnedGame
    {
        get
        {
            var owned = _ownedGame;
            if (owned is null) return false;
            // If the exit signal cannot be read, the game is assumed alive so a possibly running
            // copy is never duplicated.
            try { return !owned.ExitSignaled; }
            catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception) { return true; }
        }
    }
    /// <summary>
    /// With no live game but cleanup still pending, the needs-check text replaces the last status.
    /// </summary>
    public string DiagnosticStatus => HasOwnedGame ? LaunchStatus : _cleanupPending ? "종료 확인 필요" : LaunchStatus;
    private void SetStatus(string value)
    {
        LaunchStatus = value;
        ReportProgress(new LaunchProgress(value));
        // A subscriber exception is only traced, so a status update cannot break a launch or
        // cleanup path.
        try { StatusChanged?.Invoke(value); }
        catch (Exception error) { Trace.WriteLine(error); }
    }

    public async Task RetryPendingCleanupAsync()
    {
        // Takes the gate so a retry never races a launch; after shutdown the wait throws
        // OperationCanceledException. A cleanup that fails again throws its AggregateException to
        // the caller.
        await _launchGate.WaitAsync(_shutdown.Token);
        try
        {
            if (_cleanupPending)
                await CleanOwnedSessionAsync(stopGame: true);
        }
        finally { _launchGate.Release(); }
    }
    public bool TryActivateOwnedGame()
    {
        var owned = _ownedGame;
        // Refuses when nothing live is owned or cleanup is pending, which sends LaunchAsync to its
        // cleanup branch.
        if (owned is null || !HasOwnedGame || _cleanupPending) return false;
        bool focused = GameWindow.Activate(owned.Process);
        // Returns true even when focusing fails, so LaunchAsync treats the request as handled; the
        // status tells whether the window was focused, is gone, or should be picked from the
        // taskbar.
        SetStatus(focused ? "실행 중인 게임으로 이동했습니다"
            : GameWindow.LifetimeState(owned.Process) == LifetimeWindowState.Absent
                ? "게임 창의 종료 상태를 확인하고 있습니다"
                : "게임이 실행 중입니다 · 작업 표시줄에서 게임 창을 선택해 주세요");
        return true;
    }
    private async Task FinishDiagnosticsAsync()
    {
        var diagnostics = _diagnostics;
        try
        {
            if (diagnostics is not null)
                await diagnostics.FinishAsync().WaitAsync(TimeSpan.FromSeconds(50));
        }
        catch (Exception error) { Trace.WriteLine("OPTIONAL_DIAGNOSTIC_FINISH " + error); }
        finally { _diagnostics = null; }
    }

    /// <summary>
    /// Caller holds the gate. stopGame true uses StopAsync, false uses TerminateAsync. Errors are
    /// gathered instead of stopping at the first, so helpers are still stopped when the game stop
    /// throws. Example: StopAsync returns but ExitSignaled is false, so an IOException is added,
    /// `_ownedGame` is kept, `_cleanupPending` stays true and AggregateException is thrown; the
    /// next LaunchAsync retries this cleanup instead of starting another game.
    /// </summary>
    private async Task CleanOwnedSessionAsync(bool stopGame)
    {
        _cleanupPending = true;
        SetStatus("게임 및 실행 도우미 종료 확인 중");
        var errors = new List<Exception>();
        // With no owned game there is nothing to confirm, so only the helpers are cleaned.
        bool gameGroupStopped = _ownedGame is null;
        if (_ownedGame is not null)
        {
            try
            {
                if (stopGame) await _ownedGame.StopAsync();
                else await _ownedGame.TerminateAsync();
                gameGroupStopped = _ownedGame.ExitSignaled;
            }
            catch (Exception error) { errors.Add(error); }
        }
        try { await _helpers.StopAsync(); } catch (Exception error) { errors.Add(error); }
        if (!gameGroupStopped)
            errors.Add(new IOException("게임 종료가 확인되지 않았습니다. 같은 게임을 다시 실행하지 않습니다."));
        else
        {
            // Diagnostics are finished and the handle is disposed only after the exit is
            // confirmed; otherwise the handle stays for the next retry.
            await FinishDiagnosticsAsync();
            _ownedGame?.Dispose();
            _ownedGame = null;
        }
        // A helper error alone also leaves `_cleanupPending` set even though the game stopped.
        if (errors.Count != 0)
        {
            SetStatus("종료 확인이 남아 있습니다 · 재시도 전에 정리합니다");
            throw new AggregateException(errors);
        }
        _cleanupPending = false;
        SetStatus("게임 종료 완료 · 다시 시작할 수 있습니다");
    }

    /// <summary>
    /// Runs unawaited after a successful launch. Each time WatchAsync returns, the loop takes the
    /// gate and returns if a newer session replaced this one. A process that has not signaled exit
    /// and still has a window sends the loop back to watching; a missing window is recorded as
    /// residual evidence and checked once more before cleanup.
    /// </summary>
    private async Task ObserveExitAsync(OwnedGameProcess owned, string root, LifetimeOptions? options = null)
    {
        try
        {
            while (!_shutdown.IsCancellationRequested)
            {
                var end = await OwnedGameLifetime.WatchAsync(
                    owned.Process,
                    () => _diagnostics?.NativeDumpPending == true,
                    _shutdown.Token,
                    options);
                await _launchGate.WaitAsync(_shutdown.Token);
                try
                {
                    // Another launch or cleanup already owns the session, so this watcher stops
                    // without touching it.
                    if (!ReferenceEquals(_ownedGame, owned)) return;
                    bool signaled = owned.ExitSignaled;
                    if (!signaled && GameWindow.LifetimeState(owned.Process) != LifetimeWindowState.Absent)
                        continue;
                    if (!signaled && _diagnostics is not null)
                    {
                        WriteLaunchLog(root, "OWNED_WINDOW_MISSING_CONFIRMED "
                            + "pid=" + owned.Process.Id);
                        try { await _diagnostics.RecordResidualCleanupAsync(end.Reason); }
                        catch (Exception error)
                        { WriteLaunchLog(root, "OPTIONAL_RESIDUAL_EVIDENCE " + error.Message); }
                        if (!owned.ExitSignaled && GameWindow.LifetimeState(owned.Process) != LifetimeWindowState.Absent)
                            continue;
                    }
                    WriteLaunchLog(root, "OWNED_SESSION_END pid=" + owned.Process.Id
                        + " reason=" + end.Reason + " signaled=" + owned.ExitSignaled);
                    // A process that already signaled exit goes through TerminateAsync; a live one
                    // through StopAsync.
                    await CleanOwnedSessionAsync(stopGame: !owned.ExitSignaled);
                    return;
                }
                finally { _launchGate.Release(); }
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { }
        catch (ObjectDisposedException) when (!ReferenceEquals(_ownedGame, owned)) { }
        catch (Exception error)
        {
            // Any other failure marks cleanup pending only if this is still the current session,
            // so the next launch cleans first.
            if (ReferenceEquals(_ownedGame, owned))
            {
                _cleanupPending = true;
                SetStatus("종료 상태 확인이 필요합니다 · 재실행 전에 정리합니다");
            }
            WriteLaunchLog(root, "EXIT_CLEANUP_PENDING " + error);
        }
    }

    public async Task ShutdownAsync()
    {
        // Marked before cancelling so diagnostics records the reason for the stop.
        _diagnostics?.MarkIntentionalStop("launcher_closed_by_user");
        // Cancelling first makes the watcher and any launch in progress unwind and release the
        // gate; the following wait takes no token because this one is already cancelled. Cleanup
        // errors propagate to the caller.
        _shutdown.Cancel();
        await _launchGate.WaitAsync();
        try { await CleanOwnedSessionAsync(stopGame: true); }
        finally { _launchGate.Release(); }
    }

    public bool IsGameRunning() => HasOwnedGame;

    public async Task<GameLaunchResult> LaunchAsync(LauncherConfig config, string architecture)
    {
        await _launchGate.WaitAsync(_shutdown.Token);
        try
        {
            // A live owned game is reported as success with the current status instead of
            // launching another.
            if (TryActivateOwnedGame())
                return new(true, LaunchStatus);
            // If this cleanup throws, the exception leaves LaunchAsync and no new game starts.
            if (_ownedGame is not null || _cleanupPending)
                await CleanOwnedSessionAsync(stopGame: true);
            // The delegate gets the retry index and the first result; retry 0 passes no recovery
            // text, later retries pass StartupRecovery's description of the first failure.
            return await StartupRecovery.RunAsync(
                (retry, first) => LaunchCoreAsync(
                    config, "64",
                    retry == 0 ? null : StartupRecovery.Describe(first)),
                SetStatus,
                message => WriteLaunchLog(config.GetClientRoot(), message),
                _shutdown.Token);
        }
        finally { _launchGate.Release(); }
    }

    private async Task<GameLaunchResult> LaunchCoreAsync(
        LauncherConfig config, string architecture, string? recovery = null)
    {
        architecture = "64";
        // A non-null reason returns before any StartupAttempt or evidence is created.
        string? blockReason = GameProcessGuard.GetBlockReason(config.GetClientRoot());
        if (blockReason is not null)
            return new GameLaunchResult(false, blockReason);
        string root = Path.GetFullPath(config.GetClientRoot());
        var attempt = new StartupAttempt(root);
        // Records the failure in the attempt, keeps its evidence path and appends the path, or the
        // save error, to the message.
        GameLaunchResult Fail(string message, Exception? error = null)
        {
            _lastEvidence = attempt.Fail(message, null, error);
            return new GameLaunchResult(false, message + EvidenceLocation(_lastEvidence, attempt.SaveError));
        }
        if (recovery is not null)
        {
            attempt.MarkRecovery(recovery);
            WriteLaunchLog(root, "STARTUP_RECOVERY_ATTEMPT " + recovery);
        }
        const string binaryRelative = @"bin64\aion.bin";
        string binary = Path.GetFullPath(Path.Combine(root, binaryRelative));
        // The path is made absolute first, so a binary that resolves outside the root is treated
        // as missing.
        if (!IsInsideRoot(root, binary) || !File.Exists(binary))
        {
            attempt.Stage("executable_missing");
            return Fail($"{architecture}비트 실행 파일을 찾을 수 없습니다.\n{binary}");
        }
        try
        {
            attempt.Stage("startup_compatibility");
            SetStatus("Windows 호환성 설정 확인 중");
            // Runs off the caller's thread; when a restart is required the launch stops with the
            // compatibility message.
            var compatibility = await Task.Run(() => StartupCompatibility.BeforeGame(root), _shutdown.Token);
            WriteLaunchLog(root, $"STARTUP_COMPATIBILITY changed={compatibility.Changed} restartRequired={compatibility.RestartRequired} backup={compatibility.Backup}");
            if (compatibility.RestartRequired)
                return Fail(compatibility.Message);
        }
        catch (Exception error) { return Fail(error.Message, error); }
        string serverIp;
        try
        {
            attempt.Stage("server_name_resolution");
            // Limited to 8 seconds; a timeout, shutdown or lookup error all go to Fail.
            serverIp = await ResolveIpv4Async(config.ServerHost)
                .WaitAsync(TimeSpan.FromSeconds(8), _shutdown.Token);
        }
        catch (Exception error)
        {
            return Fail("서버 주소를 확인할 수 없습니다.\n" + error.Message, error);
        }
        string argumentsText = GetArgumentTemplate(config, architecture)
            .Replace("{SERVER_IP}", serverIp, StringComparison.OrdinalIgnoreCase)
            .Replace("{SERVER_HOST}", config.ServerHost, StringComparison.OrdinalIgnoreCase)
            .Replace("{LOGIN_PORT}", config.LoginPort.ToString(), StringComparison.OrdinalIgnoreCase);
        // These locals are filled by the creation callback and read by the catch block to describe
        // an early crash.
        Process? gameProcess = null;
        int? gamePid = null;
        EarlyCrashCapture? earlyCapture = null;
        bool particleGuardVerified = false;
        Stopwatch? processAge = null;
        try
        {
            _shutdown.Token.ThrowIfCancellationRequested();
            // Leftover helpers and the previous diagnostics are closed before a new process
            // exists.
            await _helpers.StopAsync();
            await FinishDiagnosticsAsync();
            SetStatus("게임 실행 준비 중");
            attempt.Stage("early_crash_capture_preparing");
            // Prepared before the process exists and bound to it inside the creation callback.
            earlyCapture = await EarlyCrashCapture.PrepareForLaunchAsync(
                root, message => WriteLaunchLog(root, message), _shutdown.Token);
            attempt.Stage("early_crash_capture_configured_before_create");
            attempt.Stage("cache_validation");
            string? cacheFailure = null;
            SetStatus("데이터·캐시 검사 중");
            // cacheFailure keeps the last message the preparation reported; it ends the exception
            // text, with a default when none was reported.
            bool cacheReady = await Task.Run(
                () => PrebuiltTableCache.TryPrepareAsync(
                    root, architecture,
                    message => { WriteLaunchLog(root, message); cacheFailure = message; },
                    _shutdown.Token,
                    ReportProgress),
                _shutdown.Token);
            if (!cacheReady)
                throw new InvalidDataException(
                    "게임 데이터와 사전 준비 캐시를 확인하지 못했습니다. 게임을 실행하지 않았습니다.\n"
                    + "런처를 다시 실행해 업데이트한 뒤 재시도해 주세요. 계속되면 진단 기록을 운영자에게 전달해 주세요.\n"
                    + (cacheFailure ?? "64비트 완성 캐시 명세 파일이 없습니다."));
            _shutdown.Token.ThrowIfCancellationRequested();
            WriteLaunchLog(root, "DIAGNOSTIC_STARTING bitness=" + architecture);
            attempt.Stage("graphics_migration");
            SetStatus("게임 환경 준비 중");
            // Each migration returns a line that is appended to the launch log.
            WriteLaunchLog(root, RevenantGraphicsMigration.Apply(root));
            WriteLaunchLog(root, ClarityGraphicsMigration.Apply(root));
            WriteLaunchLog(root, ClarityShaderCacheMigration.Apply(root));
            attempt.Stage("creating_game");
            SetStatus("게임 시작 중");
            // Handed to StartAsync. It records the process and starts the age stopwatch. A Bind
            // failure drops the early capture, so diagnostics and the abort predicate see null.
            // Throwing on shutdown propagates out of StartAsync into the catch block.
            Task DiagnosticsBeforeResumeAsync(Process process)
            {
                gameProcess = process;
                gamePid = process.Id;
                processAge = Stopwatch.StartNew();
                try { earlyCapture?.Bind(process); }
                catch (Exception error)
                {
                    earlyCapture = null;
                    WriteLaunchLog(root, "EARLY_DIAGNOSTIC_BIND_DEFERRED " + error.Message);
                }
                attempt.Stage("game_created_suspended", process);
                try
                {
                    _diagnostics = new(
                        process,
                        root,
                        architecture,
                        serverIp,
                        7777,
                        earlyCapture,
                        config.LocalVersion,
                        recovery);
                }
                catch (Exception error)
                {
                    // Diagnostics must never block the game from starting.
                    attempt.Stage("diagnostic_init_failed", process, error.ToString());
                    WriteLaunchLog(root, "DIAGNOSTIC_INIT_FAILED " + error);
                }
                _shutdown.Token.ThrowIfCancellationRequested();
                return Task.CompletedTask;
            }
            // From here on any exception reaches the catch block, which aborts this owned process.
            _ownedGame = await OwnedGameProcess.StartAsync(
                binary,
                argumentsText,
                root,
                DiagnosticsBeforeResumeAsync,
                createSuspended: false);
            gameProcess = _ownedGame.Process;
            WriteLaunchLog(root, $"GAME_RESUMED_PASSIVE_DIAGNOSTICS pid={gameProcess.Id} bitness={architecture}");
            if (gameProcess is null) return new GameLaunchResult(false, "게임 프로세스를 시작하지 못했습니다.", binary, argumentsText);
            SetStatus("모듈 로딩 중");
            attempt.Stage("critical_bridge", gameProcess);
            // Required helper with a 10-minute limit; any exception it throws fails the launch.
            await RunCriticalNativeBridgeAsync(root,
                architecture == "64" ? "MoonRetuneUiBridge64.exe" : "MoonRetuneUiBridge32.exe",
                gameProcess,
                TimeSpan.FromMinutes(10),
                _shutdown.Token);
            // Set once the critical helper returns, so an EarlyStartupCrash tells whether the
            // crash came after it.
            particleGuardVerified = true;
            attempt.Stage("particle_cleanup_guard", gameProcess);
            await ParticleCleanupGuard.ApplyAsync(gameProcess, root, _shutdown.Token);
            WriteLaunchLog(root, "PARTICLE_CLEANUP_GUARD_VERIFIED revision=20261101-r3 paths=cleanup,update,sibling");
            attempt.Stage("critical_bridge_verified", gameProcess);
            SetStatus("게임 화면 준비 중");
            if (_diagnostics is not null)
                await _diagnostics.MarkCriticalBridgeVerifiedAsync();
            if (_diagnostics is not null)
            {
                // The game is already running. A diagnostic guard failure is only
                // recorded; it never terminates the client.
                try { await _diagnostics.StartCrashGuardAsync(); }
                catch (Exception error)
                {
                    attempt.Stage("diagnostic_guard_failed", gameProcess, error.ToString());
                    WriteLaunchLog(root, "DIAGNOSTIC_GUARD_FAILED " + error);
                }
                WriteLaunchLog(root, $"COMPATIBLE_DIAGNOSTICS_STATUS pid={gameProcess.Id} {_diagnostics.ExceptionCaptureState}");
            }
            _shutdown.Token.ThrowIfCancellationRequested();
            // Mixed-class party invite bridge (non-critical)
            await RunOptionalNativeBridgeAsync(root,
                architecture == "64" ? "MoonMixedPartyBridge64.exe" : "MoonMixedPartyBridge32.exe",
                gameProcess,
                TimeSpan.FromSeconds(8), "MIXED_PARTY_BRIDGE", "천마 파티 초대 연결 적용을 확인하지 못했습니다.");
            // Started and not awaited; _helpers owns it, so cleanup stops it.
            StartNativeBridge(root, "MoonUiScaleBridge.exe", gameProcess.Id.ToString(), architecture, root);
            if (architecture == "32")
            {
                StartNativeBridge(root, "MoonVipUiBridge.exe", gameProcess.Id.ToString());
            }
            WriteLaunchLog(root, $"NATIVE_LAUNCHED pid={gameProcess.Id} bitness={architecture} powershell=False criticalGuard=True");
            // Checked before the window wait so a process that already exited fails at once with
            // its exit code.
            if (gameProcess.HasExited) throw new InvalidOperationException($"실행 준비 중 게임이 종료되었습니다. 종료 코드: {gameProcess.ExitCode}");
            SetStatus("게임 화면을 확인하고 있습니다");
            attempt.Stage("waiting_game_window", gameProcess);
            // Waits up to 5 minutes for the game window.
            await GameWindow.WaitReadyAsync(
                gameProcess, TimeSpan.FromMinutes(5), _shutdown.Token,
                diagnostic: message => WriteLaunchLog(root, message));
            attempt.Stage("game_window_ready", gameProcess);
            SetStatus("게임 실행 중");
            attempt.Complete();
            // Started only after the window is ready and kept unawaited; from here, session end is
            // handled by ObserveExitAsync.
            _exitMonitor = ObserveExitAsync(_ownedGame, root);
            return new GameLaunchResult(true, architecture + "비트 클라이언트를 실행했습니다.", binary, argumentsText);
        }
        catch (Exception error)
        {
            // The steps below run in order: read an exit code, abort the owned process, record the
            // failure, capture diagnostics, pick the evidence, then clean up. A cleanup error is
            // only logged, leaving `_cleanupPending` set.
            WriteLaunchLog(root, "LAUNCH_FAILURE " + error);
            uint? earlyExitCode = null;
            TimeSpan processAgeAtFailure = processAge?.Elapsed ?? TimeSpan.Zero;
            try
            {
                // Read only when the process signaled exit. The unchecked cast keeps the 32-bit
                // pattern, e.g. -1 becomes 0xFFFFFFFF.
                if (_ownedGame?.ExitSignaled == true && gameProcess is not null)
                    earlyExitCode = unchecked((uint)gameProcess.ExitCode);
            }
            catch (Exception late) { WriteLaunchLog(root, "EARLY_EXIT_OBSERVATION_UNAVAILABLE " + late.Message); }
            if (_ownedGame is not null)
            {
                // The predicate lets the abort ask whether the early capture still has a dump
                // pending.
                string cleanup = await _ownedGame.AbortFailedLaunchAsync(() => earlyCapture?.DumpPending == true);
                WriteLaunchLog(root, "OWNED_LAUNCH_CLEANUP " + cleanup);
                try
                {
                    // Best effort; a write failure is ignored.
                    File.WriteAllText(Path.Combine(root, "error", "MoonLaunchCleanup.json"), cleanup);
                }
                catch { }
            }
            _lastEvidence = attempt.Fail(error.ToString(), gameProcess, error);
            // Skipped during shutdown so closing the launcher is not recorded as a launch failure.
            if (!_shutdown.IsCancellationRequested && _diagnostics is not null)
            {
                try { await _diagnostics.RecordLaunchFailureAsync(error.ToString()); }
                catch (Exception diagnosticError) { WriteLaunchLog(root, "DIAGNOSTIC_CAPTURE_FAILED " + diagnosticError); }
            }
            _diagnostics?.MarkIntentionalStop(_shutdown.IsCancellationRequested ? "launcher_closed_by_user" : "launch_failed");
            // Read before cleanup, because a successful cleanup clears _diagnostics through
            // FinishDiagnosticsAsync.
            string? failedFaultZip = _diagnostics?.FaultZip ?? _diagnostics?.LatestZip;
            try { await CleanOwnedSessionAsync(stopGame: true); }
            catch (Exception cleanupError) { WriteLaunchLog(root, "OWNED_CLEANUP_PENDING " + cleanupError); }
            // A diagnostics archive takes precedence over the attempt's own evidence.
            if (failedFaultZip is not null) _lastEvidence = failedFaultZip;
            SetStatus(_cleanupPending ? "게임 종료 확인이 필요합니다"
                : "게임 실행 실패 · 다시 시도할 수 있습니다");
            // After a successful cleanup _diagnostics is null, so these only apply when cleanup
            // left diagnostics in place.
            if (_diagnostics?.FaultZip is not null) _lastEvidence = _diagnostics.FaultZip;
            else if (_diagnostics?.LatestZip is not null) _lastEvidence = _diagnostics.LatestZip;
            // One specific early exit code selects a fixed message; any other case shows the
            // exception message.
            string message = earlyExitCode == 0xC0000374
                ? "게임 초기화 중 메모리 오류로 종료되었습니다. 같은 오류가 반복되면 실행 기록을 운영자에게 전달해 주세요."
                : $"게임 시작을 완료하지 못했습니다.\n{error.Message}";
            // Windows ERROR_ELEVATION_REQUIRED (740).
            if (SecurityFileBlock.IsElevationRequired(error))
            {
                message += "\n\nWindows가 게임 구성 요소에 관리자 권한을 요구해 실행이 막혔습니다(오류 740).\n"
                    + "런처를 완전히 닫고 다시 실행해도 같으면, 런처를 마우스 오른쪽 버튼 → '관리자 권한으로 실행'으로 열어 주세요.";
            }
            // CleanupConfirmed and stale are true only when cleanup released the game and nothing
            // is pending; EarlyCrash exists only when an exit code was read.
            return new GameLaunchResult(false, message + EvidenceLocation(_lastEvidence, attempt.SaveError), binary, argumentsText)
            {
                SecurityBlocked = SecurityFileBlock.IsBlocked(error),
                CriticalBridge = CriticalBridgeRecovery.From(
                    error,
                    stale: _ownedGame is null && !_cleanupPending,
                    launcherShuttingDown: _shutdown.IsCancellationRequested,
                    ownerReinstallRequired: SecurityFileBlock.IsBlocked(error)
                        || SecurityFileBlock.IsElevationRequired(error)),
                AttemptId = attempt.Id,
                EarlyCrash = earlyExitCode is null ? null
                : new EarlyStartupCrash(earlyExitCode.Value, processAgeAtFailure, particleGuardVerified,
                    CleanupConfirmed: _ownedGame is null && !_cleanupPending,
                    Cancelled: _shutdown.IsCancellationRequested)
            };
        }
    }

    /// <summary>
    /// A null path yields the save-failure text, using the save error or a default.
    /// </summary>
    private static string EvidenceLocation(string? path, string? error) =>
        path is null
            ? "\n\n실행 기록 저장 실패: " + (error ?? "저장 위치를 확인하지 못했습니다.")
            : "\n\n이번 실행 기록: " + path;

    /// <summary>
    /// Architecture "64" always gets the fixed template; any other value uses ClientArguments from
    /// the configuration.
    /// </summary>
    public static string GetArgumentTemplate(LauncherConfig config, string architecture)
    {
        if (architecture == "64")
            return "-ip:{SERVER_IP} -port:{LOGIN_PORT} -cc:0 -dist:93 -lang:kor -megaphone -st";
        return config.ClientArguments;
    }

    /// <summary>
    /// A missing file or a start failure is only logged, so these helpers never fail a launch.
    /// </summary>
    private void StartNativeBridge(string root, string fileName, params string[] arguments)
    {
        string executable = Path.Combine(root, "MoonClient_Server", fileName);
        if (!File.Exists(executable))
        {
            WriteLaunchLog(root, "NATIVE_BRIDGE_MISSING path=" + executable);
            return;
        }
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = executable,
                WorkingDirectory = root,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            foreach (string argument in arguments) startInfo.ArgumentList.Add(argument);
            _helpers.Start(startInfo);
        }
        catch (Exception error)
        {
            WriteLaunchLog(root, "NATIVE_BRIDGE_WARNING file=" + fileName + " error=" + error.Message);
        }
    }

    // Required prerequisite: the launch fails unless the helper verifies the patch.
    // A timeout, helper failure, missing file or game exit surfaces an error.
    private async Task RunCriticalNativeBridgeAsync(
        string root, string fileName, Process gameProcess, TimeSpan timeout, CancellationToken cancellation = default)
    {
        // A missing required helper fails the launch before anything starts.
        string executable = Path.Combine(root, "MoonClient_Server", fileName);
        if (!File.Exists(executable))
            throw new FileNotFoundException(
                "필수 팅김 방지 파일이 없습니다. 접속기에서 파일 검사를 다시 실행해 주세요: " + fileName, executable);
        var startInfo = new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = root,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // The helper receives the game PID and then LauncherGuard.
        startInfo.ArgumentList.Add(gameProcess.Id.ToString());
        startInfo.ArgumentList.Add(LauncherGuard);
        // Reads the helper's own log, same base name with .log, and the loader log; their current
        // text is put into each error message.
        var bridgeEvidence = new BridgeInvocationEvidence(
            Path.Combine(root, "MoonClient_Server",
                Path.GetFileNameWithoutExtension(fileName) + ".log"));
        var loaderEvidence = new BridgeInvocationEvidence(
            Path.Combine(root, "MoonClient_Server", "Thunderer", "loader.log"));
        string CurrentBridgeDiagnostics() =>
            $"이번 필수 패치 기록 (게임 PID {gameProcess.Id}):\n" + bridgeEvidence.ReadCurrent()
            + "\n실행 모듈 기록:\n" + loaderEvidence.ReadCurrent();
        var bridge = _helpers.Start(startInfo);
        // Linked to the caller's token and cancelled in finally, so the helper exit wait stops
        // listening once monitoring ends.
        using var monitorStop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        WriteLaunchLog(root, $"CRITICAL_BRIDGE_STARTED helperPid={bridge.Id} gamePid={gameProcess.Id} file={fileName}");
        try
        {
            // Waits on the helper's exit, the game's exit signal and the timeout, reporting
            // progress on each tick. Cancellation or timeout kills the helper tree; a timeout is
            // rethrown with the log text, e.g. 10 minutes prints as "10".
            await CriticalBridgeMonitor.WaitAsync(
                bridge.WaitForExitAsync(monitorStop.Token),
                () => ProcessExitSignal.IsSet(gameProcess),
                timeout,
                _ => ReportProgress(new LaunchProgress("모듈 로딩 중")),
                cancellation);
        }
        catch (OperationCanceledException)
        {
            TryKillProcess(bridge, entireProcessTree: true);
            throw;
        }
        catch (TimeoutException)
        {
            TryKillProcess(bridge, entireProcessTree: true);
            throw new TimeoutException(
                $"필수 패치 적용을 {timeout.TotalMinutes:0}분 안에 확인하지 못했습니다: {fileName}\n"
                + CurrentBridgeDiagnostics());
        }
        catch (InvalidOperationException error) when (ProcessExitSignal.IsSet(gameProcess))
        {
            throw new InvalidOperationException(
                $"게임 초기화 중 프로세스가 종료되었습니다. (0x{unchecked((uint)gameProcess.ExitCode):X8})\n" + CurrentBridgeDiagnostics(),
                error);
        }
        finally { monitorStop.Cancel(); }
        // Game exit is checked before the helper's exit code, so a dead game is reported even when
        // the helper succeeded.
        if (ProcessExitSignal.IsSet(gameProcess))
            throw new InvalidOperationException(
                $"게임 초기화 중 프로세스가 종료되었습니다. (0x{unchecked((uint)gameProcess.ExitCode):X8})\n" + CurrentBridgeDiagnostics());
        // A nonzero helper exit is classified by CriticalBridgeRecovery.Mark from both log texts
        // and logged; if classification throws, kind=unavailable is logged. The failure is thrown
        // either way.
        if (bridge.ExitCode != 0)
        {
            var failure = new InvalidOperationException(
                $"필수 팅김 방지 적용에 실패했습니다. (종료 코드 {bridge.ExitCode})\n" + CurrentBridgeDiagnostics());
            try
            {
                var assessment = CriticalBridgeRecovery.Mark(
                    failure, bridgeEvidence.ReadTextOrEmpty(),
                    loaderEvidence.ReadTextOrEmpty());
                WriteLaunchLog(root,
                    $"CRITICAL_BRIDGE_FAILED exitCode={bridge.ExitCode} kind={assessment.Kind} retryable={assessment.RetryableRestart}");
            }
            catch (Exception diagnostic)
            {
                WriteLaunchLog(root,
                    "CRITICAL_BRIDGE_FAILED exitCode=" + bridge.ExitCode
                    + " kind=unavailable " + diagnostic.GetType().Name);
            }
            throw failure;
        }
        // Final check: the game must still be running after the helper succeeded.
        if (gameProcess.HasExited)
            throw new InvalidOperationException(
                "필수 팅김 방지 적용 중 게임이 종료되었습니다.\n" + CurrentBridgeDiagnostics());
        WriteLaunchLog(root, $"CRITICAL_BRIDGE_OK file={fileName} pid={gameProcess.Id}");
    }

    // Optional helper: its outcome is only logged and never blocks the game.
    // It is killed if it does not finish within `timeout`.
    private async Task RunOptionalNativeBridgeAsync(
        string root, string fileName, Process gameProcess, TimeSpan timeout,
        string logTag, string userWarning)
    {
        // Every path returns normally: a missing file, a failed start, a timeout, a nonzero exit
        // and any exception are only logged with logTag.
        string executable = Path.Combine(root, "MoonClient_Server", fileName);
        if (!File.Exists(executable))
        {
            WriteLaunchLog(root, logTag + "_MISSING path=" + executable);
            return;
        }
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = executable,
                WorkingDirectory = root,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // The helper receives the game PID and --launcher.
            startInfo.ArgumentList.Add(gameProcess.Id.ToString());
            startInfo.ArgumentList.Add("--launcher");
            var bridge = _helpers.Start(startInfo);
            if (bridge is null)
            {
                WriteLaunchLog(root, logTag + "_START_FAILED file=" + fileName);
                return;
            }
            // Cancels after `timeout`; the resulting OperationCanceledException kills the helper
            // tree and logs a timeout.
            using var completion = new CancellationTokenSource(timeout);
            try
            {
                await bridge.WaitForExitAsync(completion.Token);
            }
            catch (OperationCanceledException)
            {
                TryKillProcess(bridge, entireProcessTree: true);
                WriteLaunchLog(root, logTag + "_TIMEOUT file=" + fileName);
                return;
            }
            if (bridge.ExitCode != 0)
                WriteLaunchLog(root, $"{logTag}_WARNING file={fileName} exitCode={bridge.ExitCode} — {userWarning}");
            else
                WriteLaunchLog(root, $"{logTag}_OK pid={gameProcess.Id} file={fileName}");
        }
        catch (Exception error)
        {
            WriteLaunchLog(root, $"{logTag}_WARNING file={fileName} error={error.Message} — {userWarning}");
        }
    }

    /// <summary>
    /// Opens with ReadWrite and Delete sharing so a writer holding the file does not block the
    /// read. It returns the lines between the last start marker for this PID and the next start
    /// marker, dropping blanks and keeping the last 12.
    /// </summary>
    private static string ReadRecentBridgeLog(string root, string fileName, int processId)
    {
        try
        {
            string path = Path.Combine(root, "MoonClient_Server",
                Path.GetFileNameWithoutExtension(fileName) + ".log");
            if (!File.Exists(path)) return $"이번 실행(PID {processId})의 적용 기록이 없습니다.";
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            string[] lines;
            // Read only the tail.
            const int recentWindow = 64 * 1024;
            // Example: a 100,000-byte log seeks to 34,464, the last 64 KiB; a zero offset means
            // the whole file is read.
            long window = Math.Max(0, stream.Length - recentWindow);
            stream.Seek(window, SeekOrigin.Begin);
            using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
            {
                if (window != 0) reader.ReadLine(); // discard a possibly truncated first line
                lines = reader.ReadToEnd().Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
            }
            string marker = "OPTIONAL_NETWORK_RECORDER_STARTED pid=" + processId;
            // The last matching marker is used, so an earlier run with the same PID is skipped.
            int start = Array.FindLastIndex(lines, line => line.EndsWith(marker, StringComparison.Ordinal));
            if (start < 0) return $"이번 실행(PID {processId})의 적용 기록을 찾지 못했습니다. 진단 ZIP을 확인해 주세요.";
            int next = Array.FindIndex(lines, start + 1, line => line.Contains(
                "OPTIONAL_NETWORK_RECORDER_STARTED pid=", StringComparison.Ordinal));
            // With no later marker, the slice runs to the end of the read text.
            if (next < 0) next = lines.Length;
            var current = lines.Skip(start).Take(next - start)
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .TakeLast(12);
            return $"이번 실행 기록 (PID {processId}):\n{string.Join(Environment.NewLine, current)}";
        }
        catch (Exception error) { return "적용 기록을 읽지 못했습니다: " + error.Message; }
    }
    /// <summary>
    /// Appends a millisecond timestamped line to error\MoonClientLauncher.log under the root,
    /// creating the directory on each call.
    /// </summary>
    private static void WriteLaunchLog(string root, string message)
    {
        // Best-effort append; a logging failure must not abort the launch.
        try
        {
            string directory = Path.Combine(root, "error");
            Directory.CreateDirectory(directory);
            File.AppendAllText(
                Path.Combine(directory, "MoonClientLauncher.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        catch { }
    }

    // Not used by normal client startup, which launches the game directly.
    private async Task<GameLaunchResult> LaunchThroughMoonClientAsync(LauncherConfig config, string root, string architecture)
    {
        // The script path must resolve inside the root and exist.
        string script = Path.GetFullPath(Path.Combine(root, config.ClientLauncherScript));
        if (!IsInsideRoot(root, script) || !File.Exists(script))
            return new GameLaunchResult(false, "현재 클라이언트 실행 스크립트를 찾을 수 없습니다.\n" + script);
        string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "WindowsPowerShell", "v1.0", "powershell.exe");
        if (!File.Exists(powershell)) return new GameLaunchResult(false, "Windows PowerShell을 찾을 수 없습니다.\n" + powershell);
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = powershell,
                WorkingDirectory = root,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // The script receives the architecture and LauncherGuard as named parameters.
            foreach (string item in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden", "-File", script, "-Bitness", architecture, "-LauncherGuard", LauncherGuard })
                startInfo.ArgumentList.Add(item);
            using var process = Process.Start(startInfo);
            if (process is null) return new GameLaunchResult(false, "클라이언트 실행 준비 프로세스를 시작하지 못했습니다.", script);
            // Both streams are drained concurrently so a full output pipe cannot stall the script.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            // Wait until either the hidden script exits or the game has actually
            // remained alive.
            DateTime preparationStarted = DateTime.UtcNow;
            DateTime preparationDeadline = preparationStarted.AddMinutes(10);
            DateTime? gameStableSince = null;
            // Polls every 250 ms for up to 10 minutes. IsGameRunning must stay true for 2.5
            // seconds in a row; one false poll resets gameStableSince.
            while (!process.HasExited && DateTime.UtcNow < preparationDeadline)
            {
                if (IsGameRunning())
                {
                    gameStableSince ??= DateTime.UtcNow;
                    if (DateTime.UtcNow - gameStableSince.Value >= TimeSpan.FromMilliseconds(2500))
                    {
                        // Gives the script up to 5 seconds to exit before reporting success.
                        await FinishPreparationProcessAfterGameStartAsync(process);
                        return new GameLaunchResult(true, architecture + "비트 클라이언트 실행을 확인했습니다.", script, "-Bitness " + architecture);
                    }
                }
                else gameStableSince = null;
                await Task.Delay(250);
            }
            // The deadline passed with the script still running, so its whole process tree is
            // killed.
            if (!process.HasExited)
            {
                TryKillProcess(process, entireProcessTree: true);
                return new GameLaunchResult(false, "게임 실행 준비가 3분 안에 끝나지 않아 중단했습니다.\n숨은 PowerShell이 남지 않도록 이번 실행 프로세스만 정리했습니다.\n" + ReadRecentLaunchLog(root), script);
            }
            string standardOutput = (await stdoutTask).Trim();
            string standardError = (await stderrTask).Trim();
            // A nonzero script exit is reported with stderr or stdout and the recent log.
            if (process.ExitCode != 0)
            {
                string diagnostics = BuildDiagnostics(root, standardError, standardOutput);
                return new GameLaunchResult(false, $"게임 실행 준비가 실패했습니다. (종료 코드 {process.ExitCode})\n{diagnostics}", script, "-Bitness " + architecture);
            }
            // After a clean script exit, the game has 15 seconds to appear and must still run 2.5
            // seconds after it is first seen.
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (DateTime.UtcNow < deadline)
            {
                if (IsGameRunning())
                {
                    await Task.Delay(2500);
                    if (IsGameRunning()) return new GameLaunchResult(true, architecture + "비트 클라이언트 실행을 확인했습니다.", script, "-Bitness " + architecture);
                }
                await Task.Delay(300);
            }
            return new GameLaunchResult(false, "실행 스크립트는 끝났지만 게임 클라이언트가 유지되지 않았습니다.\n런처 창을 닫지 않았습니다. 아래 기록을 확인해 주세요.\n" + BuildDiagnostics(root, standardError, standardOutput), script, "-Bitness " + architecture);
        }
        catch (Exception error) { return new GameLaunchResult(false, "현재 클라이언트 실행 스크립트를 시작하지 못했습니다.\n" + error.Message, script); }
    }

    private static async Task FinishPreparationProcessAfterGameStartAsync(Process process)
    {
        // Kills only the script process when it outlives its 5-second grace; Kill(false) leaves
        // any child processes it started running.
        if (process.HasExited) return;
        using var grace = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try { await process.WaitForExitAsync(grace.Token); }
        catch (OperationCanceledException) { TryKillProcess(process, entireProcessTree: false); }
    }

    private static void TryKillProcess(Process process, bool entireProcessTree)
    {
        // Exceptions are swallowed, e.g. a process that exits between the check and Kill.
        try { if (!process.HasExited) process.Kill(entireProcessTree); }
        catch { }
    }

    private static string BuildDiagnostics(string root, string standardError, string standardOutput)
    {
        var pieces = new List<string>();
        // Standard error wins; standard output is included only when the error stream is blank.
        if (!string.IsNullOrWhiteSpace(standardError)) pieces.Add("PowerShell 오류: " + standardError);
        else if (!string.IsNullOrWhiteSpace(standardOutput)) pieces.Add("PowerShell 출력: " + standardOutput);
        string launchLog = ReadRecentLaunchLog(root);
        if (!string.IsNullOrWhiteSpace(launchLog)) pieces.Add(launchLog);
        // With neither stream nor log text, a fixed hint naming the log file is returned.
        return pieces.Count == 0
            ? "MoonClient_Server\\MoonClientLauncher.log를 확인해 주세요."
            : string.Join(Environment.NewLine, pieces);
    }

    private static string ReadRecentLaunchLog(string root)
    {
        try
        {
            string path = Path.Combine(root, "MoonClient_Server", "MoonClientLauncher.log");
            if (!File.Exists(path)) return "실행 기록 없음: " + path;
            // Only the last 8 lines are included.
            var lines = File.ReadLines(path).TakeLast(8);
            return "최근 실행 기록 (" + path + "):\n" + string.Join(Environment.NewLine, lines);
        }
        catch (Exception error) { return "실행 기록을 읽지 못했습니다: " + error.Message; }
    }

    public static async Task<string> ResolveIpv4Async(string host)
    {
        // A literal address must be IPv4 and comes back in IPAddress's normal form; "::1", for
        // example, throws.
        if (IPAddress.TryParse(host, out var literal))
        {
            if (literal.AddressFamily != AddressFamily.InterNetwork)
                throw new InvalidOperationException("현재 접속기는 IPv4 서버 주소를 사용합니다.");
            return literal.ToString();
        }
        // For a host name, the first IPv4 address in the DNS result is used; a host with only IPv6
        // addresses throws.
        var addresses = await Dns.GetHostAddressesAsync(host);
        string? ipv4 = addresses.FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork)?.ToString();
        return ipv4 ?? throw new InvalidOperationException(host + "의 IPv4 주소가 없습니다.");
    }

    private static bool IsInsideRoot(string root, string candidate)
    {
        // One trailing separator is appended so that root C:\Game does not accept C:\Games\x. The
        // comparison ignores case, and candidate must already be a full path.
        string fullRoot = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return candidate.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
    }
}
