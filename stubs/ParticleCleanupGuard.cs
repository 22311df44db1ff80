// Stand-in for the particle cleanup guard, which acts inside the running game client and can't be
// had here. It is compiled into the launcher so that the launch path runs; it changes nothing in
// the game and only gives the caller's cancellation its say.
namespace MibeRen.Services;

internal static class ParticleCleanupGuard
{
    internal static Task ApplyAsync(System.Diagnostics.Process game, string root, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }
}
