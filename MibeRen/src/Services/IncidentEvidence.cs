/*
 * Gathers a session's socket and exception evidence from JSON files in one folder, writes it to
 * incident-evidence.json and returns a small correlation summary. Each source is read in its own
 * try, so a missing or malformed file adds a note naming the exception type instead of stopping
 * the write. When the native fault dump is present and has an evidence property, it replaces the
 * latest exception-journal record. The caller's pid and start ticks are written unchanged.
 */
using System.Text.Json;
using MibeRen.Models;

namespace MibeRen.Services;

internal static class IncidentEvidence
{
    internal static object Write(string folder, int pid, long start)
    {
        object? socket = null;
        object? exception = null;
        var notes = new List<string>();
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "socket-history.json")));
            if (document.RootElement.TryGetProperty("Events", out var events))
            {
                // Only events whose Outcome is one of these seven strings count as abnormal. An
                // event with no Outcome property makes GetProperty throw, which ends in the catch
                // as a socket_history note.
                var abnormal = events.EnumerateArray()
                    .Where(e => e.GetProperty("Outcome").GetString() is "connection_reset" or "peer_close_event"
                        or "connection_aborted" or "timed_out" or "peer_eof" or "local_close_completed"
                        or "socket_error")
                    .ToArray();
                // On an empty array, LastOrDefault yields a default JsonElement whose ValueKind is
                // Undefined, and that maps to null. Clone is needed because the elements belong to
                // a document that is disposed when this block ends. observedCount counts every
                // event, not just the abnormal ones.
                socket = new
                {
                    latestAbnormal = abnormal.LastOrDefault().ValueKind == JsonValueKind.Undefined ? (JsonElement?)null : abnormal.Last().Clone(),
                    observedCount = events.GetArrayLength(), source = "socket-history.json",
                    boundary = "Observed socket outcome, not an inferred underlying network or packet defect."
                };
            }
            else notes.Add("socket_history_not_ready");
        }
        catch (Exception ex) { notes.Add("socket_history: " + ex.GetType().Name); }
        try
        {
            // The journal and the fault dump share one try, so a failure reading
            // exception-evidence.json leaves exception null and also skips native-fault.json.
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "exception-evidence.json")));
            if (document.RootElement.TryGetProperty("Records", out var entries) && entries.GetArrayLength() > 0)
                exception = new { source = "native_exception_journal", latest = entries.EnumerateArray().Last().Clone(),
                    boundary = "First-chance exception. Exit-code match is evidence, not proof of the first corrupting write." };
            var fault = Path.Combine(folder, "native-fault.json");
            if (File.Exists(fault))
            {
                using var faultDocument = JsonDocument.Parse(File.ReadAllText(fault));
                if (faultDocument.RootElement.TryGetProperty("evidence", out var evidence))
                    exception = new { source = "validated_fault_time_dump", evidence = evidence.Clone(),
                        dumpRetained = "native-fault-context.json" };
            }
        }
        catch (Exception ex) { notes.Add("exception_evidence: " + ex.GetType().Name); }
        var incident = new { schema = 1, pid, processStartUtcTicks = start, writtenAt = DateTimeOffset.UtcNow,
            socket, exception, notes, rootCauseConfirmed = false,
            note = "Match server connection trace by character, UTC timestamp and endpoint. NAT, VPN and clock skew require explicit correlation; do not merge solely by close time.",
            authoritativeFiles = "AIONClnt.err tails are supporting history only. Their internal crash timestamps must match this process/session before attribution." };
        File.WriteAllText(Path.Combine(folder, "incident-evidence.json"), JsonSerializer.Serialize(incident, new JsonSerializerOptions { WriteIndented = true }));
        // The summary only reports whether each source produced an object and how many notes were
        // collected; the details are in the written file.
        return new { socketCorrelated = socket != null, exceptionCorrelated = exception != null, notes = notes.Count };
    }
}
