using System.Text.Json;

namespace MibeRen.Services;

internal static class ClientInstallationLocation
{
    /// <summary>
    /// The last connected game folder: the installation profile first, then the older pointer file
    /// (%LocalAppData%\DorvoTix\installation.json). Null when neither names a folder.
    /// </summary>
    internal static string? Load()
    {
        try
        {
            if (InstalledPaths.Load() is { } profile) return profile.GameRoot;
        }
        catch (Exception) { }
        try
        {
            var pointer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DorvoTix", "installation.json");
            return File.Exists(pointer)
                   && JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(pointer)) is { } legacy
                   && legacy.TryGetValue("directory", out var directory) && Directory.Exists(directory)
                ? directory
                : null;
        }
        catch (Exception) { return null; }
    }
}
