using System.Windows;

namespace EVRARO;

/// <summary>창의 보통 자리(DIP): 읽고, 놓고, 화면 위에 있는지 본다.</summary>
public static class SessionFrame
{
    /// <summary>최대화·최소화 중이면 그 전의 보통 자리.</summary>
    public static Rect Current(Window window) => window.WindowState == WindowState.Normal
        ? new Rect(window.Left, window.Top, window.Width, window.Height)
        : window.RestoreBounds;

    /// <summary>
    /// The start location is set to Manual before Left and Top, so the startup placement does not
    /// replace the restored position.
    /// </summary>
    public static void Apply(Window window, Rect frame)
    {
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = frame.X;
        window.Top = frame.Y;
        window.Width = frame.Width;
        window.Height = frame.Height;
    }

    /// <summary>크기가 있고, 제목 줄이 어느 화면의 작업 영역에 잡을 만큼 걸쳐 있는가.</summary>
    public static bool IsUsable(Rect frame)
    {
        // Frames smaller than 100×60 DIP, or with a non-finite position, are rejected before any
        // screen is checked.
        if (frame.IsEmpty || !double.IsFinite(frame.X) || !double.IsFinite(frame.Y) || frame.Width < 100 || frame.Height < 60)
            return false;
        // 화면은 픽셀, 창 자리는 DIP: 주 화면으로 비율을 잡는다.
        double scale = System.Windows.Forms.Screen.PrimaryScreen is { } primary && SystemParameters.PrimaryScreenWidth > 0
            ? primary.Bounds.Width / SystemParameters.PrimaryScreenWidth : 1;
        // The title bar is taken as a band 32 DIP tall along the top edge of the frame.
        var title = new Rect(frame.X, frame.Y, frame.Width, 32);
        return System.Windows.Forms.Screen.AllScreens.Any(s =>
        {
            // Working areas come in pixels and are divided by the primary scale. For example, 2880
            // px over 1920 DIP gives a scale of 1.5, so a 1920 px wide area becomes 1280 DIP.
            var area = new Rect(s.WorkingArea.X / scale, s.WorkingArea.Y / scale, s.WorkingArea.Width / scale, s.WorkingArea.Height / scale);
            area.Intersect(title);
            // At least 64×16 DIP of the title band must lie on a single screen, so there is enough
            // to grab with the mouse.
            return !area.IsEmpty && area.Width >= 64 && area.Height >= 16;
        });
    }
}
