using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace EVRARO;

/// <summary>
/// 단축키 표의 시스템 전체 단축키를 이 도구 몫으로 잡아 두고, 눌리면 그 id 로 부른다.
/// 다른 AX 도구가 쥔 키는 그 도구에 맡기되, force 면 놓아 달라 하고 가져온다.
/// </summary>
public sealed class HotkeyRelay(string toolId, Func<IReadOnlyDictionary<string, string>> shortcuts, Action<string> onHotkey, Func<bool> force)
    : IDisposable
{
    const int WM_HOTKEY = 0x0312;
    const uint MOD_NOREPEAT = 0x4000;
    const string Title = "AX.HotkeyRelay";
    static readonly IntPtr HWND_MESSAGE = new(-3);
    /// <summary>다른 AX 도구에게 키 하나(wParam 수식 키, lParam 가상 키)를 놓아 달라는 메시지.</summary>
    static readonly int ReleaseMessage = RegisterWindowMessage("AX.HotkeyRelease");

    HwndSource? _window;
    readonly Dictionary<int, (string Id, uint Modifiers, uint Vk)> _held = [];

    public void Start()
    {
        if (_window is not null) return;
        _window = new HwndSource(new HwndSourceParameters(Title) { ParentWindow = HWND_MESSAGE, WindowStyle = 0 });
        _window.AddHook(OnMessage);
        Register();
    }

    /// <summary>바뀐 단축키 표로 다시 잡는다.</summary>
    public void Reload()
    {
        if (_window is null) return;
        Unregister();
        Register();
    }

    public void Dispose()
    {
        if (_window is null) return;
        Unregister();
        _window.Dispose();
        _window = null;
    }

    void Register()
    {
        var keys = shortcuts();
        int next = 1;
        foreach (var def in Shortcuts.All.Where(s => s.Global))
        {
            if (!ShortcutKey.TryParse(keys.GetValueOrDefault(def.Id, ""), out var key)) continue;
            uint modifiers = (uint)key.Modifiers, vk = (uint)KeyInterop.VirtualKeyFromKey(key.Key);
            int id = next++;
            bool taken = RegisterHotKey(_window!.Handle, id, modifiers | MOD_NOREPEAT, vk);
            if (!taken && force())
            {
                AskRelease(modifiers, vk);
                taken = RegisterHotKey(_window.Handle, id, modifiers | MOD_NOREPEAT, vk);
            }
            if (taken) _held[id] = (def.Id, modifiers, vk);
            else CrashGuard.Note("hotkeys", $"{toolId}: {keys[def.Id]} 단축키를 잡지 못했습니다({def.Label})");
        }
    }

    void Unregister()
    {
        foreach (var id in _held.Keys) UnregisterHotKey(_window!.Handle, id);
        _held.Clear();
    }

    // 다른 AX 도구의 중계 창마다 그 키를 놓아 달라 한다.
    void AskRelease(uint modifiers, uint vk)
    {
        for (var other = FindWindowEx(HWND_MESSAGE, IntPtr.Zero, null, Title); other != IntPtr.Zero;
             other = FindWindowEx(HWND_MESSAGE, other, null, Title))
            if (other != _window!.Handle)
                SendMessageTimeout(other, ReleaseMessage, (IntPtr)modifiers, (IntPtr)vk, SMTO_ABORTIFHUNG, 500, out _);
    }

    IntPtr OnMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && _held.TryGetValue(wParam.ToInt32(), out var key))
        {
            handled = true;
            onHotkey(key.Id);
        }
        else if (msg == ReleaseMessage)
        {
            handled = true;
            foreach (var (id, held) in _held.Where(h => h.Value.Modifiers == (uint)wParam && h.Value.Vk == (uint)lParam).ToList())
            {
                UnregisterHotKey(hwnd, id);
                _held.Remove(id);
            }
        }
        return IntPtr.Zero;
    }

    const uint SMTO_ABORTIFHUNG = 0x0002;

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int RegisterWindowMessage(string lpString);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string? className, string? windowName);

    [DllImport("user32.dll")]
    static extern IntPtr SendMessageTimeout(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);
}
