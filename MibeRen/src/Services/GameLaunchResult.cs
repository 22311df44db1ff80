/*
 * Carries a launch's success flag and message, plus an optional executable, arguments and
 * init-only diagnostic details.
 */
namespace MibeRen.Services;

public sealed record GameLaunchResult(bool Success, string Message, string? Executable = null, string? Arguments = null)
{
    internal EarlyStartupCrash? EarlyCrash { get; init; }
    internal bool SecurityBlocked { get; init; }
    internal CriticalBridgeFailure? CriticalBridge { get; init; }
    internal string? AttemptId { get; init; }
}
