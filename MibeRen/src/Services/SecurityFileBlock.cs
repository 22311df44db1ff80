namespace MibeRen.Services;

/// <summary>Classifies Windows errors that a security product or missing elevation caused.</summary>
internal static class SecurityFileBlock
{
    // ERROR_VIRUS_INFECTED and ERROR_VIRUS_DELETED.
    internal static bool IsBlocked(Exception error) => LauncherFailureReport.WindowsCode(error) is 225 or 226;

    // ERROR_ELEVATION_REQUIRED.
    internal static bool IsElevationRequired(Exception error) => LauncherFailureReport.WindowsCode(error) == 740;
}
