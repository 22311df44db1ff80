namespace MibeRen.Services;

/// <summary>
/// Runs one file operation of a patch, retrying briefly while another process holds the file.
/// </summary>
internal static class PatchFileIo
{
    private const int Attempts = 5;

    internal static T Run<T>(Func<T> action, string[]? reads = null, string[]? writes = null, Action? beforeRetry = null)
    {
        foreach (var path in (reads ?? []).Concat(writes ?? [])) LauncherUpdateProtocol.RequireRegularPath(path);
        for (var attempt = 1; ; attempt++)
        {
            try { return action(); }
            // ERROR_SHARING_VIOLATION and ERROR_LOCK_VIOLATION pass; a security block never does.
            catch (IOException error) when (attempt < Attempts
                                            && LauncherFailureReport.WindowsCode(error) is 32 or 33
                                            && !SecurityFileBlock.IsBlocked(error))
            {
                Thread.Sleep(200 * attempt);
                beforeRetry?.Invoke();
            }
        }
    }

    internal static void Run(Action action, string[]? reads = null, string[]? writes = null, Action? beforeRetry = null)
        => Run<object?>(() => { action(); return null; }, reads, writes, beforeRetry);
}
