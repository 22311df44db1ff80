using System.Collections.Concurrent;
using System.Diagnostics;

namespace MibeRen.Services;

/// <summary>
/// Carries the game's lifecycle events (quit_probe_ready, native_quit, native_error_quit) from the
/// crash guard helper, embedded as MibeRen.Diagnostics.MoonCrashGuard.exe, which prints "ready" and
/// then one event per line. Events are queued as they arrive and reach the callback only inside
/// Drain, on the monitor's loop. Without the helper the guard is unavailable and Ready fails.
/// </summary>
internal sealed class OwnedCrashGuard : IAsyncDisposable
{
    private readonly ConcurrentQueue<string> _events = new();
    private readonly Action<string> _onLifecycle;
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Process? _helper;
    private readonly string? _work;
    private readonly Task _reader = Task.CompletedTask;
    internal Task Ready => _ready.Task;

    internal OwnedCrashGuard(Process game, Action<string> onLifecycle, bool quitProbe)
    {
        _onLifecycle = onLifecycle;
        try
        {
            using var resource = typeof(OwnedCrashGuard).Assembly.GetManifestResourceStream(
                "MibeRen.Diagnostics.MoonCrashGuard.exe") ?? throw new IOException("Crash guard resource missing");
            _work = Directory.CreateTempSubdirectory("MibeRenGuard_").FullName;
            string helper = DiagnosticFiles.Child(_work, "MoonCrashGuard.exe");
            using (var file = new FileStream(helper, FileMode.CreateNew, FileAccess.Write)) resource.CopyTo(file);
            var start = new ProcessStartInfo(helper) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            // The start time travels with the pid, as for the other helpers, so a reused id is told apart.
            start.ArgumentList.Add(game.Id.ToString());
            start.ArgumentList.Add(game.StartTime.ToUniversalTime().ToFileTimeUtc().ToString());
            if (quitProbe) start.ArgumentList.Add("--quit-probe");
            _helper = Process.Start(start) ?? throw new IOException("Crash guard helper could not start");
            _reader = Task.Run(ReadEventsAsync);
        }
        catch (Exception error)
        {
            _ready.TrySetException(new IOException("충돌 감시를 시작하지 못했습니다: " + error.Message, error));
        }
    }

    internal void Post(string kind) => _events.Enqueue(kind);

    internal void Drain()
    {
        while (_events.TryDequeue(out var kind)) _onLifecycle(kind);
    }

    private async Task ReadEventsAsync()
    {
        while (await _helper!.StandardOutput.ReadLineAsync() is { } line)
        {
            if (line == "ready") _ready.TrySetResult();
            else if (line is "quit_probe_ready" or "native_quit" or "native_error_quit") Post(line);
        }
        _ready.TrySetException(new IOException("충돌 감시 도우미가 준비 전에 종료되었습니다."));
    }

    public async ValueTask DisposeAsync()
    {
        try { if (_helper is { HasExited: false }) _helper.Kill(); }
        catch (InvalidOperationException) { }
        try { await _reader.WaitAsync(TimeSpan.FromSeconds(5)); }
        catch (Exception) { }
        _helper?.Dispose();
        if (_work is not null)
            try { Directory.Delete(_work, true); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
