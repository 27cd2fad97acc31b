using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace EVRARO;

/// <summary>Win32 창 도우미: 앞으로 올리기, 테두리 없는 창의 최대화 크기.</summary>
public static class WindowHelpers
{
    /// <summary>창을 펼쳐 맨 앞으로 올리고 활성화합니다.</summary>
    public static void BringToFront(Window window)
    {
        // The window is restored first; bringing a minimized window forward would not show it.
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        var handle = new WindowInteropHelper(window).Handle;
        // The handle is zero until the window has been created, and then only the z-order and
        // Activate steps run.
        if (handle != IntPtr.Zero) SetForegroundWindow(handle);
        // 앞 창을 넘겨받지 못해도 z 순서만은 맨 위로 올린다.
        var topmost = window.Topmost;
        window.Topmost = true;
        window.Topmost = topmost;
        window.Activate();
    }

    /// <summary>WM_GETMINMAXINFO: 테두리 없는 창이 작업 표시줄을 덮지 않고 제 모니터의 작업 영역으로 최대화되게 합니다.</summary>
    public static void ClampMaximized(IntPtr hwnd, IntPtr lParam)
    {
        var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        // Size must be filled in before GetMonitorInfo, which reads it to know the struct layout.
        var info = new MONITORINFO { Size = Marshal.SizeOf<MONITORINFO>() };
        // If the monitor cannot be read, the limits Windows proposed are left unchanged.
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info)) return;
        var limits = Marshal.PtrToStructure<MINMAXINFO>(lParam);
        // MaxPosition is relative to the monitor, not the virtual screen. For example, a work area
        // starting at y=40 on a monitor at y=0 gives MaxPosition.Y = 40.
        limits.MaxPosition.X = info.Work.Left - info.Monitor.Left;
        limits.MaxPosition.Y = info.Work.Top - info.Monitor.Top;
        limits.MaxSize.X = info.Work.Right - info.Work.Left;
        limits.MaxSize.Y = info.Work.Bottom - info.Work.Top;
        Marshal.StructureToPtr(limits, lParam, false);
    }

    const uint MONITOR_DEFAULTTONEAREST = 2;

    [StructLayout(LayoutKind.Sequential)]
    struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// The field order must match the Win32 MINMAXINFO layout, because the struct is marshalled
    /// straight from lParam.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct MINMAXINFO { public POINT Reserved, MaxSize, MaxPosition, MinTrackSize, MaxTrackSize; }

    [StructLayout(LayoutKind.Sequential)]
    struct MONITORINFO { public int Size; public RECT Monitor, Work; public uint Flags; }

    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
}
