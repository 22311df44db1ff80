using MibeRen.Models;

namespace MibeRen.Services;

/// <summary>
/// Removes the game files the launcher's install recorded. A file whose hash no longer matches the
/// record, and every protected path, stays.
/// </summary>
internal static class ManagedGameRemoval
{
    internal sealed record Result(int Removed, int Preserved);

    internal static Result Remove(string root)
    {
        root = InstalledPaths.Root(root);
        LauncherUpdateProtocol.RequireNoGame(root);
        using var lease = InstalledPaths.Lease(root);
        var state = FullClientInstaller.ReadState(root) ?? throw new IOException("런처가 설치한 게임 기록이 없습니다.");
        int removed = 0, preserved = 0;
        foreach (var (relative, entry) in state.Files.ToList())
        {
            var path = FullClientInstaller.Destination(root, relative);
            if (!File.Exists(path)) { state.Files.Remove(relative); continue; }
            if (PatchTransaction.IsProtected(relative)
                || !LauncherUpdateProtocol.Hash(path).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                preserved++;
                continue;
            }
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
            state.Files.Remove(relative);
            removed++;
            // Folders the removal leaves empty go too, up to the game folder.
            for (var folder = Path.GetDirectoryName(path)!; folder.Length > root.Length && !Directory.EnumerateFileSystemEntries(folder).Any();
                 folder = Path.GetDirectoryName(folder)!)
                Directory.Delete(folder);
        }
        // The folder is left as an install not yet extracted, so a later install downloads and
        // extracts again; the record of the preserved files stays.
        state.Extracted = state.Completed = false;
        ResumableDownload.WriteJson(FullClientInstaller.StatePath(root), state);
        return new Result(removed, preserved);
    }
}
