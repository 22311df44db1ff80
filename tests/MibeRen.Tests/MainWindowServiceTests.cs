using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using LocalServers;
using MibeRen.Services;

namespace MibeRen.Tests;

public sealed class MainWindowServiceTests
{
    [Fact]
    public async Task ServerIsOnlineWhileItsPortListensAndOfflineOnceClosed()
    {
        var status = new ServerStatusService();
        // Port 0 lets the system choose a free port, which is read back from the endpoint.
        var login = LoginListener.Start(0);
        int port = ((IPEndPoint)login.LocalEndpoint).Port;

        Assert.True(await status.IsOnlineAsync("127.0.0.1", port, 2000));
        login.Stop();
        Assert.False(await status.IsOnlineAsync("127.0.0.1", port, 2000));
        // An empty host is reported offline, not thrown.
        Assert.False(await status.IsOnlineAsync("", port, 2000));
    }

    [Fact]
    public async Task FeedComesFromItsAddressElseTheBundledFileWithTheCurrentVersionFirst()
    {
        await using var site = new PatchSite();
        var config = await site.StartAsync();
        Directory.CreateDirectory(Path.Combine(site.Served, "updates"));
        File.WriteAllText(Path.Combine(site.Served, "updates", "launcher-feed.json"), JsonSerializer.Serialize(new
        {
            notices = new[] { new { title = "점검 안내" }, new { title = " " } },
            updates = new[] { new { version = "1.1.0", title = "1.1.0 업데이트" } }
        }));
        var feeds = new FeedService();

        var served = await feeds.LoadAsync(config.PatchBaseUrl + "launcher-feed.json");
        Assert.Equal(["점검 안내"], served.Notices.Select(item => item.Title));

        await Assert.ThrowsAnyAsync<HttpRequestException>(() => feeds.LoadAsync(config.PatchBaseUrl + "missing.json"));
        var bundled = await feeds.LoadLocalAsync();
        Assert.NotEmpty(bundled.Notices);

        // The current version is put in front of the served updates when the feed lacks it.
        UpdateNoticeService.EnsureCurrentVersion(served, "1.2.0");
        Assert.Equal(["1.2.0", "1.1.0"], served.Updates.Select(item => item.Version));
    }
}
