namespace MibeRen.Services;

/// <summary>An original crash dump kept in the report store's catalog.</summary>
internal sealed record OriginalDump(string Id, string FileName, long Bytes, string Sha256, DateTimeOffset CapturedUtc,
    long LastWriteUtcTicks);
