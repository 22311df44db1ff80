namespace MibeRen.Services;

/// <summary>Finds game folders on this PC's drives and suggests where a new install goes.</summary>
internal static class ClientLocator
{
    internal sealed record Found(string Root, string DriveLabel, bool Removable);

    /// <summary>The fixed drive with the most free space that takes a DorvoTix folder.</summary>
    internal static string SuggestNewRoot()
    {
        foreach (var drive in ReadyDrives().Where(d => d.DriveType == DriveType.Fixed).OrderByDescending(d => d.AvailableFreeSpace))
        {
            try
            {
                var root = Path.Combine(drive.RootDirectory.FullName, "DorvoTix");
                InstalledPaths.ValidateGameRoot(root);
                return root;
            }
            catch (Exception) { }
        }
        return FullClientInstaller.DefaultDirectory;
    }

    /// <summary>
    /// Looks at each ready fixed and removable drive's root, its folders and their folders. Finished
    /// installs come first, then those on fixed drives.
    /// </summary>
    internal static IReadOnlyList<Found> FindAll(CancellationToken token = default)
    {
        var found = new List<Found>();
        foreach (var drive in ReadyDrives())
        {
            var root = drive.RootDirectory.FullName;
            if (InstalledPaths.IsClientDriveRoot(Path.TrimEndingDirectorySeparator(root)))
                found.Add(new Found(Path.TrimEndingDirectorySeparator(root), DriveLabel(drive), drive.DriveType == DriveType.Removable));
            foreach (var child in Folders(root))
                foreach (var folder in Folders(child).Prepend(child))
                {
                    token.ThrowIfCancellationRequested();
                    if (InstalledPaths.IsClientFolder(folder))
                        found.Add(new Found(folder, DriveLabel(drive), drive.DriveType == DriveType.Removable));
                }
        }
        return found.OrderByDescending(f => FullClientInstaller.IsInstalled(f.Root)).ThenBy(f => f.Removable).ToList();
    }

    internal static bool IsRemovable(string path)
    {
        try { return LabelFor(path).Removable; }
        catch (Exception) { return false; }
    }

    internal static (string Label, bool Removable) LabelFor(string path)
    {
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!);
        return (DriveLabel(drive), drive.DriveType == DriveType.Removable);
    }

    /// <summary>For example "D: 로컬 디스크 · Games" or "E: USB 드라이브".</summary>
    internal static string DriveLabel(DriveInfo drive)
    {
        var name = Path.TrimEndingDirectorySeparator(drive.Name);
        var kind = drive.DriveType == DriveType.Removable ? "USB 드라이브" : "로컬 디스크";
        string label;
        try { label = drive.IsReady ? drive.VolumeLabel : ""; }
        catch (Exception) { label = ""; }
        return string.IsNullOrWhiteSpace(label) ? $"{name} {kind}" : $"{name} {kind} · {label}";
    }

    private static IEnumerable<DriveInfo> ReadyDrives()
        => DriveInfo.GetDrives().Where(d => d.DriveType is DriveType.Fixed or DriveType.Removable && d.IsReady);

    private static string[] Folders(string path)
    {
        try { return Directory.GetDirectories(path); }
        catch (Exception) { return []; }
    }
}
