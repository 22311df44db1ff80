using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MibeRen.Services;

internal sealed class ClientFaultRecorder(Process game, string session, string architecture)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly Process _game = game;
    private readonly string _session = session, _architecture = architecture;
    private readonly string _journal = Path.Combine(session, "exception-journal.bin");
    private DateTime _nextModules;
    private bool _attempted;
    public bool Ready { get; private set; }
    public string State { get; private set; } = "not_started";
    private readonly object _sync = new();
    private readonly Dictionary<ulong, ModuleEvidence> _modules = [];

    public async Task StartAsync()
    {
        // Installation is tried only once per instance, even if that try failed.
        if (_attempted) return;
        _attempted = true;
        try
        {
            string recorder = Extract($"MoonFaultRecorder{_architecture}.dll"), host = Extract($"MoonFaultHost{_architecture}.exe");
            // Read-only handles with FileShare.Read stop other writers from opening the extracted
            // files while the helper runs.
            using var pinRecorder = new FileStream(recorder, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var pinHost = new FileStream(host, FileMode.Open, FileAccess.Read, FileShare.Read);
            var info = new ProcessStartInfo(host) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true };
            // The start time in FILETIME ticks travels with the process id, because an id alone
            // can be reused by another process.
            string[] args = [_game.Id.ToString(), _game.StartTime.ToUniversalTime().ToFileTimeUtc().ToString()];
            foreach (string arg in args) info.ArgumentList.Add(arg);
            using var helper = Process.Start(info) ?? throw new IOException("Exception recorder helper could not start");
            // Both pipes are drained before waiting, so a helper that fills its output buffer
            // cannot block its own exit.
            var output = helper.StandardOutput.ReadToEndAsync(); var error = helper.StandardError.ReadToEndAsync();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            try { await helper.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) { if (!helper.HasExited) helper.Kill(); throw new TimeoutException("Exception recorder install timed out; game was preserved"); }
            if (helper.ExitCode != 0) throw new IOException($"Exception recorder install={helper.ExitCode}: {await output} {await error}");
            // The word at offset 28 must be 1 to confirm installation. Version 2 or later also
            // means memory samples are present.
            byte[] latest = ReadJournal(); Ready = BitConverter.ToUInt32(latest, 28) == 1; State = Ready ? BitConverter.ToUInt32(latest, 8) >= 2 ? "ready_fault_context_and_bounded_memory" : "ready_first_chance_journal" : "initialization_not_confirmed";
        }
        catch (Exception exception) { State = $"unavailable: {exception.Message}"; }
        try { File.WriteAllText(Path.Combine(_session, "exception-recorder-status.json"), JsonSerializer.Serialize(new
        {
            CapturedAt = DateTimeOffset.Now,
            Ready,
            State,
            GroundTruth = false,
            Suppressed = false,
            Trust = "Same live launcher parent, known game image SHA-256, pinned recorder SHA-256; no arbitrary DLL/output path arguments.",
            Binding = "Selected native exceptions after installation, with bounded register-referenced memory. First chance only; fail-fast, external termination and pre-install failures may bypass this recorder. Targeted x64 leaf/particle lifecycle, writes and decoded packet metadata are reported separately in object-packet-evidence.json with their own installation and loss status. No universal first-writer guarantee."
        }, Json)); } catch (Exception exception) { State += $"; status_save_failed: {exception.Message}"; }
        RefreshModules(true);
    }

    public void RefreshModules(bool force = false)
    {
        // Sampling is throttled to once every 15 seconds unless forced.
        if (!force && DateTime.UtcNow < _nextModules) return;
        _nextModules = DateTime.UtcNow.AddSeconds(15);
        try
        {
            _game.Refresh(); if (_game.HasExited) return;
            var now = DateTimeOffset.Now;
            var sampled = _game.Modules.Cast<ProcessModule>().Select(m => new ModuleEvidence((ulong)m.BaseAddress.ToInt64(), m.ModuleMemorySize, m.FileName, now)).ToArray();
            lock (_sync)
            {
                // Entries are keyed by base address, so a module loaded at the same base replaces
                // the old entry, and unloaded modules stay listed.
                foreach (var module in sampled) _modules[module.Base] = module;
                File.WriteAllText(Path.Combine(_session, "exception-modules.json"), JsonSerializer.Serialize(_modules.Values, Json));
            }
        }
        catch (Exception exception) { try { File.WriteAllText(Path.Combine(_session, "exception-modules-error.txt"), exception.Message); } catch { } }
    }

    private byte[] ReadJournal()
    {
        using var input = new FileStream(_journal, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Each accepted size is 64 header bytes plus 64 records: 64 + 64 × 4368 = 279616 (version
        // 1), 64 + 64 × 24104 = 1542720 (version 2), 64 + 64 × 24368 = 1559616 (version 3).
        if (input.Length != 279616 && input.Length != 1542720 && input.Length != 1559616) throw new InvalidDataException("Exception journal size mismatch");
        var data = new byte[(int)input.Length];
        input.ReadExactly(data);
        // An unknown version gives a size of 0, and the check below rejects it.
        uint v = BitConverter.ToUInt32(data, 8); int rs = v switch { 3 => 24368, 2 => 24104, 1 => 4368, _ => 0 };
        // The header must match this game process, the record size, a 64-byte header and the
        // architecture given to the constructor.
        if (rs == 0 || input.Length != 64 + 64 * rs
            || Encoding.ASCII.GetString(data, 0, 8) != (v switch { 1 => "MOONFX01", 2 => "MOONFX02", _ => "MOONFX03" })
            || BitConverter.ToUInt32(data, 16) != _game.Id || BitConverter.ToUInt32(data, 20) != rs
            || BitConverter.ToUInt32(data, 24) != 64 || BitConverter.ToUInt32(data, 12).ToString() != _architecture)
            throw new InvalidDataException("Exception journal identity/layout mismatch");
        return data;
    }

    private static object[] DecodeMemory(byte[] data, int record, uint version)
    {
        if (version < 2) return [];
        uint count = BitConverter.ToUInt32(data, record + 4368), total = BitConverter.ToUInt32(data, record + 4372);
        // 18432 is 18 samples × 1024 bytes, the largest total the sample area can hold.
        if (count > 18 || total > 18432) throw new InvalidDataException("Memory sample bounds invalid");
        var values = new List<object>(); uint sum = 0;
        string[] names = BitConverter.ToUInt32(data, 12) == 32
            ? ["Eax", "Ecx", "Edx", "Ebx", "Esp", "Ebp", "Esi", "Edi", "Eip"]
            : ["Rax", "Rcx", "Rdx", "Rbx", "Rsp", "Rbp", "Rsi", "Rdi", "R8", "R9", "R10", "R11", "R12", "R13", "R14", "R15", "Rip"];
        for (var n = 0; n < count; n++)
        {
            // Each sample takes 1096 bytes: 72 header bytes plus up to 1024 data bytes. 18 samples
            // from 4376 end at 4376 + 18 × 1096 = 24104, the version 2 record size.
            int o = record + 4376 + n * 1096; uint u(int at) => BitConverter.ToUInt32(data, o + at); ulong q(int at) => BitConverter.ToUInt64(data, o + at);
            uint register = u(0), login = u(4), length = u(8);
            // Register 100 stands for the fault address. Any other index must fall inside the name
            // table for this architecture.
            if (length > 1024 || login is < 1 or > 4 || (register >= names.Length && register != 100)) throw new InvalidDataException("Memory sample fields invalid");
            sum += length;
            values.Add(new { Register = register == 100 ? "faultAddress" : names[(int)register], Address = $"0x{q(32):X}", LoginIndex = login, Length = length, Error = u(12), Q0 = $"0x{u(16):X}", Q1 = $"0x{u(20):X}", Q2 = $"0x{u(24):X}", ClampedBase = $"0x{q(40):X}", ClampedEnd = $"0x{q(48):X}", ClampedLength = q(56), ProtectionBitmask = $"0x{q(64):X}", DataBase64 = Convert.ToBase64String(data, o + 72, (int)length) });
        }
        // The lengths must add up to the total in the header, otherwise the whole record is
        // rejected.
        if (sum != total) throw new InvalidDataException("Memory sample total invalid"); return [.. values];
    }

    public object Export(string folder, int? exitCode)
    {
        // A failed copy is written to a side file instead of stopping the export.
        foreach (var name in new[] { "exception-recorder-status.json", "exception-modules.json", "exception-modules-error.txt" })
        { try { if (File.Exists(Path.Combine(_session, name))) File.Copy(Path.Combine(_session, name), Path.Combine(folder, name), true); } catch (Exception exception) { try { File.WriteAllText(Path.Combine(folder, name + ".copy-error.txt"), exception.ToString()); } catch { } } }
        try
        {
            if (!File.Exists(_journal)) return ExportUnavailable(folder, "journal_missing");
            byte[] bytes = ReadJournal(); uint version = BitConverter.ToUInt32(bytes, 8); int rs = (int)BitConverter.ToUInt32(bytes, 20); var copy = ReadJournal();
            var records = new List<object>(); var done = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // The module map is copied under the lock, so the lookups below do not race
            // RefreshModules.
            SocketHistory.Module[] map; lock (_sync) map = _modules.Values.Select(m => new SocketHistory.Module(m.Base, m.Size, m.Path)).ToArray();
            for (var i = 0; i < 64; i++)
            {
                var o = 64 + i * rs; uint u(int at) => BitConverter.ToUInt32(bytes, o + at); ulong v(int at) => BitConverter.ToUInt64(bytes, o + at);
                string frame(int n) => $"0x{v(88 + n * 8):X}"; SocketHistory.Address trace(int n) => SocketHistory.Locate(v(24112 + n * 8), map);
                // Slots with a zero stamp are empty. A slot is used only if its first word is zero
                // in both reads and its bytes match across both, so slots that change between
                // reads are skipped.
                uint stamp = u(4); if (stamp == 0 || u(0) != 0 || BitConverter.ToUInt32(copy, o) != 0 || !bytes.AsSpan(o, rs).SequenceEqual(copy.AsSpan(o, rs))) continue;
                uint saved = u(20), stack = u(24), stackCount = u(28), frameCount = u(80);
                // These limits keep every slice inside one record. 15 frames at 88 + n × 8 end at
                // 208; saved bytes at 208 + 2048 end at 2256; stack at 2256 + 2048 ends at 4304;
                // 64 hex bytes at 4304 end at 4368, the version 1 record size.
                if (saved > 2048 || stack > 2048 || stackCount > 64 || frameCount > 15) continue;
                ulong address = v(40), @base = v(48);
                ModuleEvidence? match; lock (_sync) _modules.TryGetValue(@base, out match);
                // Each module file is hashed at most once per export. A read failure is stored in
                // place of a hash.
                if (match is not null && !done.ContainsKey(match.Path)) try { using var image = File.OpenRead(match.Path); done[match.Path] = new { Sha256 = Convert.ToHexString(SHA256.HashData(image)), image.Length }; } catch (Exception exception) { done[match.Path] = new { Error = exception.Message }; }
                // Only version 3 records carry a backtrace count. At most 32 entries from 24112
                // end at 24112 + 32 × 8 = 24368, the version 3 record size.
                uint trusted = version == 3 ? u(24104) : 0;
                if (trusted > 32) continue;
                // A slot whose memory samples fail their checks is skipped like any other bad slot.
                object[] memory; try { memory = DecodeMemory(bytes, o, version); } catch (InvalidDataException) { continue; }
                records.Add(new
                {
                    Sequence = stamp,
                    Kind = "first_chance_exception",
                    CapturedAtUtc = DateTime.FromFileTimeUtc((long)v(32)),
                    Code = $"0x{u(8):X8}",
                    Flags = u(12),
                    ThreadId = u(16),
                    ExceptionAddress = $"0x{address:X}",
                    Module = match,
                    ModuleBase = $"0x{@base:X}",
                    ModuleOffset = @base != 0 && address >= @base ? $"0x{address - @base:X}" : null,
                    Parameter0 = $"0x{v(56):X}",
                    Parameter1 = $"0x{v(64):X}",
                    Parameter2 = $"0x{v(72):X}",
                    Frames = Enumerable.Range(0, (int)frameCount).Select(frame).ToArray(),
                    SavedBase64 = Convert.ToBase64String(bytes, o + 208, (int)saved),
                    StackBase64 = Convert.ToBase64String(bytes, o + 2256, (int)stack),
                    StackHex = Convert.ToHexString(bytes, o + 4304, (int)stackCount),
                    Backtrace = Enumerable.Range(0, (int)trusted).Select(trace).ToArray(),
                    BacktraceNote = "OS backtrace from exception observer; fault address and CONTEXT are recorded separately. Not a substituted fault-context unwind.",
                    Memory = memory,
                    GroundTruth = false,
                    MatchesExitCode = exitCode.HasValue && exitCode.Value == (int)u(8),
                    Suppressed = false
                });
            }
            File.WriteAllBytes(Path.Combine(folder, "exception-journal.bin"), bytes);
            var evidence = new { CopiedFromKernel = true, State, Architecture = _architecture, Version = version, RecordsSeenByKernelObserver = BitConverter.ToUInt32(bytes, 40), RecordsOverwritten = BitConverter.ToUInt32(bytes, 44), Records = records, Modules = done, Limitation = "First-chance records may be handled. V2 memory is bounded and sampled at the fault, not a consistent full heap or allocation/free/write history. Other threads can change it during capture. Raw stack is not a validated call stack. Module map is sampled; on-disk hashes are not loaded-memory hashes. Root cause still requires evidence." };
            File.WriteAllText(Path.Combine(folder, "exception-evidence.json"), JsonSerializer.Serialize(evidence, Json));
            return new { CopiedFromKernel = true, State, Records = records.Count, RecordsSeenByKernelObserver = BitConverter.ToUInt32(bytes, 40) };
        }
        catch (Exception exception) { return ExportUnavailable(folder, exception.ToString()); }
    }

    private sealed record ModuleEvidence(ulong Base, int Size, string Path, DateTimeOffset ObservedAt);

    private object ExportUnavailable(string folder, string reason)
    {
        var value = new { CopiedFromKernel = false, State, Reason = reason, GroundTruth = false };
        try { File.WriteAllText(Path.Combine(folder, "exception-evidence.json"), JsonSerializer.Serialize(value, Json)); } catch { }
        return value;
    }

    private string Extract(string name)
    {
        using Stream source = typeof(ClientFaultRecorder).Assembly.GetManifestResourceStream("MibeRen.Diagnostics." + name) ?? throw new IOException("Missing exception recorder resource: " + name);
        using var memory = new MemoryStream(); source.CopyTo(memory);
        byte[] bytes = memory.ToArray();
        // The first 12 hex digits of the content hash make the file name unique per payload.
        // CreateNew throws if the file already exists.
        var path = Path.Combine(_session, Path.GetFileNameWithoutExtension(name) + "_" + Convert.ToHexString(SHA256.HashData(bytes))[..12] + Path.GetExtension(name));
        using var target = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read); target.Write(bytes); return path;
    }
}
