using System.Windows;
using MibeRen.Services;

namespace MibeRen;

/// <summary>
/// The launcher's start. Flags that the launcher's own code sends to this exe are routed first:
/// crash-dump setup (elevated), the update helper, the restarted launcher after an update, the
/// uninstall entry of Windows' app list and the move to an installed copy. Then one instance, held
/// by LauncherUpdateProtocol.MutexName, opens LauncherSetupWindow when the launcher is neither in
/// a game folder nor connected to one nor an owned installation, else MainWindow.
/// </summary>
public static class App
{
    internal const string UninstallFlag = "--uninstall-launcher";

    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            if (args is [EarlyCrashCapture.ConfigureFlag]) return EarlyCrashCapture.Configure();
            if (args is [LauncherUpdateProtocol.ApplyFlag, var job])
                return LauncherUpdateWorker.ApplyAsync(job).GetAwaiter().GetResult();
            if (args is [UninstallFlag])
            {
                LauncherInstaller.StartRemoval();
                return 0;
            }
            if (args is [LauncherUpdateProtocol.CompleteFlag, var restarted]) LauncherUpdateWorker.RestartJob = restarted;
            using var instance = new Mutex(false, LauncherUpdateProtocol.MutexName);
            bool owns;
            try { owns = instance.WaitOne(0); }
            catch (AbandonedMutexException) { owns = true; }
            // The installed copy is activated while the launcher that installed it still runs and
            // holds the mutex, and that launcher waits for this one's acknowledgement.
            if (!owns && args is not [LauncherMigration.ActivateFlag, _]) return 0;
            try
            {
                if (LauncherMigration.TryHandleAsync(args).GetAwaiter().GetResult()) return 0;
                var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                return app.Run(NeedsSetup() ? new LauncherSetupWindow() : new MainWindow());
            }
            finally { if (owns) instance.ReleaseMutex(); }
        }
        catch (Exception error)
        {
            MessageBox.Show(error.Message, "MibeRen", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
    }

    private static bool NeedsSetup()
    {
        if (InstalledPaths.IsInPlace || InstalledPaths.Load() is not null) return false;
        try { return !LauncherInstaller.IsOwnedInstallation(InstalledPaths.AppRoot); }
        catch (IOException) { return true; }
    }
}
