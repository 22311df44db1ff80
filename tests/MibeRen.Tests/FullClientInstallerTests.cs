using System.Text;
using System.Text.Json;
using MibeRen.Models;
using MibeRen.Services;

namespace MibeRen.Tests;

/// <summary>
/// Each test gets its own PatchSite. Dispose deletes the shared descriptor as well.
/// </summary>
public sealed class FullClientInstallerTests : IAsyncLifetime
{
    private readonly PatchSite _site = new();
    private string _host = "";
    private byte[] _data = [];

    public async Task InitializeAsync()
    {
        // The package URL is the host without /updates/, and Publish appends /fullclient/.
        _host = (await _site.StartAsync()).PatchBaseUrl.Replace("/updates/", "");
        _data = new byte[300 * 1024];
        // Seed 11 makes the 300 KiB payload identical on every run.
        new Random(11).NextBytes(_data);
    }

    public async Task DisposeAsync()
    {
        File.Delete(ClientPackageSite.DescriptorPath);
        await _site.DisposeAsync();
    }

    /// <summary>
    /// 64 KiB volumes split a.pak across several volumes.
    /// </summary>
    private FullClientPackage Publish() => ClientPackageSite.Publish(_site, _host, 64 * 1024,
        ("bin64/game.bin", Encoding.UTF8.GetBytes("game")), ("Data/a.pak", _data), ("L10N/kor.txt", Encoding.UTF8.GetBytes("kor")),
        ("system.cfg", Encoding.UTF8.GetBytes("defaults")));

    private ClientInstallState State() => JsonSerializer.Deserialize<ClientInstallState>(File.ReadAllText(FullClientInstaller.StatePath(_site.Game)))!;

    /// <summary>
    /// Cancels the token at a progress report of the given stage, so the install stops in that
    /// stage.
    /// </summary>
    private static SyncProgress<ClientInstallProgress> CancelAt(string stage, CancellationTokenSource source)
        => new(p => { if (p.Stage == stage) source.Cancel(); });

    [Fact]
    public async Task PackageInstallsIntoAnEmptyFolder()
    {
        Publish();
        var installer = new FullClientInstaller();

        await installer.InstallAsync(_site.Game, null, CancellationToken.None);

        Assert.Equal(_data, File.ReadAllBytes(Path.Combine(_site.Game, "Data", "a.pak")));
        Assert.Equal("kor", File.ReadAllText(Path.Combine(_site.Game, "L10N", "kor.txt")));
        Assert.True(State().Extracted);
        Assert.Equal(4, State().Files.Count);
        // After extraction the downloaded volumes are removed.
        Assert.False(Directory.Exists(Path.Combine(_site.Game, ".moon-install", "downloads")));
        // Extraction alone does not count as installed; Complete has to be called as well.
        Assert.False(FullClientInstaller.IsInstalled(_site.Game));
        installer.Complete(_site.Game);
        Assert.True(FullClientInstaller.IsInstalled(_site.Game));
    }

    [Fact]
    public async Task FreshInstallIsPatchedFromTheInstallRecord()
    {
        Publish();
        await new FullClientInstaller().InstallAsync(_site.Game, null, CancellationToken.None);
        // Same size and write time, other bytes: only the install record vouches for this file.
        var path = Path.Combine(_site.Game, "bin64", "game.bin");
        var stamp = File.GetLastWriteTimeUtc(path);
        File.WriteAllText(path, "GAME");
        File.SetLastWriteTimeUtc(path, stamp);
        _site.WriteManifest("3.1.0", _site.Publish("bin64/game.bin", Encoding.UTF8.GetBytes("game")),
            _site.Publish("Data/a.pak", _data), _site.Publish("L10N/kor.txt", Encoding.UTF8.GetBytes("kor 3.1")));
        var config = new LauncherConfig { PatchBaseUrl = _host + "/updates/", ClientRoot = _site.Game };

        var result = await new PatchService().UpdateAsync(config, null, CancellationToken.None, refreshFiles: false);

        // One file changed (kor.txt). game.bin is accepted from the install record even though its
        // bytes differ.
        Assert.Equal(new PatchResult(true, "3.1.0", 1), result);
        Assert.Equal("kor 3.1", File.ReadAllText(Path.Combine(_site.Game, "L10N", "kor.txt")));
        Assert.Equal("GAME", File.ReadAllText(path));
    }

    [Fact]
    public async Task InstallCancelledDuringTheDownloadResumes()
    {
        var package = Publish();
        using var pause = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new FullClientInstaller().InstallAsync(_site.Game, CancelAt("download", pause), pause.Token));

        long transferred = 0;
        await new FullClientInstaller().InstallAsync(_site.Game, new SyncProgress<ClientInstallProgress>(p => transferred = Math.Max(transferred, p.TransferredBytes)), CancellationToken.None);

        Assert.Equal(_data, File.ReadAllBytes(Path.Combine(_site.Game, "Data", "a.pak")));
        // Below the total shows the second run reused volumes from the first one. At least 1 shows
        // it still fetched something.
        Assert.InRange(transferred, 1, package.Volumes.Sum(v => v.Size) - 1);
    }

    [Fact]
    public async Task VolumeCorruptedOnDiskIsRepairedOnTheNextInstall()
    {
        var package = Publish();
        using var pause = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new FullClientInstaller().InstallAsync(_site.Game, CancelAt("extract", pause), pause.Token));
        // The second volume lies inside Data/a.pak's bytes; its length stays the same.
        var volume = Path.Combine(_site.Game, ".moon-install", "downloads", package.Volumes[1].Path);
        var bytes = File.ReadAllBytes(volume);
        // Flipping one byte keeps the length, so only the hash can reveal the damage.
        bytes[1000] ^= 0xFF;
        File.WriteAllBytes(volume, bytes);

        await new FullClientInstaller().InstallAsync(_site.Game, null, CancellationToken.None);

        Assert.Equal(_data, File.ReadAllBytes(Path.Combine(_site.Game, "Data", "a.pak")));
        // The repair is counted once against that volume in the install state.
        Assert.Equal(1, State().VolumeRepairs[package.Volumes[1].Path]);
    }

    [Fact]
    public async Task RemovalTakesInstalledFilesAndKeepsChangedAndProtectedOnesThenInstallsAgain()
    {
        Publish();
        var installer = new FullClientInstaller();
        await installer.InstallAsync(_site.Game, null, CancellationToken.None);
        installer.Complete(_site.Game);
        File.WriteAllText(Path.Combine(_site.Game, "L10N", "kor.txt"), "changed by the player");

        var result = ManagedGameRemoval.Remove(_site.Game);

        // Two installed files go (a.pak, game.bin). Two stay: the edited kor.txt and system.cfg.
        Assert.Equal(new ManagedGameRemoval.Result(2, 2), result);
        Assert.False(File.Exists(Path.Combine(_site.Game, "Data", "a.pak")));
        // The bin64 folder is removed once it is empty.
        Assert.False(Directory.Exists(Path.Combine(_site.Game, "bin64")));
        Assert.Equal("changed by the player", File.ReadAllText(Path.Combine(_site.Game, "L10N", "kor.txt")));
        Assert.Equal("defaults", File.ReadAllText(Path.Combine(_site.Game, "system.cfg")));
        Assert.False(FullClientInstaller.IsInstalled(_site.Game));

        await installer.InstallAsync(_site.Game, null, CancellationToken.None);

        Assert.Equal(_data, File.ReadAllBytes(Path.Combine(_site.Game, "Data", "a.pak")));
        Assert.Equal("game", File.ReadAllText(Path.Combine(_site.Game, "bin64", "game.bin")));
    }
}
