using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EVRARO;

/// <summary>도구 막대의 더 보기 메뉴에 "보내기"를 더합니다: 키보드 포커스를 가진 칸(재생 목록 등)의 고른 경로를 보냅니다.</summary>
public sealed class SendPanes
{
    readonly AxToolbar _toolbar;
    readonly List<(FrameworkElement Pane, Func<IReadOnlyList<string>> Selected)> _panes = [];
    Func<IReadOnlyList<string>>? _focused;

    public SendPanes(AxToolbar toolbar)
    {
        _toolbar = toolbar;
        toolbar.MenuOpening += AddSendLine;
    }

    /// <summary>window 안에서 키보드 포커스가 옮겨 갈 때 어느 칸이 가졌는지 따라갑니다.</summary>
    public SendPanes Watch(Window window)
    {
        // If focus lands outside every registered pane, FirstOrDefault yields the default tuple,
        // whose Selected is null, so nothing will be sent.
        window.PreviewGotKeyboardFocus += (_, e) => _focused = e.NewFocus is Visual focus
            ? _panes.FirstOrDefault(p => p.Pane.IsAncestorOf(focus)).Selected
            : null;
        return this;
    }

    /// <summary>보낼 칸과 그 칸의 고른 경로.</summary>
    public SendPanes Add(FrameworkElement pane, Func<IReadOnlyList<string>> selected)
    {
        _panes.Add((pane, selected));
        return this;
    }

    void AddSendLine(ContextMenu menu)
    {
        // No send line is added when no pane has focus, nothing is selected, or no other tool
        // exists.
        if (_focused?.Invoke() is not { Count: > 0 } paths || _toolbar.SendMenu(paths) is not { } send) return;
        menu.Items.Add(new Separator());
        menu.Items.Add(send);
    }
}
