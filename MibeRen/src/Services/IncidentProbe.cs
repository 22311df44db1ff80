/*
 * Runs an embedded helper executable against the game process for a bounded time and records what
 * it produced. The helper is copied from an assembly resource into a fresh per-run folder beside
 * the incident folder. It is hashed through a read handle kept open for the whole run, then
 * started with a request line that identifies both processes. Its two log files are copied into
 * the incident folder only after its exit is confirmed, and then the temporary files are removed.
 * Every outcome, including failure, ends in incident-probe.json, which is also returned.
 */
using MibeRen.Models;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;

namespace MibeRen.Services;

internal static class IncidentProbe
{
    internal static Task<object> CollectAsync(Process game, long expectedStartTicks, string folder,
        DateTimeOffset detectedAt)
    {
        // Task.Run unwraps the async delegate, so the synchronous copying and hashing before the
        // first await run on the thread pool and not on the caller.
        return Task.Run<object>(() => CollectCoreAsync(game, expectedStartTicks, folder, detectedAt));
    }

    private static async Task<object> CollectCoreAsync(Process game, long expectedStartTicks, string folder,
        DateTimeOffset detectedAt)
    {
        var timer = Stopwatch.StartNew();
        var result = new Dictionary<string, object?>
        {
            ["schema"] = 1,
            ["detectedAt"] = detectedAt,
            ["captureStartedAt"] = DateTimeOffset.UtcNow,
            ["pid"] = game.Id,
            ["processStartUtcTicks"] = expectedStartTicks,
            ["readOnly"] = true,
            ["stackCaptured"] = false,
            ["waitChainIsNotStack"] = true,
            ["rawWarpLogsIncluded"] = false,
            ["rootCauseConfirmed"] = false,
            ["budgetSeconds"] = 6,
            ["state"] = "not_started"
        };
        var exported = new List<object>();
        string? work = null;
        OwnedGameProcess? worker = null;
        FileStream? lease = null;
        var exitConfirmed = false;
        try
        {
            // A live process whose start time differs from the expected ticks is rejected; an
            // exited process skips this check.
            if (!game.HasExited && game.StartTime.ToUniversalTime().Ticks != expectedStartTicks)
                throw new IOException("Owned client identity changed");
            var parent = Path.GetDirectoryName(folder)!;
            work = DiagnosticFiles.Child(parent, "incident_probe_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            using var resource = typeof(IncidentProbe).Assembly.GetManifestResourceStream(
                "MibeRen.Diagnostics.MoonIncidentProbe.exe") ?? throw new IOException("Incident observer resource missing");
            var helper = DiagnosticFiles.Child(work, "MoonIncidentProbe.exe");
            using (var stream = new FileStream(helper, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                resource.CopyTo(stream);
            // FileShare.Read on this handle denies other writers and deleters while it is open, so
            // the file hashed here stays the file that gets executed. The handle is released in
            // finally, before the helper is deleted.
            lease = new FileStream(helper, FileMode.Open, FileAccess.Read, FileShare.Read);
            result["observerSha256"] = Convert.ToHexString(SHA256.HashData(lease));
            using var self = Process.GetCurrentProcess();
            // Five space-separated numbers: the game PID, the game start, this process's PID, its
            // start and the detection time. The times are FILETIME values, counted in 100 ns units
            // since 1601 UTC and converted from .NET ticks.
            var request = $"{game.Id} {new DateTime(expectedStartTicks, DateTimeKind.Utc).ToFileTimeUtc()} {self.Id} {self.StartTime.ToUniversalTime().ToFileTimeUtc()} {detectedAt.UtcDateTime.ToFileTimeUtc()}";
            worker = OwnedGameProcess.Start(helper, request, work);
            result["helperPid"] = worker.Process.Id;
            try
            {
                // The six-second wait matches budgetSeconds. Exit code 0 gives observer_completed;
                // any other code gives observer_failed.
                await ProcessExitSignal.WaitAsync(worker.Process, TimeSpan.FromSeconds(6));
                exitConfirmed = true;
                result["exitCode"] = worker.Process.ExitCode;
                result["state"] = worker.Process.ExitCode == 0 ? "observer_completed" : "observer_failed";
            }
            catch (TimeoutException)
            {
                result["state"] = "observer_timed_out_partial_evidence";
                // Reading Handle makes this second Process object hold its own handle before
                // worker is disposed, so the exit can still be awaited for one more second.
                using var observe = Process.GetProcessById(worker.Process.Id);
                _ = observe.Handle;
                worker.Dispose(); worker = null;
                try
                {
                    await ProcessExitSignal.WaitAsync(observe, TimeSpan.FromSeconds(1));
                    exitConfirmed = true;
                }
                catch (TimeoutException)
                {
                    result["helperCleanup"] = "termination_pending";
                }
            }
            foreach (var name in new[] { "warp-incident.log", "incident-waits.log" })
                try
                {
                    var source = DiagnosticFiles.Child(work, name);
                    if (!File.Exists(source)) { exported.Add(new { file = name, status = "not_present" }); continue; }
                    // Logs are copied only once the helper's exit is confirmed. Each file has its
                    // own try, so one failure does not stop the other.
                    if (!exitConfirmed) { exported.Add(new { file = name, status = "skipped_helper_still_exiting" }); continue; }
                    using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
                    // Files over 262,144 bytes (256 KiB) are refused and reported as unavailable.
                    if (input.Length > 262_144) throw new IOException("Incident evidence size limit");
                    var target = DiagnosticFiles.Child(folder, name);
                    using var output = File.Create(target);
                    input.CopyTo(output);
                    exported.Add(new { file = name, status = "captured", bytes = output.Length });
                }
                catch (Exception ex) { exported.Add(new { file = name, status = "unavailable", error = ex.GetType().Name }); }
        }
        catch (Exception ex) { result["state"] = "unavailable"; result["error"] = ex.GetType().Name; }
        finally
        {
            worker?.Dispose();
            lease?.Dispose();
            if (work != null) try
                {
                    foreach (var name in new[] { "MoonIncidentProbe.exe", "warp-incident.log", "incident-waits.log" })
                        DiagnosticFiles.Delete(work, name);
                    // Only the known names are deleted. The folder is removed only when it is
                    // empty, and not recursively, so any other entry is left in place.
                    if (!Directory.EnumerateFileSystemEntries(work).Any()) Directory.Delete(work, false);
                }
                catch (Exception ex) { result["helperFileCleanup"] = ex.GetType().Name; }
        }
        result["elapsedMs"] = timer.ElapsedMilliseconds;
        result["files"] = exported;
        result["limitations"] = "Bounded read-only wait chains, not stacks. Access failures/unsupported waits are unknown. WARP labels come only from recent timestamped service-log tails; absent events do not prove a healthy tunnel or causality.";
        DiagnosticFiles.AtomicJson(folder, "incident-probe.json", result);
        return result;
    }
}
