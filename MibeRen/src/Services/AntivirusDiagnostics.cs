/*
 * Collects antivirus detection evidence that concerns the launcher's own files and turns it into
 * crash-report entries. CaptureAsync and CaptureRangeAsync check the time window and let only one
 * event-log reader run at a time. That reader is Capture: it queries the Defender operational log
 * newest-first using BuildEventQuery, keeps the events that Parse ties to an owned file under the
 * install root, and adds a short stage timeline taken from two local logs. Each event field passes
 * through a shape filter that yields an empty string, not the raw text, when the value does not
 * fit. Persist fans a Snapshot out into several fact-list reports and, for a current failure,
 * keeps a local JSON bundle.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Security.Cryptography;

namespace MibeRen.Services;

internal static class AntivirusDiagnostics {
    /// <summary>
    /// Holds at most one event-log query in flight across all callers. CaptureRangeAsync takes it
    /// without waiting, and the Capture task releases it, so a timed-out query keeps it held until
    /// that reader actually finishes.
    /// </summary>
    private static readonly SemaphoreSlim ReaderGate = new(1, 1);

    /// <summary>
    /// Normalises any parseable GUID to the hyphenated lowercase "D" form; any other text becomes
    /// an empty string.
    /// </summary>
    private static string GuidValue(string value) => Guid.TryParse(value, out Guid g) ? g.ToString("D") : "";
    /// <summary>
    /// Accepts exactly the given number of hex digits and returns them uppercased. For example, a
    /// 40-character SHA1 passes with digits 40, while a 39-character one returns an empty string.
    /// </summary>
    private static string HashValue(string value, int digits) => Regex.IsMatch(value, @"\A[0-9a-fA-F]{" + digits + @"}\z") ? value.ToUpperInvariant() : "";

    /// <summary>
    /// Accepts either a plain dotted version or a short comma list of AV/NIS-tagged versions. "AV:
    /// 1.2.3, NIS: 4.5" becomes "AV=1.2.3;NIS=4.5", with keys sorted ordinally.
    /// </summary>
    private static string ProductVersion(string value) {
        string single = Version(value);
        if (single.Length > 0) return single;
        // Applies only to the comma-list form; a plain version has already returned, and inputs
        // over 120 characters are dropped.
        if (value.Length > 120) return "";
        string[] parts = value.Split(',');
        SortedDictionary<string, string> result = new(StringComparer.Ordinal);
        foreach (string raw in parts) {
            Match match = Regex.Match(raw.Trim(), @"\A(AV|NIS)\s*:\s*([0-9]{1,8}(?:\.[0-9]{1,8}){1,4})\z", RegexOptions.IgnoreCase);
            // Any part that is not a tagged version, or a tag repeated case-insensitively such as
            // "AV:1.0, av:2.0", rejects the whole value instead of keeping a partial result.
            if (!match.Success || !result.TryAdd(match.Groups[1].Value.ToUpperInvariant(), match.Groups[2].Value)) return "";
        }
        return string.Join(";", result.Select(p => p.Key + "=" + p.Value));
    }

    /// <summary>
    /// Maps an event-log read exception to a fixed category string, the HRESULT as "0x" plus eight
    /// uppercase hex digits, and a numeric native code, without keeping any exception text.
    /// </summary>
    internal static QueryFailure DescribeReadFailure(Exception error) {
        // The two specific event-log exceptions are tested before EventLogException because switch
        // arms match in order and they derive from it.
        string kind = error switch {
            EventLogNotFoundException => "event_log_not_found", EventLogReadingException => "event_log_read_error",
            EventLogException => "event_log_error", UnauthorizedAccessException => "access_denied",
            System.Security.SecurityException => "security_error", IOException => "io_error",
            ArgumentException => "query_argument_error", _ => "other_error"
        };
        // The native code comes from an inner Win32Exception when there is one. Otherwise, if the
        // HRESULT facility field (bits 16–28, read with an unsigned shift) equals 7, the low 16
        // bits are used; any other case gives an empty string.
        return new(kind, "0x" + error.HResult.ToString("X8"),
            (error.InnerException as System.ComponentModel.Win32Exception)?.NativeErrorCode.ToString(CultureInfo.InvariantCulture) ??
            ((error.HResult >>> 16 & 0x1FFF) == 7 ? (error.HResult & 0xFFFF).ToString(CultureInfo.InvariantCulture) : ""));
    }
    /// <summary>
    /// Returns the value cut to max characters only if it uses letters, digits, spaces and the
    /// listed punctuation, and contains no '@', no "://" and no drive-letter-and-slash sequence;
    /// otherwise it returns an empty string.
    /// </summary>
    private static string Token(string value, int max = 120) => Regex.IsMatch(value, @"\A[\p{L}\p{N} :!_.+%/()\-]*\z")
        && !value.Contains('\\') && !value.Contains('@') && !value.Contains("://") && !Regex.IsMatch(value, @"[A-Za-z]:/")
        ? value[..Math.Min(max, value.Length)] : "";
    /// <summary>
    /// Digits only, 1 to 20 of them, so any unsigned 64-bit decimal fits.
    /// </summary>
    private static string Number(string value) => Regex.IsMatch(value, @"\A[0-9]{1,20}\z") ? value : "";
    /// <summary>
    /// Two to five dot-separated numeric parts, e.g. "4.18.1" passes but "4" alone does not.
    /// </summary>
    private static string Version(string value) => Regex.IsMatch(value, @"\A[0-9]{1,8}(\.[0-9]{1,8}){1,4}\z") ? value : "";
    /// <summary>
    /// A timestamp without an offset is read as UTC. The result is re-emitted in round-trip "O"
    /// form, so values from different sources sort and compare as text.
    /// </summary>
    private static string Utc(string value) => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset t) ? t.ToUniversalTime().ToString("O") : "";

    /// <summary>
    /// Turns one event's XML into an Event, or returns null when the event is not one of the
    /// watched IDs, comes from a different provider, or names no owned file under root. When
    /// relative is non-empty, only that single file counts as owned.
    /// </summary>
    internal static Event? Parse(string xml, string root, string relative) {
        // The length check and the matching MaxCharactersInDocument bound parsing cost.
        // Prohibiting DTDs and clearing the resolver keeps the reader from fetching or expanding
        // external content.
        if (xml.Length > 65_536) return null;
        using var reader = XmlReader.Create(new StringReader(xml),
            new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 65_536 });
        XDocument document = XDocument.Load(reader);
        XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
        XElement? system = document.Root?.Element(ns + "System");
        string id = system?.Element(ns + "EventID")?.Value ?? "";
        if (id is not ("1116" or "1117" or "1118" or "1119" or "1015")) return null;
        if ((string?)system?.Element(ns + "Provider")?.Attribute("Name") != "Microsoft-Windows-Windows Defender") return null;
        // EventData names are grouped case-insensitively and only the first value is kept, so a
        // repeated name cannot throw in ToDictionary.
        var data = document.Descendants(ns + "Data").Where(e => e.Attribute("Name") != null).GroupBy(e => (string)e.Attribute("Name")!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.OrdinalIgnoreCase);
        // Returns the first non-empty value among alternative field names, which lets one lookup
        // cover differently named fields for the same fact.
        string Value(params string[] names) => names.Select(n => data.GetValueOrDefault(n, "")).FirstOrDefault(v => v.Length > 0) ?? "";
        string detected = data.GetValueOrDefault("Path", "");
        // With no specific file given, the fixed list of launcher and game binaries is used as the
        // set of owned files.
        string[] owned = relative.Length > 0 ? [LauncherFailureReport.Relative(relative)] : new[] {
            "MoonClient_Server/MoonRetuneUiBridge64.exe",
            "MoonClient_Server/MoonRetuneUiBridge32.exe",
            "MoonClient_Server/Thunderer/MoonThundererRuntime64.exe",
            "bin64/aion.bin",
            "MibeRen.exe"
        };
        string? matched = null;
        // The Path field may hold several ';'-separated entries. Each one is stripped of at most
        // one scheme-like prefix, then tested.
        foreach (string raw in detected.Split(';')) {
            string candidate = raw.Trim();
            foreach (string prefix in new[] { "file:_", "containerfile:_" }) {
                if (!candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                candidate = candidate[prefix.Length..];
                break;
            }
            // Relative or malformed entries are skipped, so only absolute paths are resolved
            // against root.
            if (!Path.IsPathFullyQualified(candidate)) continue;
            candidate = Path.GetFullPath(candidate);
            foreach (string r in owned.Where(r => r.Length > 0)) {
                // A detection counts both for the installed file and for its copy under the
                // ".moon-patch/stage" directory. When several entries match, the last match wins.
                foreach (string wanted in new[] { r, ".moon-patch/stage/" + r }) {
                    // Both sides go through GetFullPath, so separator style and ".." segments do
                    // not affect the case-insensitive comparison.
                    if (candidate.Equals(Path.GetFullPath(Path.Combine(root, wanted)), StringComparison.OrdinalIgnoreCase)) matched = wanted;
                }
            }
        }
        if (matched == null) return null;
        string rawProcess = data.GetValueOrDefault("Process Name", "");
        // The process name is reduced to one of a fixed set of leaf names. It reports
        // "unavailable" when the field is absent and "other_process" for anything else, so no
        // foreign path or name is kept.
        string process = "unavailable";
        if (rawProcess.Length > 0) {
            string leaf = Path.GetFileName(rawProcess);
            process = new[] { "MoonRetuneUiBridge64.exe", "MoonRetuneUiBridge32.exe",
                "MoonThundererRuntime64.exe", "MibeRen.exe", "aion.bin", "MsMpEng.exe" }
                .FirstOrDefault(name => name.Equals(leaf, StringComparison.OrdinalIgnoreCase)) ?? "other_process";
        }
        // Every field is passed through a shape filter; a value that fails its filter is stored as
        // an empty string rather than dropped or kept raw.
        return new Event(id, Number(system?.Element(ns + "EventRecordID")?.Value ?? ""), Utc((string?)system?.Element(ns + "TimeCreated")?.Attribute("SystemTime") ?? ""), Utc(data.GetValueOrDefault("Detection Time", "")),
            matched, Token(data.GetValueOrDefault("Threat Name", "")),
            Token(Value("Source Name", "Detection Source")),
            Token(Value("Origin Name", "Detection Origin")),
            Token(Value("Type Name", "Detection Type")),
            Token(Value("Action Name", "Action")),
            Token(data.GetValueOrDefault("Error Code", ""), 32),
            process, ProductVersion(data.GetValueOrDefault("Engine Version", "")), ProductVersion(Value("Security intelligence Version", "Signature Version")),
            Version(data.GetValueOrDefault("Product Version", "")), new(
            GuidValue(data.GetValueOrDefault("Detection ID", "")), Number(data.GetValueOrDefault("Threat ID", "")),
            Number(data.GetValueOrDefault("Source ID", "")), Number(data.GetValueOrDefault("Origin ID", "")),
            Number(data.GetValueOrDefault("Type ID", "")), Number(system?.Element(ns + "Execution")?.Attribute("ProcessID")?.Value ?? ""),
            HashValue(Value("SHA256", "SHA-256", "File SHA256"), 64),
            HashValue(Value("SHA1", "SHA-1", "File SHA1"), 40)));
    }

    /// <summary>
    /// Extracts stage markers from launcher log text. It keeps only allow-listed stage names that
    /// are stamped within the last 24 hours of now (or up to one minute ahead) and returns the last
    /// 8 in input order.
    /// </summary>
    internal static string[] ParseTimeline(string text, DateTimeOffset now) {
        HashSet<string> allow = new() { "WAIT_GAME_STATE", "WAIT_GAME_STEP", "WAIT_GAME_READY", "WAIT_GAME_TIMEOUT",
            "WAIT_GAME_ERROR", "UI_SCALE_200_READY", "THUNDERER_ENTRY_OBSERVER", "THUNDERER_LEGION_EARLY_READY",
            "THUNDERER_REQUIRED_BUNDLE_READY", "STATUS_SPEED_PRECISION", "OK", "ERROR", "FAIL_CLOSED",
            "RETUNE_STUB_WRITE_BEGIN", "RETUNE_STUB_READBACK_OK", "RETUNE_STUB_RX_READY", "RETUNE_STUB_CACHE_READY",
            "RETUNE_STUB_PREPARE_FAILED", "GAME_RESUMED_PASSIVE_DIAGNOSTICS", "PARTICLE_CLEANUP_GUARD_VERIFIED",
            "DIAGNOSTIC_STARTING", "NATIVE_LAUNCHED" };
        List<string> rows = [];
        // A Windows "\r\n" ending leaves a trailing '\r' on each line; both patterns accept it as
        // the whitespace that ends a token.
        foreach (string raw in text.Split('\n')) {
            // The timestamp must open the line and be followed by one space and an uppercase stage
            // token ending at whitespace or end of line, e.g. "… WAIT_GAME_READY pid=42".
            Match match = Regex.Match(raw, @"\A(?<time>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3}) (?<stage>[A-Z][A-Z0-9_]+)(?:\s|$)");
            if (!match.Success || !allow.Contains(match.Groups["stage"].Value)) continue;
            // Log timestamps are local wall-clock times, so they are parsed as local before
            // conversion to UTC.
            if (!DateTime.TryParseExact(match.Groups["time"].Value, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var local)) continue;
            DateTimeOffset at = new(local);
            if (at < now.AddHours(-24) || at > now.AddMinutes(1)) continue;
            Match pid = Regex.Match(raw, @"(?:^|\s)pid=(\d{1,10})(?:\s|$)");
            // An allowed line with a pid token becomes "<UTC in O form> WAIT_GAME_READY pid=42";
            // the pid is kept only when it is 1 to 10 digits.
            rows.Add(at.ToUniversalTime().ToString("O") + " " + match.Groups["stage"].Value + (pid.Success ? " pid=" + pid.Groups[1].Value : ""));
        }
        return rows.TakeLast(8).ToArray();
    }

    /// <summary>
    /// Reads the tail of two launcher logs under root and merges their markers. Files that are
    /// missing, fail DiagnosticFiles.IsPlain, or throw I/O or access errors are silently skipped.
    /// </summary>
    private static string[] Timeline(string root) {
        List<string> rows = [];
        foreach (string relative in new[] { "MoonClient_Server/MoonRetuneUiBridge64.log", "error/MoonClientLauncher.log" }) {
            try {
                string file = Path.GetFullPath(Path.Combine(root, relative));
                if (!DiagnosticFiles.IsPlain(file) || !File.Exists(file)) continue;
                using FileStream stream = new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // Only the final 64 KiB is read. A line cut at the start of that window usually
                // fails the anchored timestamp pattern and is dropped.
                stream.Seek(Math.Max(0, stream.Length - 65_536), SeekOrigin.Begin);
                byte[] buffer = new byte[65_536];
                int count = stream.Read(buffer, 0, buffer.Length);
                rows.AddRange(ParseTimeline(Encoding.UTF8.GetString(buffer, 0, count), DateTimeOffset.UtcNow));
            } catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException) {}
        }
        // Every row starts with a UTC "O" timestamp, so ordinal sorting is chronological; the
        // newest 8 across both files are kept.
        return rows.OrderBy(r => r, StringComparer.Ordinal).TakeLast(8).ToArray();
    }

    /// <summary>
    /// Seven fractional digits and a literal Z give the UTC form used in the SystemTime comparisons
    /// below.
    /// </summary>
    internal static string EventQueryTime(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds the XPath filter for the operational log: the same event IDs that Parse accepts,
    /// bounded inclusively by from and until.
    /// </summary>
    internal static string BuildEventQuery(DateTimeOffset from, DateTimeOffset until) =>
        "*[System[(EventID=1116 or EventID=1117 or EventID=1118 or EventID=1119 or EventID=1015) and " +
        "TimeCreated[@SystemTime >= '" + EventQueryTime(from) + "' and @SystemTime <= '" +
        EventQueryTime(until) + "']]]";

    /// <summary>
    /// Runs the actual log query. State is "matched" when at least one event parsed,
    /// "no_matching_event" when none did, and "access_denied" or "unavailable" with a QueryFailure
    /// when the query itself failed. The timeline is attached in every case.
    /// </summary>
    private static Snapshot Capture(string root, string relative, DateTimeOffset from, DateTimeOffset until) {
        List<Event> events = [];
        string state = "no_matching_event";
        QueryFailure? readFailure = null;
        try {
            string query = BuildEventQuery(from, until);
            using EventLogReader reader = new(new EventLogQuery("Microsoft-Windows-Windows Defender/Operational",
                PathType.LogName, query) { ReverseDirection = true }) { BatchSize = 1 };
            Stopwatch work = Stopwatch.StartNew();
            // The scan stops after 64 records, 4 matches or 1.5 seconds, whichever comes first,
            // which keeps it under the 2-second wait in CaptureRangeAsync.
            for (int scanned = 0; scanned < 64 && events.Count < 4 && work.Elapsed < TimeSpan.FromSeconds(1.5); scanned++) {
                using EventRecord? record = reader.ReadEvent(TimeSpan.FromMilliseconds(75));
                // A null record means the log is exhausted or the 75 ms read timed out; either way
                // the scan ends.
                if (record == null) break;
                try {
                    Event? parsed = Parse(record.ToXml(), root, relative);
                    if (parsed != null) events.Add(parsed);
                } catch (Exception error) when (error is XmlException or ArgumentException or IOException) {}
            }
            if (events.Count > 0) state = "matched";
        } catch (UnauthorizedAccessException error) {
            state = "access_denied";
            readFailure = DescribeReadFailure(error);
        }
        catch (Exception error) when (error is EventLogException or System.Security.SecurityException or IOException or ArgumentException) {
            state = "unavailable";
            readFailure = DescribeReadFailure(error);
        }
        return new(state, [.. events], Timeline(root), readFailure);
    }

    /// <summary>
    /// The default window is the last 24 hours plus one minute ahead, which stays within the
    /// 25-hour limit checked below.
    /// </summary>
    internal static Task<Snapshot> CaptureAsync(string root, string relative)
        => CaptureRangeAsync(root, relative, DateTimeOffset.UtcNow.AddHours(-24), DateTimeOffset.UtcNow.AddMinutes(1));

    internal static async Task<Snapshot> CaptureRangeAsync(string root, string relative, DateTimeOffset from, DateTimeOffset until) {
        // Rejects a reversed window, a span over 25 hours, a start older than 8 days, or an end
        // more than 2 minutes ahead, without touching the log.
        if (from > until || until - from > TimeSpan.FromHours(25) || from < DateTimeOffset.UtcNow.AddDays(-8) || until > DateTimeOffset.UtcNow.AddMinutes(2)) {
            return new Snapshot("invalid_window", [], []);
        }
        // Never start an unbounded native reader after an earlier query has timed out. Fail
        // open while the single bounded reader drains; duplicate/backlogged queries are not
        // newer evidence than the one already in flight.
        if (!ReaderGate.Wait(0)) return new Snapshot("reader_busy", [], []);
        Task<Snapshot> query = Task.Run(() => {
            // The gate is released inside the task when Capture ends, not when the caller stops
            // waiting.
            try { return Capture(root, relative, from, until); } finally { ReaderGate.Release(); }
        });
        // After 2 seconds the caller gets a "timeout" snapshot, while the query task keeps running
        // in the background.
        try { return await query.WaitAsync(TimeSpan.FromSeconds(2)); }
        catch (TimeoutException) { return new Snapshot("timeout", [], []); }
    }

    /// <summary>
    /// Splits one snapshot into reports on the store. Each of up to 4 events gives three reports
    /// (event, versions, correlation), followed by a timeline report and, after a read failure, a
    /// query-error report, so at most 14 are enqueued.
    /// </summary>
    internal static void Persist(CrashReportStore store, AutomaticCrashReport parent, LauncherFailureReport.Context context,
                                 Snapshot snapshot, bool historical = false) {
        // Historical requeries derive stable report ids so repeated scans do not replicate evidence.
        string ReportId(string suffix) => !historical ? Guid.NewGuid().ToString("N")
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(parent.ReportId + "/av-v4/" + suffix)))[..32].ToLowerInvariant();
        // The shared template gets a fresh id and empty facts; every report below overrides both,
        // so only the parent's remaining fields carry over.
        AutomaticCrashReport shared = parent with { ReportId = Guid.NewGuid().ToString("N"), Facts = [], DiagnosticExpected = false };
        List<AutomaticCrashReport> reports = [];
        foreach (Event snapshotEvent in snapshot.Events.Take(4)) {
            // The suffix includes event ID, record number and creation time. Together with the
            // parent id, this makes historical ids repeat for the same event.
            string suffix = snapshotEvent.Id + "/" + snapshotEvent.RecordId + "/" + snapshotEvent.Utc;
            string eventReportId = ReportId(suffix + "/event");
            reports.Add(shared with {
                ReportId = eventReportId,
                Facts = ["parentReportId=" + parent.ReportId, "evidenceType=defender_event_v3", "eventId=" + snapshotEvent.Id, "eventRecord=" + snapshotEvent.RecordId, "eventUtc=" + snapshotEvent.Utc, "detectionUtc=" + snapshotEvent.DetectionUtc, "relativeFile=" + snapshotEvent.RelativeFile, "threat=" + snapshotEvent.Threat, "source=" + snapshotEvent.Source, "origin=" + snapshotEvent.Origin, "detectionType=" + snapshotEvent.Type, "action=" + snapshotEvent.Action, "error=" + snapshotEvent.Error, "reportedProcess=" + snapshotEvent.Process, "correlation=same_file_not_proven_cause", "rootCauseConfirmed=false"]
            });
            reports.Add(shared with {
                ReportId = ReportId(suffix + "/versions"),
                Facts = ["parentReportId=" + parent.ReportId, "eventReportId=" + eventReportId, "evidenceType=defender_versions_v3", "engine=" + snapshotEvent.Engine, "signatures=" + snapshotEvent.Signatures, "productVersion=" + snapshotEvent.Product, "actualBlockedFileSha=unavailable_not_read", "expectedSha256=" + HashValue(context.ExpectedSha256, 64)],
            });
            // Events built without correlation detail still produce a correlation report, with
            // every field empty.
            Correlation correlation = snapshotEvent.Detail ?? new("", "", "", "", "", "", "", "");
            reports.Add(shared with {
                ReportId = ReportId(suffix + "/correlation"),
                Facts = ["parentReportId=" + parent.ReportId, "eventReportId=" + eventReportId, "evidenceType=defender_correlation_v3",
                         "detectionId=" + correlation.DetectionId, "threatId=" + correlation.ThreatId, "sourceId=" + correlation.SourceId,
                         "originId=" + correlation.OriginId, "typeId=" + correlation.TypeId, "providerExecutionPid=" + correlation.ProviderPid,
                         "eventReportedSha256=" + correlation.ReportedSha256, "eventReportedSha1=" + correlation.ReportedSha1,
                         "evidenceOrigin=" + (historical ? "historical_requery" : "current_failure"),
                         "providerPidIsAccessorPid=false", "rootCauseConfirmed=false"],
            });
        }
        reports.Add(shared with {
            ReportId = ReportId("timeline"),
            Facts = new[] { "parentReportId=" + parent.ReportId, "evidenceType=owned_timeline_v3",
                "evidenceState=" + snapshot.State, "failureStage=" + context.Stage,
                "correlation=historical_markers_not_proven_cause",
            }.Concat(snapshot.Timeline.Select(t => "trace=" + t)).ToArray(),
        });
        // Persist the query failure so an unavailable AV query is distinguishable from an
        // empty/no-match one; never attach raw exception text.
        if (snapshot.ReadFailure is { } queryFailure) {
            reports.Add(shared with {
                ReportId = ReportId("query-error"),
                Facts = new[] { "parentReportId=" + parent.ReportId, "evidenceType=av_query_error_v4",
                    "evidenceState=" + snapshot.State, "failureStage=" + context.Stage,
                    "queryErrorKind=" + queryFailure.Kind, "queryHresult=" + queryFailure.HResult,
                    "queryNativeCode=" + queryFailure.NativeCode,
                    "queryProvider=Microsoft-Windows-Windows Defender/Operational",
                    "rootCauseConfirmed=false"
                },
            });
        }
        foreach (AutomaticCrashReport report in reports) store.Enqueue(report);
        // Historical requeries stop here, so they never write or prune local bundles.
        if (historical) return;
        // Keep a short local copy; prune all but the newest 20 bundles named by a 32-hex report id.
        try {
            // The bundle is named after the parent report id, so persisting the same parent again
            // overwrites its file.
            string directory = DiagnosticFiles.Child(store.Root, "av-evidence");
            Directory.CreateDirectory(directory);
            DiagnosticFiles.AtomicJson(directory, parent.ReportId + ".json", new
            {
                schemaVersion = 3, parentReportId = parent.ReportId, occurredUtc = parent.OccurredUtc,
                context, snapshot, historical = false
            });
            // Only names that are 32 lowercase hex characters plus ".json" are considered; the 20
            // most recently written are kept and older ones are deleted.
            foreach (FileInfo file in new System.IO.DirectoryInfo(directory).EnumerateFiles("*.json").Where(f => Regex.IsMatch(f.Name, "^[a-f0-9]{32}\\.json$")).OrderByDescending(f => f.LastWriteTimeUtc).Skip(20)) DiagnosticFiles.Delete(directory, file.Name);
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException) {
            // Only the exception type name is traced, never its message.
            Trace.WriteLine("AV_LOCAL_BUNDLE " + error.GetType().Name);
        }
    }

    /// <summary>
    /// One matched detection. Every string has already passed its shape filter, and Detail carries
    /// the identifiers and hashes used by the correlation report.
    /// </summary>
    internal sealed record Event(string Id, string RecordId, string Utc, string DetectionUtc, string RelativeFile, string Threat, string Source, string Origin, string Type, string Action, string Error, string Process, string Engine, string Signatures, string Product, Correlation? Detail = null);
    internal sealed record Correlation(string DetectionId, string ThreatId, string SourceId, string OriginId, string TypeId, string ProviderPid, string ReportedSha256, string ReportedSha1);
    /* Query access failure detail for diagnostics distinguishes "query failed (e.g. ACL
       denied)" from "query succeeded but no matched event". Native codes are bounded
       numeric/HRESULT strings. */
    internal sealed record QueryFailure(string Kind, string HResult, string NativeCode);
    /// <summary>
    /// Result of one capture. State is the outcome code set by Capture or CaptureRangeAsync, and
    /// ReadFailure is set only when the log query itself threw.
    /// </summary>
    internal sealed record Snapshot(string State, Event[] Events, string[] Timeline, QueryFailure? ReadFailure = null);
}
