using System.Diagnostics;

namespace MibeRen.Services;

/// <summary>
/// The record of one game start. Evidence that the game folder cannot take goes to FallbackRoot,
/// the launcher's own error folder.
/// A failure is kept as MoonStartupFailure_&lt;time&gt;_&lt;Id&gt;.zip holding startup-attempt.json and
/// the tail of the launch log, the form DiagnosticArchives.Stage accepts. No member throws.
/// </summary>
internal sealed class StartupAttempt
{
    private const string Prefix = "MoonStartupFailure_";
    private readonly string _clientRoot;
    private readonly DateTimeOffset _started = DateTimeOffset.UtcNow;
    private readonly List<object> _stages = [];
    private string? _recovery;
    private bool _completed;
    internal static string FallbackRoot => Path.Combine(InstalledPaths.StateRoot, "error");
    internal string Id { get; } = Guid.NewGuid().ToString("N");
    internal string? SaveError { get; private set; }
    internal string? LatestZip { get; private set; }

    internal StartupAttempt(string clientRoot) => _clientRoot = clientRoot;

    /// <summary>
    /// The newest startup record in the game's error folder or the fallback folder, or null.
    /// </summary>
    internal static string? LatestEvidence(string root)
    {
        try
        {
            return new[] { Path.Combine(root, "error"), FallbackRoot }
                .Where(Directory.Exists)
                .SelectMany(folder => new DirectoryInfo(folder).EnumerateFiles(Prefix + "*.zip"))
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .FirstOrDefault()?.FullName;
        }
        catch (Exception) { return null; }
    }

    internal void Stage(string name, Process? process = null, string? detail = null)
    {
        lock (_stages) _stages.Add(new { at = DateTimeOffset.UtcNow, stage = name, process = Describe(process), detail });
    }

    internal void MarkRecovery(string text) => _recovery = text;

    internal void Complete()
    {
        _completed = true;
        Stage("completed");
    }

    /// <summary>
    /// Writes the record and returns the zip's path, or null with SaveError set.
    /// </summary>
    internal string? Fail(string message, Process? process, Exception? error = null)
    {
        Stage("failed", process, message);
        object[] stages;
        lock (_stages) stages = [.. _stages];
        var record = new
        {
            at = _started, clientRoot = Path.GetFullPath(_clientRoot), reason = "launch_failed", attemptId = Id,
            message, error = error?.ToString(), recovery = _recovery, completed = _completed,
            process = Describe(process), stages
        };
        var errors = new List<string>();
        foreach (string folder in new[] { Path.Combine(_clientRoot, "error"), FallbackRoot })
        {
            string staging = Path.Combine(folder, "startup_" + Id);
            try
            {
                Directory.CreateDirectory(staging);
                DiagnosticFiles.AtomicJson(staging, "startup-attempt.json", record);
                CopyLogTail(Path.Combine(_clientRoot, "error", "MoonClientLauncher.log"),
                    DiagnosticFiles.Child(staging, "MoonClientLauncher.log"));
                string zip = DiagnosticFiles.Child(folder, $"{Prefix}{DateTime.Now:yyyyMMdd_HHmmss}_{Id}.zip");
                DiagnosticFiles.CreateReferenceZip(staging, zip);
                SaveError = null;
                return LatestZip = zip;
            }
            catch (Exception ex) { errors.Add(ex.Message); }
            finally
            {
                try { Directory.Delete(staging, true); } catch { }
            }
        }
        SaveError = string.Join(" / ", errors);
        return null;
    }

    private static object? Describe(Process? process)
    {
        if (process is null) return null;
        try
        {
            bool exited = ProcessExitSignal.IsSet(process);
            return new { pid = process.Id, exited, exitCode = exited ? process.ExitCode : (int?)null };
        }
        catch (Exception ex) { return new { state = "unavailable", error = ex.GetType().Name }; }
    }

    /// <summary>
    /// The last 256 KiB of the launch log, if there is one.
    /// </summary>
    private static void CopyLogTail(string source, string destination)
    {
        if (!File.Exists(source)) return;
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        input.Seek(Math.Max(0, input.Length - 262_144), SeekOrigin.Begin);
        using var output = File.Create(destination);
        input.CopyTo(output);
    }
}
