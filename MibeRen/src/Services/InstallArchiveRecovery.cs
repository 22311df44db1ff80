/*
 * Handles a failed integrity check of an extracted install entry by checking the archive volumes
 * that entry was read from. If those volumes verify by size and SHA-256, the entry gets one
 * replay; a second failure for the same path ends in an error. Volumes that fail verification have
 * their download files deleted and are fetched again, up to a repair limit kept in the persisted
 * install state. A failure report is recorded whatever the outcome, and AppendFacts later turns
 * the captured evidence into key=value lines.
 */
using System.IO;
using System.Security.Cryptography;
using MibeRen.Models;
namespace MibeRen.Services;
/// <summary>
/// Carries the failing entry, the indices of the volumes it came from, and the observed size and
/// hash. RecoverAsync sets Outcome and appends one Checks tuple per verified volume.
/// </summary>
internal sealed class InstallEntryFailure(PatchFile file, int[] volumes, long bytes, string hash, Exception cause)
    : IOException($"설치 파일 검증에 실패했습니다: {file.Path}", cause)
{
    internal PatchFile File { get; } = file;
    internal int[] Volumes { get; } = volumes;
    internal long ObservedBytes { get; } = bytes;
    internal string ObservedSha256 { get; } = hash;
    internal string Outcome { get; set; } = "pending";
    internal List<(int Index, long Bytes, string Sha256, bool Matched)> Checks { get; } = [];
}
internal static class InstallArchiveRecovery
{
    internal static async Task RecoverAsync(string root, FullClientPackage package, string[] paths,
        Uri[] sources, ClientInstallState state, InstallEntryFailure error, HashSet<string> replays,
        ResumableDownload download, IProgress<ClientInstallProgress>? progress, CancellationToken token)
    {
        // State is saved before any check and again after repair counts rise, so an interruption
        // keeps both the install progress and the counts.
        void SaveState() => ResumableDownload.WriteJson(FullClientInstaller.StatePath(root), state);
        LauncherFailureReport.Annotate(error, new LauncherFailureReport.Context(
            "install_extract_integrity", error.File.Path, error.File.Sha256, error.File.Size, package.Version));
        SaveState();
        try
        {
            // paths, sources and package.Volumes must share indices. An empty or out-of-range
            // volume list rethrows the original failure, changing only its outcome.
            if (error.Volumes.Length == 0 || error.Volumes.Any(i => i < 0 || i >= paths.Length))
            {
                error.Outcome = "no_volume_evidence";
                throw error;
            }
            // Duplicate indices are checked once, in ascending order.
            foreach (var index in error.Volumes.Distinct().Order())
            {
                token.ThrowIfCancellationRequested();
                var volume = package.Volumes[index];
                progress?.Report(new ClientInstallProgress("repair_check", "문제된 설치 파일을 확인하고 있습니다",
                    0, volume.Size, 0));
                LauncherUpdateProtocol.RequireRegularPath(paths[index]);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long bytes = 0;
                await using (var input = new FileStream(paths[index], FileMode.Open, FileAccess.Read,
                    FileShare.Read, 512 * 1024, true))
                {
                    var buffer = new byte[512 * 1024];
                    long lastReport = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, token)) > 0)
                    {
                        hash.AppendData(buffer, 0, read);
                        bytes += read;
                        // Progress is reported at most about every 100 ms. lastReport starts at 0,
                        // so the first chunk normally reports at once.
                        if (Environment.TickCount64 - lastReport > 100)
                        {
                            progress?.Report(new ClientInstallProgress("repair_check", "문제된 설치 파일을 확인하고 있습니다",
                                bytes, volume.Size, 0)); lastReport = Environment.TickCount64;
                        }
                    }
                }
                var digest = Convert.ToHexString(hash.GetHashAndReset());
                // A volume matches only if its byte count equals the expected size and its hex
                // digest equals the expected hash, ignoring case.
                error.Checks.Add((index, bytes, digest,
                    bytes == volume.Size && digest.Equals(volume.Sha256, StringComparison.OrdinalIgnoreCase)));
            }
            var bad = error.Checks.Where(x => !x.Matched).Select(x => x.Index).ToArray();
            if (bad.Length == 0)
            {
                // replays remembers entry paths that were already retried, so a path whose volumes
                // verify twice ends in an error instead of looping.
                if (replays.Add(error.File.Path)) { error.Outcome = "verified_volumes_retry_read"; }
                else
                {
                    error.Outcome = "verified_volumes_extraction_mismatch";
                    throw new IOException("다운로드 파일은 정상이나 설치 결과가 일치하지 않습니다. 진단 기록을 남겼습니다. 저장된 설치 진행은 유지됩니다.", error);
                }
            }
            else
            {
                foreach (var index in bad)
                    if (state.VolumeRepairs.GetValueOrDefault(package.Volumes[index].Path) >= 2)
                    {
                        error.Outcome = "repair_limit";
                        throw new IOException("같은 설치 파일에서 오류가 반복되어 자동 복구를 멈췄습니다. 진단 기록을 남겼으며 설치 진행은 유지됩니다.", error);
                    }
                foreach (var index in bad)
                {
                    var name = package.Volumes[index].Path;
                    state.VolumeRepairs[name] = state.VolumeRepairs.GetValueOrDefault(name) + 1;
                }
                SaveState();
                error.Outcome = "redownload_corrupt_volumes";
                foreach (var index in bad)
                {
                    token.ThrowIfCancellationRequested();
                    var chunk = $".moon-install/downloads/{package.Volumes[index].Path}";
                    // The empty suffix removes the finished download itself, along with its
                    // verification and partial-download side files, so GetAsync fetches the whole
                    // volume again.
                    foreach (var suffix in new[] { ".moon-verified.json", ".part.json", ".part", "" })
                    {
                        var partial = FullClientInstaller.Destination(root, chunk + suffix);
                        if (File.Exists(partial)) File.Delete(partial);
                    }
                    await download.GetAsync(sources[index], paths[index], package.Volumes[index],
                        read => progress?.Report(new ClientInstallProgress("repair_download",
                            "문제된 설치 파일만 다시 받고 있습니다", read, package.Volumes[index].Size, 0)), token);
                }
            }
        }
        finally
        {
            // The report is written on success, on a throw and on cancellation alike, with the
            // cancellation flag passed along.
            await LauncherFailureReport.RecordAsync(root, error, package.Version, "install_extract_integrity",
                null, null, token.IsCancellationRequested);
        }
    }
    internal static void AppendFacts(Exception error, List<string> facts)
    {
        // Walks the inner-exception chain and uses only the first InstallEntryFailure it finds.
        for (var current = error; current != null; current = current.InnerException)
        {
            if (current is not InstallEntryFailure install) continue;
            facts.Add("installObservedBytes=" + install.ObservedBytes);
            // The observed hash is added only if it is exactly 64 hex digits.
            if (install.ObservedSha256.Length == 64 && install.ObservedSha256.All(Uri.IsHexDigit))
                facts.Add("installObservedSha256=" + install.ObservedSha256);
            facts.Add("installRecovery=" + install.Outcome);
            // Volume numbers are listed one-based, distinct and sorted, so indices [2, 0, 2] give
            // installVolumes=1,3. At most six checks follow, numbered the same way.
            facts.Add("installVolumes=" + string.Join(",", install.Volumes.Distinct().Order().Select(i => (i + 1).ToString())));
            foreach (var check in install.Checks.Take(6))
                facts.Add($"installVolume{check.Index + 1}={check.Bytes}:{check.Sha256}:{(check.Matched ? "match" : "mismatch")}");
            break;
        }
    }
}
