using System.Windows;
using System.Windows.Media;

namespace EVRARO;

/// <summary>화면 나무에서 찾기</summary>
public static class VisualFind
{
    /// <summary>parent 아래에서 처음 만나는 T — 가까운 것부터</summary>
    public static T? Child<T>(DependencyObject parent) where T : DependencyObject
    {
        var queue = new Queue<DependencyObject>([parent]);
        while (queue.TryDequeue(out var at))
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(at); i++)
            {
                var child = VisualTreeHelper.GetChild(at, i);
                if (child is T found) return found;
                queue.Enqueue(child);
            }
        return null;
    }
}
