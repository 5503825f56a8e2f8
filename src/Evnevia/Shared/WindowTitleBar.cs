using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Evnevia.Shared;

/// <summary>Dark or light native title bar, so a window's frame matches the app's theme.</summary>
static class WindowTitleBar
{
    // DWMWA_USE_IMMERSIVE_DARK_MODE: 20 from Windows 10 20H1 on, 19 on the builds before it.
    const int DarkModeAttribute = 20, DarkModeAttributeBefore20H1 = 19;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>Needs the window handle, so call it from SourceInitialized on. Does nothing where
    /// Windows doesn't support it.</summary>
    internal static void Apply(Window window, bool dark)
    {
        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero) return;
            int value = dark ? 1 : 0;
            if (DwmSetWindowAttribute(hwnd, DarkModeAttribute, ref value, sizeof(int)) != 0)
                DwmSetWindowAttribute(hwnd, DarkModeAttributeBefore20H1, ref value, sizeof(int));
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { /* Windows before 10 */ }
    }
}
