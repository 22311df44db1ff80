namespace MibeRen.Services;

/// <summary>
/// Launch-start evidence semantics used by retry and cleanup code.
///
/// Retryable is a safety proof, not a statement about whether a failure was
/// transient. A retry is legal only after the bridge has proved that the failed
/// helper left no game process, launch mutex, live live-time extractor. The
/// type also describes cancellation and fixed-asset verification failures; the
/// latter are durable transport defects and therefore remain Retryable=false.
/// </summary>
internal sealed record CriticalBridgeFailure(
    string Kind,
    bool Retryable,
    bool CleanupConfirmed,
    bool Cancelled,
    // A required bridge reached its intended security denial. This is a
    // successful product outcome for a security-installation smoke test, not
    // permission to retry or to claim that launcher verification passed. The
    // companion reports carry the authoritative security event fields.
    bool SecurityBlocked)
{
    /// <summary>
    /// Cancellation or a security block rules out a retry even when Retryable and CleanupConfirmed
    /// are both true.
    /// </summary>
    internal bool CanRetry =>
        Retryable && CleanupConfirmed && !Cancelled && !SecurityBlocked;
}
