using System.Diagnostics;

namespace MibeRen.Services;

/// <summary>
/// Tells a process's exit by its signalled handle, so an exit code of 259 (STILL_ACTIVE) is never
/// taken as proof either way.
/// </summary>
internal static class ProcessExitSignal
{
    internal static bool IsSet(Process process)
    {
        try { return process.WaitForExit(0); }
        catch (InvalidOperationException) { return false; }
    }

    internal static Task WaitAsync(Process process, TimeSpan timeout) => process.WaitForExitAsync().WaitAsync(timeout);
}
