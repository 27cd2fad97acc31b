/*
 * Declares the track record and outcome enums of the player window, plus the Win32 structures,
 * constants and user32, dwmapi and kernel32 imports it relies on for z-order, extended styles, hit
 * testing, placement and execution state.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace EVRARO;

public partial class PlayerWindow : Window
{
    internal readonly record struct Track(long Id, string Type, string Title, string Lang, string Codec, bool External, string ExternalFile, int? FfIndex);

    internal enum Entry
    {
        Media,
        List,
        Refused,
    }

    internal enum GrabOutcome
    {
        Frame,
        Empty,
        TimedOut,
        Failed,
    }

    /// <summary>
    /// These structs mirror the Win32 POINT and RECT layouts field for field; reordering or
    /// retyping fields would corrupt what the native calls write.
    /// </summary>
    struct NativePoint
    {
        public int X;
        public int Y;
    }

    struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    struct PlacementPoint
    {
        public int X;
        public int Y;
    }

    struct PlacementRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Matches WINDOWPLACEMENT; Length must hold the struct's size before GetWindowPlacement or
    /// SetWindowPlacement, which otherwise fail.
    /// </summary>
    struct WindowPlacement
    {
        public int Length;
        public int Flags;
        public int ShowCmd;
        public PlacementPoint MinPosition;
        public PlacementPoint MaxPosition;
        public PlacementRect NormalPosition;
    }

    // ---- Win32 ----

    static readonly nint HWND_TOPMOST = new(-1);
    /// <summary>
    /// Along with HWND_TOPMOST, passed as hWndInsertAfter to SetWindowPos to pin or unpin the
    /// window above non-topmost windows.
    /// </summary>
    static readonly nint HWND_NOTOPMOST = new(-2);
    /// <summary>
    /// Index for GetWindowLong and SetWindowLong that selects the extended style word, where the
    /// WS_EX flags below live.
    /// </summary>
    const int GWL_EXSTYLE = -20;
    const int WS_EX_NOACTIVATE = 0x08000000;
    const int WS_EX_TOOLWINDOW = 0x00000080;
    const int WsExTransparent = 0x00000020;
    const int WM_GETMINMAXINFO = 0x0024;
    const int WM_ENTERSIZEMOVE = 0x0231;
    const int WM_EXITSIZEMOVE = 0x0232;
    const int WM_NCHITTEST = 0x0084;
    /// <summary>
    /// Hit-test codes a WM_NCHITTEST handler can return so a borderless window resizes from that
    /// edge or corner.
    /// </summary>
    const int HTRIGHT = 11;
    const int HTTOP = 12;
    const int HTTOPLEFT = 13;
    const int HTTOPRIGHT = 14;
    const int HTBOTTOM = 15;
    const int HTBOTTOMLEFT = 16;
    const int HTBOTTOMRIGHT = 17;
    /// <summary>
    /// Combined, these let SetWindowPos change only the z-order without moving, resizing or
    /// focusing the window.
    /// </summary>
    const uint SWP_NOSIZE = 0x0001;
    const uint SWP_NOMOVE = 0x0002;
    const uint SWP_NOACTIVATE = 0x0010;

    [DllImport("user32.dll")]
    static extern bool SetWindowPos(nint hWnd, nint hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

    /// <summary>
    /// With CharSet.Unicode the runtime binds to the W-suffixed exports, such as GetWindowLongW.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetWindowLong(nint hWnd, int index);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int SetWindowLong(nint hWnd, int index, int value);

    [DllImport("user32.dll")]
    static extern bool GetWindowRect(nint hWnd, out NativeRect rect);

    [DllImport("user32.dll")]
    static extern bool GetCursorPos(out NativePoint point);

    [DllImport("user32.dll")]
    static extern bool GetWindowPlacement(nint hWnd, ref WindowPlacement placement);

    [DllImport("user32.dll")]
    static extern bool SetWindowPlacement(nint hWnd, ref WindowPlacement placement);

    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    static extern bool ShowWindow(nint hWnd, int command);

    [DllImport("user32.dll")]
    static extern nint GetForegroundWindow();

    /// <summary>
    /// capacity must not exceed the StringBuilder's capacity; the return is the copied length, 0 on
    /// failure.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetClassName(nint hWnd, StringBuilder name, int capacity);

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint SendMessage(nint hWnd, int message, nint wParam, nint lParam);

    /// <summary>
    /// Returns an HRESULT instead of throwing; size is the byte size of value, 4 for an int.
    /// </summary>
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    [DllImport("kernel32.dll")]
    static extern uint SetThreadExecutionState(uint flags);

    [DllImport("kernel32.dll")]
    static extern bool SetProcessWorkingSetSize(nint process, nint minimum, nint maximum);
}
