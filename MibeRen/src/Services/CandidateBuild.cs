namespace MibeRen.Services;

/// <summary>
/// Enabled is a constant false, so CandidateUiQa.Run always throws before it loads settings or opens
/// windows.
/// </summary>
internal static class CandidateBuild
{
    internal static bool Enabled => false;
}
