using System.Windows;

namespace EVRARO;

public sealed partial class ShotSettings
{
    /// <summary>저장된 자리를 WPF 의 Rect 로. 없으면 null.</summary>
    public static Rect? ToRect(StoredFrame? frame)
        => frame is { } f ? new Rect(f.X, f.Y, f.W, f.H) : null;
}
