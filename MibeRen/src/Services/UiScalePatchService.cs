using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace MibeRen.Services;

/// <summary>
/// Waits for game.dll in the launched client or in an aion/aion.bin process, then patches the
/// loaded image in place. Each site must be either wholly original or wholly patched, and the
/// result is confirmed by rereading the whole module. A client that is already patched is reported
/// as applied without any write.
/// </summary>
public sealed class UiScalePatchService
{
    private const uint Th32CsSnapModule = 0x00000008;
    private const uint Th32CsSnapModule32 = 0x00000010;
    /// <summary>
    /// VmOperation is needed for VirtualProtectEx, and VmRead/VmWrite for the memory reads and
    /// writes.
    /// </summary>
    private const uint ProcessQueryInformation = 0x0400;
    private const uint ProcessVmOperation = 0x0008;
    private const uint ProcessVmRead = 0x0010;
    private const uint ProcessVmWrite = 0x0020;
    private const uint PageExecuteReadWrite = 0x40;
    /// <summary>
    /// CreateToolhelp32Snapshot signals failure with this value, not with zero.
    /// </summary>
    private static readonly IntPtr InvalidHandleValue = new(-1);

    /// <summary>
    /// The x86 and x64 slider patterns differ only in byte 2. Bytes 6..9 are the value replaced by
    /// UiScaleRange200, and each pattern must match exactly twice.
    /// </summary>
    private static readonly byte[] X86OriginalPattern =
        { 0xC7, 0x80, 0x58, 0x03, 0x00, 0x00, 0x00, 0x00, 0x70, 0x42 };
    private static readonly byte[] X64OriginalPattern =
        { 0xC7, 0x80, 0x90, 0x03, 0x00, 0x00, 0x00, 0x00, 0x70, 0x42 };
    private static readonly byte[] UiScaleRange200 = { 0x00, 0x00, 0x02, 0x43 };
    /// <summary>
    /// Must match exactly 4 times in one of the two forms. The two forms differ only in bytes 1..4.
    /// </summary>
    private static readonly byte[] RuntimeClamp130Pattern =
        { 0xB8, 0x82, 0x00, 0x00, 0x00, 0x3B, 0xC8, 0x0F, 0x4C, 0xC1 };
    private static readonly byte[] RuntimeClamp200Pattern =
        { 0xB8, 0xC8, 0x00, 0x00, 0x00, 0x3B, 0xC8, 0x0F, 0x4C, 0xC1 };
    /// <summary>
    /// This rule is shared by both architecture lists, so it must match exactly once in either
    /// module.
    /// </summary>
    private static readonly PatchRule UiScaleFixOptionMaxRule = new(
        new byte[] { 0x46, 0x00, 0x00, 0x00, 0x82, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 },
        new byte[] { 0x46, 0x00, 0x00, 0x00, 0xC8, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
    /// <summary>
    /// Every rule must match exactly once, in original or in patched form, or the whole patch is
    /// skipped. Patched must be as long as Original.
    /// </summary>
    private static readonly PatchRule[] X86ResolutionLimitRules =
    {
        new(
            new byte[] { 0x66, 0x0F, 0x2F, 0xC8, 0x77, 0x03, 0x0F, 0x28, 0xC1, 0xF2, 0x0F, 0x10, 0x0D },
            new byte[] { 0x66, 0x0F, 0x2F, 0xC8, 0x90, 0x90, 0x0F, 0x28, 0xC1, 0xF2, 0x0F, 0x10, 0x0D }),
        new(
            new byte[] { 0x66, 0x0F, 0x2F, 0xC1, 0x77, 0x03, 0x0F, 0x28, 0xC8, 0xF2, 0x0F, 0x10, 0x05 },
            new byte[] { 0x66, 0x0F, 0x2F, 0xC1, 0x90, 0x90, 0x0F, 0x28, 0xC8, 0xF2, 0x0F, 0x10, 0x05 }),
        new(
            new byte[] { 0x66, 0x0F, 0x2F, 0xC1, 0x77, 0x04, 0x66, 0x0F, 0x28, 0xC8, 0xF2, 0x0F, 0x10, 0x25 },
            new byte[] { 0x66, 0x0F, 0x2F, 0xC1, 0xEB, 0x04, 0x66, 0x0F, 0x28, 0xC8, 0xF2, 0x0F, 0x10, 0x25 }),
        new(
            new byte[] { 0xF2, 0x0F, 0x2C, 0xC0, 0x3B, 0xF8, 0x7F, 0x15, 0x8B, 0x01 },
            new byte[] { 0xF2, 0x0F, 0x2C, 0xC0, 0x3B, 0xF8, 0x90, 0x90, 0x8B, 0x01 }),
        UiScaleFixOptionMaxRule
    };

    private static readonly PatchRule[] X64ResolutionLimitRules =
    {
        new(
            new byte[] { 0xB8, 0x82, 0x00, 0x00, 0x00, 0x3B, 0xC8, 0x0F, 0x4C, 0xC1, 0x66, 0x0F, 0x6E, 0xC0, 0xF3, 0x0F, 0xE6, 0xC0, 0xF2, 0x0F, 0x5E, 0x05, 0xBA, 0xE6, 0x5E, 0x00, 0x66, 0x0F, 0x2F, 0xC6, 0x77, 0x03, 0x0F, 0x28, 0xF0 },
            new byte[] { 0xB8, 0xC8, 0x00, 0x00, 0x00, 0x3B, 0xC8, 0x0F, 0x4C, 0xC1, 0x66, 0x0F, 0x6E, 0xC0, 0xF3, 0x0F, 0xE6, 0xC0, 0xF2, 0x0F, 0x5E, 0x05, 0xBA, 0xE6, 0x5E, 0x00, 0x66, 0x0F, 0x2F, 0xC6, 0x90, 0x90, 0x0F, 0x28, 0xF0 }),
        new(
            new byte[] { 0xB8, 0x82, 0x00, 0x00, 0x00, 0x3B, 0xC8, 0x0F, 0x4C, 0xC1, 0x66, 0x0F, 0x6E, 0xC0, 0xF3, 0x0F, 0xE6, 0xC0, 0xF2, 0x0F, 0x5E, 0x05, 0x56, 0xE5, 0x5E, 0x00, 0x66, 0x0F, 0x2F, 0xC6, 0x77, 0x03, 0x0F, 0x28, 0xF0 },
            new byte[] { 0xB8, 0xC8, 0x00, 0x00, 0x00, 0x3B, 0xC8, 0x0F, 0x4C, 0xC1, 0x66, 0x0F, 0x6E, 0xC0, 0xF3, 0x0F, 0xE6, 0xC0, 0xF2, 0x0F, 0x5E, 0x05, 0x56, 0xE5, 0x5E, 0x00, 0x66, 0x0F, 0x2F, 0xC6, 0x90, 0x90, 0x0F, 0x28, 0xF0 }),
        new(
            new byte[] { 0xB8, 0x82, 0x00, 0x00, 0x00, 0x3B, 0xC8, 0x0F, 0x4C, 0xC1, 0x66, 0x0F, 0x6E, 0xC8, 0xF3, 0x0F, 0xE6, 0xC9, 0xF2, 0x0F, 0x5E, 0x0D, 0x47, 0x82, 0x54, 0x00, 0x66, 0x0F, 0x2F, 0xF1, 0x77, 0x03, 0x0F, 0x28, 0xCE },
            new byte[] { 0xB8, 0xC8, 0x00, 0x00, 0x00, 0x3B, 0xC8, 0x0F, 0x4C, 0xC1, 0x66, 0x0F, 0x6E, 0xC8, 0xF3, 0x0F, 0xE6, 0xC9, 0xF2, 0x0F, 0x5E, 0x0D, 0x47, 0x82, 0x54, 0x00, 0x66, 0x0F, 0x2F, 0xF1, 0xEB, 0x03, 0x0F, 0x28, 0xCE }),
        new(
            new byte[] { 0xF2, 0x0F, 0x2C, 0xC6, 0x0F, 0x28, 0xB4, 0x24, 0xB0, 0x00, 0x00, 0x00, 0x3B, 0xF8, 0x7F, 0x1A },
            new byte[] { 0xF2, 0x0F, 0x2C, 0xC6, 0x0F, 0x28, 0xB4, 0x24, 0xB0, 0x00, 0x00, 0x00, 0x3B, 0xF8, 0x90, 0x90 }),
        UiScaleFixOptionMaxRule
    };

    /// <summary>
    /// The gold rule must match exactly once, in original or in patched form. The whole Patched
    /// array is written at the match offset.
    /// </summary>
    private static readonly PatchRule X86GoldSandGoldBarRule = new(
        new byte[] { 0x83, 0xBE, 0xA4, 0x04, 0x00, 0x00, 0x02, 0x0F, 0x85, 0xB5, 0x00, 0x00, 0x00 },
        new byte[] { 0x83, 0xBE, 0xA4, 0x04, 0x00, 0x00, 0x02, 0x90, 0x90, 0x90, 0x90, 0x90, 0x90 });
    private static readonly PatchRule X64GoldSandGoldBarRule = new(
        new byte[] { 0x83, 0xB9, 0x18, 0x05, 0x00, 0x00, 0x02, 0x48, 0x8B, 0xD9, 0x0F, 0x85, 0xBB, 0x01, 0x00, 0x00 },
        new byte[] { 0x83, 0xB9, 0x18, 0x05, 0x00, 0x00, 0x02, 0x48, 0x8B, 0xD9, 0x90, 0x90, 0x90, 0x90, 0x90, 0x90 });

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Module32First(IntPtr snapshot, ref ModuleEntry32 entry);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Module32Next(IntPtr snapshot, ref ModuleEntry32 entry);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadProcessMemory(IntPtr process, IntPtr address, byte[] buffer, nuint size, out nuint read);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool WriteProcessMemory(IntPtr process, IntPtr address, byte[] buffer, nuint size, out nuint written);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool VirtualProtectEx(IntPtr process, IntPtr address, nuint size, uint newProtection, out uint oldProtection);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FlushInstructionCache(IntPtr process, IntPtr address, nuint size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Polls for up to 60 seconds. It waits 200 ms while the process or module is missing and 250
    /// ms after a failed patch attempt. Exceptions inside an attempt become the last message and
    /// never escape. Any architecture other than "32" uses the x64 slider pattern.
    /// </summary>
    public async Task<UiScalePatchResult> TryApplyAsync(
        Process launchedProcess,
        string architecture,
        string clientRoot)
    {
        var pattern = architecture == "32" ? X86OriginalPattern : X64OriginalPattern;
        var deadline = DateTime.UtcNow.AddSeconds(60);
        var lastMessage = "game.dll 로드를 기다리는 중입니다.";

        while (DateTime.UtcNow < deadline)
        {
            var process = GetGameProcess(launchedProcess);
            if (process is null)
            {
                lastMessage = "aion.bin 프로세스를 아직 찾지 못했습니다.";
                await Task.Delay(200);
                continue;
            }

            try
            {
                if (process.HasExited)
                {
                    lastMessage = "게임 프로세스가 UI 보정 전에 종료되었습니다.";
                    await Task.Delay(200);
                    continue;
                }

                var module = FindModule(process.Id, "game.dll");
                if (module is null)
                {
                    lastMessage = "game.dll이 아직 로드되지 않았습니다.";
                    await Task.Delay(200);
                    continue;
                }

                var result = TryPatchModule(process.Id, module.Value, pattern, architecture);
                // TryPatchModule reports 7 + resolutionRules.Length for an already-patched image,
                // and both rule lists hold 5 entries, so this is 12. Keep it in step if rules are
                // added or removed.
                const int expectedPatchedAccessCount = 7 + 5;
                // An applied result, or the full expected count, ends the loop; any other result
                // is retried until the deadline.
                if (result.Applied || result.MatchCount == expectedPatchedAccessCount)
                {
                    WriteLog(clientRoot, architecture, result);
                    return result;
                }

                lastMessage = result.Message;
            }
            catch (Exception exception)
            {
                lastMessage = exception.Message;
            }
            finally
            {
                // Only instances made by GetGameProcess are disposed; launchedProcess belongs to
                // the caller.
                if (!ReferenceEquals(process, launchedProcess))
                {
                    process.Dispose();
                }
            }

            await Task.Delay(250);
        }

        var failedResult = new UiScalePatchResult(false, 0, "UI 크기 200% 확장을 적용하지 못했습니다: " + lastMessage);
        WriteLog(clientRoot, architecture, failedResult);
        return failedResult;
    }

    /// <summary>
    /// Picks the launched process if it has game.dll loaded, else the first aion/aion.bin process
    /// that has it. Otherwise it returns a running fallback, the launched process first, so the
    /// caller keeps polling. Any returned Process other than launchedProcess belongs to the caller.
    /// </summary>
    private static Process? GetGameProcess(Process launchedProcess)
    {
        Process? fallbackProcess = null;
        try
        {
            if (!launchedProcess.HasExited && FindModule(launchedProcess.Id, "game.dll") is not null)
            {
                return launchedProcess;
            }

            if (!launchedProcess.HasExited)
            {
                fallbackProcess = launchedProcess;
            }
        }
        catch
        {
            fallbackProcess = null;
        }

        // Both name lists are materialised first. Every Process from them is disposed unless it is
        // returned or kept as the fallback.
        foreach (var process in Process.GetProcessesByName("aion")
                     .Concat(Process.GetProcessesByName("aion.bin"))
                     .ToArray())
        {
            try
            {
                // The launched process was already checked above.
                if (launchedProcess is not null && process.Id == launchedProcess.Id)
                {
                    process.Dispose();
                    continue;
                }

                if (!process.HasExited && FindModule(process.Id, "game.dll") is not null)
                {
                    // The fallback being replaced is disposed here unless it is the launched
                    // process, which the caller owns.
                    if (fallbackProcess is not null && !ReferenceEquals(fallbackProcess, launchedProcess))
                    {
                        fallbackProcess.Dispose();
                    }

                    return process;
                }

                if (fallbackProcess is null && !process.HasExited)
                {
                    fallbackProcess = process;
                    // Skips the Dispose below so the kept fallback stays usable.
                    continue;
                }
            }
            catch
            {
                // Race while process exits; continue searching.
            }

            process.Dispose();
        }

        return fallbackProcess;
    }

    /// <summary>
    /// Reads the whole module image once and counts every original and patched pattern. It writes
    /// only when all groups are settled, then flushes and rereads to verify exact counts.
    /// MatchCount on early failures is a partial count, not the number of sites written.
    /// </summary>
    private static UiScalePatchResult TryPatchModule(
        int processId,
        ModuleInfo module,
        byte[] originalPattern,
        string architecture)
    {
        var handle = OpenProcess(
            ProcessQueryInformation | ProcessVmOperation | ProcessVmRead | ProcessVmWrite,
            false,
            processId);
        if (handle == IntPtr.Zero)
        {
            return new UiScalePatchResult(
                false,
                0,
                $"게임 프로세스를 열 수 없습니다. Windows 오류 {Marshal.GetLastWin32Error()}");
        }

        try
        {
            var moduleBytes = new byte[module.Size];
            // A short read is a failure too, because a partial image would give wrong pattern
            // counts.
            if (!ReadProcessMemory(handle, module.BaseAddress, moduleBytes, (nuint)moduleBytes.Length, out var bytesRead)
                || (int)bytesRead != moduleBytes.Length)
            {
                return new UiScalePatchResult(
                    false,
                    0,
                    $"game.dll 메모리를 읽지 못했습니다. Windows 오류 {Marshal.GetLastWin32Error()}");
            }

            var matches = FindPattern(moduleBytes, originalPattern);
            // The patched slider pattern is the original with bytes 6..9 replaced by
            // UiScaleRange200. Only those four bytes are written at each match.
            var patchedPattern = (byte[])originalPattern.Clone();
            Array.Copy(UiScaleRange200, 0, patchedPattern, 6, UiScaleRange200.Length);
            var patchedMatches = FindPattern(moduleBytes, patchedPattern);
            var originalRuntimeClamp130 = FindPattern(moduleBytes, RuntimeClamp130Pattern);
            var patchedRuntimeClamp200 = FindPattern(moduleBytes, RuntimeClamp200Pattern);
            var resolutionRules = architecture == "64"
                ? X64ResolutionLimitRules
                : X86ResolutionLimitRules;
            var goldSandRule = architecture == "64"
                ? X64GoldSandGoldBarRule
                : X86GoldSandGoldBarRule;
            var originalResolutionMatches = resolutionRules
                .Select(rule => FindPattern(moduleBytes, rule.Original))
                .ToArray();
            var patchedResolutionMatches = resolutionRules
                .Select(rule => FindPattern(moduleBytes, rule.Patched))
                .ToArray();
            // An empty rule list counts as already patched and needs no resolution writes.
            var resolutionRulesUnavailable = resolutionRules.Length == 0;
            var resolutionAlreadyPatched = resolutionRulesUnavailable || resolutionRules
                .Select((_, index) => originalResolutionMatches[index].Count == 0
                                      && patchedResolutionMatches[index].Count == 1)
                .All(value => value);
            var originalGoldSandGoldBar = FindPattern(moduleBytes, goldSandRule.Original);
            var patchedGoldSandGoldBar = FindPattern(moduleBytes, goldSandRule.Patched);
            var goldSandAlreadyPatched = originalGoldSandGoldBar.Count == 0
                                         && patchedGoldSandGoldBar.Count == 1;
            // Nothing is left to write when there are exactly 2 patched slider sites, 4 clamp
            // sites in the 200 form, and every resolution and gold rule matched once in patched
            // form.
            if (matches.Count == 0 && patchedMatches.Count == 2
                                  && originalRuntimeClamp130.Count == 0
                                  && patchedRuntimeClamp200.Count == 4
                                  && resolutionAlreadyPatched
                                  && goldSandAlreadyPatched)
            {
                return new UiScalePatchResult(
                    true,
                    7 + resolutionRules.Length,
                    "UI 크기는 이미 70~200%이며 황금모래상회는 보유 금괴를 표시합니다.");
            }

            // Settled means every site of a group is in one state. A mix, e.g. slider
            // original/patched = 1/1, or a count other than the expected one, is treated as an
            // unknown build and nothing is written.
            var sliderPatternSettled = (matches.Count == 2 && patchedMatches.Count == 0)
                                       || (matches.Count == 0 && patchedMatches.Count == 2);
            var runtimePatternSettled = (originalRuntimeClamp130.Count == 4 && patchedRuntimeClamp200.Count == 0)
                                       || (originalRuntimeClamp130.Count == 0 && patchedRuntimeClamp200.Count == 4);
            var resolutionPatternSettled = resolutionRules
                .Select((_, index) => (originalResolutionMatches[index].Count == 1
                                       && patchedResolutionMatches[index].Count == 0)
                                      || (originalResolutionMatches[index].Count == 0
                                          && patchedResolutionMatches[index].Count == 1))
                .All(value => value);
            var goldSandPatternSettled = (originalGoldSandGoldBar.Count == 1
                                          && patchedGoldSandGoldBar.Count == 0)
                                         || (originalGoldSandGoldBar.Count == 0
                                             && patchedGoldSandGoldBar.Count == 1);
            if (!sliderPatternSettled || !runtimePatternSettled
                                     || !resolutionPatternSettled || !goldSandPatternSettled)
            {
                var expectedState = patchedMatches.Count + patchedRuntimeClamp200.Count
                                    + patchedGoldSandGoldBar.Count;
                return new UiScalePatchResult(
                    false,
                    expectedState,
                    "알 수 없는 game.dll 빌드라 안전하게 건너뜁니다. "
                    + $"슬라이더 원본/적용={matches.Count}/{patchedMatches.Count}, "
                    + $"실배율 원본/적용={originalRuntimeClamp130.Count}/{patchedRuntimeClamp200.Count}, "
                    + $"해상도 제한 원본/적용={originalResolutionMatches.Sum(x => x.Count)}/"
                    + $"{patchedResolutionMatches.Sum(x => x.Count)}, "
                    + $"황금모래 금괴 원본/적용={originalGoldSandGoldBar.Count}/"
                    + $"{patchedGoldSandGoldBar.Count}");
            }

            // Each write makes the range writable, writes, and restores the old protection in
            // finally even if the write fails. A failure returns at once, and sites written
            // earlier are not rolled back.
            foreach (var offset in matches)
            {
                var address = IntPtr.Add(module.BaseAddress, offset + 6);
                if (!VirtualProtectEx(
                        handle,
                        address,
                        (nuint)UiScaleRange200.Length,
                        PageExecuteReadWrite,
                        out var oldProtection))
                {
                    return new UiScalePatchResult(
                        false,
                        patchedMatches.Count + patchedRuntimeClamp200.Count,
                        $"UI 배율 코드 보호를 변경하지 못했습니다. Windows 오류 {Marshal.GetLastWin32Error()}");
                }

                try
                {
                    if (!WriteProcessMemory(
                            handle,
                            address,
                            UiScaleRange200,
                            (nuint)UiScaleRange200.Length,
                            out var written)
                        || (int)written != UiScaleRange200.Length)
                    {
                        return new UiScalePatchResult(
                            false,
                            patchedMatches.Count + patchedRuntimeClamp200.Count,
                            $"UI 배율 코드를 쓰지 못했습니다. Windows 오류 {Marshal.GetLastWin32Error()}");
                    }
                }
                finally
                {
                    VirtualProtectEx(handle, address, (nuint)UiScaleRange200.Length, oldProtection, out _);
                }
            }

            foreach (var offset in originalRuntimeClamp130)
            {
                // Writing these 4 bytes at offset + 1 turns a RuntimeClamp130Pattern site into
                // RuntimeClamp200Pattern, which verification then counts.
                var address = IntPtr.Add(module.BaseAddress, offset + 1);
                var replacement = new byte[] { 0xC8, 0x00, 0x00, 0x00 };
                if (!VirtualProtectEx(
                        handle,
                        address,
                        (nuint)replacement.Length,
                        PageExecuteReadWrite,
                        out var oldProtection))
                {
                    return new UiScalePatchResult(
                        false,
                        patchedMatches.Count + patchedRuntimeClamp200.Count,
                        $"실제 UI 배율 상한 코드 보호를 변경하지 못했습니다. Windows 오류 {Marshal.GetLastWin32Error()}");
                }

                try
                {
                    if (!WriteProcessMemory(
                            handle,
                            address,
                            replacement,
                            (nuint)replacement.Length,
                            out var written)
                        || (int)written != replacement.Length)
                    {
                        return new UiScalePatchResult(
                            false,
                            patchedMatches.Count + patchedRuntimeClamp200.Count,
                            $"실제 UI 배율 상한을 쓰지 못했습니다. Windows 오류 {Marshal.GetLastWin32Error()}");
                    }
                }
                finally
                {
                    VirtualProtectEx(handle, address, (nuint)replacement.Length, oldProtection, out _);
                }
            }

            for (var ruleIndex = 0; ruleIndex < resolutionRules.Length; ruleIndex++)
            {
                var rule = resolutionRules[ruleIndex];
                foreach (var offset in originalResolutionMatches[ruleIndex])
                {
                    // The whole Patched array is written from the match start, so Original and
                    // Patched of a rule must be the same length.
                    var address = IntPtr.Add(module.BaseAddress, offset);
                    if (!VirtualProtectEx(
                            handle,
                            address,
                            (nuint)rule.Patched.Length,
                            PageExecuteReadWrite,
                            out var oldProtection))
                    {
                        return new UiScalePatchResult(
                            false,
                            patchedMatches.Count + patchedRuntimeClamp200.Count,
                            $"해상도 UI 제한 코드 보호를 변경하지 못했습니다. Windows 오류 {Marshal.GetLastWin32Error()}");
                    }

                    try
                    {
                        if (!WriteProcessMemory(
                                handle,
                                address,
                                rule.Patched,
                                (nuint)rule.Patched.Length,
                                out var written)
                            || (int)written != rule.Patched.Length)
                        {
                            return new UiScalePatchResult(
                                false,
                                patchedMatches.Count + patchedRuntimeClamp200.Count,
                                $"해상도 UI 제한 코드를 쓰지 못했습니다. Windows 오류 {Marshal.GetLastWin32Error()}");
                        }
                    }
                    finally
                    {
                        VirtualProtectEx(handle, address, (nuint)rule.Patched.Length, oldProtection, out _);
                    }
                }
            }

            foreach (var offset in originalGoldSandGoldBar)
            {
                var address = IntPtr.Add(module.BaseAddress, offset);
                if (!VirtualProtectEx(
                        handle,
                        address,
                        (nuint)goldSandRule.Patched.Length,
                        PageExecuteReadWrite,
                        out var oldProtection))
                {
                    return new UiScalePatchResult(
                        false,
                        patchedMatches.Count + patchedRuntimeClamp200.Count + patchedGoldSandGoldBar.Count,
                        "황금모래상회 금괴 표시 코드 보호를 변경하지 못했습니다. "
                        + $"Windows 오류 {Marshal.GetLastWin32Error()}");
                }

                try
                {
                    if (!WriteProcessMemory(
                            handle,
                            address,
                            goldSandRule.Patched,
                            (nuint)goldSandRule.Patched.Length,
                            out var written)
                        || (int)written != goldSandRule.Patched.Length)
                    {
                        return new UiScalePatchResult(
                            false,
                            patchedMatches.Count + patchedRuntimeClamp200.Count + patchedGoldSandGoldBar.Count,
                            "황금모래상회 금괴 표시 코드를 쓰지 못했습니다. "
                            + $"Windows 오류 {Marshal.GetLastWin32Error()}");
                    }
                }
                finally
                {
                    VirtualProtectEx(handle, address, (nuint)goldSandRule.Patched.Length, oldProtection, out _);
                }
            }

            // Flushing the whole module range keeps the CPU from running stale copies of the
            // rewritten instructions.
            FlushInstructionCache(handle, module.BaseAddress, (nuint)module.Size);
            var verifyBytes = new byte[module.Size];
            if (!ReadProcessMemory(handle, module.BaseAddress, verifyBytes, (nuint)verifyBytes.Length, out var verifyRead)
                || (int)verifyRead != verifyBytes.Length)
            {
                return new UiScalePatchResult(
                    false,
                    patchedMatches.Count + patchedRuntimeClamp200.Count,
                    "적용 후 game.dll을 다시 읽지 못했습니다.");
            }

            var verifyOriginalCount = FindPattern(verifyBytes, originalPattern).Count;
            var verifyPatchedCount = FindPattern(verifyBytes, patchedPattern).Count;
            var verifyRuntimeClamp130Count = FindPattern(verifyBytes, RuntimeClamp130Pattern).Count;
            var verifyRuntimeClamp200Count = FindPattern(verifyBytes, RuntimeClamp200Pattern).Count;
            var verifyResolutionOriginalCount = resolutionRules
                .Sum(rule => FindPattern(verifyBytes, rule.Original).Count);
            var verifyResolutionPatchedCount = resolutionRules
                .Sum(rule => FindPattern(verifyBytes, rule.Patched).Count);
            var verifyGoldSandOriginalCount = FindPattern(verifyBytes, goldSandRule.Original).Count;
            var verifyGoldSandPatchedCount = FindPattern(verifyBytes, goldSandRule.Patched).Count;
            // On success this is 2 + 4 + resolutionRules.Length + 1, which is 12 with five rules.
            var verifiedAccessCount = verifyPatchedCount + verifyRuntimeClamp200Count
                                    + verifyResolutionPatchedCount + verifyGoldSandPatchedCount;
            return verifyOriginalCount == 0
                   && verifyPatchedCount == 2
                   && verifyRuntimeClamp130Count == 0
                   && verifyRuntimeClamp200Count == 4
                   && verifyResolutionOriginalCount == 0
                   && verifyResolutionPatchedCount == resolutionRules.Length
                   && verifyGoldSandOriginalCount == 0
                   && verifyGoldSandPatchedCount == 1
                ? new UiScalePatchResult(
                    true,
                    verifiedAccessCount,
                    "UI 크기를 70~200%로 확장하고 황금모래상회 보유 금괴 표시를 적용했습니다.")
                : new UiScalePatchResult(
                    false,
                    verifiedAccessCount,
                    "UI 배율 적용 검증이 실패했습니다. "
                    + $"슬라이더 원본/적용={verifyOriginalCount}/{verifyPatchedCount}, "
                    + $"실배율 원본/적용={verifyRuntimeClamp130Count}/{verifyRuntimeClamp200Count}, "
                    + $"해상도 제한 원본/적용={verifyResolutionOriginalCount}/{verifyResolutionPatchedCount}, "
                    + $"황금모래 금괴 원본/적용={verifyGoldSandOriginalCount}/{verifyGoldSandPatchedCount}");
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Scans naively and returns non-overlapping match offsets. It returns an empty list when the
    /// haystack is shorter than the needle.
    /// </summary>
    private static List<int> FindPattern(byte[] haystack, byte[] needle)
    {
        var results = new List<int>();
        for (var offset = 0; offset <= haystack.Length - needle.Length; offset++)
        {
            var match = true;
            for (var index = 0; index < needle.Length; index++)
            {
                if (haystack[offset + index] != needle[index])
                {
                    match = false;
                    break;
                }
            }

            if (match)
            {
                results.Add(offset);
                // The -1 offsets the loop's own increment, so scanning resumes just past the
                // match. Overlapping occurrences are therefore not counted.
                offset += needle.Length - 1;
            }
        }

        return results;
    }

    /// <summary>
    /// Asking for both module flags lets a 64-bit caller also list the modules of a 32-bit process.
    /// It returns null when the snapshot fails, e.g. the process has exited, or when no module name
    /// matches case-insensitively.
    /// </summary>
    private static ModuleInfo? FindModule(int processId, string moduleName)
    {
        var snapshot = CreateToolhelp32Snapshot(Th32CsSnapModule | Th32CsSnapModule32, (uint)processId);
        if (snapshot == InvalidHandleValue)
        {
            return null;
        }

        try
        {
            var entry = new ModuleEntry32
            {
                Size = (uint)Marshal.SizeOf<ModuleEntry32>()
            };
            if (!Module32First(snapshot, ref entry))
            {
                return null;
            }

            do
            {
                if (entry.Module.Equals(moduleName, StringComparison.OrdinalIgnoreCase))
                {
                    // checked throws OverflowException for an image larger than int.MaxValue. The
                    // callers' catch blocks turn that into a message or a skipped process.
                    return new ModuleInfo(entry.BaseAddress, checked((int)entry.BaseSize));
                }
            } while (Module32Next(snapshot, ref entry));

            return null;
        }
        finally
        {
            CloseHandle(snapshot);
        }
    }

    /// <summary>
    /// Appends one line per result, stamped with local time to the millisecond. Any failure is
    /// swallowed.
    /// </summary>
    private static void WriteLog(string clientRoot, string architecture, UiScalePatchResult result)
    {
        try
        {
            var directory = Path.Combine(clientRoot, "MoonClient_Server");
            Directory.CreateDirectory(directory);
            File.AppendAllText(
                Path.Combine(directory, "MoonClientLauncher.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} UI_SCALE bitness={architecture} " +
                $"applied={result.Applied} matches={result.MatchCount} message={result.Message}{Environment.NewLine}");
        }
        catch
        {
            // UI scale logging is diagnostic only and must not block launch.
        }
    }

    /// <summary>
    /// The layout must match the native wide-character MODULEENTRY32W. 256 and 260 are the fixed
    /// module-name and path buffer sizes, and CharSet.Unicode binds the imports to the W entry
    /// points.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ModuleEntry32
    {
        public uint Size;
        public uint ModuleId;
        public uint ProcessId;
        public uint GlobalUsage;
        public uint ProcessUsage;
        public IntPtr BaseAddress;
        public uint BaseSize;
        public IntPtr ModuleHandle;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Module;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExePath;
    }

    private readonly record struct ModuleInfo(IntPtr BaseAddress, int Size);

    private sealed record PatchRule(byte[] Original, byte[] Patched);
}
