using System;
using System.Runtime.InteropServices;

namespace Quaverex.App.Interop;

/// <summary>The Win32 calls the window and the video host need.</summary>
internal static class Native
{
    /// <summary>A rectangle in device pixels.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        /// <summary>
        /// Field order matches the Win32 layout. Width is Right - Left.
        /// </summary>
        public int Left, Top, Right, Bottom;
    }

    /// <summary>A monitor's bounds and work area; <c>cbSize</c> must be set before the call.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MONITORINFO
    {
        /// <summary>
        /// Set to Marshal.SizeOf&lt;MONITORINFO&gt;(), which is 40 bytes: 4 + 16 + 16 + 4.
        /// </summary>
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error read why a call failed.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    public static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    public static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll")]
    public static extern bool DestroyWindow(IntPtr hwnd);

    /// <summary>
    /// Windows keeps a display counter. Each call moves it by one and returns the new count, and
    /// the cursor shows only while it is 0 or above, so hide and show calls must balance.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int ShowCursor(bool show);

    /// <summary>
    /// These values match the Win32 headers and must not change.
    /// </summary>
    public const int WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000, WS_CLIPCHILDREN = 0x02000000;
    public const int SS_NOTIFY = 0x0100;
    public const int WM_LBUTTONDBLCLK = 0x0203, WM_LBUTTONUP = 0x0202, WM_MOUSEMOVE = 0x0200;
}
