/*
 * Makes a WPF window unable to take activation, so clicking it leaves keyboard focus with the
 * game. Apply sets the WPF flags at once, and when the native handle exists it adds extended
 * styles and a message hook.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ClanPatch.Launcher.Services;

/// <summary>Floating windows must never steal keyboard focus from the game.</summary>
public static class NoActivate
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WM_MOUSEACTIVATE = 0x21;
    private const int MA_NOACTIVATE = 3;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLong(nint hWnd, int idx);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLong(nint hWnd, int idx, nint value);

    public static void Apply(Window w)
    {
        w.ShowActivated = false;
        w.ShowInTaskbar = false;
        // The handle exists only from SourceInitialized on, so Apply must be called before the
        // window is shown.
        w.SourceInitialized += (_, _) =>
        {
            var src = (HwndSource)PresentationSource.FromVisual(w)!;
            var ex = GetWindowLong(src.Handle, GWL_EXSTYLE).ToInt64();
            // WS_EX_NOACTIVATE stops the window activating when clicked, and WS_EX_TOOLWINDOW
            // keeps it out of the taskbar and the Alt+Tab list; existing styles are OR-ed in, not
            // replaced.
            SetWindowLong(src.Handle, GWL_EXSTYLE, new IntPtr(ex | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW));
            src.AddHook(Hook);
        };
    }

    private static nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Answering WM_MOUSEACTIVATE with MA_NOACTIVATE lets the click reach the window without
        // activating it; all other messages pass on.
        if (msg != WM_MOUSEACTIVATE) return IntPtr.Zero;
        handled = true;
        return new IntPtr(MA_NOACTIVATE);
    }
}
