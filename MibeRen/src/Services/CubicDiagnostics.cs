using System.Diagnostics;

namespace MibeRen.Services;

/// <summary>
/// Keeps the cubic UI helper's log for one connected session: the lines MoonCubicUi.log gains
/// from the capture's start until the session ends or the game exits, written with the session's
/// identity to error/MoonCubicDiagnostics.json. Its failures stay in that record or the trace.
/// </summary>
internal sealed class CubicDiagnostics(string clientRoot)
{
    internal string? StartupRecovery { get; init; }

    internal async Task CaptureAsync(Process game, long startUtcTicks, string clientVersion, CancellationToken token)
    {
        var started = DateTimeOffset.UtcNow;
        string state = "session_ended";
        BridgeInvocationEvidence? log = null;
        try
        {
            log = new BridgeInvocationEvidence(Path.Combine(clientRoot, "MoonClient_Server", "MoonCubicUi.log"));
            await game.WaitForExitAsync(token);
            state = "game_exited";
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { state = "unavailable: " + error.GetType().Name; }
        try
        {
            DiagnosticFiles.AtomicJson(Path.Combine(clientRoot, "error"), "MoonCubicDiagnostics.json", new
            {
                started, ended = DateTimeOffset.UtcNow, pid = game.Id, processStartUtcTicks = startUtcTicks,
                clientVersion, startupRecovery = StartupRecovery, state, log = log?.ReadCurrent()
            });
        }
        catch (Exception error) { Trace.WriteLine("CUBIC_DIAGNOSTICS " + error.GetType().Name); }
    }
}
