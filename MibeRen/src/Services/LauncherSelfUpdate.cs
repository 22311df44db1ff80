/*
 * Lets the user pick a game folder and copies the running launcher into it as MibeRen.exe, and
 * runs the launcher's self-update in two steps. PrepareAsync checks a signed release, downloads it
 * as next.exe into a fresh work directory, copies the current launcher there as helper.exe and
 * writes job.json. HandoffAsync then starts that helper with the job, waits for a "ready" file and
 * answers with a "commit" file. LauncherUpdateCleanup later removes finished work directories
 * under the same update root. It keeps only the newest finished one and leaves active, unfinished
 * or unrecognised ones alone.
 */
namespace MibeRen.Services;

using System.Buffers.Binary;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using MibeRen.Models;
using Microsoft.Win32.SafeHandles;
using System.Runtime.CompilerServices;

/// <summary>
/// Checks folder choices and places a verified copy of the running launcher in the chosen folder.
/// </summary>
internal static class LauncherPlacement
{
    /// <summary>
    /// Rejects blank, relative and "\\"-prefixed paths, and any path containing "..", even inside a
    /// name such as "a..b". It then trims a trailing separator, so "D:\Games\" is compared as
    /// "D:\Games".
    /// </summary>
    internal static string Normalize(string folder, bool allowDriveRoot)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathFullyQualified(folder) ||
            folder.StartsWith(@"\\", StringComparison.Ordinal) || folder.Contains(".."))
            throw new IOException("로컬 드라이브 또는 USB 안의 폴더를 선택해 주세요.");
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        if (full.Equals(Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full)!), StringComparison.OrdinalIgnoreCase) &&
            !allowDriveRoot)
            throw new IOException("드라이브 전체가 아니라 그 안의 게임 전용 폴더를 선택해 주세요.");
        // Only an exact match with these folders is rejected, so a game folder created inside
        // Documents or Program Files is allowed. An unavailable special folder gives an empty
        // string and is skipped.
        foreach (var special in new[] {
                     Environment.SpecialFolder.Windows, Environment.SpecialFolder.System,
                     Environment.SpecialFolder.SystemX86, Environment.SpecialFolder.UserProfile,
                     Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.MyDocuments,
                     Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData,
                     Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                     Environment.SpecialFolder.CommonApplicationData })
        {
            var value = Environment.GetFolderPath(special);
            if (value.Length != 0 && InstalledPaths.Same(value, full))
                throw new IOException("시스템·사용자 공용 폴더 전체는 선택할 수 없습니다. 그 안에 게임 전용 폴더를 만들어 주세요.");
        }
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // The appended separator makes this match only descendants, so "C:\WindowsGames" passes
        // while "C:\Windows\Games" fails.
        if (windows.Length != 0 && full.StartsWith(windows + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Windows 폴더 안에는 설치할 수 없습니다.");
        try
        {
            // An unreadable root throws ArgumentException, which is rethrown as IOException, so
            // callers handle one exception type. Network, optical and other drive types are
            // refused.
            var drive = new DriveInfo(Path.GetPathRoot(full)!);
            if (drive.DriveType is not (DriveType.Fixed or DriveType.Removable))
                throw new IOException("로컬 드라이브 또는 USB만 선택할 수 있습니다.");
        }
        catch (ArgumentException) { throw new IOException("드라이브를 확인할 수 없습니다."); }
        // The path-level check is applied to the final normalized path that callers go on to use.
        LauncherUpdateProtocol.RequireRegularPath(full);
        return full;
    }

    /// <summary>
    /// A missing folder counts as usable. An existing one qualifies only if it holds nothing but a
    /// MibeRen.exe file and directories with the listed names. A file named "error" fails, because
    /// that name is accepted only as a directory.
    /// </summary>
    internal static bool IsUsableNewFolder(string folder)
    {
        if (!Directory.Exists(folder)) return true;
        foreach (var entry in Directory.EnumerateFileSystemEntries(folder))
        {
            var name = Path.GetFileName(entry);
            if (File.Exists(entry) && name.Equals("MibeRen.exe", StringComparison.OrdinalIgnoreCase)) continue;
            if (!Directory.Exists(entry) || name is not (".miberen" or ".moon-install" or ".moon-patch" or ".miberen-update" or "error"))
                return false;
        }
        return true;
    }

    /// <summary>
    /// The drive root is allowed here because an existing client may sit at the root, but the
    /// folder must pass the client-folder check.
    /// </summary>
    internal static string PlaceIntoExisting(string folder, string selfPath)
    {
        folder = Normalize(folder, allowDriveRoot: true);
        if (!InstalledPaths.IsClientFolder(folder))
            throw new IOException("bin64, Data, L10N이 있는 Moon Aion 게임 폴더를 선택해 주세요.");
        return Place(folder, selfPath);
    }

    /// <summary>
    /// A folder that already holds a client is redirected to the existing-folder path instead of
    /// being rejected by the emptiness check.
    /// </summary>
    internal static string PlaceIntoNew(string folder, string selfPath)
    {
        folder = Normalize(folder, allowDriveRoot: false);
        if (InstalledPaths.IsClientFolder(folder))
            return PlaceIntoExisting(folder, selfPath);
        if (!IsUsableNewFolder(folder))
            throw new IOException("새 설치에는 비어 있는 폴더를 선택해 주세요. 이미 게임이 있는 폴더라면 찾은 게임 목록에서 선택해 주세요.");
        Directory.CreateDirectory(folder);
        var marker = Path.Combine(folder, InstalledPaths.InPlaceStateName);
        LauncherUpdateProtocol.RequireRegularPath(marker);
        Directory.CreateDirectory(marker);
        var placementFile = Path.Combine(marker, InstalledPaths.PlacementName);
        // The placement record is written only once, so running this again keeps the original
        // CreatedUtc. The version is stored as "" when the assembly has none.
        if (!File.Exists(placementFile))
            ResumableDownload.WriteJson(placementFile, new Placement(1, DateTimeOffset.UtcNow.ToString("O"),
                typeof(LauncherPlacement).Assembly.GetName().Version?.ToString() ?? ""));
        return Place(folder, selfPath);
    }

    /// <summary>
    /// Copies the launcher to folder\MibeRen.exe and returns that path. Nothing is copied when the
    /// target is this same file, already has the same hash, or carries a newer file version.
    /// </summary>
    private static string Place(string folder, string selfPath)
    {
        selfPath = Path.GetFullPath(selfPath);
        var target = Path.Combine(folder, "MibeRen.exe");
        LauncherUpdateProtocol.RequireRegularPath(target);
        if (InstalledPaths.Same(target, selfPath)) return target;
        var selfHash = LauncherUpdateProtocol.Hash(selfPath);
        if (File.Exists(target))
        {
            // An existing MibeRen.exe that fails the IsMibeRen check is never overwritten.
            if (!GameFolderLauncherRefresh.IsMibeRen(target)) throw new IOException("게임 폴더에 같은 이름의 다른 MibeRen.exe가 있어 바꾸지 않았습니다.");
            if (LauncherUpdateProtocol.Hash(target) == selfHash) return target;
            // Prevents a downgrade: with 2.1 in the folder and 2.0 running, the 2.1 copy stays
            // untouched.
            if (LauncherUpdateProtocol.FileVersion(target) > LauncherUpdateProtocol.FileVersion(selfPath)) return target;
        }
        // The randomly named temporary file sits in the target folder, so the later move is a
        // same-volume rename.
        var next = Path.Combine(folder, ".MibeRen.setup-" + Guid.NewGuid().ToString("N") + ".tmp");
        LauncherUpdateProtocol.RequireRegularPath(next);
        try
        {
            LauncherUpdateProtocol.CopyContentNew(selfPath, next);
            if (LauncherUpdateProtocol.Hash(next) != selfHash) throw new IOException("런처 복사본 검증에 실패했습니다.");
            if (File.Exists(target))
            {
                // Opening with FileShare.None fails with IOException while another process holds
                // the file, for example a launcher running from there. The handle is closed at
                // once.
                try { using var _ = new FileStream(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) { throw new IOException("그 폴더의 런처가 실행 중입니다. 런처를 닫고 다시 시도해 주세요."); }
            }
            File.Move(next, target, true);
        }
        finally
        {
            // Removes the temporary copy when the copy, the hash check or the lock probe fails.
            // After a successful move it no longer exists.
            if (File.Exists(next)) File.Delete(next);
        }
        // Hashes again after the move to confirm the final file, not just the temporary copy.
        if (LauncherUpdateProtocol.Hash(target) != selfHash)
            throw new IOException("게임 폴더의 런처 검증에 실패했습니다.");
        return target;
    }

    /// <summary>
    /// Contents of the placement file; Schema is written as 1.
    /// </summary>
    internal sealed record Placement(int Schema, string CreatedUtc, string LauncherVersion);
}

public sealed class LauncherSelfUpdateService
{
    private readonly HttpClient _http;

    /// <summary>
    /// Downloads use a client with a 15-minute timeout.
    /// </summary>
    public LauncherSelfUpdateService() : this(LauncherHttp.Create(TimeSpan.FromMinutes(15))) { }

    public LauncherSelfUpdateService(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// Returns the job.json path, or null when no release is supplied, the release is not newer
    /// than the running assembly version, or this release hash has failed before. The game check
    /// runs again after the download, because the game may have started during it.
    /// </summary>
    public async Task<string?> PrepareAsync(LauncherConfig config, SignedLauncherRelease? signed, IProgress<PatchProgress>? progress, CancellationToken cancellationToken)
    {
        if (signed is null) return null;
        var current = LauncherUpdateProtocol.ParseVersion(typeof(LauncherSelfUpdateService).Assembly.GetName().Version!.ToString());
        var release = LauncherUpdateProtocol.Verify(signed, current, DateTimeOffset.UtcNow);
        if (LauncherUpdateProtocol.ParseVersion(release.Version) <= current)
            return null;
        LauncherUpdateProtocol.RequireNoGame(config.GetClientRoot());
        var runningPath = Path.GetFullPath(Environment.ProcessPath ?? throw new IOException("런처 경로를 확인할 수 없습니다."));
        var target = EnsureCanonicalTarget(runningPath);
        // The failure marker is keyed by the uppercased release hash, so a release that once
        // failed is skipped without downloading.
        var failures = Path.Combine(Path.GetDirectoryName(target)!, LauncherUpdateProtocol.RootName, "failed-" + release.Sha256.ToUpperInvariant() + ".txt");
        if (File.Exists(failures))
        {
            progress?.Report(new PatchProgress("이전 런처 업데이트를 복구했습니다. 기존 런처로 계속합니다.", 0, 0));
            return null;
        }
        // Each attempt gets its own GUID-named ("N" format) directory. That is the only name form
        // LauncherUpdateCleanup will ever touch.
        var work = Path.Combine(Path.GetDirectoryName(target)!, LauncherUpdateProtocol.RootName, Guid.NewGuid().ToString("N"));
        LauncherUpdateProtocol.RequireRegularPath(work);
        Directory.CreateDirectory(work);
        var next = Path.Combine(work, "next.exe");
        var source = LauncherUpdateProtocol.SourceUri(config.PatchBaseUrl, release);
        try
        {
            await DownloadAsync(source, next, release, progress, cancellationToken);
            LauncherUpdateProtocol.RequireNoGame(config.GetClientRoot());
            // Records the process id together with its start time; the pair tells this process
            // apart from a later one that reuses the id.
            using var process = Process.GetCurrentProcess();
            var job = new LauncherUpdateJob(
                target,
                LauncherUpdateProtocol.Hash(target),
                current.ToString(),
                process.Id,
                process.StartTime.ToUniversalTime().Ticks,
                signed,
                config.GetClientRoot(),
                runningPath);
            // The helper is a byte copy of the current launcher, checked against OldSha256, so it
            // is the old launcher running the job.
            var helper = Path.Combine(work, "helper.exe");
            LauncherUpdateProtocol.CopyContentNew(target, helper);
            if (LauncherUpdateProtocol.Hash(helper) != job.OldSha256)
                throw new IOException("업데이트 도우미 검증에 실패했습니다.");
            var jobPath = Path.Combine(work, "job.json");
            LauncherUpdateProtocol.WriteNew(jobPath, JsonSerializer.Serialize(job, LauncherUpdateProtocol.Json));
            return jobPath;
        }
        catch
        {
            // On any failure the three known files are deleted, with errors ignored so the
            // original exception is rethrown. The work directory stays, possibly empty, for
            // cleanup to remove after a day.
            foreach (var name in new[] { "next.exe", "helper.exe", "job.json" })
            {
                try { var file = Path.Combine(work, name); LauncherUpdateProtocol.RequireRegularPath(file); if (File.Exists(file)) File.Delete(file); }
                catch { }
            }
            throw;
        }
    }

    /// <summary>
    /// Streams the release into a new file, failing if the file already exists, then verifies it
    /// before reporting completion.
    /// </summary>
    public async Task DownloadAsync(Uri source, string next, LauncherRelease release, IProgress<PatchProgress>? progress, CancellationToken cancellationToken)
    {
        LauncherUpdateProtocol.RequireRegularPath(next);
        using var observation = DownloadTelemetry.Track(source, release.Size);
        observation.Progress(0);
        using var response = await _http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // Content-Length is checked only when the server sends it. Otherwise the running-total
        // check in the loop enforces the size.
        if (response.Content.Headers.ContentLength is { } total && total != release.Size)
            throw new InvalidDataException("런처 다운로드 크기가 일치하지 않습니다.");
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        long received = 0;
        await using (var output = new FileStream(next, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, useAsync: true))
        {
            var buffer = new byte[131072];
            while (await input.ReadAsync(buffer, cancellationToken) is int read and > 0)
            {
                // The total is checked before writing, so a chunk that would exceed Size is never
                // written.
                received = checked(received + read);
                observation.Progress(received);
                if (received > release.Size) throw new InvalidDataException("런처 다운로드가 지정된 크기를 초과했습니다.");
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                // Progress is capped at Size-1, so 100% appears only after verification. With Size
                // 1000 and all bytes received, it shows 999/1000.
                progress?.Report(new PatchProgress("런처 업데이트 다운로드 중", Math.Min(received, release.Size - 1), release.Size));
            }
            await output.FlushAsync(cancellationToken);
            // Flush(true) pushes the data to disk before verification and before the helper later
            // uses the file.
            output.Flush(true);
        }
        // Telemetry is marked complete only after the file passes verification.
        LauncherUpdateProtocol.VerifyFile(next, release);
        observation.Complete();
        progress?.Report(new PatchProgress("런처 업데이트 검증 완료", release.Size, release.Size));
    }

    /// <summary>
    /// Starts the helper only if this process is the one the job names and helper.exe still matches
    /// the old launcher's hash.
    /// </summary>
    public async Task HandoffAsync(string jobPath, CancellationToken cancellationToken)
    {
        var (job, _, directory) = LauncherUpdateProtocol.ReadJob(jobPath, false);
        LauncherUpdateProtocol.RequireNoGame(job.GameRoot);
        var running = Path.GetFullPath(Environment.ProcessPath ?? throw new IOException("런처 경로를 확인할 수 없습니다."));
        // Falls back to Target when ParentPath is blank.
        var expected = string.IsNullOrWhiteSpace(job.ParentPath) ? job.Target : Path.GetFullPath(job.ParentPath);
        if (!string.Equals(expected, running, StringComparison.OrdinalIgnoreCase))
            throw new IOException("실행 중인 런처와 교체 대상이 다릅니다.");
        var helper = Path.Combine(directory, "helper.exe");
        if (LauncherUpdateProtocol.Hash(helper) != job.OldSha256) throw new IOException("업데이트 도우미가 변경되었습니다.");
        var startInfo = new ProcessStartInfo(helper) { WorkingDirectory = directory, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
        startInfo.ArgumentList.Add(LauncherUpdateProtocol.ApplyFlag);
        startInfo.ArgumentList.Add(jobPath);
        using var process = Process.Start(startInfo) ?? throw new IOException("업데이트 도우미를 실행하지 못했습니다.");
        // Polls 150 times at 100 ms, about 15 seconds. A helper that exits before creating "ready"
        // means failure. On "ready", the game check is repeated and "commit" is written as
        // approval.
        for (var attempt = 0; attempt < 150; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (process.HasExited) throw new IOException("업데이트 준비에 실패했습니다. 기존 런처를 유지합니다.");
            if (File.Exists(Path.Combine(directory, "ready")))
            {
                LauncherUpdateProtocol.RequireNoGame(job.GameRoot);
                LauncherUpdateProtocol.WriteNew(Path.Combine(directory, "commit"), "approved");
                return;
            }
            await Task.Delay(100, cancellationToken);
        }
        throw new TimeoutException("업데이트 준비 시간이 초과되었습니다. 기존 런처를 유지합니다.");
    }

    /// <summary>
    /// When the launcher runs from somewhere other than the canonical path, copies itself there
    /// unless an identical file is already present. Returns the canonical path.
    /// </summary>
    private static string EnsureCanonicalTarget(string runningPath)
    {
        var target = LauncherUpdateProtocol.CanonicalTarget(runningPath);
        if (string.Equals(target, runningPath, StringComparison.OrdinalIgnoreCase))
            return target;
        var hash = LauncherUpdateProtocol.Hash(runningPath);
        if (File.Exists(target) && LauncherUpdateProtocol.Hash(target).Equals(hash, StringComparison.OrdinalIgnoreCase))
            return target;
        // The temporary copy sits next to the target. The existing target is replaced in place
        // with no backup and metadata errors ignored, and the finally block removes any leftover.
        var source = Path.Combine(Path.GetDirectoryName(target)!, ".MibeRen.bootstrap-" + Guid.NewGuid().ToString("N") + ".tmp");
        LauncherUpdateProtocol.RequireRegularPath(source);
        try
        {
            LauncherUpdateProtocol.CopyContentNew(runningPath, source);
            if (File.Exists(target))
                File.Replace(source, target, null, true);
            else
                File.Move(source, target);
        }
        finally { if (File.Exists(source)) File.Delete(source); }
        return target;
    }
}
/// <summary>
/// Removes finished update work directories while keeping the newest finished one and anything
/// still in use.
/// </summary>
internal static class LauncherUpdateCleanup
{
    /// <summary>
    /// Only files with these names may be deleted. A directory holding anything else is left in
    /// place.
    /// </summary>
    private static readonly HashSet<string> Known = new(StringComparer.OrdinalIgnoreCase)
    { "helper.exe", "previous.exe", "next.exe", "failed.exe", "job.json", "ready", "commit", "result.json", "started.json" };
    /// <summary>
    /// Statuses treated as finished. They are matched case-sensitively.
    /// </summary>
    private static readonly HashSet<string> Final = new(StringComparer.Ordinal) { "UPDATED", "ROLLED_BACK", "NOT_APPLIED" };

    /// <summary>
    /// Scans at most 512 subdirectories of the update root and returns counts of removed, kept and
    /// skipped directories plus the bytes freed.
    /// </summary>
    internal static Outcome Run(string launcherPath, string? activeJob, DateTime utcNow)
    {
        var root = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(launcherPath))!, LauncherUpdateProtocol.RootName);
        if (!Directory.Exists(root)) return new(0, 0, 0, 0);
        LauncherUpdateProtocol.RequireRegularPath(root);
        var active = activeJob is null ? null : Path.GetDirectoryName(Path.GetFullPath(activeJob));
        var terminal = new List<(string Path, DateTime Time)>();
        int removed = 0, kept = 0, skipped = 0;
        long freed = 0;
        // Non-GUID names and reparse points are skipped, and the active job's directory is kept. A
        // directory without a readable status is deleted only if it is empty and more than a day
        // old, otherwise kept. An unfinished status is kept, and finished ones are queued with the
        // result.json write time.
        foreach (var path in Directory.EnumerateDirectories(root).Take(512))
        {
            if (!Guid.TryParseExact(Path.GetFileName(path), "N", out _) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                skipped++;
            else if (active is not null && string.Equals(active, path, StringComparison.OrdinalIgnoreCase)) kept++;
            else if (Status(path) is not { } status) { if (!Directory.EnumerateFileSystemEntries(path).Any() && Directory.GetLastWriteTimeUtc(path) < utcNow.AddDays(-1)) { try { Directory.Delete(path, false); removed++; } catch { skipped++; } } else kept++; }
            else if (!Final.Contains(status)) kept++;
            else terminal.Add((path, File.GetLastWriteTimeUtc(Path.Combine(path, "result.json"))));
        }
        // Keeps the newest finished directory. With finish times T1 < T2 < T3, only T3 survives.
        foreach (var old in terminal.OrderByDescending(item => item.Time).Skip(1))
        {
            var size = TryRemove(old.Path);
            if (size >= 0) { removed++; freed += size; }
            else skipped++;
        }
        kept += Math.Min(1, terminal.Count);
        return new(removed, freed, kept, skipped);
    }

    /// <summary>
    /// Returns null when result.json is missing, a reparse point, larger than 64 KiB, unreadable or
    /// not valid JSON, or when "status" is not a string.
    /// </summary>
    internal static string? Status(string dir)
    {
        var result = Path.Combine(dir, "result.json");
        try
        {
            if (!File.Exists(result) || (File.GetAttributes(result) & FileAttributes.ReparsePoint) != 0 || new FileInfo(result).Length > 65536) return null;
            using var document = JsonDocument.Parse(File.ReadAllText(result));
            return document.RootElement.TryGetProperty("status", out var status) && status.ValueKind == JsonValueKind.String ? status.GetString() : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>
    /// Returns the bytes freed, or -1 when the directory has 32 or more entries, a subdirectory, a
    /// reparse point or an unknown name, or when an I/O error occurs.
    /// </summary>
    private static long TryRemove(string dir)
    {
        try
        {
            var entries = Directory.EnumerateFileSystemEntries(dir).Take(32).ToArray();
            if (entries.Length >= 32) return -1;
            long size = 0;
            foreach (var entry in entries)
            {
                if ((File.GetAttributes(entry) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 || !Known.Contains(Path.GetFileName(entry)))
                    return -1;
                size += new FileInfo(entry).Length;
            }
            // Sorting on a false/true key puts result.json last. If a delete fails partway, the
            // directory still reports its finished status, so a later run retries it.
            foreach (var entry in entries.OrderBy(entry => Path.GetFileName(entry).Equals("result.json", StringComparison.OrdinalIgnoreCase)))
                File.Delete(entry);
            // Non-recursive delete; it fails rather than removing anything that appeared after the
            // listing.
            Directory.Delete(dir, false);
            return size;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return -1; }
    }
    internal sealed record Outcome(int Removed, long FreedBytes, int Kept, int Skipped);
}
