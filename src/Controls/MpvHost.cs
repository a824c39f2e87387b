using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Quaverex.App.Interop;

namespace Quaverex.App.Controls;

/// <summary>
/// A native child window that mpv draws into (<c>--wid</c>); WPF cannot draw over it, so the
/// mouse events it sees are passed on.
/// </summary>
public sealed class MpvHost : HwndHost
{
    bool _cursorHidden;

    public event Action<IntPtr>? HandleReady;
    public event Action? DoubleClicked;
    public event Action? MouseMoved;
    public event Action? Clicked;

    public IntPtr Hwnd { get; private set; }

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        // A static control with SS_NOTIFY sends the clicks that reach it, and has a class that
        // always exists.
        Hwnd = Native.CreateWindowEx(0, "static", "", Native.WS_CHILD | Native.WS_VISIBLE | Native.WS_CLIPCHILDREN | Native.SS_NOTIFY,
            0, 0, 1, 1, hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        var handle = Hwnd;
        Dispatcher.BeginInvoke(new Action(() => HandleReady?.Invoke(handle)));
        return new HandleRef(this, Hwnd);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        Native.DestroyWindow(hwnd.Handle);
        Hwnd = IntPtr.Zero;
    }

    protected override IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        switch (msg)
        {
            case Native.WM_LBUTTONDBLCLK: DoubleClicked?.Invoke(); break;
            case Native.WM_LBUTTONUP: Clicked?.Invoke(); break;
            case Native.WM_MOUSEMOVE: MouseMoved?.Invoke(); break;
        }
        return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
    }

    /// <summary>Hides the pointer over the video in fullscreen; ShowCursor counts, so each change is made once.</summary>
    public void HideCursor(bool hide)
    {
        if (hide == _cursorHidden) return;
        _cursorHidden = hide;
        Native.ShowCursor(!hide);
    }
}
