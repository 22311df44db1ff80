using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using MibeRen.Models;
using MibeRen.Services;

namespace MibeRen.Tests;

public sealed class OwnedProcessTests
{
    /// <summary>
    /// The command is wrapped in double quotes, so it must not contain any. beforeResume still runs
    /// even without a suspended start.
    /// </summary>
    private static Task<OwnedGameProcess> Shell(string command, Func<Process, Task>? beforeResume = null) =>
        OwnedGameProcess.StartAsync("/bin/sh", "-c \"" + command + "\"", Path.GetTempPath(), beforeResume, createSuspended: false);

    [Fact]
    public async Task OwnedProcessIsSeenToExitAndEndedByStopDisposeAndAbort()
    {
        using (var quick = await Shell("exit 3"))
        {
            await quick.Process.WaitForExitAsync();
            Assert.True(quick.ExitSignaled);
        }

        using (var stopped = await Shell("sleep 30"))
        {
            Assert.False(stopped.ExitSignaled);
            await stopped.StopAsync();
            Assert.True(stopped.ExitSignaled);
        }

        var disposed = await Shell("sleep 30");
        // The watch handle is opened before Dispose so the exit can still be observed afterwards.
        using (var watch = Process.GetProcessById(disposed.Process.Id))
        {
            disposed.Dispose();
            Assert.True(watch.WaitForExit(5000));
        }

        using var aborted = await Shell("sleep 30");
        bool pending = true;
        // The abort waits while the callback returns true: after 500 ms the process is still
        // running, and clearing pending lets the abort end it.
        var abort = aborted.AbortFailedLaunchAsync(() => pending);
        await Task.Delay(500);
        Assert.False(aborted.ExitSignaled);
        pending = false;
        // The abort returns a JSON record holding the pid and whether the process exited.
        using var record = JsonDocument.Parse(await abort);
        Assert.True(record.RootElement.GetProperty("exited").GetBoolean());
        Assert.Equal(aborted.Process.Id, record.RootElement.GetProperty("pid").GetInt32());
    }

    [Fact]
    public async Task FailingBeforeResumeEndsTheStartedProcess()
    {
        Process? started = null;
        await Assert.ThrowsAsync<InvalidDataException>(() => Shell("sleep 30", process =>
        {
            started = Process.GetProcessById(process.Id);
            throw new InvalidDataException("diagnostics failed");
        }));
        // The process started before the callback threw must be ended.
        Assert.True(started!.WaitForExit(5000));
    }

    [Fact]
    public async Task HelpersAreAllStoppedAndStopCanRepeat()
    {
        var helpers = new OwnedHelpers();
        var first = helpers.Start(new ProcessStartInfo("sleep", "30"));
        var second = helpers.Start(new ProcessStartInfo("sleep", "30"));
        using var watchFirst = Process.GetProcessById(first.Id);
        using var watchSecond = Process.GetProcessById(second.Id);

        await helpers.StopAsync();
        // A second StopAsync must not throw after the helpers are gone.
        await helpers.StopAsync();

        Assert.True(watchFirst.WaitForExit(5000));
        Assert.True(watchSecond.WaitForExit(5000));
    }

    [Fact]
    public async Task LifetimeWaitsForAPendingDumpBeforeReportingTheExit()
    {
        using var game = await Shell("exit 0");
        await game.Process.WaitForExitAsync();
        bool pending = true;
        // The process has already exited, yet the watch must stay open while a dump is pending.
        // 300 ms is under the one-second option.
        var watch = OwnedGameLifetime.WatchAsync(game.Process, () => pending, CancellationToken.None,
            new LifetimeOptions(TimeSpan.FromMilliseconds(50), TimeSpan.FromSeconds(1)));
        await Task.Delay(300);
        Assert.False(watch.IsCompleted);
        pending = false;
        Assert.Equal("exited", (await watch).Reason);
    }
}

public sealed class StartupRecordTests
{
    [Fact]
    public async Task FailedLaunchKeepsARecordAndSaysWhere()
    {
        using var folder = new TestFolder();
        string root = folder.Sub("game");
        var service = new GameLaunchService();

        // The empty root holds no client, so the launch must fail and still leave a record.
        var result = await service.LaunchAsync(new LauncherConfig { ClientRoot = root, ServerHost = "127.0.0.1" }, "64");

        Assert.False(result.Success);
        string? record = service.LatestEvidence(root);
        Assert.NotNull(record);
        // The message ends with a fixed label followed by the record's path.
        Assert.EndsWith("이번 실행 기록: " + record, result.Message);
        Assert.Equal(Path.Combine(root, "error"), Path.GetDirectoryName(record));
        Assert.False(service.HasOwnedGame);
    }

    [Fact]
    public void FailureZipIsAcceptedByTheArchivesAndFoundAsLatestEvidence()
    {
        using var folder = new TestFolder();
        string root = folder.Sub("game");
        Directory.CreateDirectory(Path.Combine(root, "error"));
        File.WriteAllText(Path.Combine(root, "error", "MoonClientLauncher.log"), "LAUNCH_FAILURE test\n");
        var attempt = new StartupAttempt(root);
        attempt.Stage("executable_missing");

        string? zip = attempt.Fail("실행 파일 없음", null, new FileNotFoundException("missing"));

        Assert.NotNull(zip);
        Assert.Equal(zip, StartupAttempt.LatestEvidence(root));
        using (var archive = ZipFile.OpenRead(zip))
            Assert.Equal(["MoonClientLauncher.log", "startup-attempt.json"],
                archive.Entries.Select(entry => entry.Name).Order().ToArray());
        // The launcher's own failure zip has to pass the same staging checks that refuse misnamed
        // or foreign archives.
        var store = new CrashReportStore(root, folder.Sub("reports"));
        DiagnosticArchives.Stage(store, zip);
        Assert.Single(Directory.GetFiles(DiagnosticArchives.Folder(store), "*.zip"));
    }
}

