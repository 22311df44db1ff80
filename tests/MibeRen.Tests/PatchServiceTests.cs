using System.Text;
using MibeRen.Models;
using MibeRen.Services;

namespace MibeRen.Tests;

/// <summary>
/// Each test gets its own site and config through IAsyncLifetime.
/// </summary>
public sealed class PatchServiceTests : IAsyncLifetime
{
    private readonly PatchSite _site = new();
    private LauncherConfig _config = new();

    public async Task InitializeAsync() => _config = await _site.StartAsync();

    public async Task DisposeAsync() => await _site.DisposeAsync();

    private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

    [Fact]
    public async Task OutdatedFolderIsBroughtToTheManifest()
    {
        var changed = _site.Installed("Data/a.pak", "old a");
        var same = _site.Installed("bin64/b.dll", "same b");
        // The write time of the unchanged file must survive, which proves it was not rewritten.
        var untouchedSince = File.GetLastWriteTimeUtc(same);
        _site.WriteManifest("2.0.0", _site.Publish("Data/a.pak", Bytes("new a")), _site.Publish("bin64/b.dll", Bytes("same b")),
            _site.Publish("Data/sub/c.pak", Bytes("added c")));

        var result = await new PatchService().UpdateAsync(_config, null, CancellationToken.None);

        // Two downloads: a.pak changed and c.pak added. b.dll already matches.
        Assert.Equal(new PatchResult(true, "2.0.0", 2), result);
        Assert.Equal("new a", File.ReadAllText(changed));
        Assert.Equal(untouchedSince, File.GetLastWriteTimeUtc(same));
        Assert.Equal("added c", File.ReadAllText(_site.Installed("Data/sub/c.pak")));
    }

    [Fact]
    public async Task RepairRestoresAFileTheCacheStillCallsGood()
    {
        var path = _site.Installed("Data/a.pak", "good a");
        _site.WriteManifest("2.0.0", _site.Publish("Data/a.pak", Bytes("good a")));
        var service = new PatchService();
        // This first run records size and write time for the plain check that follows.
        await service.UpdateAsync(_config, null, CancellationToken.None);
        // Same size and write time, other bytes: only a hash tells.
        var stamp = File.GetLastWriteTimeUtc(path);
        File.WriteAllText(path, "evil a");
        File.SetLastWriteTimeUtc(path, stamp);

        // A plain update trusts the recorded size and time, so the altered bytes go unnoticed.
        var plain = await service.UpdateAsync(_config, null, CancellationToken.None);
        Assert.Equal(0, plain.DownloadedFiles);
        Assert.Equal("evil a", File.ReadAllText(path));

        // repairAll hashes every file and restores the one that differs.
        var repair = await service.UpdateAsync(_config, null, CancellationToken.None, repairAll: true);
        Assert.Equal(1, repair.DownloadedFiles);
        Assert.Equal("good a", File.ReadAllText(path));
    }

    [Fact]
    public async Task DownloadWithTheWrongHashLeavesTheInstalledFile()
    {
        var path = _site.Installed("Data/a.pak", "old a");
        var entry = _site.Publish("Data/a.pak", Bytes("new a"));
        // Sixty-four zeros never match the downloaded bytes, so the file must be rejected before
        // it replaces the installed one.
        entry.Sha256 = new string('0', 64);
        _site.WriteManifest("2.0.0", entry);

        await Assert.ThrowsAsync<IOException>(() => new PatchService().UpdateAsync(_config, null, CancellationToken.None));

        Assert.Equal("old a", File.ReadAllText(path));
    }

    [Fact]
    public async Task CancelledUpdateResumesWhereItStopped()
    {
        // 3 MiB of seeded random bytes are large enough that cancelling on the first download
        // message leaves a partial file.
        var content = new byte[3 * 1024 * 1024];
        new Random(7).NextBytes(content);
        _site.WriteManifest("2.0.0", _site.Publish("Data/big.pak", content));
        using var pause = new CancellationTokenSource();
        var service = new PatchService();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.UpdateAsync(_config,
            new SyncProgress<PatchProgress>(p => { if (p.Message.StartsWith("업데이트 받는 중")) pause.Cancel(); }), pause.Token));
        Assert.False(File.Exists(_site.Installed("Data/big.pak")));
        // The host answering an error keeps what was received for the next resume.
        var served = Path.Combine(_site.Served, "updates", "Data", "big.pak");
        // With the file moved away the host answers 404, which must keep the partial bytes.
        File.Move(served, served + ".away");
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => service.UpdateAsync(_config, null, CancellationToken.None));
        Assert.Equal(System.Net.HttpStatusCode.NotFound, error.StatusCode);
        File.Move(served + ".away", served);

        long received = 0;
        var result = await service.UpdateAsync(_config,
            new SyncProgress<PatchProgress>(p => { if (p.Message.StartsWith("업데이트 받는 중")) received = p.CompletedBytes; }),
            CancellationToken.None);

        Assert.Equal(1, result.DownloadedFiles);
        Assert.Equal(content, File.ReadAllBytes(_site.Installed("Data/big.pak")));
        // The last reported count must be above zero and short of 3,145,728 bytes, which the test
        // takes as the transfer having resumed from the kept part.
        Assert.InRange(received, 1, content.Length - 1);
    }

    [Fact]
    public void RecoverRollsBackAnInterruptedApply()
    {
        var first = _site.Installed("Data/a.pak", "old a");
        var second = _site.Installed("Data/b.pak", "old b");
        var transaction = new PatchTransaction(_site.Game);
        var entries = new[] { ("Data/a.pak", "new a"), ("Data/b.pak", "new b") };
        foreach (var (path, text) in entries)
        {
            var staged = FullClientInstaller.Destination(transaction.Stage, path);
            Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
            File.WriteAllText(staged, text);
        }
        transaction.Begin(entries.Select(e => (e.Item1, LauncherUpdateProtocol.Hash(FullClientInstaller.Destination(transaction.Stage, e.Item1)))));
        // The apply callback throws after a.pak has already been replaced, leaving a half-applied
        // set and its journal.
        Assert.Throws<InvalidOperationException>(() => transaction.Apply(i => throw new InvalidOperationException("power lost")));
        Assert.Equal("new a", File.ReadAllText(first));

        // Recovery starts from the game folder alone and must restore both files from the journal.
        PatchService.Recover(_site.Game);

        Assert.Equal("old a", File.ReadAllText(first));
        Assert.Equal("old b", File.ReadAllText(second));
        Assert.False(transaction.HasJournal);
    }

    [Theory]
    [InlineData("../outside.dll", null)]
    [InlineData("Data/a.pak", "http://127.0.0.2/elsewhere/a.pak")]
    public async Task ManifestEntryLeavingTheFolderOrHostIsRefused(string path, string? url)
    {
        var entry = _site.Publish("Data/a.pak", Bytes("a"));
        entry.Path = path;
        entry.Url = url;
        _site.WriteManifest("2.0.0", entry);

        var error = await Record.ExceptionAsync(() => new PatchService().GetManifestAsync(_config));
        // Either exception type counts as a refusal.
        Assert.True(error is IOException or InvalidDataException, error?.ToString());
    }
}
