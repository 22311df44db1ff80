using System.Diagnostics;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MibeRen.Services;

namespace MibeRen.Tests;

/// <summary>
/// Covers the launcher handing itself over to a new exe, the removal job read by the embedded
/// worker, and an install resumed after stopping partway.
/// </summary>
public sealed class LauncherUpdateTests
{
    [Fact]
    public async Task LauncherUpdateSignedByAnotherKeyIsRefused()
    {
        await using var site = new PatchSite();
        var config = await site.StartAsync();
        // The release fields only need to parse. What must be refused is the signature, made over
        // the exact payload bytes with a freshly generated P-256 key instead of the launcher's.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new LauncherRelease("miberen", "9.0.0", 4096,
            new string('A', 64), "MibeRen.exe", DateTimeOffset.UtcNow.AddDays(1)));
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A DER signature over SHA-256 is well formed, so only the key can cause the refusal.
        var signature = other.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        Directory.CreateDirectory(Path.Combine(site.Served, "updates"));
        File.WriteAllText(Path.Combine(site.Served, "updates", "manifest.json"), JsonSerializer.Serialize(new
        {
            version = "2.0.0", files = Array.Empty<object>(),
            launcherUpdate = new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) }
        }));

        var manifest = await new PatchService().GetManifestAsync(config);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
            new LauncherSelfUpdateService().PrepareAsync(config, manifest!.LauncherUpdate, null, CancellationToken.None));
        // The message must name the signature, so a refusal for any other reason fails this test.
        Assert.Contains("전자서명", error.Message);
    }

    /// <summary>A job folder as PrepareAsync leaves it, past the signature check: the old exe as target, next.exe and commit.</summary>
    private static (LauncherUpdateJob Job, LauncherRelease Release, string Directory, byte[] Old, byte[] New) Prepared(TestFolder folder)
    {
        string app = folder.Sub("app");
        string directory = Directory.CreateDirectory(Path.Combine(app, LauncherUpdateProtocol.RootName, Guid.NewGuid().ToString("N"))).FullName;
        // The new exe is a real assembly file, and its bytes give the size and hash the release
        // below must match.
        byte[] old = Encoding.UTF8.GetBytes("previous launcher"), next = File.ReadAllBytes(typeof(LauncherUpdateWorker).Assembly.Location);
        string target = Path.Combine(app, "MibeRen.exe");
        File.WriteAllBytes(target, old);
        File.WriteAllBytes(Path.Combine(directory, "next.exe"), next);
        File.WriteAllText(Path.Combine(directory, "commit"), "approved");
        var release = new LauncherRelease("miberen", "1.2.0", next.Length, Convert.ToHexString(SHA256.HashData(next)), "MibeRen.exe", DateTimeOffset.UtcNow.AddDays(1));
        // The launcher that handed off is gone: no process has this id with start time zero.
        var job = new LauncherUpdateJob(target, Convert.ToHexString(SHA256.HashData(old)), "1.1.0", Environment.ProcessId,
            0, new SignedLauncherRelease("", ""));
        return (job, release, directory, old, next);
    }

    private static string Status(string directory) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "result.json"))).RootElement.GetProperty("status").GetString()!;

    [Fact]
    public async Task HelperSwapsInTheAcknowledgedExeAndRollsBackAnUnacknowledgedOne()
    {
        using var folder = new TestFolder();
        var (job, release, directory, old, next) = Prepared(folder);
        // A sleep process stands in for the restarted launcher, so this test needs a sleep command
        // on the path.
        using var restarted = Process.Start("sleep", "30")!;

        // The callback acknowledges before returning, well inside the 5-second window, so the swap
        // is kept.
        var status = await LauncherUpdateWorker.ApplyVerifiedAsync(job, release, directory, () =>
        {
            LauncherUpdateWorker.Acknowledge(directory, restarted);
            return restarted;
        }, TimeSpan.FromSeconds(5));

        Assert.Equal(("UPDATED", "UPDATED"), (status, Status(directory)));
        Assert.Equal(next, File.ReadAllBytes(job.Target));
        Assert.Equal(old, File.ReadAllBytes(Path.Combine(directory, "previous.exe")));
        restarted.Kill();

        using var second = new TestFolder();
        (job, release, directory, old, next) = Prepared(second);
        // This process never acknowledges, so the 1-second window runs out and the helper is
        // expected to end it and roll back.
        var silent = Process.Start("sleep", "30")!;

        status = await LauncherUpdateWorker.ApplyVerifiedAsync(job, release, directory, () => silent, TimeSpan.FromSeconds(1));

        Assert.Equal(("ROLLED_BACK", "ROLLED_BACK"), (status, Status(directory)));
        Assert.Equal(old, File.ReadAllBytes(job.Target));
        Assert.Equal(next, File.ReadAllBytes(Path.Combine(directory, "failed.exe")));
        Assert.True(silent.HasExited);
        // The marker beside the job folder is named by the rejected release's hash.
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(directory)!, "failed-" + release.Sha256 + ".txt")));
    }

    [Fact]
    public void RemovalJobCarriesEveryMemberTheWorkerReads()
    {
        using var folder = new TestFolder();
        string app = folder.Sub("app"), jobRoot = folder.Sub("job");
        File.WriteAllText(Path.Combine(app, "launcher-owned-files.json"), "{}");
        using var self = Process.GetCurrentProcess();

        string jobPath = LauncherInstaller.WriteRemovalJob(jobRoot, app, LauncherInstaller.ProductId, self);

        // The job is read back through the worker's own Job contract, so a field renamed or
        // dropped on either side fails here.
        using var embedded = typeof(LauncherInstaller).Assembly.GetManifestResourceStream("MibeRen.RemoveWorker")!;
        using var copy = new MemoryStream();
        embedded.CopyTo(copy);
        var contract = Assembly.Load(copy.ToArray()).GetType("Job")!;
        using var stream = File.OpenRead(jobPath);
        var job = new DataContractJsonSerializer(contract).ReadObject(stream)!;
        object? Member(string name) => contract.GetField(name)!.GetValue(job);
        Assert.Equal(LauncherInstaller.ProductId, Member("Product"));
        Assert.Equal(app, Member("AppRoot"));
        Assert.Equal(InstalledPaths.StateRoot, Member("StateRoot"));
        Assert.Equal(self.Id, Member("ParentPid"));
        // The parent is identified by both its id and its start time as UTC ticks, which guards
        // against a reused id.
        Assert.Equal(self.StartTime.ToUniversalTime().Ticks, Member("ParentStartTicks"));
        Assert.Equal(LauncherUpdateProtocol.Hash(Path.Combine(app, "launcher-owned-files.json")), Member("LedgerHash"));
    }

    [Fact]
    public void InstallThatStoppedHalfwayCanBeTriedAgain()
    {
        using var folder = new TestFolder();
        const string qa = "DorvoTix.Launcher.QA20261025";
        string root = folder.Sub("launcher"), source = Path.Combine(folder.Sub("release"), "MibeRen.exe");
        File.WriteAllText(source, "next launcher");
        // An earlier install, cut off after the new ledger was written and before its journal was committed.
        List<LauncherInstaller.OwnedFile> before = [], after = [];
        // The names cover a top-level exe, a nested asset and the feed file.
        foreach (var name in new[] { "MibeRen.exe", "Assets/Installed/background.mp4", "launcher-feed.json" })
        {
            string path = FullClientInstaller.Destination(root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A .setup-previous copy holds the old bytes the journal's before-list hashes.
            File.WriteAllText(path + ".setup-previous", "old " + name);
            File.WriteAllText(path, "new " + name);
            before.Add(new(name, LauncherUpdateProtocol.Hash(path + ".setup-previous")));
            after.Add(new(name, LauncherUpdateProtocol.Hash(path)));
        }
        ResumableDownload.WriteJson(Path.Combine(root, "launcher-owned-files.json"), new LauncherInstaller.Ledger(1, qa, root, after));
        ResumableDownload.WriteJson(Path.Combine(root, ".launcher-setup-journal.json"), new LauncherInstaller.InstallIntent(1, qa, root, before, after, 2));

        // Off Windows the next install stops at the uninstall entry and rolls back once more.
        Record.Exception(() => LauncherInstaller.Install(source, root, qa, shortcuts: false));

        Assert.True(LauncherInstaller.IsOwnedInstallation(root, qa));

        // A fresh install that was rolled back leaves only empty folders, and may be tried again.
        string fresh = folder.Sub("fresh");
        Record.Exception(() => LauncherInstaller.Install(source, fresh, qa, shortcuts: false));
        var again = Record.Exception(() => LauncherInstaller.Install(source, fresh, qa, shortcuts: false));
        // Only an IOException on the second try counts as failure. Others, such as the uninstall
        // entry step off Windows, are allowed.
        Assert.False(again is IOException, again?.Message);
    }
}
