using LocalServers;
using MibeRen.Models;
using MibeRen.Services;

namespace MibeRen.Tests;

public sealed class PromoTests
{
    /// <summary>
    /// The folder is handed back so the test disposes of it together with the backend.
    /// </summary>
    private static async Task<(TestFolder Folder, Microsoft.AspNetCore.Builder.WebApplication Backend)> StartAsync(PromoSettings settings)
    {
        var folder = new TestFolder();
        var backend = await PromoBackend.StartAsync(settings);
        new ConfigService().Save(new LauncherConfig { PromoBaseUrl = backend.Urls.First() + "/promo/" });
        return (folder, backend);
    }

    [Fact]
    public async Task ClaimIsPolledToItsFinalStateWithItsSequence()
    {
        var (folder, backend) = await StartAsync(new PromoSettings(ContractEvery: 2, ResetHour: 7));
        using var _ = folder;
        await using var __ = backend;
        var client = new PromoClient();

        var config = await client.ConfigAsync(CancellationToken.None);
        // The settings passed to the backend come back through ConfigAsync, with the claim window
        // open.
        Assert.Equal((true, 2, 7), (config.Open, config.ContractEvery, config.ResetHour));
        var first = await client.ClaimAsync("Hero", ["https://a.example/board/101", "https://b.example/p?no=202", "http://c.example/303"], CancellationToken.None);
        Assert.Equal((true, "WAITING", 1, false), (first.Ok, first.State, first.Seq, first.Contract));
        // The post number 202 is taken from the query value of the second link.
        Assert.Equal(202, first.Links[1].Post);

        var current = first;
        // Polling is capped at five tries so a claim that never becomes final cannot hang the
        // test.
        for (int poll = 0; poll < 5 && !current.Final; poll++)
            current = await client.StatusAsync(first.Claim, first.Key, CancellationToken.None);

        Assert.Equal(("SENT", "Hero", 1), (current.State, current.Name, current.Seq));
        // A well-formed key that does not match the claim is refused.
        Assert.False((await client.StatusAsync(first.Claim, "0".PadLeft(32, '0'), CancellationToken.None)).Ok);
    }

    [Fact]
    public async Task RefusalsComeWithANoteForEachLinkAndTheirCode()
    {
        var (folder, backend) = await StartAsync(new PromoSettings());
        using var _ = folder;
        await using var __ = backend;
        var client = new PromoClient();

        var refused = await client.ClaimAsync("Hero", ["https://a.example/1", "ftp://b.example/2", "https://a.example/1"], CancellationToken.None);
        Assert.False(refused.Ok);
        Assert.Equal("DUPLICATE_POST", refused.Code);
        // Only the first link passes: the ftp link is refused, and so is the repeat of the first
        // link.
        Assert.Equal([true, false, false], refused.Links.Select(link => link.Ok).ToArray());
        Assert.All(refused.Links.Where(link => !link.Ok), link => Assert.NotEmpty(link.Message));

        Assert.Equal("BAD_NAME", (await client.ClaimAsync(" ", ["https://a.example/1", "https://a.example/2", "https://a.example/3"], CancellationToken.None)).Code);
        Assert.True((await client.ClaimAsync("Hero", ["https://a.example/1", "https://a.example/2", "https://a.example/3"], CancellationToken.None)).Ok);
        // A second accepted claim under the same name on the same day is refused, even with new
        // links.
        Assert.Equal("DAILY_NAME", (await client.ClaimAsync("Hero", ["https://a.example/4", "https://a.example/5", "https://a.example/6"], CancellationToken.None)).Code);
    }

    [Fact]
    public async Task CancellingPassesThroughButATimeoutDoesNot()
    {
        using var folder = new TestFolder();
        // The listener accepts connections but never answers.
        using var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        silent.Start();
        new ConfigService().Save(new LauncherConfig { PromoBaseUrl = $"http://127.0.0.1:{((System.Net.IPEndPoint)silent.LocalEndpoint).Port}/promo/" });
        var client = new PromoClient();

        // A caller's cancellation after 300 ms must surface as cancellation, not as a timeout.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.ConfigAsync(cancel.Token));
        // The backend's own 15-second limit is not the caller's cancellation.
        await Assert.ThrowsAsync<TimeoutException>(() => client.ConfigAsync(CancellationToken.None));
    }

    [Fact]
    public void LastClaimRoundTripsAndACorruptFileLoadsEmpty()
    {
        using var folder = new TestFolder();
        var submitted = new DateTime(2026, 12, 14, 4, 0, 0, DateTimeKind.Utc);
        new PromoLastClaim { Claim = new string('a', 32), Key = new string('b', 32), Name = "Hero", SubmittedUtc = submitted }.Save();

        var loaded = PromoLastClaim.Load();
        Assert.Equal((new string('a', 32), new string('b', 32), "Hero", submitted), (loaded.Claim, loaded.Key, loaded.Name, loaded.SubmittedUtc));

        File.WriteAllText(Path.Combine(InstalledPaths.StateRoot, "promo-last-claim.json"), "{ not json");
        // A corrupt file loads as an empty claim instead of throwing.
        Assert.Equal("", PromoLastClaim.Load().Claim);
    }
}
