using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace EVRARO;

/// <summary>
/// 영상이 그려질 창 - 자식 창을 만들어 핸들을 mpv 에 건넨다. 화면에 놓이지 않은
/// 동안은 핸들이 없고, 놓이면 그때 만들어진다(Created).
/// </summary>
public sealed class MpvHost : HwndHost
{
    public event EventHandler? Created;

    public nint Window { get; private set; }

    private double _aspect;

    /// <summary>표시할 영상 비율(너비÷높이) - 0 이면 컨테이너 전체를 쓴다.</summary>
    public double Aspect
    {
        get => _aspect;
        set
        {
            // NaN, infinite and negative values fall back to 0. Because NaN never equals itself,
            // it would otherwise re-measure on every set.
            if (!double.IsFinite(value) || value < 0) value = 0;
            if (_aspect == value) return;
            _aspect = value;
            InvalidateMeasure();
        }
    }

    /// <summary>컨테이너 안에서 영상 비율만큼만 차지한다. 나머지는 창 쪽 곁여백.</summary>
    protected override Size MeasureOverride(Size constraint)
    {
        var (width, height) = (constraint.Width, constraint.Height);
        // Unbounded or empty space has nothing to fit, and this check also keeps height from being
        // a zero divisor.
        if (double.IsInfinity(width) || double.IsInfinity(height) || width <= 0 || height <= 0)
            return base.MeasureOverride(constraint);
        if (_aspect > 0)
        {
            // Keep height and narrow the width when the box is wider than the picture. For
            // example, 1600×900 at 4/3 gives 1200×900.
            if (width / height > _aspect) width = height * _aspect;
            else height = width / _aspect;
        }
        return new(width, height);
    }

    protected override HandleRef BuildWindowCore(HandleRef parent)
    {
        // mpv 가 그릴 자식 창(static)을 만든다
        Window = CreateWindowEx(0, "static", "",
            0x56000004 /* WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS | WS_CLIPCHILDREN | SS_BLACKRECT */, 0, 0, 1, 1,
            parent.Handle, nint.Zero, nint.Zero, nint.Zero);

        // Raised later, not inline, so the host has taken the handle before handlers read Window.
        Dispatcher.BeginInvoke(() => Created?.Invoke(this, EventArgs.Empty));
        return new(this, Window);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        DestroyWindow(hwnd.Handle);
        // Cleared so no one passes on a destroyed handle.
        Window = nint.Zero;
    }

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowEx(int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint hwnd);
}
