using System.Diagnostics;
using System.Text.Json;

namespace MibeRen.Services;

/// <summary>
/// Both ends of a launcher swap. The helper (helper.exe in the job folder, started with ApplyFlag)
/// checks next.exe, writes ready, waits for the launcher's commit and for that launcher to exit,
/// keeps the old exe as previous.exe, moves next.exe over the target and starts it with
/// CompleteFlag. The restarted launcher, holding RestartJob, acknowledges with started.json. Without
/// that acknowledgement the new exe becomes failed.exe, previous.exe is put back, and
/// failed-&lt;sha&gt;.txt keeps the release from being tried again. result.json ends every run with
/// UPDATED, ROLLED_BACK or NOT_APPLIED.
/// </summary>
internal static class LauncherUpdateWorker
{
    private static readonly TimeSpan CommitWait = TimeSpan.FromSeconds(30), ParentWait = TimeSpan.FromSeconds(60);

    /// <summary>The job the launcher was restarted with (CompleteFlag), until it acknowledges.</summary>
    internal static string? RestartJob { get; set; }

    /// <summary>The helper's entry point: the signed job is verified before anything else runs.</summary>
    internal static async Task<int> ApplyAsync(string jobPath)
    {
        var (job, release, directory) = LauncherUpdateProtocol.ReadJob(jobPath);
        if (!InstalledPaths.Same(Environment.ProcessPath!, Path.Combine(directory, "helper.exe")))
            throw new IOException("업데이트 도우미 위치가 올바르지 않습니다.");
        var restart = new ProcessStartInfo(job.Target) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(job.Target)! };
        restart.ArgumentList.Add(LauncherUpdateProtocol.CompleteFlag);
        restart.ArgumentList.Add(jobPath);
        string status = await ApplyVerifiedAsync(job, release, directory,
            () => Process.Start(restart) ?? throw new IOException("새 런처를 시작하지 못했습니다."), TimeSpan.FromSeconds(60));
        return status == "UPDATED" ? 0 : 1;
    }

    internal static async Task<string> ApplyVerifiedAsync(LauncherUpdateJob job, LauncherRelease release, string directory,
        Func<Process> restart, TimeSpan acknowledgeWithin)
    {
        string Named(string name) => Path.Combine(directory, name);
        string target = job.Target, previous = Named("previous.exe");
        try
        {
            LauncherUpdateProtocol.VerifyFile(Named("next.exe"), release);
            LauncherUpdateProtocol.WriteNew(Named("ready"), "ready");
            if (!await UntilAsync(() => File.Exists(Named("commit")), CommitWait))
                return Finish(directory, "NOT_APPLIED", "commit_not_approved");
            if (!await UntilAsync(() => !Alive(job.ParentId, job.ParentStartTicks), ParentWait))
                return Finish(directory, "NOT_APPLIED", "launcher_still_running");
            LauncherUpdateProtocol.RequireNoGame(job.GameRoot);
            if (!LauncherUpdateProtocol.Hash(target).Equals(job.OldSha256, StringComparison.OrdinalIgnoreCase))
                return Finish(directory, "NOT_APPLIED", "target_changed");
            LauncherUpdateProtocol.CopyContentNew(target, previous);
            if (!LauncherUpdateProtocol.Hash(previous).Equals(job.OldSha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException("이전 런처 보관본 검증에 실패했습니다.");
        }
        catch (Exception error) { return Finish(directory, "NOT_APPLIED", error.Message); }
        // From here the target may hold the new exe, so every failure rolls back.
        Process? started = null;
        string reason;
        try
        {
            File.Move(Named("next.exe"), target, true);
            LauncherUpdateProtocol.VerifyFile(target, release);
            started = restart();
            if (await UntilAsync(() => Acknowledged(Named("started.json"), started), acknowledgeWithin))
                return Finish(directory, "UPDATED", "acknowledged");
            reason = "not_acknowledged";
        }
        catch (Exception error) { reason = error.Message; }
        try
        {
            if (started is { HasExited: false }) { started.Kill(entireProcessTree: true); started.WaitForExit(10_000); }
        }
        catch (InvalidOperationException) { }
        if (File.Exists(target) && !LauncherUpdateProtocol.Hash(target).Equals(job.OldSha256, StringComparison.OrdinalIgnoreCase))
            File.Move(target, Named("failed.exe"), true);
        File.Copy(previous, target, true);
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(directory)!,
            "failed-" + release.Sha256.ToUpperInvariant() + ".txt"), reason);
        return Finish(directory, "ROLLED_BACK", reason);
    }

    /// <summary>
    /// Called by the restarted launcher once its window is up. A failure here leaves the helper
    /// to roll back.
    /// </summary>
    internal static void AcknowledgeStartup()
    {
        if (RestartJob is null) return;
        var (job, release, directory) = LauncherUpdateProtocol.ReadJob(RestartJob);
        if (!InstalledPaths.Same(Environment.ProcessPath!, job.Target))
            throw new IOException("업데이트된 런처의 실행 위치가 다릅니다.");
        LauncherUpdateProtocol.VerifyFile(job.Target, release);
        LauncherInstaller.AcknowledgeUpdate(job, release);
        using var current = Process.GetCurrentProcess();
        Acknowledge(directory, current);
    }

    internal static void Acknowledge(string directory, Process process) =>
        LauncherUpdateProtocol.WriteNew(Path.Combine(directory, "started.json"), JsonSerializer.Serialize(
            new { process.Id, Ticks = process.StartTime.ToUniversalTime().Ticks }));

    private static bool Acknowledged(string path, Process started)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            return document.RootElement.GetProperty("Id").GetInt32() == started.Id
                && document.RootElement.GetProperty("Ticks").GetInt64() == started.StartTime.ToUniversalTime().Ticks;
        }
        catch (Exception error) when (error is IOException or JsonException or KeyNotFoundException or InvalidOperationException) { return false; }
    }

    private static bool Alive(int pid, long startTicks)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == startTicks;
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException) { return false; }
    }

    private static async Task<bool> UntilAsync(Func<bool> condition, TimeSpan within)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed >= within) return false;
            await Task.Delay(100);
        }
        return true;
    }

    private static string Finish(string directory, string status, string reason)
    {
        ResumableDownload.WriteJson(Path.Combine(directory, "result.json"), new { status, reason, at = DateTimeOffset.UtcNow });
        return status;
    }
}
