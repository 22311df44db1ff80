using MibeRen.Models;
using MibeRen.Services;

namespace MibeRen.Tests;

public sealed class PathRuleTests : IDisposable
{
    private readonly TestFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void DestinationKeepsNestedPathsInsideRoot()
    {
        var root = _folder.Sub("game");

        // Forward slashes map to the platform separator, and dot-prefixed folder names are
        // allowed.
        Assert.Equal(Path.Combine(root, ".moon-patch", "stage", "bin64", "a.dll"),
            FullClientInstaller.Destination(root, ".moon-patch/stage/bin64/a.dll"));
    }

    [Theory]
    [InlineData("../outside.txt")]
    [InlineData("Data/../../outside.txt")]
    [InlineData("/etc/passwd")]
    [InlineData("C:/Windows/win.ini")]
    [InlineData("Data//a.pak")]
    [InlineData("")]
    public void DestinationRefusesPathsThatLeaveRoot(string relative)
    {
        Assert.Throws<IOException>(() => FullClientInstaller.Destination(_folder.Sub("game"), relative));
    }

    [Fact]
    public void InstalledOnlyOnceTheInstallStateIsComplete()
    {
        var root = _folder.Sub("game");
        // An empty root is not installed. Without a state file, bin64 and Data are enough.
        Assert.False(FullClientInstaller.IsInstalled(root));
        Directory.CreateDirectory(Path.Combine(root, "bin64"));
        Directory.CreateDirectory(Path.Combine(root, "Data"));
        Assert.True(FullClientInstaller.IsInstalled(root));

        var state = FullClientInstaller.StatePath(root);
        Directory.CreateDirectory(Path.GetDirectoryName(state)!);
        ResumableDownload.WriteJson(state, new ClientInstallState { Extracted = true });
        // A state file that is not Completed overrides the folders.
        Assert.False(FullClientInstaller.IsInstalled(root));

        ResumableDownload.WriteJson(state, new ClientInstallState { Extracted = true, Completed = true });
        Assert.True(FullClientInstaller.IsInstalled(root));
    }
}
