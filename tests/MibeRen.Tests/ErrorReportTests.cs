using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using LocalServers;
using MibeRen.Services;
using Microsoft.AspNetCore.Builder;

namespace MibeRen.Tests;

public sealed class ErrorReportTests
{
    /// <summary>
    /// Holds a game folder, the folder the collector writes into, and a local report collector. On
    /// dispose the collector stops before the folder is deleted.
    /// </summary>
    private sealed class Site : IAsyncDisposable
    {
        public TestFolder Folder { get; } = new();
        public string Game { get; }
        public string Received { get; }
        public CrashReportStore Store { get; }
        public WebApplication Collector { get; private set; } = null!;
        /// <summary>
        /// Only valid after StartAsync, because Collector is null until then.
        /// </summary>
        public string Endpoint => Collector.Urls.First() + "/crash-reports/";

        public Site()
        {
            Game = Folder.Sub("game");
            Received = Folder.Sub("received");
            // The tests assume that TryCreate returns a store for a fresh game folder.
            Store = CrashReportStore.TryCreate(Game)!;
        }

        public async Task<Site> StartAsync()
        {
            Collector = await ReportCollector.StartAsync(Received);
            return this;
        }

        public async ValueTask DisposeAsync()
        {
            await Collector.DisposeAsync();
            Folder.Dispose();
        }
    }

    private static AutomaticCrashReport Report(ReportDump? dump = null) =>
        new(Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow.ToString("O"), "game_crash", "", "", "", "", "1.2.0",
            ["rootCauseConfirmed=false"], dump!);

    /// <summary>
    /// Writes a dump and its catalog record, keyed by Id, with the size, upper-case SHA-256 hex and
    /// write ticks as they were at creation. Delivery later checks the file against these.
    /// </summary>
    private static OriginalDump Original(CrashReportStore store, int pid, byte[] bytes)
    {
        Directory.CreateDirectory(store.DumpFolder);
        string path = Path.Combine(store.DumpFolder, $"aion.bin.{pid}.dmp");
        File.WriteAllBytes(path, bytes);
        var dump = new OriginalDump(Guid.NewGuid().ToString("N"), Path.GetFileName(path), bytes.Length,
            Convert.ToHexString(SHA256.HashData(bytes)), DateTimeOffset.UtcNow, File.GetLastWriteTimeUtc(path).Ticks);
        DiagnosticFiles.AtomicJson(store.Catalog, dump.Id + ".json", dump);
        return dump;
    }

    [Fact]
    public async Task RecordedFailureIsDeliveredUnderItsId()
    {
        await using var site = await new Site().StartAsync();
        await LauncherFailureReport.RecordAsync(site.Game, new HttpRequestException("patch down"), "2.0.0", "patch",
            testStore: site.Store);
        // Exactly one report is queued, and its file name is the id the collector must store it
        // under.
        string queued = Path.GetFileNameWithoutExtension(Assert.Single(Directory.GetFiles(site.Store.Outbox, "*.json")));

        using var delivery = new CrashReportDelivery(site.Store, site.Endpoint);
        await delivery.RunOnceAsync(CancellationToken.None);

        Assert.True(File.Exists(Path.Combine(site.Received, "reports", queued + ".json")));
        Assert.Empty(Directory.GetFiles(site.Store.Outbox, "*.json"));
    }

    [Fact]
    public async Task RequestedOriginalIsUploadedInChunksAndAChangedOneReportedUnavailable()
    {
        await using var site = await new Site().StartAsync();
        // 9 MiB of random bytes, so the received copy only matches if every chunk arrives complete
        // and in order.
        var large = RandomNumberGenerator.GetBytes(9 * 1024 * 1024);
        var kept = Original(site.Store, 100, large);
        var changed = Original(site.Store, 200, [1, 2, 3, 4]);
        site.Store.Enqueue(Report(new ReportDump(kept.Id, kept.Bytes, kept.Sha256, true)));
        site.Store.Enqueue(Report(new ReportDump(changed.Id, changed.Bytes, changed.Sha256, true)));
        // Same size and write time, other bytes: only the hash tells.
        string changedPath = Path.Combine(site.Store.DumpFolder, changed.FileName);
        File.WriteAllBytes(changedPath, [4, 3, 2, 1]);
        File.SetLastWriteTimeUtc(changedPath, new DateTime(changed.LastWriteUtcTicks, DateTimeKind.Utc));

        using var delivery = new CrashReportDelivery(site.Store, site.Endpoint);
        await delivery.RunOnceAsync(CancellationToken.None);

        Assert.Equal(large, File.ReadAllBytes(Path.Combine(site.Received, "originals", kept.Id + ".dmp")));
        Assert.Equal("original_identity_changed",
            File.ReadAllText(Path.Combine(site.Received, "originals", changed.Id + ".unavailable")));
        // No partial .dmp may be left behind for the changed dump.
        Assert.False(File.Exists(Path.Combine(site.Received, "originals", changed.Id + ".dmp")));
    }

