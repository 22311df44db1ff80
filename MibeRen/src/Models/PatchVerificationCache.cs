/*
 * Cached file verification data: a manifest fingerprint and, keyed by file path, each file's size,
 * last write time in UTC ticks and SHA-256 hash.
 */
using System.Text.Json.Serialization;

namespace MibeRen.Models;

public sealed class PatchVerificationCache
{
    [JsonPropertyName("manifestFingerprint")]
    public string ManifestFingerprint { get; set; } = "";

    [JsonPropertyName("files")]
    public Dictionary<string, PatchVerificationCacheEntry> Files { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class PatchVerificationCacheEntry
{
    [JsonPropertyName("size")]
    public long Size { get; set; }

    /// <summary>
    /// Ticks are the 100-nanosecond units used by DateTime.
    /// </summary>
    [JsonPropertyName("lastWriteTimeUtcTicks")]
    public long LastWriteTimeUtcTicks { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";
}
