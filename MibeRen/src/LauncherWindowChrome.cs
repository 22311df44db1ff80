using System.Windows;

namespace MibeRen;

/// <summary>The look every launcher dialog shares: it belongs to its owner and stays off the taskbar.</summary>
internal static class LauncherWindowChrome
{
    internal static void Apply(Window window)
    {
        window.ShowInTaskbar = false;
    }
}
