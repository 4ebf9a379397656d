using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace GARNODOR.App.Helpers;

/// <summary>
/// Win32 look-ups for windows that are laid over another one (the command palette over the main window).
/// </summary>
public static class PopupInterop
{
    /// <summary>
    /// The client area of <paramref name="window"/> (inside its frame and title bar) in screen pixels,
    /// or null while the window has no handle.
    /// </summary>
    public static Rect? GetClientAreaScreenRect(Window window)
    {
        IntPtr handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero || !GetClientRect(handle, out NativeRect client))
        {
            return null;
        }

        var origin = new NativePoint();
        if (!ClientToScreen(handle, ref origin))
        {
            return null;
        }

        return new Rect(origin.X, origin.Y, client.Right - client.Left, client.Bottom - client.Top);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(IntPtr hwnd, out NativeRect rect);

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(IntPtr hwnd, ref NativePoint point);
}
