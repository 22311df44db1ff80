/*
 * Keeps windows from being maximized, by several routes. Register, called per window type, coerces
 * any Maximized WindowState to Normal while keeping the base coercion. Attach, called per
 * instance, allows only minimizing, removes the sizing frame and maximize box once the native
 * handle exists, swallows system maximize commands, and resets Maximized back to Normal on
 * StateChanged.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace MibeRen;

internal static class WindowModePolicy
{
    private const int WmSyscommand = 0x0112;
    private const int GwlStyle = -16;
    private const long WsMaximizebox = 0x10000;
    private const long WsThickframe = 0x40000;
    internal const int MaximizeCommand = 0xF030;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetStyle(nint hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetStyle(nint hwnd, int index, nint value);

    internal static void Register(Type type)
    {
        // Base metadata is captured so the override still runs Window's own coercion before
        // replacing Maximized.
        var baseMetadata = Window.WindowStateProperty.GetMetadata(typeof(Window));
        Window.WindowStateProperty.OverrideMetadata(type,
            new FrameworkPropertyMetadata(WindowState.Normal, null, (dependency, value) =>
            {
                var baseValue = baseMetadata.CoerceValueCallback?.Invoke(dependency, value) ?? value;
                return baseValue is WindowState.Maximized ? WindowState.Normal : baseValue;
            }));
    }

    internal static bool IsMaximizeMessage(int message, nint command)
        => message == WmSyscommand && (command.ToInt64() & 0xFFF0) == MaximizeCommand;

    internal static void Attach(Window window)
    {
        window.ResizeMode = ResizeMode.CanMinimize;
        // The native handle exists only from SourceInitialized on, so style changes and the hook
        // must wait for it.
        window.SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(window).Handle;
            var style = GetStyle(handle, GwlStyle).ToInt64() & ~(WsThickframe | WsMaximizebox);
            _ = SetStyle(handle, GwlStyle, new IntPtr(style));
            HwndSource.FromHwnd(handle)?.AddHook((nint _, int message, nint w, nint _, ref bool handled) =>
            {
                if (IsMaximizeMessage(message, w))
                {
                    // Marking the message handled stops default processing, so the maximize
                    // command has no effect.
                    handled = true;
                }
                return IntPtr.Zero;
            });
        };
        window.StateChanged += (_, _) =>
        {
            // Catches any maximize that got past the coercion, style and hook.
            if (window.WindowState == WindowState.Maximized)
            {
                window.WindowState = WindowState.Normal;
            }
        };
    }
}
