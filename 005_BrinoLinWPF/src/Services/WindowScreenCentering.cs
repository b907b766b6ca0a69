/*
 * Moves a WPF window to the centre of the work area (the monitor area left free by the taskbar) of
 * the monitor showing its owner, or the window itself if it has no owner. The monitor's pixel
 * rectangle comes from Win32 and is converted to device-independent units. The window must already
 * have a presentation source and final ActualWidth and ActualHeight.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace BrinoLin.WPF.Services;

/// <summary>
/// Centers a WPF window on the work area of the monitor that currently shows its owner (or itself
/// if it has no owner), in device-independent (WPF unit) coordinates, using the window's
/// ActualWidth/ActualHeight.
/// </summary>
internal static class WindowScreenCentering
{
    public static void CenterOnOwnersScreen(Window window)
    {
        // If the owner, or the window, has no native handle yet, this is zero, and
        // MonitorFromWindow then falls back to the nearest monitor.
        var handle = new WindowInteropHelper(window.Owner ?? window).Handle;
        var hMonitor = MonitorFromWindow(handle, MONITOR_DEFAULTTONEAREST);
        if (hMonitor == IntPtr.Zero) return;

        // Win32 requires cbSize to be set before the call so it knows which structure version to
        // fill.
        var monitorInfo = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (!GetMonitorInfo(hMonitor, ref monitorInfo)) return;

        // Throws if the window has no presentation source, so this must run after the window is
        // shown. TransformFromDevice maps pixels to WPF units, for example 1920 pixels at 150%
        // scaling to 1280.
        var transform = PresentationSource.FromVisual(window)!.CompositionTarget.TransformFromDevice;
        var workAreaOrigin = transform.Transform(new Point(monitorInfo.rcWork.Left, monitorInfo.rcWork.Top));
        var workAreaCorner = transform.Transform(new Point(monitorInfo.rcWork.Right, monitorInfo.rcWork.Bottom));
        var workAreaWidth = workAreaCorner.X - workAreaOrigin.X;
        var workAreaHeight = workAreaCorner.Y - workAreaOrigin.Y;

        // A window larger than the work area gets a negative offset and overhangs it equally on
        // both sides.
        window.Left = workAreaOrigin.X + (workAreaWidth - window.ActualWidth) / 2;
        window.Top = workAreaOrigin.Y + (workAreaHeight - window.ActualHeight) / 2;
    }

    private const uint MONITOR_DEFAULTTONEAREST = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);
}
