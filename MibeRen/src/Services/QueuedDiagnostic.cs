namespace MibeRen.Services;

/// <summary>Describes a staged diagnostic archive waiting for upload.</summary>
internal sealed record QueuedDiagnostic(string Id, AutomaticCrashReport Report, long Bytes, string Sha256, string SourceName);
