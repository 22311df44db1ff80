/*
 * Downloads one payload to disk with resume support, checking it against the size and SHA-256 in a
 * PatchFile. Partial data lives in a ".part" file beside a ".part.json" receipt that names the
 * URL, size and hash it belongs to. A later call resumes from the partial file only when that
 * receipt matches. Without a staging directory, the verified file is moved onto the destination
 * and the receipt removed. With one, both stay in the staging directory and nothing is moved.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using MibeRen.Models;

namespace MibeRen.Services;

public sealed class ResumableDownload(HttpClient http)
{
    /// <summary>
    /// Runs the download on the thread pool, so the synchronous rehashing of an existing partial
    /// file does not run on the caller's thread.
    /// </summary>
    public Task GetAsync(Uri source, string destination, PatchFile expected, Action<long> progress, CancellationToken cancellationToken, string? stagingDirectory = null, Action<int>? bytesReceived = null) => Task.Run(() => GetCoreAsync(source, destination, expected, progress, cancellationToken, stagingDirectory, bytesReceived), cancellationToken);
    private async Task GetCoreAsync(Uri source, string destination, PatchFile expected, Action<long>? progress, CancellationToken cancellationToken, string? stagingDirectory, Action<int>? bytesReceived)
    {
        var wanted = new Receipt(expected.Url, expected.Size, expected.Sha256, Environment.TickCount64);
        // Ticks is left out of the comparison, so a receipt rewritten after a failure still allows
        // a resume.
        bool Matches(Receipt? r) => r is not null && r.Url == wanted.Url && r.Size == wanted.Size && r.Sha256 == wanted.Sha256;
        if (stagingDirectory != null)
        {
            LauncherUpdateProtocol.RequireRegularPath(destination); LauncherUpdateProtocol.RequireRegularPath(Path.Combine(stagingDirectory, Path.GetFileName(destination) + ".part")); LauncherUpdateProtocol.RequireRegularPath(Path.Combine(stagingDirectory, Path.GetFileName(destination) + ".part.json"));
        }
        var statePath = (stagingDirectory == null ? destination : Path.Combine(stagingDirectory, Path.GetFileName(destination))) + ".part";
        var receiptPath = statePath + ".json";
        using var observation = DownloadTelemetry.Track(source, expected.Size);
        var reuse = ReadReceipt(receiptPath);
        // Reuse depends on the receipt, not the file alone: a ".part" without a matching receipt
        // starts from zero. A partial file at or past the expected size also restarts from zero
        // instead of asking for a range at or beyond the end.
        var offset = Matches(reuse) && File.Exists(statePath) ? new FileInfo(statePath).Length : 0L;
        if (offset >= expected.Size) offset = 0;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, source);
            if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
            // This 30-second limit covers sending the request and opening the body stream; body
            // reads use the separate idle token.
            using var release = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); release.CancelAfter(TimeSpan.FromSeconds(30));
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, release.Token);
            // An error answer fails here, before the partial file is opened, so it stays for the next resume.
            response.EnsureSuccessStatusCode();
            // A server that ignores Range answers 200 with the whole body, so writing starts over
            // from byte zero.
            if (offset > 0 && response.StatusCode != System.Net.HttpStatusCode.PartialContent) offset = 0;
            // A missing Content-Length compares false, so the cap applies only when the length is
            // known, on a fresh, unstaged download.
            if (offset == 0 && stagingDirectory == null && response.Content.Headers.ContentLength > 1024L * 1024 * 1024) throw new IOException("Resolved asset exceeds 1 GiB.");
            await using var input = await response.Content.ReadAsStreamAsync(release.Token);
            using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var written = offset;
            var buffer = new byte[1 << 20];
            // The hash must cover the whole payload, so bytes kept from an earlier attempt are
            // rehashed before new bytes are appended.
            if (offset > 0)
            {
                using var prior = File.OpenRead(statePath);
                int count;
                while ((count = prior.Read(buffer, 0, buffer.Length)) > 0) sha256.AppendData(buffer, 0, count);
            }
            await using var output = new FileStream(statePath, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.WriteThrough);
            // On a fresh start the receipt is written before any data, so an interruption leaves a
            // ".part" that the next call recognizes.
            if (offset == 0) { WriteJson(receiptPath, wanted with { Ticks = 0 }); output.SetLength(0); }
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            long lastProgress = 0;
            while (true)
            {
                // Resetting the timer on each pass makes this a 30-second limit per read, not for
                // the whole transfer.
                idle.CancelAfter(TimeSpan.FromSeconds(30));
                var read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), idle.Token);
                if (read == 0) break;
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                sha256.AppendData(buffer, 0, read);
                written += read;
                // Stops as soon as more bytes arrive than expected, before the size and hash
                // checks.
                if (written > expected.Size) throw new IOException("Asset resolution changed mid-download.");
                observation.Progress(written); bytesReceived?.Invoke(read);
                // The callback fires about every 128 MiB, after a flush so the reported bytes are
                // on disk. For a 300 MiB payload it fires near 128 and 256 MiB, then once more at
                // 300 MiB after the loop.
                if (progress != null && written - lastProgress >= 128L * 1024 * 1024) { await output.FlushAsync(cancellationToken); progress(written); lastProgress = written; }
            }
            progress?.Invoke(written);
            await output.FlushAsync(cancellationToken);
            if (output.Length != expected.Size) throw new IOException("Download ended before the expected size.");
            // Convert.ToHexString yields uppercase and the comparison is ordinal, so the expected
            // hash must be uppercase hex to match.
            if (Convert.ToHexString(sha256.GetHashAndReset()) != expected.Sha256) throw new IOException("Downloaded payload has the wrong SHA-256.");
            // The stream was opened with FileShare.None and is closed here, before the file is
            // moved.
            await output.DisposeAsync();
            // In staged mode the verified ".part" and its receipt are left in the staging
            // directory.
            if (stagingDirectory == null) observation.Complete();
            if (stagingDirectory == null) File.Move(statePath, destination, true);
            if (stagingDirectory == null) File.Delete(receiptPath);
        }
        catch when (stagingDirectory == null)
        {
            try
            {
                // Only unstaged downloads refresh the receipt after a failure. A failure while
                // writing it is swallowed so the original exception is rethrown.
                WriteJson(receiptPath, wanted with { Ticks = Environment.TickCount64 });
            }
            catch { }
            throw;
        }
    }
    /// <summary>
    /// Writes JSON to a ".tmp" sibling, flushes it to disk, then moves it over the target, so a
    /// reader sees either the old file or the complete new one.
    /// </summary>
    public static void WriteJson<T>(string path, T value)
    {
        LauncherUpdateProtocol.RequireRegularPath(path);
        var temporary = path + ".tmp"; LauncherUpdateProtocol.RequireRegularPath(temporary);
        using (var s = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(s, value); s.Flush(true); }
        File.Move(temporary, path, true);
    }
    /// <summary>
    /// A missing, unreadable or malformed receipt yields null, which makes the download start from
    /// zero.
    /// </summary>
    private static Receipt? ReadReceipt(string path) { try { return File.Exists(path) ? JsonSerializer.Deserialize<Receipt>(File.ReadAllText(path)) : null; } catch { return null; } }
    private sealed record Receipt(string Url, long Size, string Sha256, long Ticks = 0);
}
