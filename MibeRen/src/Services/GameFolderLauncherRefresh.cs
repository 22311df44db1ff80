/*
 * Replaces an older MibeRen.exe in a game's client folder with a copy of the running launcher.
 * TryRefresh checks that both files carry MibeRen version info and then copies itself to a
 * uniquely named temp file in that folder. It verifies the copy's hash, confirms the target is not
 * locked, and moves the copy over the target, rehashing it afterwards. Any exception becomes
 * Failed, and the finally block removes a leftover temp file.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace MibeRen.Services;

internal static class GameFolderLauncherRefresh
{
    internal enum Outcome { None, Replaced, SameOrNewer, NotMibeRen, InUse, Failed }

    internal static bool IsMibeRen(string path)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            return string.Equals(info.ProductName, "MibeRen", StringComparison.Ordinal) &&
                   string.Equals(info.OriginalFilename, "MibeRen.dll", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    internal static Outcome TryRefresh(string gameRoot, string selfPath)
    {
        string? temp = null;
        try
        {
            gameRoot = InstalledPaths.Root(gameRoot);
            if (!InstalledPaths.IsClientFolder(gameRoot)) return Outcome.None;
            var target = FullClientInstaller.Destination(gameRoot, "MibeRen.exe");
            selfPath = Path.GetFullPath(selfPath);
            if (!File.Exists(target) || InstalledPaths.Same(target, selfPath)) return Outcome.None;
            LauncherUpdateProtocol.RequireRegularPath(target);
            if (!IsMibeRen(target) || !IsMibeRen(selfPath)) return Outcome.NotMibeRen;
            // Only upgrades go ahead: a target at 1.4 against a running copy of 1.3 or 1.4 stops
            // here.
            if (LauncherUpdateProtocol.FileVersion(target) >= LauncherUpdateProtocol.FileVersion(selfPath)) return Outcome.SameOrNewer;
            // Clears temp files left by earlier attempts, ignoring any that cannot be deleted so
            // they do not block this run.
            foreach (var stale in Directory.EnumerateFiles(gameRoot, ".MibeRen.refresh-*.tmp"))
                try { LauncherUpdateProtocol.RequireRegularPath(stale); File.Delete(stale); }
                catch { }
            var expected = LauncherUpdateProtocol.Hash(selfPath);
            temp = Path.Combine(gameRoot, ".MibeRen.refresh-" + Guid.NewGuid().ToString("N") + ".tmp");
            LauncherUpdateProtocol.RequireRegularPath(temp);
            LauncherUpdateProtocol.CopyContentNew(selfPath, temp);
            if (LauncherUpdateProtocol.Hash(temp) != expected) return Outcome.Failed;
            var originalHash = "";
            // An exclusive read-write open fails while another process has the file open, and that
            // is reported as InUse rather than Failed.
            try { using var check = new FileStream(target, FileMode.Open, FileAccess.ReadWrite, FileShare.None); originalHash = Convert.ToHexString(SHA256.HashData(check)); }
            catch (IOException) { return Outcome.InUse; }
            catch (UnauthorizedAccessException) { return Outcome.InUse; }
            if (LauncherUpdateProtocol.Hash(target) != originalHash) return Outcome.InUse;
            File.Move(temp, target, true);
            // Cleared so the finally block does not delete the file now sitting at target; if Move
            // throws, the temp copy is still removed.
            temp = null;
            return LauncherUpdateProtocol.Hash(target) == expected ? Outcome.Replaced : Outcome.Failed;
        }
        catch (Exception ex)
        {
            Trace.WriteLine("GAME_FOLDER_LAUNCHER_REFRESH " + ex.Message);
            return Outcome.Failed;
        }
        finally
        {
            if (temp != null)
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch { }
        }
    }
}
