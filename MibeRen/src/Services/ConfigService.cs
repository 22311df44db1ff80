using System.Text.Json;
using MibeRen.Models;

namespace MibeRen.Services;

/// <summary>
/// Reads and writes launcher-config.json in the state folder. The connected game folder comes from
/// InstalledPaths' profile, which overrides ClientRoot on every load.
/// </summary>
public sealed class ConfigService
{
    public string ConfigPath => Path.Combine(InstalledPaths.StateRoot, "launcher-config.json");

    public LauncherConfig Load()
    {
        var config = File.Exists(ConfigPath)
            ? JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(ConfigPath), LauncherUpdateProtocol.Json)
              ?? throw new InvalidDataException("런처 설정이 비어 있습니다.")
            : new LauncherConfig();
        if (InstalledPaths.Load() is { } profile) config.ClientRoot = profile.GameRoot;
        return config;
    }

    public void Save(LauncherConfig config)
    {
        Directory.CreateDirectory(InstalledPaths.StateRoot);
        ResumableDownload.WriteJson(ConfigPath, config);
    }
}
