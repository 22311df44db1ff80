/*
 * Records launcher failures on disk and as queued crash reports. LauncherErrorLog.Write appends
 * any exception to a text log under the root and queues a minimal report. LauncherFailureReport
 * lets callers tag an exception through its Data dictionary, then builds size-bounded fact lists
 * from those tags. RecordAsync queues one report per exception and, for certain Windows codes or
 * the game_start stage, gathers antivirus evidence and queues a follow-up that points back to the
 * first report. ParseDefender matches Defender event XML against the failing file or its staged
 * copy, and LauncherHttp builds the shared HTTP client setup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MibeRen.Services
{
    public static class LauncherErrorLog
    {
        /// <summary>
        /// Creates the error folder, queues a crash report when a store can be opened, then appends
        /// a line to the log. A single catch covers every step, so a failure while queuing also
        /// skips the file append.
        /// </summary>
        public static void Write(string root, Exception error)
        {
            try
            {
                string logRoot = Path.Combine(Path.GetFullPath(root), "error");
                Directory.CreateDirectory(logRoot);
                if (CrashReportStore.TryCreate(root) is { } reports)
                {
                    string id = Guid.NewGuid().ToString("N");
                    string now = DateTimeOffset.UtcNow.ToString("O");
                    // Only HTTP failures are tagged as patch failures; every other exception type
                    // is reported as unknown.
                    string kind = error is HttpRequestException ? "patch_failure" : "unknown";
                    reports.Enqueue(new AutomaticCrashReport(
                        id, now, kind, "", "", "", "",
                        typeof(LauncherErrorLog).Assembly.GetName().Version?.ToString() ?? "",
                        ["errorType=" + error.GetType().Name, "httpStatus=" + (error is HttpRequestException http ? http.StatusCode?.ToString() : null), "rootCauseConfirmed=false"],
                        null,
                        false));
                }
                File.AppendAllText(
                    Path.Combine(logRoot, "launcher-error.log"),
                    $"[{DateTimeOffset.Now:O}] {error}{Environment.NewLine}");
            }
            catch
            {
                // A failed crash log must not hide the player-facing error.
            }
        }
    }

    /// <summary>Builds size-bounded local patch/install failure facts.</summary>
    internal static class LauncherFailureReport
    {
        /// <summary>
        /// Only Stage is required; the other fields default to empty or zero, and Create sanitizes
        /// each one before it is reported.
        /// </summary>
        internal sealed record Context(string Stage, string RelativePath = "", string ExpectedSha256 = "",
            long ExpectedBytes = 0, string TargetVersion = "", string ReasonCode = "");
        internal sealed record AntivirusEvidence(string State, string Product = "", string Threat = "", string EventId = "");
        /// <summary>
        /// These keys store launcher state inside Exception.Data so that it travels with the
        /// exception through rethrows and wrapping.
        /// </summary>
        private const string ContextKey = "MoonFailureContext";
        private const string RecoveryKey = "MoonRecoveryFailure";
        private const string QueuedKey = "MoonFailureQueued";

        /// <summary>
        /// Keeps only the recovery exception's type name and HResult, for example
        /// "IOException:0x80070020", and replaces any earlier value.
        /// </summary>
        internal static void AttachRecovery(Exception original, Exception recovery) =>
            original.Data[RecoveryKey] = recovery.GetType().Name + ":0x" + recovery.HResult.ToString("X8");


        /// <summary>
        /// The first context attached wins, so the innermost caller that annotates sets the stage.
        /// Errors from writing to Data are ignored.
        /// </summary>
        internal static void Annotate(Exception error, Context context)
        {
            try { if (!error.Data.Contains(ContextKey)) error.Data[ContextKey] = context; }
            catch { }
        }

        /// <summary>
        /// Walks from the outer exception inward and returns the first context found. If none is
        /// found, it builds one from the fallback stage.
        /// </summary>
        internal static Context GetContext(Exception error, string fallback)
        {
            for (Exception? current = error; current is not null; current = current.InnerException)
                if (current.Data[ContextKey] is Context context) return context;
            return new Context(fallback);
        }

        /// <summary>
        /// Returns the first nonzero Windows code in the chain. HResults with facility 7 carry a
        /// Win32 code in their low 16 bits, so 0x80070005 gives (0x8007 &amp; 0x1fff) == 7 and then
        /// 0x0005, which is 5.
        /// </summary>
        internal static int WindowsCode(Exception error)
        {
            for (Exception? current = error; current is not null; current = current.InnerException)
            {
                int value = current is System.ComponentModel.Win32Exception win32 ? win32.NativeErrorCode
                    : (current.HResult >>> 16 & 0x1fff) == 7 ? current.HResult & 0xffff : 0;
                if (value != 0) return value;
            }
            return 0;
        }

        /// <summary>
        /// Returns the path with forward slashes, or "" if it is over 200 characters, rooted,
        /// contains a colon, has a "." or ".." segment, or holds control characters.
        /// </summary>
        internal static string Relative(string path)
        {
            path = path.Replace('\\', '/');
            return path.Length <= 200 && !path.StartsWith('/') && !path.Contains(':')
                && !path.Split('/').Any(x => x is ".." or ".") && !path.Any(char.IsControl) ? path : "";
        }

        /// <summary>
        /// Drops control characters first and then truncates, so the limit counts only the
        /// characters that are kept.
        /// </summary>
        private static string Token(string value, int limit) =>
            new(value.Where(c => !char.IsControl(c)).Take(limit).ToArray());

        /// <summary>
        /// Builds a report from sanitized facts. Values that fail a check, such as a non-64-hex
        /// SHA-256 or a reason code outside [a-z0-9_], become empty instead of being rejected.
        /// </summary>
        internal static AutomaticCrashReport Create(Exception error, string version, Context context, AntivirusEvidence av)
        {
            int win32 = WindowsCode(error);
            string relative = Relative(context.RelativePath);
            var facts = new List<string> {
                "stage=" + Token(context.Stage, 60),
                "errorType=" + error.GetType().Name,
                "hresult=0x" + error.HResult.ToString("X8"),
                "win32=" + win32,
                "relativeFile=" + relative,
                "targetVersion=" + Token(context.TargetVersion, 40),
                "expectedSha256=" + (Regex.IsMatch(context.ExpectedSha256, "\\A[0-9a-fA-F]{64}\\z") ? context.ExpectedSha256.ToUpperInvariant() : ""),
                "expectedBytes=" + Math.Max(0, context.ExpectedBytes),
                "antivirusEvidence=" + av.State,
                "reasonCode=" + (Regex.IsMatch(context.ReasonCode, "\\A[a-z0-9_]{1,60}\\z") ? context.ReasonCode : ""),
                "rootCauseConfirmed=false", "reportSchema=launcher_failure_v2"
            };
            // Archive recovery facts are appended after the fixed base facts, so the base fields
            // keep their positions.
            InstallArchiveRecovery.AppendFacts(error, facts);
            if (error.Data[RecoveryKey] is string recovery) facts.Add("rollbackError=" + Token(recovery, 100));
            // A null status code produces "httpStatus=" with an empty value.
            if (error is HttpRequestException http) facts.Add("httpStatus=" + (int?)http.StatusCode);
            // Product, threat and event id are added only for a matched detection; other states
            // record just antivirusEvidence.
            if (av.State == "matched") {
                facts.Add("antivirus=" + av.Product);
                facts.Add("threat=" + Token(av.Threat, 180));
                facts.Add("antivirusEvent=" + av.EventId);
            }
            // The crash code prefers the Win32 code packed into HRESULT form, so 5 becomes
            // 0x80070005. Otherwise it uses the exception's own HResult.
            return new AutomaticCrashReport(Guid.NewGuid().ToString("N"),
                DateTimeOffset.UtcNow.ToString("O"), "patch_failure",
                "0x" + (win32 is > 0 and <= 65535 ? unchecked((int)0x80070000) | win32 : error.HResult).ToString("X8"),
                Path.GetFileName(relative), "", Token(version, 40),
                typeof(LauncherFailureReport).Assembly.GetName().Version?.ToString() ?? "", facts.ToArray(),
                null, false);
        }

        /// <summary>
        /// Never throws. Storage failures are only traced, and the parameters after fallback let
        /// callers replace the store and evidence sources.
        /// </summary>
        internal static async Task RecordAsync(string root, Exception error, string version, string fallback,
            CrashReportStore? testStore = null,
            Func<string, string, AntivirusEvidence>? readEvidence = null,
            bool userCancelled = false,
            Func<string, string, Task<AntivirusDiagnostics.Snapshot>>? collectEvidence = null)
        {
            try
            {
                // The QueuedKey flag stops the same exception from being reported twice when
                // several layers call this method.
                if (userCancelled || error.Data.Contains(QueuedKey)) return;
                Context context = GetContext(error, fallback);
                var report = Create(error, version, context, new AntivirusEvidence("not_requested"));
                var store = testStore ?? CrashReportStore.TryCreate(root);
                if (store is null) return;
                store.Enqueue(report);
                // The flag is set only after a successful enqueue, so a call that found no store
                // leaves the exception eligible for a later attempt.
                error.Data[QueuedKey] = true;
                int code = WindowsCode(error);
                // Evidence is gathered only for Windows codes 5, 225 or 226, or when the stage is
                // game_start.
                if (code != 5 && code is not (225 or 226) && context.Stage != "game_start") return;
                AntivirusDiagnostics.Snapshot? snapshot = null;
                AntivirusEvidence evidence = new("unavailable");
                try
                {
                    if (readEvidence is not null)
                    {
                        // The reader runs on the thread pool with a two-second wait. On timeout
                        // the evidence becomes "timeout", but the reader task itself is not
                        // stopped.
                        evidence = await Task.Run(() => readEvidence(root, Relative(context.RelativePath))).WaitAsync(TimeSpan.FromSeconds(2));
                    }
                    else
                    {
                        // The default collector is awaited with no timeout here.
                        Func<string, string, Task<AntivirusDiagnostics.Snapshot>> collect = collectEvidence ?? AntivirusDiagnostics.CaptureAsync;
                        snapshot = await collect(root, Relative(context.RelativePath));
                        var first = snapshot.Events.FirstOrDefault();
                        // Only the first event in the snapshot is used for the follow-up.
                        evidence = first is null
                            ? new AntivirusEvidence(snapshot.State)
                            : new AntivirusEvidence("matched", "Microsoft Defender", first.Threat, first.Id);
                    }
                }
                catch (TimeoutException) { evidence = new AntivirusEvidence("timeout"); }
                catch { }
                // If evidence gathering threw anything other than a timeout, the follow-up still
                // goes out with the "unavailable" state.
                var followUp = Create(error, version, context, evidence);
                // The with-copy keeps every other field of the report and only appends the parent
                // report id to link the two.
                store.Enqueue(followUp with { Facts = followUp.Facts.Concat(["parentReportId=" + report.ReportId]).ToArray() });
                // A snapshot exists only on the collector path, so injected readers never persist
                // diagnostics.
                if (snapshot is not null) AntivirusDiagnostics.Persist(store, report, context, snapshot, false);
            }
            catch (Exception ex) { System.Diagnostics.Trace.WriteLine("FAILURE_REPORT_STORAGE " + ex.GetType().Name); }
        }

        internal static AntivirusEvidence? ParseDefender(string xml, string root, string relative)
        {
            relative = Relative(relative);
            // Returns null for an unusable relative path or XML longer than 65536 characters,
            // before any parsing.
            if (relative.Length == 0 || xml.Length > 65536) return null;
            using var text = new StringReader(xml);
            // DTDs are prohibited, there is no resolver and the document size is capped, so the
            // event XML cannot pull in external content.
            using var reader = System.Xml.XmlReader.Create(text, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 65536 });
            var document = System.Xml.Linq.XDocument.Load(reader);
            System.Xml.Linq.XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
            string? id = document.Root?.Element(ns + "System")?.Element(ns + "EventID")?.Value;
            // Only event ids 1116 and 1117 are considered; any other event returns null.
            if (id is not ("1116" or "1117")) return null;
            // Data fields are keyed by their Name attribute without regard to case. When a name
            // repeats, the first value wins.
            var data = document.Descendants(ns + "Data").Where(e => e.Attribute("Name") is not null)
                .GroupBy(e => (string)e.Attribute("Name")!, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Value, StringComparer.OrdinalIgnoreCase);
            if (!data.TryGetValue("Path", out string? paths) || !data.TryGetValue("Threat Name", out string? threat)) return null;
            // The trailing separator makes Path.Combine treat the root as a directory.
            string official = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string officialFile = Path.GetFullPath(Path.Combine(official, relative));
            string staged = Path.GetFullPath(Path.Combine(official, ".moon-patch", "stage", relative));
            foreach (string raw in paths.Split(';')) {
                // The Path value can list several semicolon-separated entries, and a leading
                // "file:_" is stripped before the check.
                string candidate = raw.Trim(); if (candidate.StartsWith("file:_", StringComparison.OrdinalIgnoreCase)) candidate = candidate[6..];
                if (!Path.IsPathFullyQualified(candidate)) continue;
                string full = Path.GetFullPath(candidate);
                // A match is either the installed file or its copy under .moon-patch/stage,
                // compared without regard to case.
                if (full.Equals(officialFile, StringComparison.OrdinalIgnoreCase) || full.Equals(staged, StringComparison.OrdinalIgnoreCase))
                    return new AntivirusEvidence("matched", "Microsoft Defender", Token(threat, 180), id);
            }
            return null;
        }

        /// <summary>
        /// Reads Defender events from the last 30 minutes, newest first. It checks at most 32
        /// events within 1.5 seconds, waiting up to 100 ms for each.
        /// </summary>
        private static AntivirusEvidence ReadDefender(string root, string relative)
        {
            // An empty relative path cannot be matched, so the log is never opened.
            if (relative.Length == 0) return new AntivirusEvidence("file_unavailable");
            try
            {
                var query = new System.Diagnostics.Eventing.Reader.EventLogQuery("Microsoft-Windows-Windows Defender/Operational", System.Diagnostics.Eventing.Reader.PathType.LogName,
                    "*[System[(EventID=1116 or EventID=1117) and TimeCreated[timediff(@SystemTime) <= 1800000]]]") { ReverseDirection = true };
                using var log = new System.Diagnostics.Eventing.Reader.EventLogReader(query); log.BatchSize = 1;
                var watch = System.Diagnostics.Stopwatch.StartNew();
                for (int i = 0; i < 32 && watch.Elapsed < TimeSpan.FromSeconds(1.5); i++) {
                    using var item = log.ReadEvent(TimeSpan.FromMilliseconds(100)); if (item is null) break;
                    if (ParseDefender(item.ToXml(), root, relative) is { } evidence) return evidence;
                }
                // Reached when the batch runs out, 32 events are read or the time budget ends
                // without a match.
                return new AntivirusEvidence("no_matching_event");
            } catch (UnauthorizedAccessException) { return new AntivirusEvidence("access_denied"); }
              catch (Exception ex) when (ex is System.Diagnostics.Eventing.Reader.EventLogException or System.Security.SecurityException or System.Xml.XmlException or IOException or ArgumentException)
              { return new AntivirusEvidence("unavailable"); }
        }
    }

    internal static class LauncherHttp
    {
        /// <summary>
        /// Each call returns a new client that the caller must dispose.
        /// </summary>
        internal static HttpClient Create(TimeSpan timeout)
        {
            var client = new HttpClient { Timeout = timeout };
            // A null assembly version leaves the user agent as just "MibeRen/".
            client.DefaultRequestHeaders.UserAgent.ParseAdd("MibeRen/" + typeof(LauncherHttp).Assembly.GetName().Version);
            return client;
        }
    }
}
