using System.Collections.Specialized;
using System.Windows;

namespace EVRARO;

/// <summary>탐색기와 주고받는 파일 끌기</summary>
public static class FileDrag
{
    /// <summary>파일 목록을 실은 끌기 자료 — extra 로 안에서만 쓰는 것을 더 싣는다</summary>
    public static DataObject Data(IEnumerable<string> paths, Action<DataObject> extra)
    {
        var files = new StringCollection();
        files.AddRange(paths.ToArray());
        var data = new DataObject();
        data.SetFileDropList(files);
        extra(data);
        return data;
    }

    public static DragDropEffects Start(DependencyObject source, DataObject data) =>
        DragDrop.DoDragDrop(source, data, DragDropEffects.Copy | DragDropEffects.Move);

    /// <summary>밖에서 온 파일 — 기본은 복사, Shift 를 누르고 있으면 옮기기 (Ctrl 은 복사)</summary>
    public static DragDropEffects FromOutside(DragEventArgs e)
    {
        var wanted = e.KeyStates.HasFlag(DragDropKeyStates.ShiftKey) && !e.KeyStates.HasFlag(DragDropKeyStates.ControlKey)
            ? DragDropEffects.Move : DragDropEffects.Copy;
        return e.AllowedEffects.HasFlag(wanted) ? wanted
            : e.AllowedEffects.HasFlag(DragDropEffects.Copy) ? DragDropEffects.Copy
            : e.AllowedEffects & DragDropEffects.Move;
    }
}
