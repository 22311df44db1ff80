/*
 * Data shapes for installing the full client: a package that lists volumes and files under a base
 * URL, a saved install state that tracks extraction, completion, repair counts per volume and
 * verification data per file, and a progress report for each stage.
 */
namespace MibeRen.Models;

public sealed class FullClientPackage
{
    public string Version { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    public List<PatchFile> Volumes { get; set; } = new();
    public List<PatchFile> Files { get; set; } = new();
}

public sealed class ClientInstallState
{
    public string Version { get; set; } = "";
    public bool Extracted { get; set; }
    public bool Completed { get; set; }
    /// <summary>
    /// A newly built state matches keys regardless of letter case.
    /// </summary>
    public Dictionary<string, int> VolumeRepairs { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, PatchVerificationCacheEntry> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed record ClientInstallProgress(
    string Stage,
    string Message,
    long Current,
    long Total,
    long TransferredBytes = 0)
{
    /// <summary>
    /// The result is clamped to 0–100, and a Total of zero or less gives 0. For example, Current 50
    /// of Total 200 gives 25.
    /// </summary>
    public double Percentage => Total > 0 ? Math.Clamp(Current * 100.0 / Total, 0, 100) : 0;
}
