using MibeRen.Models;
using MibeRen.Services;

namespace MibeRen.Tests;

/// <summary>
/// xUnit makes a new instance for each test, so every test gets its own TestFolder, and Dispose
/// removes it afterwards.
/// </summary>
public sealed class ConfigServiceTests : IDisposable
{
    private readonly TestFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void SavedSettingsLoadBack()
    {
        var service = new ConfigService();
        service.Save(new LauncherConfig { PatchBaseUrl = "http://127.0.0.1:5000/updates/", LocalVersion = "1.3.0", BackgroundMotion = false });

        var loaded = service.Load();

        Assert.Equal("http://127.0.0.1:5000/updates/", loaded.PatchBaseUrl);
        Assert.Equal("1.3.0", loaded.LocalVersion);
        Assert.False(loaded.BackgroundMotion);
    }

    [Fact]
    public void ConnectedFolderComesFromTheProfile()
    {
        var game = _folder.Sub("game");
        // Gives the folder the client layout of bin64, Data and L10N before it is connected.
        foreach (var name in new[] { "bin64", "Data", "L10N" }) Directory.CreateDirectory(Path.Combine(game, name));
        var service = new ConfigService();
        service.Save(new LauncherConfig { ClientRoot = _folder.Sub("elsewhere") });
        // A stored connection that no longer reads is replaced by the new one.
        File.WriteAllText(Path.Combine(InstalledPaths.StateRoot, "installation-v2.json"), "{}");

        // Connect alone, with no later Save, has to put game into the profile's ClientRoot in
        // place of "elsewhere".
        InstalledPaths.Connect(game, managed: false);

        Assert.Equal(game, service.Load().ClientRoot);
    }

    [Fact]
    public void MalformedFileThrows()
    {
        var service = new ConfigService();
        Directory.CreateDirectory(Path.GetDirectoryName(service.ConfigPath)!);
        // The JSON is cut off after the property name, and Load has to throw instead of returning
        // defaults.
        File.WriteAllText(service.ConfigPath, "{ \"PatchBaseUrl\": ");

        Assert.ThrowsAny<Exception>(() => service.Load());
    }
}
