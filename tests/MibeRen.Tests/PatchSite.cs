using System.Security.Cryptography;
using System.Text.Json;
using LocalServers;
using MibeRen.Models;
using Microsoft.AspNetCore.Builder;

namespace MibeRen.Tests;

/// <summary>A game folder and the stand-in file host serving an updates folder on loopback.</summary>
public sealed class PatchSite : IAsyncDisposable
{
    private readonly TestFolder _folder = new();
    private WebApplication? _host;

    public string Game { get; }
    public string Served { get; }

    public PatchSite()
    {
        Game = _folder.Sub("game");
        Served = _folder.Sub("served");
    }

    public async Task<LauncherConfig> StartAsync()
    {
        _host = await FileHost.StartAsync(Served);
        // The base URL ends in a slash so file names can be appended directly.
        return new LauncherConfig { PatchBaseUrl = _host.Urls.First() + "/updates/", ClientRoot = Game };
    }

    /// <summary>Puts a file on the host and returns its manifest entry.</summary>
    public PatchFile Publish(string relative, byte[] bytes)
    {
        var path = Path.Combine(Served, "updates", relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        // The hash is lowercase hex of the published bytes, in the form the manifest carries.
        return new PatchFile { Path = relative, Size = bytes.Length, Sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)) };
    }

    public void WriteManifest(string version, params PatchFile[] files)
    {
        Directory.CreateDirectory(Path.Combine(Served, "updates"));
        File.WriteAllText(Path.Combine(Served, "updates", "manifest.json"),
            JsonSerializer.Serialize(new PatchManifest { Version = version, Files = files.ToList() }));
    }

    /// <summary>
    /// Without text it only builds the path, for files an update is expected to create.
    /// </summary>
    public string Installed(string relative, string? text = null)
    {
        var path = Path.Combine(Game, relative);
        if (text is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }
        return path;
    }

    public async ValueTask DisposeAsync()
    {
        // The host is null when StartAsync was never called.
        if (_host is not null) await _host.DisposeAsync();
        _folder.Dispose();
    }
}

/// <summary>
/// Reports run inline on the reporting thread, unlike Progress&lt;T&gt;, so a cancel made in the
/// callback takes effect during the download.
/// </summary>
public sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
