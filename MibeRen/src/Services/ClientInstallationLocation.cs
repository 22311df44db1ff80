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
            return LauncherMigration.LegacyPointer() is { } directory && Directory.Exists(directory) ? directory : null;
        }
        catch (Exception) { return null; }
    }
}
