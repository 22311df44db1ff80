// Starts one of the stand-ins in-process on a free 127.0.0.1 port, for the tests.
namespace LocalServers;

public static class Loopback
{
    /// <summary>The base address is in the returned app's Urls.</summary>
    public static async Task<WebApplication> StartAsync(Action<WebApplication> map)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        map(app);
        await app.StartAsync();
        return app;
    }
}
