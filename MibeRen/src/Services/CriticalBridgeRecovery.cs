namespace MibeRen.Services;

internal sealed record CriticalBridgeAssessment(string Kind, bool RetryableRestart);

/// <summary>
/// Reads a failed critical bridge's logs, whose lines are space-separated key=value tokens as in
/// StartupCallEvidence. The last kind= names the failure. A restart is retryable only when the
/// bridge log's last gameProcess= and the loader log's last extractor= both say none; a
/// fixed_asset_verification failure never is. The assessment travels on the exception.
/// </summary>
internal static class CriticalBridgeRecovery
{
    private const string Key = "MibeRen.CriticalBridge";

    internal static CriticalBridgeAssessment Mark(Exception failure, string bridgeLog, string loaderLog)
    {
        string kind = Last(bridgeLog, "kind");
        if (kind.Length == 0) kind = "unclassified";
        var assessment = new CriticalBridgeAssessment(kind,
            kind != "fixed_asset_verification"
            && Last(bridgeLog, "gameProcess") == "none"
            && Last(loaderLog, "extractor") == "none");
        failure.Data[Key] = assessment;
        return assessment;
    }

    /// <summary>
    /// Null unless the error, or one it wraps, was marked by Mark.
    /// </summary>
    internal static CriticalBridgeFailure? From(Exception error, bool stale, bool launcherShuttingDown,
        bool ownerReinstallRequired)
    {
        for (Exception? item = error; item is not null; item = item.InnerException)
            if (item.Data[Key] is CriticalBridgeAssessment assessment)
                return new(assessment.Kind, assessment.RetryableRestart, stale, launcherShuttingDown,
                    ownerReinstallRequired);
        return null;
    }

    private static string Last(string log, string key) =>
        log.Split('\n').Select(line => StartupCallEvidence.Value(line.TrimEnd('\r'), key))
            .LastOrDefault(value => value.Length > 0) ?? "";
}
