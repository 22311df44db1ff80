using System.Text.Json;
using MibeRen.Models;

namespace MibeRen.Services;

/// <summary>
/// Brings the client folder to the patch server's manifest: only files that differ are downloaded,
/// into the patch transaction's stage, and committed through its journal.
/// </summary>
public sealed class PatchService
{
    private readonly HttpClient _http = LauncherHttp.Create(TimeSpan.FromMinutes(15));

    public async Task<PatchManifest?> GetManifestAsync(LauncherConfig config, CancellationToken token = default)
    {
        if (string.IsNullOrWhiteSpace(config.PatchBaseUrl)) return null;
        var source = LauncherUpdateProtocol.SourceUri(config.PatchBaseUrl, Release(config.ManifestFile, 0, ""));
        await using var stream = await _http.GetStreamAsync(source, token);
        var manifest = await JsonSerializer.DeserializeAsync<PatchManifest>(stream, LauncherUpdateProtocol.Json, token)
                       ?? throw new InvalidDataException("패치 정보가 비어 있습니다.");
        foreach (var file in manifest.Files)
        {
            CheckEntry(file, "패치 파일 정보가 올바르지 않습니다: ");
            Source(config.PatchBaseUrl, file);
        }
        return manifest;
    }

    public async Task<PatchResult> UpdateAsync(LauncherConfig config, IProgress<PatchProgress>? progress,
        CancellationToken token, bool repairAll = false, bool refreshFiles = true)
    {
        var root = InstalledPaths.Root(config.GetClientRoot());
        using var lease = InstalledPaths.Lease(root);
        var manifest = await GetManifestAsync(config, token);
        if (manifest is null) return new PatchResult(false, config.LocalVersion, 0);
        var files = manifest.Files.Where(f => !PatchTransaction.IsProtected(f.Path)).ToList();
        var cache = new FileVerificationCache(root);
        try
        {
            var installed = refreshFiles ? null : FullClientInstaller.ReadState(root);
            var changed = new List<PatchFile>();
            for (var i = 0; i < files.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                progress?.Report(new PatchProgress($"파일 확인 중 ({i + 1}/{files.Count})", i, files.Count));
                if (!await IsCurrentAsync(root, files[i], cache, installed, repairAll, token)) changed.Add(files[i]);
            }
            if (changed.Count == 0) return new PatchResult(false, manifest.Version, 0);

            // An interrupted patch is settled first. The journal is written only once every file is
            // staged, so a paused download keeps its staged files and partial downloads for the next call.
            var transaction = new PatchTransaction(root);
            transaction.Recover();
            var download = new ResumableDownload(_http);
            var total = changed.Sum(f => f.Size);
            long done = 0;
            var stagedTicks = new long[changed.Count];
            for (var i = 0; i < changed.Count; i++)
            {
                var file = changed[i];
                var staged = FullClientInstaller.Destination(transaction.Stage, file.Path);
                if (!File.Exists(staged) || !LauncherUpdateProtocol.Hash(staged).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    var folder = Path.GetDirectoryName(staged)!;
                    Directory.CreateDirectory(folder);
                    var message = $"업데이트 받는 중 ({i + 1}/{changed.Count}) {file.Path}";
                    await download.GetAsync(Source(config.PatchBaseUrl, file), staged, file, _ => { }, token, folder,
                        read => progress?.Report(new PatchProgress(message, done += read, total)));
                    // With a staging folder the download leaves its verified .part file in place.
                    File.Move(staged + ".part", staged, true);
                    File.Delete(staged + ".part.json");
                }
                stagedTicks[i] = File.GetLastWriteTimeUtc(staged).Ticks;
            }
            token.ThrowIfCancellationRequested();
            transaction.Begin(changed.Select(f => (f.Path, f.Sha256)));
            progress?.Report(new PatchProgress("업데이트 적용 중", total, total));
            await Task.Run(() => transaction.Apply(targetVersion: manifest.Version), CancellationToken.None);
            for (var i = 0; i < changed.Count; i++)
                cache.RememberVerifiedMove(FullClientInstaller.Destination(root, changed[i].Path), changed[i].Size,
                    changed[i].Sha256, stagedTicks[i]);
            return new PatchResult(true, manifest.Version, changed.Count);
        }
        finally
        {
            cache.Save();
        }
    }

    /// <summary>Finishes or rolls back a patch that was interrupted while it was being applied.</summary>
    public static void Recover(string gameRoot) => new PatchTransaction(gameRoot).Recover();

    private static async Task<bool> IsCurrentAsync(string root, PatchFile file, FileVerificationCache cache,
        ClientInstallState? installed, bool repairAll, CancellationToken token)
    {
        var path = FullClientInstaller.Destination(root, file.Path);
        if (repairAll)
        {
            // A repair hashes every file, whatever the verification cache remembers.
            if (!File.Exists(path) || new FileInfo(path).Length != file.Size
                || !LauncherUpdateProtocol.Hash(path).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                return false;
            cache.RememberVerifiedMove(path, file.Size, file.Sha256, File.GetLastWriteTimeUtc(path).Ticks);
            return true;
        }
        // Right after a full install, the installer's own record of verified files stands in for
        // hashing the folder again.
        if (installed is not null && installed.Files.TryGetValue(file.Path, out var entry)
            && entry.Size == file.Size && entry.Sha256.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)
            && File.Exists(path) && new FileInfo(path) is { } info
            && info.Length == entry.Size && info.LastWriteTimeUtc.Ticks == entry.LastWriteTimeUtcTicks)
        {
            cache.RememberVerifiedMove(path, entry.Size, file.Sha256, entry.LastWriteTimeUtcTicks);
            return true;
        }
        return await cache.MatchesAsync(path, file.Size, file.Sha256, token);
    }

    /// <summary>
    /// What the code asks of a manifest or package entry: a path inside the folder and a SHA-256 in
    /// 64 hex digits. The hash is kept upper-case, as ResumableDownload compares it.
    /// </summary>
    internal static void CheckEntry(PatchFile file, string error)
    {
        FullClientInstaller.ValidateRelative(file.Path);
        if (file.Size < 0 || file.Sha256.Length != 64 || !file.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException(error + file.Path);
        file.Sha256 = file.Sha256.ToUpperInvariant();
    }

    /// <summary>Where an entry downloads from: its own url, else its path, under the base.</summary>
    internal static Uri Source(string baseUrl, PatchFile file)
        => LauncherUpdateProtocol.SourceUri(baseUrl, Release(file.Url ?? file.Path, file.Size, file.Sha256));

    // SourceUri takes its address from a release record; only the Url matters to it.
    private static LauncherRelease Release(string url, long size, string sha256)
        => new("", "", size, sha256, url, DateTimeOffset.MinValue);
}
