using MibeRen.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MibeRen.Tests;

/// <summary>A temporary folder that also serves as the launcher's isolated state folder.</summary>
public sealed class TestFolder : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("miberen-").FullName;

    /// <summary>
    /// Sets a static path shared by all tests, so each instance must be disposed to clear it.
    /// </summary>
    public TestFolder() => InstalledPaths.IsolatedStateRoot = Path.Combine(Root, "state");

    public string Sub(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

    public void Dispose()
    {
        InstalledPaths.IsolatedStateRoot = null;
        // A file still in use must not fail the test during cleanup.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
