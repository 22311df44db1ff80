/*
 * Validates signed launcher replacement releases and on-disk update jobs before a launcher swap.
 * Verify decodes the base64 payload, checks its ECDSA signature, and only then parses and
 * range-checks the release. SourceUri keeps the download under the patch base, and VerifyFile
 * compares the downloaded file's size, SHA-256 and file version with the release. ReadJob loads
 * job.json, checks where it sits and which paths it names, then re-verifies the embedded release
 * and requires a newer version. CopyContentNew and WriteNew only create new files and force their
 * data to disk.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace MibeRen.Services;

/// <summary>전자서명된 설치형 런처 교체 작업을 해석하고 사전 검증한다.</summary>
public sealed record SignedLauncherRelease(string Payload, string Signature);
/// <summary>
/// Verify enforces these limits: Size between 1024 and MaximumSize, Sha256 as 64 hex digits, and a
/// non-blank Url of at most 2048 characters.
/// </summary>
public sealed record LauncherRelease(string Product, string Version, long Size, string Sha256, string Url, DateTimeOffset ExpiresUtc);
/// <summary>
/// A null GameRoot is accepted only in legacy migration. A null or blank ParentPath means the
/// parent is Target itself.
/// </summary>
public sealed record LauncherUpdateJob(string Target, string OldSha256, string OldVersion, int ParentId, long ParentStartTicks, SignedLauncherRelease Release,
    string? GameRoot = null, string? ParentPath = null);

public static class LauncherUpdateProtocol
{
    public const string ApplyFlag = "--moon-apply-launcher-update";
    public const string CompleteFlag = "--miberen-update-complete";
    public const string RootName = ".miberen-update";
    public const string MutexName = "MibeRen_8E58E0EA_6C71_4A0B_A4F3_D28C82B062C0";
    /// <summary>
    /// 512 MiB, which is 536,870,912 bytes, is the upper bound for a release's Size.
    /// </summary>
    public const long MaximumSize = 512L * 1024 * 1024;
    /// <summary>
    /// Property names in job and release JSON match without regard to case.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    public static Version ParseVersion(string? value)
    {
        if (!Version.TryParse(value, out var parsed) || parsed.Major < 1 || parsed.Build < 0)
            throw new InvalidDataException("런처 버전 정보가 올바르지 않습니다.");
        return new(parsed.Major, parsed.Minor, parsed.Build, Math.Max(0, parsed.Revision));
    }

    public static LauncherRelease Verify(SignedLauncherRelease signed, Version current, DateTimeOffset now)
    {
        // Lengths are capped before decoding. Input that is not valid base64 throws
        // FormatException from Convert, not InvalidDataException.
        if (signed.Payload.Length > 22000 || signed.Signature.Length > 256)
            throw new InvalidDataException("런처 업데이트 서명 크기가 올바르지 않습니다.");
        var raw = Convert.FromBase64String(signed.Payload);
        using var verifier = ECDsa.Create();
        verifier.ImportSubjectPublicKeyInfo(Convert.FromBase64String(LauncherReleaseKey.PublicKey), out _);
        // The signature covers the decoded payload bytes as a DER-encoded ECDSA/SHA-256 signature,
        // so the JSON is parsed only after it is verified.
        if (!verifier.VerifyData(raw, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            throw new InvalidDataException("런처 업데이트 전자서명을 확인하지 못했습니다. 기존 런처를 유지합니다.");
        var release = JsonSerializer.Deserialize<LauncherRelease>(raw, Json)
            ?? throw new InvalidDataException("런처 업데이트 정보가 비어 있습니다.");
        if (release.Product != "miberen" || release.Size is < 1024 or > MaximumSize ||
            release.Sha256.Length != 64 || !release.Sha256.All(Uri.IsHexDigit) ||
            string.IsNullOrWhiteSpace(release.Url) || release.Url.Length > 2048)
            throw new InvalidDataException("런처 업데이트 정보가 올바르지 않습니다.");
        // The expiry window applies only to releases newer than current. It must be after now and
        // no more than 90 days ahead.
        if (ParseVersion(release.Version) > current &&
            (release.ExpiresUtc <= now || release.ExpiresUtc > now.AddDays(90)))
            throw new InvalidDataException("런처 업데이트 서명 유효기간을 확인해 주세요.");
        return release;
    }
    public static Uri SourceUri(string patchBase, LauncherRelease release)
    {
        if (!Uri.TryCreate(patchBase.TrimEnd('/') + "/", UriKind.Absolute, out var baseUri) ||
            baseUri.Scheme is not ("http" or "https"))
            throw new InvalidDataException("패치 서버 주소가 올바르지 않습니다.");
        var source = new Uri(baseUri, release.Url);
        if (source.Scheme != baseUri.Scheme || source.Host != baseUri.Host || source.Port != baseUri.Port ||
            source.UserInfo.Length != 0 || source.Fragment.Length != 0 ||
            !source.AbsolutePath.StartsWith(baseUri.AbsolutePath, StringComparison.Ordinal))
            throw new InvalidDataException("지정된 패치 서버 밖의 런처 다운로드를 차단했습니다.");
        return source;
    }
    public static string Hash(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The hex output is uppercase, so VerifyFile compares it without regard to case.
        return Convert.ToHexString(SHA256.HashData(stream));
    }
    public static Version FileVersion(string path)
        => ParseVersion(FileVersionInfo.GetVersionInfo(path).FileVersion ?? "");

    public static void VerifyFile(string path, LauncherRelease release)
    {
        RequireRegularPath(path);
        var info = new FileInfo(path);
        // The cheap length check runs first, then the full-file hash, then the version read.
        if (info.Length != release.Size || !Hash(path).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase) ||
            FileVersion(path) != ParseVersion(release.Version))
            throw new InvalidDataException("새 런처의 크기·SHA256·버전 검증에 실패했습니다.");
    }
    public static string CanonicalTarget(string runningPath)
    {
        // The result is always MibeRen.exe in the running file's folder, whatever the running file
        // is named. Both paths are checked for reparse points.
        var running = Path.GetFullPath(runningPath);
        RequireRegularPath(running);
        var directory = Path.GetDirectoryName(running) ?? throw new IOException("런처 폴더를 확인할 수 없습니다.");
        var target = Path.Combine(directory, "MibeRen.exe");
        RequireRegularPath(target);
        return target;
    }
    public static void RequireRegularPath(string path)
    {
        var full = Path.GetFullPath(path);
        // The loop walks from the full path up to the drive root, where GetDirectoryName returns
        // null. Components that do not exist yet are skipped, so paths about to be created still
        // pass.
        for (var item = full; !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
            if ((File.Exists(item) || Directory.Exists(item)) &&
                (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("연결된 폴더나 파일에서는 런처 자동 교체를 할 수 없습니다.");
    }
    public static (LauncherUpdateJob Job, LauncherRelease Release, string Directory) ReadJob(
        string path, bool allowLegacyMigration = false)
    {
        path = Path.GetFullPath(path);
        RequireRegularPath(path);
        // The name must be exactly "job.json" (ordinal, case-sensitive), and the file must be at
        // most 40,000 bytes.
        if (Path.GetFileName(path) != "job.json" || new FileInfo(path).Length > 40_000)
            throw new InvalidDataException("업데이트 작업 파일이 올바르지 않습니다.");
        var job = JsonSerializer.Deserialize<LauncherUpdateJob>(File.ReadAllText(path), Json)
            ?? throw new InvalidDataException("업데이트 작업 정보가 없습니다.");
        var target = Path.GetFullPath(job.Target);
        var root = Path.GetDirectoryName(path)!;
        var expectedRoot = Path.Combine(Path.GetDirectoryName(target)!, RootName);
        var parentPath = string.IsNullOrWhiteSpace(job.ParentPath)
            ? target
            : Path.GetFullPath(job.ParentPath);
        // Target must already be a full path. The job must sit at <target
        // folder>/.miberen-update/<32-hex GUID>/job.json, and the parent path must be in the
        // target's folder.
        if (target != job.Target || !Path.GetFileName(target).Equals("MibeRen.exe", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetDirectoryName(root), expectedRoot, StringComparison.OrdinalIgnoreCase) ||
            !Guid.TryParseExact(Path.GetFileName(root), "N", out _) ||
            !string.Equals(Path.GetDirectoryName(parentPath), Path.GetDirectoryName(target), StringComparison.OrdinalIgnoreCase) ||
            job.OldSha256.Length != 64 || !job.OldSha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("런처 교체 대상 경로가 올바르지 않습니다.");
        // Reparse checks run only after the layout checks pass.
        RequireRegularPath(target);
        RequireRegularPath(parentPath);
        if (job.GameRoot is null && !allowLegacyMigration)
            throw new IOException("게임 폴더가 없는 설치형 업데이트 작업을 차단했습니다.");
        // An in-place job skips game-root validation. Otherwise, legacy migration validates
        // against the installer's default root.
        if (job.GameRoot is { } jobGameRoot &&
            !InstalledPaths.IsInPlaceJob(jobGameRoot, target))
        {
            if (allowLegacyMigration)
                InstalledPaths.ValidateGameRootFor(jobGameRoot, LauncherInstaller.DefaultRoot);
            else
                InstalledPaths.ValidateGameRoot(jobGameRoot);
        }
        // The old version is passed as current, and the next check rejects anything not newer. So
        // every accepted job has also passed the expiry window.
        var release = Verify(job.Release, ParseVersion(job.OldVersion), DateTimeOffset.UtcNow);
        if (ParseVersion(release.Version) <= ParseVersion(job.OldVersion))
            throw new InvalidDataException("같거나 낮은 버전으로의 런처 교체를 차단했습니다.");
        // Directory is the GUID folder that contains job.json.
        return (job, release, root);
    }

    /// <summary>
    /// 원본 파일을 실행하지 않고 새로 만든 파일에 복사한 뒤 디스크 기록을 확정한다.
    /// </summary>
    public static void CopyContentNew(string source, string destination)
    {
        RequireRegularPath(destination);
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024);
        // CreateNew throws if the destination exists, so existing files are never overwritten.
        using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024);
        input.CopyTo(output, 1024 * 1024);
        // Flush(true) pushes operating-system buffers to disk before returning.
        output.Flush(true);
    }

    /// <summary>새 파일을 만들어 텍스트를 쓰고 파일 기록을 디스크에 확정한다.</summary>
    public static void WriteNew(string path, string text)
    {
        RequireRegularPath(path);
        using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            // leaveOpen keeps the stream usable after the writer. The writer flush moves text into
            // the stream, and the stream flush then commits it to disk.
            using var writer = new StreamWriter(stream, leaveOpen: true);
            writer.Write(text);
            writer.Flush();
            stream.Flush(true);
        }
    }

    public static void RequireNoGame(string? clientRoot = null)
    {
        // The check defaults to the application's base directory. Any non-null block reason
        // becomes the exception message.
        if (GameProcessGuard.GetBlockReason(clientRoot ?? AppContext.BaseDirectory) is { } reason)
            throw new InvalidOperationException(reason);
    }
}
