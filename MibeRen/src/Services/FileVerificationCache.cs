/*
 * Stores each file's size, last-write ticks and SHA-256 in a JSON state file under the root, so
 * that unchanged files are not hashed again. The constructor loads this state and starts empty if
 * loading fails. MatchesAsync and RememberVerifiedMove add entries in memory, keyed by
 * root-relative paths with forward slashes and matched without regard to case. Nothing is written
 * to disk until Save is called.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using MibeRen.Models;

namespace MibeRen.Services;

/// <summary>
/// Remembers successful hash checks for files that were not changed on disk.
/// </summary>
public sealed class FileVerificationCache
{
    private readonly string _root;
    private readonly string _path;
    private readonly PatchVerificationCache _state;

    public FileVerificationCache(string root)
    {
        // Resolving the root to a full path keeps the keys from GetRelativePath consistent,
        // whatever form the caller passed.
        _root = Path.GetFullPath(root);
        _path = Path.Combine(_root, ".moon-patch-state.json");
        try
        {
            var json = File.ReadAllText(_path);
            _state = JsonSerializer.Deserialize<PatchVerificationCache>(
                         json,
                         new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                     ?? new PatchVerificationCache();
            // The dictionary is rebuilt with a case-insensitive comparer. A state file holding two
            // keys that differ only in case throws here and resets the cache through the catch.
            _state.Files = new Dictionary<string, PatchVerificationCacheEntry>(
                _state.Files,
                StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            // A missing, unreadable or malformed state file just means an empty cache, so every
            // file gets hashed again.
            _state = new PatchVerificationCache();
        }
    }

    public async Task<bool> MatchesAsync(
        string path,
        long size,
        string sha,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        if (!File.Exists(path))
        {
            return false;
        }

        // The regular-path check runs only after the existence test, so a missing file returns
        // false instead of reaching it.
        LauncherUpdateProtocol.RequireRegularPath(path);
        var info = new FileInfo(path);
        // The ticks are captured before hashing so the check after the hash can detect a write
        // made while the hash was running.
        var ticks = info.LastWriteTimeUtc.Ticks;
        if (info.Length != size)
        {
            return false;
        }

        // For example, root C:\Game and path C:\Game\data\a.pak give the key "data/a.pak".
        var relative = Path.GetRelativePath(_root, path).Replace('\\', '/');
        // A cache hit needs size, modification time and expected hash to all match; the hash is
        // compared without regard to case.
        if (_state.Files.TryGetValue(relative, out var entry) &&
            entry.Size == size &&
            entry.LastWriteTimeUtcTicks == ticks &&
            string.Equals(entry.Sha256, sha, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            128 * 1024,
            useAsync: true);
        // The file is read in full only on a cache miss.
        var hash = await SHA256.HashDataAsync(stream, cancellation);
        if (!Convert.ToHexString(hash).Equals(sha, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A mutable launcher/config file can change while the hash is running.
        // Cache only the exact size and mtime that were actually hashed.
        info = new FileInfo(path);
        if (info.Length != size || info.LastWriteTimeUtc.Ticks != ticks)
        {
            return false;
        }

        _state.Files[relative] = new PatchVerificationCacheEntry
        {
            Size = size,
            LastWriteTimeUtcTicks = ticks,
            Sha256 = sha
        };
        return true;
    }

    /// <summary>
    /// IO and access errors are swallowed, so a failed save only costs rehashing on the next run;
    /// other exceptions propagate.
    /// </summary>
    public void Save()
    {
        try
        {
            ResumableDownload.WriteJson(_path, _state);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Updates the cache for a file that was hashed before commit and then
    /// successfully moved into the final live path without changing metadata.
    /// </summary>
    public void RememberVerifiedMove(
        string path,
        long size,
        string sha,
        long verifiedTicks)
    {
        LauncherUpdateProtocol.RequireRegularPath(path);
        var info = new FileInfo(path);
        // Unlike MatchesAsync, a mismatch throws here, and the file is not rehashed: the cache
        // trusts the hash taken at verifiedTicks.
        if (info.Length != size || info.LastWriteTimeUtc.Ticks != verifiedTicks)
        {
            throw new IOException("검증한 파일이 변경되었습니다.");
        }

        var relative = Path.GetRelativePath(_root, path).Replace('\\', '/');
        _state.Files[relative] = new PatchVerificationCacheEntry
        {
            Size = size,
            LastWriteTimeUtcTicks = verifiedTicks,
            Sha256 = sha
        };
    }
}
