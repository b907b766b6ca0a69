/*
 * Turns on the dark title-bar attribute for a WPF window's native handle through DWM, then forces
 * a frame redraw so a window that is already visible shows the new caption at once. It also picks
 * which window should own dialogs: the active one, or else the main window. ApplyDarkModeCaption
 * has no effect until the native handle exists, so callers run it from SourceInitialized or later.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace BrinoLin.WPF;

public static class WindowChromeHelper
{
    #region Private Fields

    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint SWP_FRAMECHANGED = 0x0020;

    #endregion Private Fields

    #region Public Methods

    public static void ApplyDarkModeCaption(Window window, bool dark)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // A zero handle means the native window has not been created yet, so there is nothing to
        // set the attribute on and the call does nothing.
        if (hwnd == nint.Zero) return;

        // The DWM attribute takes a 32-bit boolean, so it is passed as an int set to 1 or 0 by
        // reference, with sizeof(int) as the size.
        var value = dark ? 1 : 0;
        DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, sizeof(int));

        // Die Titelleiste nutzt im Dark-Mode eine andere Caption erst nach einem
        // Fensterrahmen-Neuzeichnen. Das sichtbare Fenster wird kurz einmal touchiert,
        // damit die neue Caption ohne Schließen/Neuöffnen angewendet wird.
        if (!window.IsVisible || !GetWindowRect(hwnd, out var rect))
        {
            return;
        }
        // The size comes from the screen rectangle; for example, Left 100 and Right 900 give a
        // width of 800.
        var width = rect.Right - rect.Left;
        var height = rect.Bottom - rect.Top;
        // Growing the width by one pixel and then restoring it makes two real resizes with
        // SWP_FRAMECHANGED, so the frame is redrawn, for example 800 to 801 to 800. Position,
        // z-order and activation stay unchanged.
        SetWindowPos(hwnd, 0, rect.Left, rect.Top, width + 1, height, SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
        SetWindowPos(hwnd, 0, rect.Left, rect.Top, width, height, SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
    }

    /// <summary>
    /// Liefert das aktive Fenster, falls vorhanden, ansonsten das Hauptfenster.
    /// </summary>
    /// <returns>Das aktuelle oder Hauptfenster</returns>
    public static Window GetActiveOrMainWindow() =>
        Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
        ?? Application.Current.MainWindow!;

    #endregion Public Methods

    #region Private Structs

    /// <summary>
    /// The field order and types must match the native RECT layout, because GetWindowRect fills
    /// these four ints directly.
    /// </summary>
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    #endregion Private Structs

    #region Private Methods

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint hwndInsertAfter, int x, int y, int cx, int cy, uint flags);

    #endregion Private Methods
}
