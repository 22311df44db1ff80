/*
 * Reports progress of allowed downloads to a status service in batches. Track returns an
 * Observation that callers update with Progress and then end with Complete or Dispose; the first
 * Progress call on an allowed download adds it to a shared dictionary while fewer than 128 are
 * held. A timer calls FlushAsync, which posts up to 128 snapshots, each labelled active, waiting,
 * complete or stopped, under a per-process session id and an increasing sequence number. Finished
 * entries are removed after a successful post, or after 90 seconds without change.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;

namespace MibeRen.Services;

internal static class DownloadTelemetry
{
    private static readonly string Session = Guid.NewGuid().ToString("N");
    private static readonly ConcurrentDictionary<string, Observation> Entries = new();
    private static readonly HttpClient Http = LauncherHttp.Create(TimeSpan.FromSeconds(3));
    /// <summary>
    /// Set to 1 while a flush runs, so an overlapping timer callback returns instead of posting
    /// twice.
    /// </summary>
    private static int Busy;
    private static long Sequence;
    /// <summary>
    /// The first pulse comes after 1 second and then every 5; the task is discarded because
    /// FlushAsync catches its own errors.
    /// </summary>
    private static readonly Timer Pump = new(_ => _ = FlushAsync(), null, 1000, 5000);

    internal static Observation Track(Uri source, long size) => new(source, size);

    private static async Task FlushAsync()
    {
        if (Entries.IsEmpty || Interlocked.Exchange(ref Busy, 1) != 0) return;
        try
        {
            var now = Environment.TickCount64;
            foreach (var entry in Entries.Values)
                if (entry.State != 0 && now - Interlocked.Read(ref entry.Changed) > 90_000)
                    Entries.TryRemove(entry.Id, out _);
            var snapshots = Entries.Values.Take(128).Select(entry => new
            {
                id = entry.Id,
                path = entry.Path,
                kind = entry.Kind,
                total = entry.Total,
                bytes = Interlocked.Read(ref entry.Bytes),
                state = Volatile.Read(ref entry.State) == 1 ? "complete"
                    : Volatile.Read(ref entry.State) == 2 ? "stopped"
                    : now - Interlocked.Read(ref entry.Changed) > 15_000 ? "waiting" : "active"
            }).ToArray();
            if (snapshots.Length == 0) return;
            using var response = await Http.PostAsJsonAsync(
                "https://status.launcher.example/download-status/pulse.ashx",
                new
                {
                    version = 1,
                    session = Session,
                    sequence = Interlocked.Increment(ref Sequence),
                    client = typeof(DownloadTelemetry).Assembly.GetName().Version!.ToString(),
                    observations = snapshots
                })
                .ConfigureAwait(false);
            // Only finished entries from this snapshot are removed; unfinished ones stay to be
            // reported again.
            if (response.IsSuccessStatusCode)
                foreach (var entry in snapshots)
                    if (entry.state is "complete" or "stopped")
                        Entries.TryRemove(entry.id, out _);
        }
        catch { }
        finally { Volatile.Write(ref Busy, 0); }
    }

    internal sealed class Observation : IDisposable
    {
        internal readonly string Id = Guid.NewGuid().ToString("N");
        internal readonly string Path;
        internal readonly string Kind;
        internal readonly long Total;
        internal long Bytes;
        internal long Changed = Environment.TickCount64;
        internal int State;
        private readonly bool Allowed;
        private bool Activated;

        internal Observation(Uri source, long size)
        {
            Path = source.AbsolutePath;
            Total = size;
            var name = System.IO.Path.GetFileName(Path);
            // /fullclient/ paths in any case are full, the two named executables are launcher, and
            // anything else is patch.
            Kind = Path.StartsWith("/fullclient/", StringComparison.OrdinalIgnoreCase) ? "full"
                : name.Equals("MibeRen.exe", StringComparison.OrdinalIgnoreCase)
                  || name.Equals("DorvoTixSetup.exe", StringComparison.OrdinalIgnoreCase) ? "launcher" : "patch";
            // Only positive-size downloads with paths up to 300 characters under /fullclient/ or
            // /updates/ on two fixed hosts are reported; these prefix checks are case-sensitive,
            // unlike the one for Kind.
            Allowed = size > 0 && Path.Length <= 300 && (Path.StartsWith("/fullclient/") || Path.StartsWith("/updates/"))
                && source.Host is "cdn.launcher.example" or "203.0.113.10";
        }

        internal void Progress(long bytes)
        {
            // Ignored for disallowed or finished observations; bytes are clamped to 0..Total, so
            // 1,200 reported against a Total of 1,000 stores 1,000. Registration is tried again on
            // later calls while the dictionary is full.
            if (!Allowed || Volatile.Read(ref State) != 0) return;
            Interlocked.Exchange(ref Bytes, Math.Clamp(bytes, 0, Total));
            Interlocked.Exchange(ref Changed, Environment.TickCount64);
            if (!Activated && Entries.Count < 128) Activated = Entries.TryAdd(Id, this);
        }

        internal void Complete()
        {
            // Only a registered observation is finished, with Bytes forced to Total.
            if (Activated)
            {
                Interlocked.Exchange(ref Bytes, Total);
                End(1);
            }
        }

        private void End(int state)
        {
            Interlocked.Exchange(ref Changed, Environment.TickCount64);
            Interlocked.Exchange(ref State, state);
        }

        public void Dispose()
        {
            // Marks the observation stopped only if it is still unfinished, so Dispose after
            // Complete keeps the complete state.
            if (Activated && Volatile.Read(ref State) == 0) End(2);
        }
    }
}