    [Fact]
    public async Task IncidentZipIsStagedUploadedAndConfirmedWhileBrokenOnesAreRefused()
    {
        await using var site = await new Site().StartAsync();
        string error = Directory.CreateDirectory(Path.Combine(site.Game, "error")).FullName;
        // Writes a zip into the game's error folder with one text entry for each (name, text)
        // pair.
        string Zip(string name, params (string Entry, string Text)[] entries)
        {
            string path = Path.Combine(error, name);
            using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (var (entry, text) in entries)
                using (var writer = new StreamWriter(archive.CreateEntry(entry).Open())) writer.Write(text);
            return path;
        }
        var summary = ("summary.json", JsonSerializer.Serialize(new { at = DateTimeOffset.UtcNow, reason = "disconnect" }));
        // Only this archive has the MibeRenDiag_ name and harmless entries, so it is the one that
        // reaches the collector.
        string incident = Zip($"MibeRenDiag_20261214_040000_1234_001_{Guid.NewGuid():N}.zip", summary, ("recent.log", "sample"));
        string misnamed = Zip($"Incident_{Guid.NewGuid():N}.zip", summary);
        string foreign = Zip($"MibeRenDiag_20261214_040001_1234_002_{Guid.NewGuid():N}.zip", summary, ("helper.exe", "MZ"));

        // One archive has the wrong prefix and the other carries an .exe entry. Stage refuses both
        // with IOException.
        Assert.Throws<IOException>(() => DiagnosticArchives.Stage(site.Store, misnamed));
        Assert.Throws<IOException>(() => DiagnosticArchives.Stage(site.Store, foreign));
        using var delivery = new DiagnosticArchiveDelivery(site.Store, site.Endpoint);
        Assert.False(await delivery.RunOnceAsync(CancellationToken.None));

        // The id is the first 32 hex digits (16 bytes) of the zip's SHA-256, in lower case.
        string id = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(incident)))[..32].ToLowerInvariant();
        Assert.Equal(File.ReadAllBytes(incident), File.ReadAllBytes(Path.Combine(site.Received, "diagnostics", id + ".zip")));
        // The .received.json marker beside the staged copy records the collector's confirmation.
        Assert.True(File.Exists(Path.Combine(DiagnosticArchives.Folder(site.Store), id + ".received.json")));
        Assert.Equal("상세 진단 로그 수신 확인 완료", delivery.Status);
    }

    [Fact]
    public void ClearingRemovesRecordsButKeepsThoseInUse()
    {
        using var folder = new TestFolder();
        var store = CrashReportStore.TryCreate(folder.Sub("game"))!;
        string error = Directory.CreateDirectory(Path.Combine(store.ClientRoot, "error")).FullName;
        File.WriteAllText(Path.Combine(error, "launcher-error.log"), "old");
        File.WriteAllText(Path.Combine(error, "MoonClientLauncher.log"), "held");
        Original(store, 300, [1, 2, 3]);
        // A process that has already exited gives a pid with no live owner. The test's own pid
        // marks the live session.
        using var ended = Process.Start("true")!;
        ended.WaitForExit();
        string endedSession = Directory.CreateDirectory(Path.Combine(error,
            $"MibeRenSession_20261214_040000_{ended.Id}_{Guid.NewGuid():N}")).FullName;
        File.WriteAllText(Path.Combine(endedSession, "recent.json"), "{}");
        string liveSession = Directory.CreateDirectory(Path.Combine(error,
            $"MibeRenSession_20261214_040000_{Environment.ProcessId}_{Guid.NewGuid():N}")).FullName;
        File.WriteAllText(Path.Combine(liveSession, "recent.json"), "{}");

        // The log stays open through Maintain. Three removals and one failure are expected, and
        // the held log and the live session must both survive the clear.
        using (new FileStream(Path.Combine(error, "MoonClientLauncher.log"), FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var (removed, failures) = store.Maintain(clear: true);
            Assert.Equal((3, 1), (removed, failures));
        }

        Assert.False(File.Exists(Path.Combine(error, "launcher-error.log")));
        Assert.False(File.Exists(Path.Combine(endedSession, "recent.json")));
        Assert.Empty(Directory.GetFiles(store.DumpFolder));
        Assert.True(File.Exists(Path.Combine(liveSession, "recent.json")));
        Assert.True(File.Exists(Path.Combine(error, "MoonClientLauncher.log")));
    }

    [Fact]
    public void ValidatedDumpNamesTheExceptionCodeAndAddress()
    {
        // Whole seconds only, since the dump stores the start time as Unix seconds.
        var created = new DateTime(2026, 12, 14, 4, 0, 0, DateTimeKind.Utc);
        // A header, two directory entries, the exception stream (thread id, code, address and the
        // context's place), the misc info stream with pid and start time, and a 64-byte context.
        var dump = new byte[312];
        void U32(int at, uint value) => BitConverter.TryWriteBytes(dump.AsSpan(at), value);
        U32(0, 0x504D444D); U32(8, 2); U32(12, 32);
        U32(32, 6); U32(36, 168); U32(40, 56);
        U32(44, 15); U32(48, 24); U32(52, 224);
        U32(56, 4321); U32(64, 0xC0000005); BitConverter.TryWriteBytes(dump.AsSpan(80), 0x140001000UL);
        // The context's size and place: 248 + 64 = 312, which is the array's length.
        U32(216, 64); U32(220, 248);
        U32(224, 24); U32(228, 3); U32(232, 100); U32(236, (uint)new DateTimeOffset(created).ToUnixTimeSeconds());

        // Pid 100 and the creation time match the values written into the misc info stream.
        var evidence = JsonSerializer.SerializeToElement(EarlyCrashCapture.Validate(new MemoryStream(dump), 100, created));

        Assert.Equal("0xC0000005", evidence.GetProperty("exceptionCode").GetString());
        Assert.Equal("0x140001000", evidence.GetProperty("exceptionAddress").GetString());
    }
}
