using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Text.Json;

namespace MibeRen.Services;

/// <summary>
/// The machine's network adapters: name, kind, state and speed, without addresses. Never throws.
/// </summary>
internal static class NetworkEvidence
{
    internal static object Snapshot()
    {
        try
        {
            return new
            {
                state = "captured",
                adapters = NetworkInterface.GetAllNetworkInterfaces().Select(adapter => new
                {
                    adapter.Name, adapter.Description, type = adapter.NetworkInterfaceType.ToString(),
                    status = adapter.OperationalStatus.ToString(), speedMbps = adapter.Speed / 1_000_000
                }).ToArray()
            };
        }
        catch (Exception error) { return new { state = "unavailable", error = error.GetType().Name }; }
    }
}

/// <summary>
/// Copies the object and packet journal that the in-game hook keeps in the session
/// (object-packet-journal.json, at most 2 MiB) into the incident as object-packet-evidence.json, or
/// records there why it is unavailable. Never throws.
/// </summary>
internal static class ClientObjectEvidence
{
    internal static object Export(string session, string folder, int pid)
    {
        object result;
        bool captured = false;
        try
        {
            string source = Path.Combine(session, "object-packet-journal.json");
            if (!File.Exists(source)) result = new { state = "unavailable", reason = "journal_not_present", pid };
            else
            {
                using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                if (input.Length > 2_097_152) throw new IOException("evidence budget exceeded");
                using var journal = JsonDocument.Parse(input);
                result = new { state = "captured", pid, journal = journal.RootElement.Clone() };
                captured = true;
            }
        }
        catch (Exception error) { result = new { state = "unavailable", reason = error.GetType().Name, pid }; }
        try { DiagnosticFiles.AtomicJson(folder, "object-packet-evidence.json", result); }
        catch (Exception error) { return new { state = "unwritten", reason = error.GetType().Name }; }
        return new { file = "object-packet-evidence.json", captured };
    }
}

/// <summary>
/// Application Error (1000), Windows Error Reporting (1001) and Application Hang (1002) events of
/// the last six hours whose data names the game's pid, written to windows-error-events.json. The
/// event log is Windows-only; elsewhere, or when it can't be read in 3 seconds, the file says
/// unavailable. Never throws.
/// </summary>
internal static class ClientWindowsErrorEvidence
{
    internal static async Task<object> CollectAsync(Process game, string folder)
    {
        object result;
        try
        {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows event log");
            string pid = "0x" + game.Id.ToString("x");
            result = await Task.Run(() => Read(pid)).WaitAsync(TimeSpan.FromSeconds(3));
        }
        catch (Exception error) { result = new { state = "unavailable", error = error.GetType().Name }; }
        try { DiagnosticFiles.AtomicJson(folder, "windows-error-events.json", result); }
        catch (Exception error) { return new { state = "unwritten", error = error.GetType().Name }; }
        return result;
    }

    [SupportedOSPlatform("windows")]
    private static object Read(string pid)
    {
        var query = new EventLogQuery("Application", PathType.LogName,
            "*[System[(EventID=1000 or EventID=1001 or EventID=1002) and TimeCreated[timediff(@SystemTime) <= 21600000]]]")
        { ReverseDirection = true };
        using var reader = new EventLogReader(query) { BatchSize = 1 };
        var events = new List<object>();
        for (int scanned = 0; scanned < 64 && events.Count < 8; scanned++)
        {
            using var record = reader.ReadEvent(TimeSpan.FromMilliseconds(100));
            if (record is null) break;
            string[] data = record.Properties.Select(p => p.Value?.ToString() ?? "").ToArray();
            if (!data.Any(value => value.Equals(pid, StringComparison.OrdinalIgnoreCase))) continue;
            events.Add(new { id = record.Id, at = record.TimeCreated?.ToUniversalTime(), provider = record.ProviderName,
                data = data.Select(value => value.Length > 260 ? value[..260] : value).ToArray() });
        }
        return new { state = events.Count == 0 ? "no_matching_event" : "matched", events };
    }
}
