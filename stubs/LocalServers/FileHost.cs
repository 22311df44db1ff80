// Stand-in for the patch and feed file host (PatchBaseUrl, NewsFeedUrl and the full client's
// volumes): it serves one folder over HTTP, with range requests, so that a manifest.json, the files
// it lists, a launcher-feed.json and install volumes can be served from a folder a test or a user fills.
using Microsoft.Extensions.FileProviders;

namespace LocalServers;

public static class FileHost
{
    public static void Map(WebApplication app, string folder)
        => app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(folder)),
            ServeUnknownFileTypes = true
        });

    /// <summary>Starts the file host on a free loopback port; the base address is in the returned app's Urls.</summary>
    public static Task<WebApplication> StartAsync(string folder) =>
        Loopback.StartAsync(app => Map(app, folder));
}
