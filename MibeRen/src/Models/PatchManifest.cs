/*
 * Patch manifest model: a version, a list of files with path, size, SHA-256 and optional download
 * URL, and an optional signed launcher release, together with progress and result records for a
 * patch run.
 */
using System.Text.Json.Serialization;
using MibeRen.Services;

namespace MibeRen.Models;

public sealed class PatchManifest
{
    [JsonPropertyName("launcherUpdate")]
    public SignedLauncherRelease? LauncherUpdate { get; set; }

    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("files")]
    public List<PatchFile> Files { get; set; } = new();
}

public sealed class PatchFile
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    /// <summary>
    /// Null when the JSON omits the key.
    /// </summary>
    [JsonPropertyName("url")]
    public string? Url { get; set; }
}

public sealed record PatchProgress(string Message, long CompletedBytes, long TotalBytes)
{
    /// <summary>
    /// The value is clamped to 0–100, and a TotalBytes of zero or less reports 0.
    /// </summary>
    public double Percentage => TotalBytes > 0 ? Math.Clamp(CompletedBytes * 100.0 / TotalBytes, 0, 100) : 0;
}

public sealed record PatchResult(bool Updated, string Version, int DownloadedFiles);
