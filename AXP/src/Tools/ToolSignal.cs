using System.Runtime.InteropServices;

namespace EVRARO;

/// <summary>ToolSignal 의 종류(wParam). 3 은 설정이 바뀌었다는 신호로, PlayerHost.AttachSignals 가 받아 다시 읽는다.</summary>
public enum ToolSignalKind { Close = 1, SettingsChanged = 3 }

/// <summary>AX 프로세스들이 모든 창에 뿌리는 등록된 창 메시지: wParam = 종류, lParam = 보낸 프로세스 id. Windows 에서만 보낸다.</summary>
public static class ToolSignal
{
    /// <summary>등록된 메시지 번호. Windows 가 아니면 0.</summary>
    public static int Message { get; } = OperatingSystem.IsWindows() ? (int)RegisterWindowMessage("AX.ToolSignal" + ToolScope.Suffix) : 0;

    /// <summary>
    /// RegisterWindowMessage returns the same number for the same name in every process, so all AX
    /// processes of one user agree on it.
    /// </summary>
    public static void Post(ToolSignalKind kind)
    {
        // PostMessage returns without waiting for receivers. lParam carries this process id so a
        // receiver can tell its own broadcast apart.
        if (OperatingSystem.IsWindows()) PostMessage(HwndBroadcast, Message, (nint)kind, Environment.ProcessId);
    }

    /// <summary>
    /// 0xffff is HWND_BROADCAST, which posts to every top-level window.
    /// </summary>
    static readonly nint HwndBroadcast = 0xffff;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern uint RegisterWindowMessage(string name);

    [DllImport("user32.dll")]
    static extern bool PostMessage(nint window, int message, nint wParam, nint lParam);
}
