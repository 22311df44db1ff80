/*
 * Scans the store's av-evidence folder for bundles whose saved snapshot did not match, rebuilds
 * each failure's time window and context, and queries the antivirus log again. A requery with
 * events goes to Persist with a minimal parent report built from the bundle. Writing the marker
 * with both counts ends the work for that store, while a cancellation writes no marker, so the
 * next call starts over.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MibeRen.Services;

/// <summary>
/// Once per store, asks the antivirus log again about each failure whose local av-evidence copy
/// found no detection: Defender may log an event after the first query ran. Only a requery that
/// matches is queued, through Persist's historical path, whose stable ids keep a repeat from
/// duplicating reports. Bundles older than the event log's window are skipped.
/// </summary>
internal static class AntivirusHistory
{
    private const string Marker = "av-history.json";

    internal static async Task RecoverOnceAsync(CrashReportStore store, CancellationToken token)
    {
        try
        {
            // The marker's presence alone gates the run, and its content is never read here.
            if (File.Exists(DiagnosticFiles.Child(store.Root, Marker))) return;
            string folder = DiagnosticFiles.Child(store.Root, "av-evidence");
            int requeried = 0, matched = 0;
            if (Directory.Exists(folder))
                foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*.json")
                    .Where(f => Regex.IsMatch(f.Name, "^[a-f0-9]{32}\\.json$") && f.Length <= 65_536))
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        using var bundle = JsonDocument.Parse(await File.ReadAllTextAsync(file.FullName, token));
                        var root = bundle.RootElement;
                        if (root.GetProperty("snapshot").GetProperty("state").GetString() == "matched") continue;
                        var occurred = DateTimeOffset.Parse(root.GetProperty("occurredUtc").GetString()!);
                        var from = occurred.AddHours(-1);
                        // The window opens an hour before the failure, and a bundle whose window
                        // start is more than eight days old is skipped.
                        if (from < DateTimeOffset.UtcNow.AddDays(-8)) continue;
                        var context = root.GetProperty("context").Deserialize<LauncherFailureReport.Context>(DiagnosticFiles.Json)!;
                        // The window closes 12 hours after the failure or now, whichever is
                        // earlier, so a failure at 10:00 checked at 15:00 is queried from 09:00 to
                        // 15:00.
                        var until = occurred.AddHours(12) < DateTimeOffset.UtcNow ? occurred.AddHours(12) : DateTimeOffset.UtcNow;
                        requeried++;
                        var snapshot = await AntivirusDiagnostics.CaptureRangeAsync(store.ClientRoot,
                            LauncherFailureReport.Relative(context.RelativePath), from, until);
                        if (snapshot.Events.Length == 0) continue;
                        matched++;
                        var parent = new AutomaticCrashReport(root.GetProperty("parentReportId").GetString()!,
                            occurred.ToString("O"), "patch_failure", "", "", "", "",
                            typeof(AntivirusHistory).Assembly.GetName().Version?.ToString() ?? "", [], null!);
                        AntivirusDiagnostics.Persist(store, parent, context, snapshot, historical: true);
                    }
                    catch (Exception error) when (error is not OperationCanceledException)
                    {
                        // A malformed or unreadable bundle costs only itself, and the loop moves
                        // on to the next file.
                        System.Diagnostics.Trace.WriteLine("AV_HISTORY " + file.Name + " " + error.GetType().Name);
                    }
                }
            // Written even when the folder is missing or empty, so the scan is not repeated for
            // this store.
            DiagnosticFiles.AtomicJson(store.Root, Marker, new { at = DateTimeOffset.UtcNow, requeried, matched });
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { System.Diagnostics.Trace.WriteLine("AV_HISTORY " + error.GetType().Name); }
    }
}