public sealed class PrebuiltTableCacheTests
{
    /// <summary>
    /// One byte over 100 MiB: 104,857,601 bytes.
    /// </summary>
    private const long DumpBytes = 100L * 1024 * 1024 + 1;

    private static void Dump(string path, DateTime writtenUtc)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var file = File.Create(path)) file.SetLength(DumpBytes);
        File.SetLastWriteTimeUtc(path, writtenUtc);
    }

    private static async Task<(bool Ready, List<string> Log)> Prepare(string root)
    {
        var log = new List<string>();
        // The last argument discards progress reports.
        bool ready = await PrebuiltTableCache.TryPrepareAsync(root, "64", log.Add, CancellationToken.None, _ => { });
        return (ready, log);
    }

    [Fact]
    public async Task ValidDumpIsTakenStaleOneRebuiltMissingOneRefused()
    {
        using var folder = new TestFolder();
        var pakTime = DateTime.UtcNow.AddHours(-1);
        string valid = folder.Sub("valid");
        Directory.CreateDirectory(Path.Combine(valid, "Data"));
        File.WriteAllText(Path.Combine(valid, "Data", "a.pak"), "pak");
        File.SetLastWriteTimeUtc(Path.Combine(valid, "Data", "a.pak"), pakTime);
        // A dump written one minute after the pak counts as current. The stale case writes it one
        // minute before.
        Dump(Path.Combine(valid, "Data", "dump", "tables.dmp"), pakTime.AddMinutes(1));
        File.WriteAllText(Path.Combine(valid, "Data", "dump", "config.ini"), "[Game]\nHeapSize=10\nTempHeapSize=20\nValidTableDump=1\nBitSize=8\n");

        var taken = await Prepare(valid);

        Assert.True(taken.Ready);
        Assert.True(File.Exists(Path.Combine(valid, "MoonClient_Server", "cache", "tables_64_kor.dmp.ini")));
        // A current dump keeps ValidTableDump=1.
        Assert.Contains("ValidTableDump=1", File.ReadAllText(Path.Combine(valid, "Data", "dump", "config.ini")));

        string stale = folder.Sub("stale");
        Directory.CreateDirectory(Path.Combine(stale, "Data"));
        File.WriteAllText(Path.Combine(stale, "Data", "a.pak"), "pak");
        File.SetLastWriteTimeUtc(Path.Combine(stale, "Data", "a.pak"), pakTime);
        Dump(Path.Combine(stale, "Data", "dump", "tables.dmp"), pakTime.AddMinutes(-1));
        File.WriteAllText(Path.Combine(stale, "Data", "dump", "config.ini"), "[Game]\nValidTableDump=1\nBitSize=8\n");

        var rebuilt = await Prepare(stale);

        Assert.True(rebuilt.Ready);
        // The stale dump is rebuilt: the last log line starts with NATIVE_CACHE_REBUILD and the
        // flag drops to 0.
        Assert.StartsWith("NATIVE_CACHE_REBUILD", rebuilt.Log.Last());
        Assert.Contains("ValidTableDump=0", File.ReadAllText(Path.Combine(stale, "Data", "dump", "config.ini")));

        // A folder with no dump at all is refused.
        var refused = await Prepare(folder.Sub("missing"));

        Assert.False(refused.Ready);
        Assert.Contains("캐시가 없습니다", refused.Log.Last());
    }
}

public sealed class CriticalBridgeRecoveryTests
{
    [Fact]
    public void MarkedFailureComesBackWithItsKindAndRestartRule()
    {
        var clean = new InvalidOperationException("bridge failed");
        // The logs mix \r\n and \n line endings. A game process left alive, or the
        // fixed_asset_verification kind, makes a failure not retryable.
        var assessment = CriticalBridgeRecovery.Mark(clean,
            "stage=patch kind=module_timeout\r\nstage=cleanup gameProcess=none\n", "extractor=running\nextractor=none\n");
        var leftBehind = new InvalidOperationException("bridge failed");
        CriticalBridgeRecovery.Mark(leftBehind, "kind=module_timeout gameProcess=alive\n", "extractor=none\n");
        var asset = new InvalidOperationException("bridge failed");
        CriticalBridgeRecovery.Mark(asset, "kind=fixed_asset_verification gameProcess=none\n", "extractor=none\n");

        Assert.Equal(new CriticalBridgeAssessment("module_timeout", true), assessment);
        // From finds the mark through an AggregateException wrapper.
        var failure = CriticalBridgeRecovery.From(new AggregateException(clean), stale: true,
            launcherShuttingDown: false, ownerReinstallRequired: false);
        Assert.Equal(new CriticalBridgeFailure("module_timeout", true, true, false, false), failure);
        Assert.False(CriticalBridgeRecovery.From(leftBehind, true, false, false)!.Retryable);
        Assert.False(CriticalBridgeRecovery.From(asset, true, false, false)!.Retryable);
        // An exception that was never marked yields null.
        Assert.Null(CriticalBridgeRecovery.From(new TimeoutException(), true, false, false));
    }
}
