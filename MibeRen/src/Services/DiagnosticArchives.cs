/*
 * Moves crash diagnostic zip archives from the client's error folder and the startup fallback
 * folder into a private queue, then uploads each queued archive in resumable chunks. Stage checks
 * an archive's location, name, size and entries, names it after the first 32 hex characters of its
 * SHA-256, copies it in, writes a descriptor JSON beside it and raises Ready.
 * DiagnosticArchiveDelivery wakes on Ready or on a timer, rescans the source folders, then for
 * each descriptor enrols the report, registers the archive, sends chunks from the server's offset
 * and confirms completion with a .received.json receipt. Stage and Clear share an in-process lock,
 * while delivery passes and Clear also contend for delivery.lock, which is opened without sharing.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MibeRen.Services;

internal static class DiagnosticArchives
{
    /// <summary>
    /// MaximumBytes is 16 MiB for a compressed archive; MaximumExpanded allows four times that, 64
    /// MiB, summed over the declared uncompressed lengths of all entries.
    /// </summary>
    internal const long MaximumBytes = 16_777_216, MaximumExpanded = MaximumBytes * 4;
    /// <summary>
    /// Serializes Stage and Clear across threads of this process; separate processes are kept apart
    /// only by the delivery.lock file.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Raised with the store root after an archive is queued; each delivery instance compares that
    /// root with its own before waking.
    /// </summary>
    internal static event Action<string>? Ready;

    internal static string Folder(CrashReportStore store)
    {
        // The folder is created on every call, so callers can enumerate or write into the returned
        // path straight away.
        var folder = DiagnosticFiles.Child(store.Root, "diagnostic-archives");
        Directory.CreateDirectory(folder);
        return folder;
    }

    internal static bool Allowed(string name)
    {
        // Accepts only a bare name of at most 160 characters with no separator or colon, and
        // either the exact journal name or a .json, .log, .txt or .err extension in any case;
        // "logs/a.txt" fails because GetFileName returns only "a.txt".
        var extension = Path.GetExtension(name).ToLowerInvariant();
        return name.Length <= 160 && name == Path.GetFileName(name)
            && !name.Contains('\\') && !name.Contains('/') && !name.Contains(':')
            && (name == "exception-journal.bin" || extension is ".json" or ".log" or ".txt" or ".err");
    }

    internal static void Validate(ZipArchive zip)
    {
        // An archive needs 1 to 64 entries, and the declared lengths must total at most 64 MiB
        // before any entry is read.
        if (zip.Entries.Count is < 1 or > 64 || zip.Entries.Sum(e => e.Length) > MaximumExpanded)
            throw new IOException("Diagnostic archive exceeds evidence budget");
        // Names are compared lower-cased, so "Log.txt" and "log.txt" count as duplicates.
        if (zip.Entries.Select(e => e.FullName.ToLowerInvariant()).Distinct().Count() != zip.Entries.Count)
            throw new IOException("Duplicate evidence entries");
        foreach (var entry in zip.Entries)
        {
            if (!Allowed(entry.FullName) || entry.Length > 8_388_608)
                throw new IOException("Unrecognized diagnostic entry");
            // Every entry is fully decompressed because its Length comes from the archive header;
            // reading fails as soon as the real count passes that length or 8 MiB (8,388,608
            // bytes).
            using var stream = entry.Open(); var buffer = new byte[65_536]; long total = 0;
            int count;
            while ((count = stream.Read(buffer)) > 0)
                if ((total += count) > entry.Length || total > 8_388_608) throw new IOException("Unbounded diagnostic entry");
            // A stream shorter than its declared length also fails, so header and content must
            // agree exactly.
            if (total != entry.Length) throw new IOException("Truncated diagnostic entry");
        }
        // Validate guarantees one of these two files exists, which Stage relies on when it builds
        // a report.
        if (zip.GetEntry("summary.json") == null && zip.GetEntry("startup-attempt.json") == null)
            throw new IOException("Diagnostic incident identity missing");
    }

    /// <summary>
    /// Throws IOException for any failed check and leaves the source file where it is, so it can be
    /// tried again on a later scan.
    /// </summary>
    internal static void Stage(CrashReportStore store, string path)
    {
        lock (Gate)
        {
        // The link check and the parent-folder comparison both need the resolved path, so relative
        // segments are removed first.
        path = Path.GetFullPath(path);
        if (!DiagnosticFiles.IsPlain(path)) throw new IOException("Diagnostic archive is a link");
        var parent = Path.GetDirectoryName(path)!;
        if (!parent.Equals(Path.Combine(store.ClientRoot, "error"), StringComparison.OrdinalIgnoreCase)
            && !parent.Equals(StartupAttempt.FallbackRoot, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Diagnostic archive is outside owned folders");
        // The name must be one of the two prefixes, then an underscore, digits and underscores, an
        // underscore and 32 lowercase hex characters, ending in .zip.
        if (!Regex.IsMatch(Path.GetFileName(path), @"^(?:MibeRenDiag|MoonStartupFailure)_[0-9_]+_[a-f0-9]{32}\.zip$"))
            throw new IOException("Diagnostic archive name mismatch");
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Empty files and files over 16 MiB are refused before any hashing.
        if (source.Length <= 0 || source.Length > MaximumBytes) throw new IOException("Diagnostic archive exceeds 16 MiB");
        var hash = Convert.ToHexString(SHA256.HashData(source));
        // The incident id is the first 32 hex characters of the file's SHA-256, lower-cased, so
        // the same bytes staged twice get the same name.
        var incident = hash[..32].ToLowerInvariant();
        var folder = Folder(store);
        // A receipt or pending descriptor for this id means the archive is already handled, so
        // staging it again returns without error.
        if (File.Exists(DiagnosticFiles.Child(folder, incident + ".received.json"))
            || File.Exists(DiagnosticFiles.Child(folder, incident + ".json"))) return;
        // HashData read the stream to its end, so it is rewound before the zip reader uses it.
        source.Position = 0;
        // leaveOpen is true because source is still needed afterwards for its length and for the
        // copy.
        using var zip = new ZipArchive(source, ZipArchiveMode.Read, true);
        Validate(zip);
        AutomaticCrashReport report;
        // An archive that carries its own automatic-report.json reuses that report, limited to 64
        // KiB and required to have a 32-character lowercase hex ReportId.
        var existing = zip.GetEntry("automatic-report.json");
        if (existing != null)
        {
            if (existing.Length > 65_536) throw new IOException("Invalid report receipt");
            using var stream = existing.Open();
            report = JsonSerializer.Deserialize<AutomaticCrashReport>(stream, DiagnosticFiles.Json) ?? throw new IOException("Missing report receipt");
            if (!Regex.IsMatch(report.ReportId, "^[a-f0-9]{32}$")) throw new IOException("Invalid report identifier");
        }
        else
        {
            // Otherwise a report is built from summary.json, or from startup-attempt.json when
            // summary.json is absent.
            using var stream = (zip.GetEntry("summary.json") ?? zip.GetEntry("startup-attempt.json"))!.Open();
            using var root = JsonDocument.Parse(stream);
            // The identity file must hold a parseable "at" value, which becomes the report time in
            // UTC round-trip format.
            if (!root.RootElement.TryGetProperty("at", out var atElement)
                || !DateTimeOffset.TryParse(atElement.GetString(), out var at))
                throw new IOException("Incident timestamp missing");
            // clientRoot is optional, but when present it must resolve to this store's client
            // folder.
            if (root.RootElement.TryGetProperty("clientRoot", out var rootElement)
                && !Path.GetFullPath(rootElement.GetString()!).Equals(store.ClientRoot, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Startup archive belongs to another game folder");
            // Built from the device id and the full archive hash, so the id stays stable for one
            // device and archive and differs between devices.
            var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(store.DeviceId + ":diagnostic:" + hash))).ToLowerInvariant()[..32];
            // An absent reason means launch_failed and a null one means legacy_diagnostic; only
            // launch_failed maps to the launch_failure category, and every other reason becomes
            // unknown.
            var reason = root.RootElement.TryGetProperty("reason", out var r) ? r.GetString() ?? "legacy_diagnostic" : "launch_failed";
            report = new AutomaticCrashReport(id, at.ToUniversalTime().ToString("O"),
                reason == "launch_failed" ? "launch_failure" : "unknown", "", "", "", "",
                typeof(DiagnosticArchives).Assembly.GetName().Version!.ToString(),
                ["incident=" + reason, "existingDiagnosticBackfill=true", "rootCauseConfirmed=false"],
                null, true);
        }
        // The queue must hold fewer than 20 zips and at most 128 MiB including this one; 19 queued
        // files of 6 MiB (114 MiB) plus a 15 MiB archive makes 129 MiB and is refused.
        var queued = new DirectoryInfo(folder).EnumerateFiles("*.zip").ToArray();
        if (queued.Length >= 20 || queued.Sum(f => f.Length) + source.Length > 128L * 1024 * 1024)
            throw new IOException("Diagnostic upload backlog reached 128 MiB; original retained for retry");
        var target = DiagnosticFiles.Child(folder, incident + ".zip");
        // The copy goes to a .partial file, is flushed to disk and is then renamed over the
        // target, so the .zip name only ever holds complete content.
        var temporary = DiagnosticFiles.Child(folder, incident + ".zip.partial");
        // Rewound again because the zip reader moved the position.
        source.Position = 0;
        using (var copy = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            source.CopyTo(copy); copy.Flush(true);
        }
        File.Move(temporary, target, true);
        // Delivery works from descriptors, so writing this one last means a listed descriptor
        // already has its zip beside it.
        DiagnosticFiles.AtomicJson(folder, incident + ".json", new QueuedDiagnostic(incident, report, source.Length, hash, Path.GetFileName(path)));
        // Handlers run synchronously on this thread while Gate is still held.
        Ready?.Invoke(store.Root);
        }
    }

    internal static void StageExisting(CrashReportStore store)
    {
        // Skips a folder that is missing or not plain, and tries the 12 most recently written
        // matching zips in each; a failure on one file is recorded in last-capture-failure.json
        // and the scan continues.
        foreach (var folder in new[] { Path.Combine(store.ClientRoot, "error"), StartupAttempt.FallbackRoot })
        {
            if (!Directory.Exists(folder) || !DiagnosticFiles.IsPlain(folder)) continue;
            // The prefix filter only narrows the list; Stage still applies the full name pattern.
            foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*.zip")
                .Where(f => f.Name.StartsWith("MibeRenDiag_") || f.Name.StartsWith("MoonStartupFailure_"))
                .OrderByDescending(f => f.LastWriteTimeUtc).Take(12))
                try { Stage(store, file.FullName); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
                {
                    DiagnosticFiles.AtomicJson(Folder(store), "last-capture-failure.json", new {
                        at = DateTimeOffset.UtcNow, file = file.Name, error = ex.GetType().Name, message = ex.Message });
                }
        }
    }

    /// <summary>
    /// Deletes every queue file except delivery.lock and returns the counts deleted and skipped; if
    /// delivery.lock cannot be opened exclusively, as while a delivery pass holds it, nothing is
    /// deleted and (0, 1) is returned.
    /// </summary>
    internal static (int deleted, int skipped) Clear(CrashReportStore store)
    {
        lock (Gate)
        {
        var folder = Folder(store);
        FileStream lockHandle;
        try { lockHandle = new FileStream(DiagnosticFiles.Child(folder, "delivery.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return (0, 1); }
        using (lockHandle)
        {
            int deleted = 0, skipped = 0;
            foreach (var file in new DirectoryInfo(folder).EnumerateFiles().Where(f => f.Name != "delivery.lock"))
                if (DiagnosticFiles.Delete(folder, file.Name)) deleted++; else skipped++;
            return (deleted, skipped);
        }
        }
    }
}

internal sealed class DiagnosticArchiveDelivery : IDisposable
{
    private readonly CrashReportStore _store;
    private readonly Uri _endpoint;
    /// <summary>
    /// Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode; each request times
    /// out after 20 seconds.
    /// </summary>
    private readonly HttpClient _http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Maximum count 1, so any number of Ready signals between two waits collapse into a single
    /// wake-up.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    internal string Status { get; private set; } = "상세 진단 대기";

    internal DiagnosticArchiveDelivery(CrashReportStore store, string endpoint)
    {
        _store = store;
        // The trailing slash makes relative routes combine beneath the base path: a base path of
        // /api becomes /api/, so client/reports resolves to /api/client/reports instead of
        // replacing the last segment.
        _endpoint = new(endpoint.TrimEnd('/') + "/");
        // Only HTTPS, or plain HTTP to a loopback host, is accepted.
        if (_endpoint.Scheme != Uri.UriSchemeHttps && !(_endpoint.Scheme == Uri.UriSchemeHttp && _endpoint.IsLoopback))
            throw new IOException("Diagnostic transport requires HTTPS");
        if (!string.IsNullOrEmpty(_endpoint.UserInfo) || !string.IsNullOrEmpty(_endpoint.Query) || !string.IsNullOrEmpty(_endpoint.Fragment))
            throw new IOException("Invalid diagnostic endpoint");
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("MibeRen/" + typeof(DiagnosticArchiveDelivery).Assembly.GetName().Version);
        // The handler stays attached to the static event until Dispose removes it.
        DiagnosticArchives.Ready += Wake;
    }

    internal Task StartAsync()
    {
        // Loops until Dispose cancels; it waits 3 seconds after a pass that ran out of its chunk
        // budget and 30 seconds otherwise, and a Ready signal ends the wait early.
        return Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                bool pending = false;
                try { pending = await RunOnceAsync(_stop.Token); }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    // An unexpected failure of a whole pass sets the retry status and records the
                    // error, then the loop carries on.
                    Status = "상세 진단 전송 대기 · 연결 복구 후 재시도";
                    DiagnosticFiles.AtomicJson(DiagnosticArchives.Folder(_store), "last-delivery-failure.json", new {
                        at = DateTimeOffset.UtcNow, error = ex.GetType().Name, message = ex.Message });
                }
                try { await _wake.WaitAsync(TimeSpan.FromSeconds(pending ? 3 : 30), _stop.Token); }
                catch (OperationCanceledException) { break; }
            }
        });
    }

    /// <summary>
    /// Release throws SemaphoreFullException when a wake is already pending; that is discarded
    /// because one pending wake is enough.
    /// </summary>
    private void Wake(string? root) { if (root == _store.Root) try { _wake.Release(); } catch (SemaphoreFullException) { } }

    private async Task<JsonDocument> Send(string route, object? body, byte[]? bytes, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_endpoint, route));
        // Every request carries the device secret as a bearer token and the device id header; the
        // body is either raw bytes or body serialized as JSON.
        request.Headers.Authorization = new("Bearer", _store.DeviceSecret);
        request.Headers.Add("X-Moon-Device", _store.DeviceId);
        request.Content = new ByteArrayContent(bytes ?? JsonSerializer.SerializeToUtf8Bytes(body, DiagnosticFiles.Json));
        request.Content.Headers.ContentType = new(bytes == null ? "application/json" : "application/octet-stream");
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        using var stream = await response.Content.ReadAsStreamAsync(token);
        // The buffer is one byte larger than the 64 KiB limit, so reading a 65,537th byte shows
        // the receipt is too large without reading the rest.
        byte[] buffer = new byte[65_537]; int count = 0;
        while (count < buffer.Length && await stream.ReadAsync(buffer.AsMemory(count), token) is int read && read > 0) count += read;
        if (count > 65_536) throw new IOException("Diagnostic receipt too large");
        return JsonDocument.Parse(buffer.AsMemory(0, count));
    }

    /// <summary>
    /// Returns false at once if delivery.lock is held elsewhere, and returns true only when the
    /// chunk budget runs out in the middle of an archive.
    /// </summary>
    internal async Task<bool> RunOnceAsync(CancellationToken token)
    {
        var folder = DiagnosticArchives.Folder(_store);
        FileStream global;
        try { global = new FileStream(DiagnosticFiles.Child(folder, "delivery.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return false; }
        using (global)
        {
        DiagnosticArchives.StageExisting(_store);
        // The budget of four chunks, up to 4 MiB, is shared across all archives in one pass.
        int chunks = 4; bool failed = false;
        // The pattern matches only id.json descriptors, so receipts and failure records are left
        // out; the oldest are handled first.
        foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*.json")
            .Where(f => Regex.IsMatch(f.Name, "^[a-f0-9]{32}\\.json$")).OrderBy(f => f.LastWriteTimeUtc))
            try
            {
                if (!DiagnosticFiles.IsPlain(file.FullName) || file.Length > 65_536) throw new IOException("Invalid queued archive descriptor");
                var item = JsonSerializer.Deserialize<QueuedDiagnostic>(await File.ReadAllTextAsync(file.FullName, token), DiagnosticFiles.Json)
                    ?? throw new IOException("Missing archive descriptor");
                // The id inside must equal the file name, so a renamed descriptor cannot point at
                // a different zip.
                if (item.Id + ".json" != file.Name || !Regex.IsMatch(item.Id, "^[a-f0-9]{32}$")) throw new IOException("Archive identity mismatch");
                using var input = new FileStream(DiagnosticFiles.Child(folder, item.Id + ".zip"), FileMode.Open, FileAccess.Read, FileShare.Read, 65_536, true);
                // Size and hash are checked against what Stage recorded before anything is sent.
                if (input.Length != item.Bytes || item.Bytes > DiagnosticArchives.MaximumBytes || Convert.ToHexString(await SHA256.HashDataAsync(input, token)) != item.Sha256)
                    throw new IOException("Queued archive changed");
                // Enrolment is sent on every pass, including resumed ones, and must be accepted
                // with the same ReportId.
                using (var enrolled = await Send("client/reports", item.Report, null, token))
                    if (!enrolled.RootElement.GetProperty("accepted").GetBoolean()
                        || enrolled.RootElement.GetProperty("reportId").GetString() != item.Report.ReportId)
                        throw new IOException("Incident receipt mismatch");
                using var registered = await Send("client/diagnostics", new { diagnosticId = item.Id, reportId = item.Report.ReportId, size = item.Bytes, sha256 = item.Sha256 }, null, token);
                // The server's offset is how many bytes it already holds; when it equals the size,
                // no chunks are sent.
                var offset = registered.RootElement.GetProperty("offset").GetInt64();
                while (offset < item.Bytes)
                {
                    // The test happens before the decrement: starting at 4, four chunks go out and
                    // the fifth check returns true.
                    if (chunks-- <= 0) return true;
                    // Rejects a negative offset before seeking, since the loop condition only
                    // bounds it from above.
                    if (offset < 0 || offset > item.Bytes) throw new IOException("Invalid diagnostic resume offset");
                    input.Position = offset;
                    // Chunks are at most 1 MiB; a 2,500,000-byte archive sent from offset 0 goes
                    // as 1,048,576, 1,048,576 and 402,848 bytes.
                    var buffer = new byte[(int)Math.Min(1_048_576, item.Bytes - offset)];
                    await input.ReadExactlyAsync(buffer, token);
                    using var response = await Send($"client/diagnostics/{item.Id}/chunk?offset={offset}", null, buffer, token);
                    var next = response.RootElement.GetProperty("offset").GetInt64();
                    // The server must report strict progress within the archive, so the loop
                    // cannot repeat the same offset forever.
                    if (next <= offset || next > item.Bytes) throw new IOException("Diagnostic upload did not advance");
                    offset = next; Status = "상세 진단 로그 전송 중";
                }
                using var complete = await Send("client/diagnostics/complete", new { diagnosticId = item.Id }, null, token);
                // The SHA-256 comparison is case-sensitive against the uppercase hex that Stage
                // stored.
                if (!complete.RootElement.GetProperty("received").GetBoolean() || complete.RootElement.GetProperty("sha256").GetString() != item.Sha256)
                    throw new IOException("Diagnostic receipt hash mismatch");
                // The receipt comes before the deletions, so Stage skips this archive if it is
                // found again, even when a deletion below fails.
                DiagnosticFiles.AtomicJson(folder, item.Id + ".received.json", new { item.Id, reportId = item.Report.ReportId, hash = item.Sha256, received = DateTimeOffset.UtcNow });
                // The input was opened without delete sharing, so it is closed before the zip is
                // deleted.
                input.Close();
                DiagnosticFiles.Delete(folder, item.Id + ".zip");
                DiagnosticFiles.Delete(folder, file.Name);
                // Only the 1,000 newest receipts are kept.
                foreach (var receipt in new DirectoryInfo(folder).EnumerateFiles("*.received.json").OrderByDescending(f => f.LastWriteTimeUtc).Skip(1000))
                    DiagnosticFiles.Delete(folder, receipt.Name);
                Status = "상세 진단 로그 수신 확인 완료";
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                failed = true;
                DiagnosticFiles.AtomicJson(folder, "last-delivery-failure.json", new {
                    at = DateTimeOffset.UtcNow, item = file.Name, error = ex.GetType().Name, message = ex.Message });
            }
        if (failed) Status = "일부 상세 진단 전송 대기 · 연결 복구 후 재시도";
        return false;
        }
    }

    public void Dispose()
    {
        DiagnosticArchives.Ready -= Wake;
        // Cancelling ends both the pending wait and any request in flight in StartAsync's loop.
        _stop.Cancel(); _http.Dispose();
    }
}
