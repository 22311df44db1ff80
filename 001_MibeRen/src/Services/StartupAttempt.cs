namespace MibeRen.Services;

/// <summary>
/// The record of one game start. Evidence that the game folder cannot take goes to FallbackRoot,
/// the launcher's own error folder.
/// </summary>
internal sealed class StartupAttempt
{
    internal static string FallbackRoot => Path.Combine(InstalledPaths.StateRoot, "error");
}
