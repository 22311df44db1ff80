using System;
using System.Threading.Tasks;

namespace MibeRen.Services;

/// <summary>
/// 설치형 런처 자동 업데이트의 순서를 고정한다.
/// 먼저 준비 단계를 실행하고, 그 단계가 대상을 돌려준 뒤에만 인도 단계를 실행한다.
/// 실패하면 건너뜀 처리를 호출한다.
/// </summary>
internal static class LauncherUpdateGate
{
    internal static async Task<string?> RunAsync(
        Func<Task<string?>> prepare,
        Func<string, Task> handoff,
        Func<Exception, Task> skipped)
    {
        // Cancellation reaches the caller. Any other failure, including one in handoff, goes to
        // skipped and returns null. Errors thrown by skipped are ignored.
        try
        {
            var job = await prepare();
            if (job is not null)
                await handoff(job);
            return job;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            try { await skipped(error); }
            catch { }
            return null;
        }
    }
}
