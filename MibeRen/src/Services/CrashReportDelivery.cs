/*
 * Delivers queued crash reports and requested original dump files to a collector endpoint,
 * alongside a separate diagnostic archive delivery started in parallel. A background loop runs
 * RunOnceAsync, then sleeps until a store queue event, a 30-second timeout, or a 3-second timeout
 * while an original upload is unfinished. Each pass holds an exclusive lock file and posts outbox
 * reports. Once enrolled, it sends an inventory of available originals and then serves server
 * requests by verifying a dump and uploading it in resumable 4 MiB chunks. The verification cache
 * and pending flag persist between passes.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace MibeRen.Services;

internal sealed class CrashReportDelivery : IDisposable
{
    private readonly CrashReportStore _store;
    private readonly Uri _endpoint;
    private readonly HttpClient _http;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Max count 1 merges any number of queue events arriving during a pass into a single early
    /// wake-up.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    private void OnQueued(string root)
    {
        // The queue event is static, so events from stores with other roots are ignored.
        if (!string.Equals(root, _store.Root, StringComparison.OrdinalIgnoreCase)) return;
        // A full semaphore means a wake is already pending, so the extra release is dropped.
        try { _wake.Release(); } catch (SemaphoreFullException) { }
    }
    /// <summary>
    /// Keyed by server request id, this cache holds the identity tuple last hashed for that
    /// request. Repeated passes over the same unchanged dump skip rehashing.
    /// </summary>
    private readonly Dictionary<string, (string Id, long Bytes, long WriteTicks, string Sha)> _verified = new();
    private bool _pendingOriginal;
    private string _status = "자동 보고 대기";
    private readonly DiagnosticArchiveDelivery _diagnostics;
    /// <summary>
    /// The archive delivery's status, when non-null, is appended after a separator.
    /// </summary>
    internal string Status { get => _status + ((_diagnostics.Status) is string archive ? " · " + archive : ""); private set => _status = value; }

    internal CrashReportDelivery(CrashReportStore store, string endpoint, HttpClient? http = null)
    {
        // Redirects are off, so authorization headers are never resent to another host. The long
        // timeout covers chunk uploads, while JSON calls get their own 15-second deadline.
        _http = http ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(15) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("MibeRen/" + typeof(CrashReportDelivery).Assembly.GetName().Version);
        _store = store;
        _endpoint = new Uri(endpoint.TrimEnd('/') + "/");
        // Plain HTTP is accepted only for loopback hosts such as local test collectors.
        if (_endpoint.Scheme != "https" && (_endpoint.Scheme != "http" || !_endpoint.IsLoopback)) throw new IOException("Error reports require HTTPS");
        if (!string.IsNullOrEmpty(_endpoint.UserInfo) || !string.IsNullOrEmpty(_endpoint.Query) || !string.IsNullOrEmpty(_endpoint.Fragment)) throw new IOException("Invalid report endpoint");
        _diagnostics = new DiagnosticArchiveDelivery(store, endpoint);
        CrashReportStore.Queued += OnQueued;
    }

    internal Task StartAsync() => Task.WhenAll(StartMetadataAsync(), _diagnostics.StartAsync());

    private Task StartMetadataAsync() => Task.Run(async () =>
    {
        await AntivirusHistory.RecoverOnceAsync(_store, _stop.Token);
        while (!_stop.IsCancellationRequested)
        {
            try { await RunOnceAsync(_stop.Token); }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { break; }
            catch (Exception exception) { Status = "보고 전송 대기 · 연결 복구 후 재시도"; System.Diagnostics.Trace.WriteLine(exception.Message); }
            // Any failure in a pass updates Status and still reaches this wait, so the loop
            // retries instead of ending.
            try { await _wake.WaitAsync(TimeSpan.FromSeconds(_pendingOriginal ? 3 : 30), _stop.Token); }
            catch (OperationCanceledException) { break; }
        }
    });

    private HttpRequestMessage Request(HttpMethod method, string route)
    {
        var request = new HttpRequestMessage(method, new Uri(_endpoint, route));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _store.DeviceSecret);
        request.Headers.Add("X-Moon-Device", _store.DeviceId);
        return request;
    }

    private async Task<JsonDocument> JsonAsync(HttpMethod method, string route, object? body, CancellationToken token)
    {
        int read;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source adds a 15-second per-call deadline while keeping outer cancellation.
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        token = deadline.Token;
        using var request = Request(method, route);
        if (body != null) { request.Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body, DiagnosticFiles.Json)); request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json"); }
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        Stream stream = await response.Content.ReadAsStreamAsync(token);
        await using (stream)
        {
            // One byte beyond the 64 KiB budget is read so an oversized body is detected rather
            // than silently cut. For example, a 70,000-byte response fills 65,537 bytes and
            // throws.
            var bytes = new byte[65537]; int used = 0;
            while (used < bytes.Length && (read = await stream.ReadAsync(bytes.AsMemory(used), token)) > 0) used += read;
            if (used > 65536) throw new IOException("Collector response exceeds the protocol budget");
            return JsonDocument.Parse(bytes.AsMemory(0, used));
        }
    }

    internal async Task RunOnceAsync(CancellationToken token)
    {
        FileStream owner;
        // FileShare.None makes the lock exclusive, so a second instance or overlapping pass fails
        // to open it and skips this pass.
        try { owner = new FileStream(DiagnosticFiles.Child(_store.Root, "delivery.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return; }
        using (owner)
        {
            _store.Maintain();
            // Ordering by name and taking 30 bounds the work per pass and keeps the order stable
            // between passes.
            foreach (var file in Directory.EnumerateFiles(_store.Outbox, "*.json").OrderBy(Path.GetFileName).Take(30))
            {
                // Only plain files named with 32 lowercase hex characters are considered, and
                // everything else in the outbox is skipped.
                if (!DiagnosticFiles.IsPlain(file) || !System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(file), "^[a-f0-9]{32}\\.json$")) continue;
                AutomaticCrashReport? report;
                try
                {
                    if (new FileInfo(file).Length > 64 * 1024) throw new JsonException("Oversized queued report");
                    var reportText = await File.ReadAllTextAsync(file, token);
                    report = JsonSerializer.Deserialize<AutomaticCrashReport>(reportText, DiagnosticFiles.Json) ?? throw new JsonException("Invalid queued report");
                    // The file name must match the embedded report id, so a renamed or copied file
                    // is treated as invalid.
                    if (report.ReportId + ".json" != Path.GetFileName(file) || report.Facts == null) throw new JsonException("Queued report identity mismatch");
                }
                catch (JsonException)
                {
                    // Invalid reports are renamed aside so they no longer block the queue. Only
                    // the 20 most recently written are kept.
                    File.Move(file, DiagnosticFiles.Child(_store.Outbox, Path.GetFileName(file) + ".invalid"), true);
                    foreach (var invalid in new DirectoryInfo(_store.Outbox).EnumerateFiles("*.json.invalid").OrderByDescending(value => value.LastWriteTimeUtc).Skip(20)) DiagnosticFiles.Delete(_store.Outbox, invalid.Name);
                    System.Diagnostics.Trace.WriteLine("An invalid local report was isolated; later reports remain deliverable.");
                    continue;
                }
                // A network or acknowledgement failure throws out of the pass, and the file stays
                // queued for the next attempt.
                using (var response = await JsonAsync(HttpMethod.Post, "client/reports", report, token))
                {
                    if (!response.RootElement.GetProperty("accepted").GetBoolean() || response.RootElement.GetProperty("reportId").GetString() != report.ReportId)
                        throw new IOException("Report acknowledgement identity mismatch");
                }
                // The marker is written after an accepted report and gates the inventory and
                // request steps below.
                DiagnosticFiles.AtomicJson(_store.Root, "enrolled.json", new { deviceId = _store.DeviceId });
                DiagnosticFiles.Delete(_store.Outbox, Path.GetFileName(file));
            }
            if (!File.Exists(DiagnosticFiles.Child(_store.Root, "enrolled.json"))) return;
            // At most two available originals are announced.
            var inventory = _store.Originals().Where(_store.Available).Take(2).Select(x => x.Id).ToArray();
            using (await JsonAsync(HttpMethod.Post, "client/inventory", new { dumpIds = inventory }, token)) { }
            _pendingOriginal = false;
            int chunkBudget = 4;
            using var pending = await JsonAsync(HttpMethod.Get, "client/requests", null, token);
            foreach (var item in pending.RootElement.GetProperty("requests").EnumerateArray())
            {
                var requestId = item.GetProperty("id").GetString()!; var dumpId = item.GetProperty("dumpId").GetString()!;
                if (!System.Text.RegularExpressions.Regex.IsMatch(requestId, "^[a-f0-9]{32}$")) throw new IOException("Invalid original request identifier");
                var original = _store.Find(dumpId);
                // When the dump is no longer in the store, the server is told it is unavailable
                // and the loop moves on to other requests.
                if (original == null) { _verified.Remove(requestId); using (await JsonAsync(HttpMethod.Post, "client/unavailable", new { requestId, reason = "expired_or_cleared_latest_two" }, token)) { } continue; }
                var path = DiagnosticFiles.Child(_store.DumpFolder, original.FileName);
                // The stream stays open through verification and upload, so its Length is checked
                // against the store's recorded size.
                await using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true);
                var writeTicks = File.GetLastWriteTimeUtc(source.Name).Ticks;
                var expected = (original.Id, original.Bytes, writeTicks, original.Sha256);
                string proof;
                // The cached tuple includes the store's hash, so a hit sets the proof to that same
                // hash without reading the file.
                if (_verified.TryGetValue(requestId, out var cached) && cached == expected) proof = cached.Sha;
                else proof = Convert.ToHexString(await SHA256.HashDataAsync(source, token));
                // The file must match the store's size, write time and SHA-256, and the server's
                // requested size and hash. Any mismatch reports the identity as changed rather
                // than uploading different bytes.
                if (source.Length != original.Bytes || writeTicks != original.LastWriteUtcTicks || original.Bytes != item.GetProperty("bytes").GetInt64() || proof != original.Sha256 || proof != item.GetProperty("sha256").GetString())
                {
                    _verified.Remove(requestId); using (await JsonAsync(HttpMethod.Post, "client/unavailable", new { requestId, reason = "original_identity_changed" }, token)) { } continue;
                }
                // At four entries, the cache is cleared before adding a new request id, which
                // keeps it small.
                if (_verified.Count >= 4 && !_verified.ContainsKey(requestId)) _verified.Clear();
                _verified[requestId] = expected;
                long offset = item.GetProperty("offset").GetInt64();
                var buffer = new byte[4 * 1024 * 1024];
                if (offset < 0 || offset > source.Length) throw new IOException("Invalid resume offset");
                while (offset < source.Length)
                {
                    // Four chunks (16 MiB) are sent per pass. When the budget runs out, the pass
                    // ends with the pending flag set, giving a 3-second retry.
                    if (chunkBudget-- <= 0) { _pendingOriginal = true; return; }
                    if (offset < 0 || offset > source.Length) throw new IOException("Invalid resume offset");
                    source.Position = offset;
                    var count = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, source.Length - offset)), token);
                    if (count == 0) throw new IOException("Original became truncated");
                    using (var message = Request(HttpMethod.Post, $"client/requests/{requestId}/chunk?offset={offset}"))
                    {
                        message.Content = new ByteArrayContent(buffer, 0, count); message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                        using var response = await _http.SendAsync(message, token); response.EnsureSuccessStatusCode();
                        byte[] raw = await response.Content.ReadAsByteArrayAsync(token);
                        if (raw.Length > 8192) throw new IOException("Invalid original chunk receipt");
                        using var progress = JsonDocument.Parse(raw);
                        // The collector returns the next offset, which must strictly advance and
                        // stay within the file. For example, on a 10 MiB file, offset 0 with a
                        // full chunk becomes 4,194,304.
                        long next = progress.RootElement.GetProperty("offset").GetInt64(); if (next <= offset || next > source.Length) throw new IOException("Original upload did not advance"); offset = next;
                        Status = "요청된 원본 덤프 전송 중"; await Task.Delay(100, token);
                        continue;
                    }
                }
                using var complete = await JsonAsync(HttpMethod.Post, "client/complete", new { requestId }, token);
                // The cache entry is dropped only after the collector confirms receipt of the
                // whole file.
                if (!complete.RootElement.GetProperty("received").GetBoolean()) throw new IOException("Original verification was not acknowledged"); _verified.Remove(requestId);
            }
            Status = "자동 오류 보고 연결됨";
        }
    }

    /// <summary>
    /// Unsubscribing from the static event keeps it from holding this instance alive after
    /// disposal.
    /// </summary>
    public void Dispose() { CrashReportStore.Queued -= OnQueued; _stop.Cancel(); _http.Dispose(); _diagnostics.Dispose(); }
}
