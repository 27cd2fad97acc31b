/*
 * Holds the windowed player's event handlers and small helpers: keyframe animations, seek-bar
 * painting, typed reads from JSON nodes, and menu-line builders. The seek painting methods share
 * the pools _seekShapes and _seekGradients, indexed by a `shown` counter passed by ref, so each
 * painted segment reuses the next pooled rectangle and its own gradient. Timer ticks and window
 * events (state, size, activation, mouse) forward to clock, layout, focus and memory-trim
 * routines.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using Control = System.Windows.Controls.Control;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using Clipboard = System.Windows.Clipboard;
using CheckBox = System.Windows.Controls.CheckBox;
using Cursors = System.Windows.Input.Cursors;
using DragEventArgs = System.Windows.DragEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using Brushes = System.Windows.Media.Brushes;
using CornerRadius = System.Windows.CornerRadius;
using ComboBox = System.Windows.Controls.ComboBox;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using ToolTip = System.Windows.Controls.ToolTip;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Canvas = System.Windows.Controls.Canvas;
using ContextMenu = System.Windows.Controls.ContextMenu;
using TextBlock = System.Windows.Controls.TextBlock;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace EVRARO;

/// <summary>창 모드 화면.</summary>
public partial class PlayerWindow : Window
{
    /// <summary>
    /// Turns each (ms, value) pair into an ease-out cubic keyframe at that offset, with all frames
    /// sharing one easing instance; HoldEnd keeps the last value once the animation ends. For
    /// example, [(0, 0), (200, 1)] rises from 0 to 1 over 200 ms and stays at 1.
    /// </summary>
    internal static DoubleAnimationUsingKeyFrames Keyframes((int ms, double value)[] keys)
    {
        var animation = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.HoldEnd };
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        foreach (var (ms, value) in keys)
        {
            animation.KeyFrames.Add(new EasingDoubleKeyFrame(
                value, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms)), ease));
        }
        return animation;
    }

    internal readonly record struct PauseMarkShape(double CenterX, double CenterY, double Diameter);

    /// <summary>
    /// Paints the segment from left to right as played progress. A segment that ends at or before
    /// 80% of `played`, or any segment when nothing is played, gets solid SeekRed. Otherwise it
    /// gets a gradient from red at `arriving` to SeekPink at `played`. For example, with played =
    /// 100, arriving is 80.
    /// </summary>
    void PaintPlayedSegment(double left, double right, double top, double thick, double played,
        ref int shown)
    {
        double arriving = played * 0.8, y = 0;
        if (right <= arriving || played <= 0)
        {
            PaintSegment(left, right, top, thick, SeekRed, ref shown);
            return;
        }
        // Segments narrower than half a pixel are dropped before a gradient slot is touched, so
        // `shown` does not advance for them.
        if (right - left < 0.5)
        {
            return;
        }
        // Pads the gradient list with nulls so index `shown` exists. Each rectangle slot owns its
        // own brush, so moving one segment's gradient points never shifts another's.
        while (_seekGradients.Count <= shown)
        {
            _seekGradients.Add(null);
        }
        if (_seekGradients[shown] is not { } fill)
        {
            GradientStopCollection stops = new()
            {
                new GradientStop(Color.FromRgb(0xFF, 0x00, 0x33), 0),
                new GradientStop(SeekPink, 1),
            };
            _seekGradients[shown] = fill = new LinearGradientBrush(
                stops, new Point(0, 0), new Point(1, 0)) { MappingMode = BrushMappingMode.Absolute };
        }
        // Absolute mapping puts the points in the rectangle's own coordinates, hence the
        // subtraction of left. With left = 50, played = 100, the gradient runs from x = 30 to x =
        // 50; y stays 0 because the gradient is horizontal.
        fill.StartPoint = new Point(arriving - left, y);
        fill.EndPoint = new Point(played - left, y);
        PaintSegment(left, right, top, thick, fill, ref shown);
    }

    /// <summary>
    /// Places the pooled rectangle at index `shown` over the segment and advances `shown`. When the
    /// pool is exactly used up, it creates a rectangle and adds it to SeekPaint. Segments narrower
    /// than half a pixel are skipped without consuming a slot.
    /// </summary>
    void PaintSegment(double left, double right, double top, double thick,
        Brush fill, ref int shown)
    {
        if (right - left < 0.5)
        {
            return;
        }
        Rectangle shape;
        // Growth relies on `shown` never exceeding the pool size, so at most one rectangle is
        // appended per call.
        if (shown == _seekShapes.Count)
        {
            shape = new Rectangle
            {
                IsHitTestVisible = false,
                RadiusX = 1,
                RadiusY = 1,
            };
            _seekShapes.Add(shape);
            SeekPaint.Children.Add(shape);
        }
        shape = _seekShapes[shown++];
        // Visibility and Fill are written only when they differ, so reused rectangles avoid
        // redundant property changes on every repaint.
        if (shape.Visibility != Visibility.Visible)
        {
            shape.Visibility = Visibility.Visible;
        }
        if (shape.Fill != fill)
        {
            shape.Fill = fill;
        }
        shape.Width = right - left;
        shape.Height = thick;
        Canvas.SetLeft(shape, left);
        Canvas.SetTop(shape, top);
    }

    /// <summary>
    /// Returns null when the key is absent, the node is not a JSON value, or the value is not a
    /// string.
    /// </summary>
    static string? ReadString(string key, JsonNode item)
    {
        return item[key] is JsonValue value && value.TryGetValue<string>(out string? text) ? text : null;
    }

    static long? ReadLong(string key, JsonNode item)
    {
        // The number is read as a double and then truncated, so 3.9 becomes 3. Missing or
        // non-numeric values give null.
        return item[key] is JsonValue value && value.TryGetValue<double>(out double number) ? (long)number : null;
    }

    static bool ReadFlag(string key, JsonNode item)
    {
        // Absent, non-boolean or false values all yield false.
        return item[key] is JsonValue value && value.TryGetValue<bool>(out bool flag) && flag;
    }

    internal static string? StringOf(string? text)
    {
        // Blank or whitespace-only text becomes null; any other text, such as " a ", is returned
        // unchanged.
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    internal static string? TextOrNull(string text)
    {
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    void OnClockTick(object? sender, EventArgs e) => SyncClock();

    void OnHideTick(object? sender, EventArgs e) => HideControls(false);

    void OnTrimTick(object? sender, EventArgs e)
    {
        // The timer is stopped first so each start leads to exactly one trim.
        _trimTimer.Stop();
        TrimWorkingSet();
    }

    /// <summary>'항상 위' 줄을 메뉴에 붙인다.</summary>
    void AddTopmostLine(ContextMenu menu)
    {
        menu.Items.Add(AxToolbar.MenuLine(
            "항상 위", "Icon.Pin",
            () => SetAlwaysOnTop(!_alwaysOnTop),
            _alwaysOnTop));
    }

    void OnPendingOpen(object? sender, EventArgs e)
    {
        // The request is cleared before Open runs, so a later tick cannot reopen the same path.
        if (_pending is { } next)
        {
            _pending = null;
            Open(next.path, next.start, next.autoPlay);
        }
    }

    void OnHandleReady(object? sender, EventArgs e)
    {
        // The message hook can only be added once the native handle exists, which is why this runs
        // on handle readiness.
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WindowProc);
        PlayerHost.AttachSignals(this);
    }

    void OnWindowStateChanged(object? sender, EventArgs e)
    {
        Trace(() => $"창 상태 {WindowState} · 창 {WindowRectText(HandleOf(this))}");
        UpdateMaximizeGlyph();
        PlaceControlsSoon();
        // Trims memory only when minimized while paused; a playing window keeps its working set.
        if (WindowState == WindowState.Minimized && !_playing)
        {
            TrimWorkingSet();
        }
    }

    void OnPlaceNeeded(object? sender, EventArgs e) => PlaceControls();

    void OnBodySizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // The bar is rescaled to the new height before controls are placed, so placement uses the
        // updated bar size.
        ScaleBar(e.NewSize.Height);
        PlaceControls();
    }

    void OnWindowLoaded(object? sender, RoutedEventArgs e)
    {
        CreateControls();
    }

    void OnBarSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        FoldBar();
    }

    void OnToolbarLoaded(object? sender, RoutedEventArgs e) => WhitenToolbar();

    void OnMouseLeftWindow(object? sender, MouseEventArgs e) => LeaveIfOutside();

    void OnWindowDeactivated(object? sender, EventArgs e)
    {
        Trace(() => "앞 창 내줌");
        LeaveSoon();
    }

    void OnActivatedKeepFocus(object? sender, EventArgs e) => KeepKeyFocusSoon(this);

    void OnActivatedTrace(object? sender, EventArgs e) => Trace(() => "앞 창 됨");

    void OnActivatedRaise(object? sender, EventArgs e)
    {
        // 전체 화면에서 내려 두었던 창을 다시 맨 위로 올린다.
        if (_fullscreen && _loweredInFullscreen)
        {
            _loweredInFullscreen = false;
            // Re-raises to topmost without changing size or position and without activating the
            // window.
            SetWindowPos(HandleOf(this), HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
        }
    }

    void OnMouseKeyHint(object? sender, MouseEventArgs e)
    {
        // Shows the key hint once; `_keyHintShown` is only set here, so later hovers stay silent.
        if (_fullscreen && !IsActive && !OwnsForeground() && !_keyHintShown)
        {
            _keyHintShown = true;
            Osd("키를 쓰려면 화면을 한 번 누르세요", 2500);
        }
    }

    void OnRestingMarkPress(object? sender, MouseButtonEventArgs e) => DismissRestingMark();

    void OnOutsidePress(object? sender, MouseButtonEventArgs e) => CloseSettingsOnOutside(e, true);

    void OpenPath(string path) => Open(path, null, false);

    void ClosePlaylist()
    {
        PlaylistToggle.IsChecked = false;
    }

    System.Windows.Controls.MenuItem SendMenuFor(IReadOnlyList<string> paths)
    {
        return Sessions.SendMenu(paths);
    }

    void OnNotify(object? sender, string text) => Notify(text);

    /// <summary>이름·단축키·사용 가능·눌림표를 가진 메뉴 한 줄.</summary>
    internal static System.Windows.Controls.MenuItem Item(string header, string gesture,
        Action act, bool enabled = true, bool? check = null)
    {
        // A check of true shows ✓. False and null both leave an empty slot of width TitleGap.
        System.Windows.Controls.MenuItem item = new()
        {
            Header = header,
            InputGestureText = gesture,
            IsEnabled = enabled,
            // 칸을 항상 잡아 둔다 — 칸이 있는 줄과 없는 줄이 한 메뉴에 섞이면 글이 제각각 들어왔다
            Icon = new TextBlock
            {
                Text = check == true ? "✓" : "",
                Width = TitleGap,
                TextAlignment = TextAlignment.Center,
            },
        };
        item.Click += (_, _) => act();
        return item;
    }

    /// <summary><see cref="HoverGrow"/> 배율이 1이 아닌 첫 자손을 찾는다.</summary>
    internal static DependencyObject? FindScaled(DependencyObject parent)
    {
        // Searches depth first: a child is tested, then its whole subtree, before the next
        // sibling. It returns null when no descendant has a scale other than 1.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            DependencyObject node = VisualTreeHelper.GetChild(parent, i);
            if (HoverGrow.GetScale(node) != 1)
            {
                return node;
            }
            if (FindScaled(node) is { } found)
            {
                return found;
            }
        }
        return null;
    }
}
