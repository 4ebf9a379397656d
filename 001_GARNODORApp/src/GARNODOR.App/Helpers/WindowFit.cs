using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace GARNODOR.App.Helpers;

/// <summary>
/// Keeps windows inside the work area of the monitor they open on, so a window sized for a large
/// screen never opens partly off a small one.
/// </summary>
public static class WindowFit
{
    /// <summary>Fits every window of the application to its screen as it loads.</summary>
    public static void RegisterForAllWindows()
    {
        EventManager.RegisterClassHandler(
            typeof(Window),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => FitToScreen((Window)sender)));
    }

    /// <summary>True when the window is wider or taller than the work area of its monitor.</summary>
    public static bool IsTooBigForScreen(Window window)
    {
        Rect area = WorkArea(window);
        return window.Width > area.Width || window.Height > area.Height;
    }

    /// <summary>Shrinks the window to the work area of its monitor and moves it fully onto it.</summary>
    public static void FitToScreen(Window window)
    {
        if (window.WindowState != WindowState.Normal)
        {
            return;
        }

        Rect area = WorkArea(window);
        if (!double.IsNaN(window.Width) && window.Width > area.Width)
        {
            window.Width = area.Width;
        }

        if (!double.IsNaN(window.Height) && window.Height > area.Height)
        {
            window.Height = area.Height;
        }

        double width = double.IsNaN(window.Width) ? window.ActualWidth : window.Width;
        double height = double.IsNaN(window.Height) ? window.ActualHeight : window.Height;
        if (double.IsNaN(window.Left) || double.IsNaN(window.Top))
        {
            return;
        }

        window.Left = Math.Max(area.Left, Math.Min(window.Left, area.Right - width));
        window.Top = Math.Max(area.Top, Math.Min(window.Top, area.Bottom - height));
    }

    /// <summary>
    /// The work area (screen less the taskbar), in device-independent units, of the monitor the window
    /// is on; the primary screen's while the window has no handle yet.
    /// </summary>
    public static Rect WorkArea(Window window)
    {
        IntPtr handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero)
        {
            return SystemParameters.WorkArea;
        }

        IntPtr monitor = MonitorFromWindow(handle, MonitorDefaultToNearest);
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info))
        {
            return SystemParameters.WorkArea;
        }

        DpiScale dpi = VisualTreeHelper.GetDpi(window);
        return new Rect(
            info.Work.Left / dpi.DpiScaleX,
            info.Work.Top / dpi.DpiScaleY,
            (info.Work.Right - info.Work.Left) / dpi.DpiScaleX,
            (info.Work.Bottom - info.Work.Top) / dpi.DpiScaleY);
    }

    private const uint MonitorDefaultToNearest = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
}
