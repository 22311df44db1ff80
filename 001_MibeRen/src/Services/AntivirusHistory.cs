namespace MibeRen.Services;

/// <summary>
/// Declares no members, so it holds no state and no behavior.
/// </summary>
internal static class AntivirusHistory
{
}
