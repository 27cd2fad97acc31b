/*
 * Handles the player window's volume, mute and speed, sending each value to `_mpv` through `Set`.
 * It also builds borderless owned windows that carry the top dock, the bottom dock and the
 * playlist, and places them in physical screen pixels. It switches fullscreen on and off, and
 * shows or hides the controls based on mouse movement, an idle timer and loss of the foreground.
 * `CreateControls` must run before any placement, since it moves `TopDock` and `BottomDock` out of
 * `RootRows` into those windows. `PlaceControls` then fits them to the `Screen` element and chains
 * list placement, subtitle lift and mark updates. `ShowControls` and `HideControls` share
 * `_controlsShown`, and only a change of that flag starts a fade.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Window = System.Windows.Window;

namespace EVRARO;

public partial class PlayerWindow
{
    void OnVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        _lastVolume = e.NewValue;
        // The slider runs from 0 to 1 and mpv volume from 0 to 100, rounded to a whole number; a
        // slider value of 0.456 sends 46.
        _mpv?.Set("volume", Math.Round(e.NewValue * 100));
        // Raising the volume above zero clears mute. Dropping to zero does not set mute;
        // `UpdateSpeaker` only shows the off icon.
        if (e.NewValue > 0 && _muted) { _mpv?.Set("mute", false); _muted = false; }
        UpdateSpeaker();
    }

    void NudgeVolume(double delta)
    {
        // The value is rounded to hundredths before clamping, so repeated nudges don't build up
        // floating-point drift; 0.97 plus 0.05 gives 1.02, which clamps to 1.
        VolumeBar.Value = Math.Clamp(Math.Round((VolumeBar.Value + delta) * 100) / 100, 0, 1);
        FlashVolume();
    }

    void ToggleMute()
    {
        // Mute flips without touching the slider, so unmuting brings back the level it had before.
        _muted = !_muted;
        _mpv?.Set("mute", _muted);
        UpdateSpeaker();
        FlashVolume();
    }

    void UpdateSpeaker()
    {
        // The icon counts zero volume as off, but the "끔" text appears only while muted; at zero
        // volume the text reads 0%.
        var off = _muted || VolumeBar.Value <= 0;
        VolumeText.Text = _muted ? "끔" : $"{Math.Round(VolumeBar.Value * 100):0}%";
        if (TryFindResource(off ? "Icon.SpeakerOff" : "Icon.Speaker") is Geometry icon) SpeakerGlyph.Data = icon;
        MuteButton.ToolTip = (off ? "소리 켜기 · " : "소리 끄기 · ") + KeyFor("player.mute");
    }

    void SetSpeed(int hundredths)
    {
        // Speed is held in hundredths, with 10 (0.1x) as the floor. `SpeedStep` doesn't clamp, so
        // this is where the range is enforced.
        _speed = Math.Clamp(hundredths, 10, MaxSpeed);
        _mpv?.Set("speed", SpeedValue);
        RefreshSettingsPanel();
        Osd("속도 " + SpeedLabel(_speed), 1200);
    }

    /// <summary>
    /// Stepping up goes to the next multiple of 10 strictly above, and stepping down to the
    /// previous one strictly below. Up from 125 gives 130, down from 125 gives (134/10 − 1) × 10 =
    /// 120, and down from 130 also gives 120.
    /// </summary>
    internal static int SpeedStep(int hundredths, int direction) =>
        direction > 0 ? (hundredths / 10 + 1) * 10 : ((hundredths + 9) / 10 - 1) * 10;

    /// <summary>
    /// 100 gives "보통", 125 gives "1.25배" and 150 gives "1.5배". The invariant culture keeps the
    /// decimal separator a dot on every locale.
    /// </summary>
    internal static string SpeedLabel(int hundredths) =>
        hundredths == 100 ? "보통" : (hundredths / 100.0).ToString("0.##", CultureInfo.InvariantCulture) + "배";

    /// <summary>
    /// This is a logarithmic scale: the slider equals log base 100 of hundredths/10. So 10 maps to
    /// 0, 100 to 0.5 and 1000 to 1.
    /// </summary>
    internal static double SpeedToSlider(int hundredths) => Math.Log(hundredths / 10.0) / Math.Log(100);

    /// <summary>
    /// This inverts `SpeedToSlider` and snaps to a multiple of 10 within 10 to 1000. A value of 0.6
    /// gives 100^0.6 ≈ 15.85, which rounds to 16, giving 160.
    /// </summary>
    internal static int SliderToSpeed(double value) =>
        (int)Math.Round(Math.Pow(100.0, Math.Clamp(value, 0, 1))) * 10;

    void OnSubtitleClick(object sender, RoutedEventArgs e) => CycleSubtitle();

    void OnPlaylistToggled(object sender, RoutedEventArgs e)
    {
        _lastPlaylistOpen = PlaylistToggle.IsChecked == true;
        // If the open state can't be saved because of an IO or access error, the toggle still
        // takes effect; other exceptions propagate.
        try { PlayerHost.Player.SetPlaylistOpen(_lastPlaylistOpen); } catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
        if (_listWindow is null) return;
        // `Show` must come first, because `PlaceList` returns early for a window that isn't
        // visible.
        if (_lastPlaylistOpen) { _listWindow.Show(); PlaceList(); }
        else _listWindow.Hide();
    }

    void PlaceList()
    {
        var window = _listWindow;
        // `PointToScreen` needs the main window connected to a presentation source, so an
        // unattached window is skipped.
        if (window is null || !window.IsVisible || PresentationSource.FromVisual(this) is null) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        // `PointToScreen` and `WorkingArea` are in device pixels, while the bar heights are in
        // DIPs. The next lines multiply the heights by `DpiScaleY` so all values share one unit.
        var topLeft = RootRows.PointToScreen(new Point(0, 0));
        var bottomRight = RootRows.PointToScreen(new Point(RootRows.ActualWidth, RootRows.ActualHeight));
        var work = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle).WorkingArea;
        var barTop = TopDock.Visibility == Visibility.Visible ? TopBar.ActualHeight * dpi.DpiScaleY : 0;
        var barBottom = BottomDock.ActualHeight * dpi.DpiScaleY;
        // 재생 목록이 열려도 화면을 덮지 않고 목록은 그 옆에 앉는다.
        const bool overlay = false;
        // With both flags false, the list sits flush against the working area's right edge. At
        // scale 1.5 it is 330 × 1.5 = 495 px wide, so a right edge of 1920 puts its left side at
        // 1425.
        const bool onLeft = false;
        PlaceFloat(window, scale =>
        {
            var width = Theme.Role("list.width", 330) * scale;
            var right = work.Right;
            var left = onLeft ? work.Left : overlay ? Math.Max(topLeft.X, right - width) : right - width;
            // The height spans from below the top bar to above the bottom dock, and is at least 1
            // px so the rectangle never collapses.
            return new Rect(left, topLeft.Y + barTop, width,
                Math.Max(bottomRight.Y - barBottom - topLeft.Y - barTop, 1));
        });
        _list.SetOverlay(overlay, onLeft);
        // The list follows the main window's z-order: topmost in fullscreen or when always-on-top
        // is set.
        window.Topmost = _fullscreen || _alwaysOnTop;
    }

    /// <summary>place(배율)로 자리를 재어 놓고, 놓은 뒤 배율이 바뀌었으면 다시 재어 한 번 더 놓는다.</summary>
    void PlaceFloat(Window window, Func<double, Rect> place)
    {
        // The handle is zero until the window's source is created, that is, before its first
        // `Show`.
        var hwnd = new WindowInteropHelper(window).Handle;
        var scale = VisualTreeHelper.GetDpi(hwnd == IntPtr.Zero ? this : window).DpiScaleX;
        var pos = place(scale);
        // Without a handle, `SetWindowPos` can't be used, so the pixel rectangle is turned into
        // DIPs with the main window's DPI and set through the WPF properties.
        if (hwnd == IntPtr.Zero) { var d = VisualTreeHelper.GetDpi(this); window.Left = pos.X / d.DpiScaleX; window.Top = pos.Y / d.DpiScaleY; window.Width = pos.Width / d.DpiScaleX; window.Height = pos.Height / d.DpiScaleY; return; }
        const uint Flags = 0x0004 | SWP_NOACTIVATE | 0x0200; // SWP_NOZORDER | SWP_NOACTIVATE | SWP_NOOWNERZORDER
        // Moving a window onto another monitor can change its DPI. The loop measures again and
        // places once more, so `SetWindowPos` runs at most twice; a second scale change is left as
        // it is.
        for (var pass = 0; pass < 2; pass++)
        {
            SetWindowPos(hwnd, IntPtr.Zero,
                (int)Math.Round(pos.X), (int)Math.Round(pos.Y),
                (int)Math.Round(pos.Width), (int)Math.Round(pos.Height), Flags);
            var now = VisualTreeHelper.GetDpi(window).DpiScaleX;
            if (Math.Abs(now - scale) < 0.001) return;
            scale = now;
            pos = place(scale);
        }
    }

    void WhitenToolbar()
    {
        var light = new SolidColorBrush(Color.FromRgb(245, 245, 245));
        // A frozen brush can be shared by all the controls below.
        light.Freeze();
        var controls = new List<Control>();
        // These elements are looked up by name inside `Sessions`. The `Border` ticks between the
        // tabs are collapsed, and the tabs and buttons get the light foreground.
        if (Sessions.FindName("ToolTabs") is Panel sessionTabs)
        {
            controls.AddRange(sessionTabs.Children.OfType<RadioButton>());
            foreach (var tick in sessionTabs.Children.OfType<Border>()) tick.Visibility = Visibility.Collapsed;
        }
        if (Sessions.FindName("MoreTab") is Control more) controls.Add(more);
        if (Sessions.FindName("ToolSwitch") is Control tools) controls.Add(tools);
        foreach (var control in controls)
        {
            control.Foreground = light;
            // The template is applied so its parts exist before `FindScaled` searches them for the
            // element that gets the hover scale.
            control.ApplyTemplate();
            if (FindScaled(control) is DependencyObject root) HoverGrow.SetScale(root, ToolbarGrow);
        }
    }

    /// <summary>
    /// Only the forward neighbour is checked; no previous button is updated here.
    /// </summary>
    void UpdateNavButtons() => NextButton.IsEnabled = _list.HasNeighbour(1);

    void SetListTyping(bool typing)
    {
        if (_listWindow is null) return;
        var hwnd = new WindowInteropHelper(_listWindow).Handle;
        if (hwnd == IntPtr.Zero) return;
        // The list window normally carries `WS_EX_NOACTIVATE`, so clicks don't take focus from the
        // player. Typing needs the flag removed and the list activated.
        var style = GetWindowLong(hwnd, GWL_EXSTYLE);
        if (typing) SetWindowLong(hwnd, GWL_EXSTYLE, style & ~WS_EX_NOACTIVATE);
        else
        {
            // Whether the list was active is read before the flag returns; if it was, the main
            // window is reactivated so keys go back to the player.
            var wasActive = _listWindow.IsActive;
            SetWindowLong(hwnd, GWL_EXSTYLE, style | WS_EX_NOACTIVATE);
            if (wasActive) Activate();
        }
        if (typing) { _listWindow.Activate(); return; }
    }

    void ToggleFullscreen(string from = "")
    {
        // The flag flips first, and the rest of the method branches on its new value.
        _fullscreen = !_fullscreen;
        var hwnd = new WindowInteropHelper(this).Handle;
        if (_fullscreen)
        {
            var screen = System.Windows.Forms.Screen.FromHandle(hwnd).Bounds;
            // `GetWindowPlacement` requires `Length` to be set before the call. The result records
            // whether the saved placement can be used on exit.
            _placementBeforeFullscreen = new WindowPlacement { Length = Marshal.SizeOf<WindowPlacement>() };
            _hasPlacementBeforeFullscreen = GetWindowPlacement(hwnd, ref _placementBeforeFullscreen);
            Trace(() => $"전체 화면 들어감 · 부른 곳 {from} · 창 {WindowRectText(hwnd)} · 상태 {WindowState} · 고른 모니터 {screen.X},{screen.Y} {screen.Width}x{screen.Height}");
            _stateBeforeFullscreen = WindowState;
            TopDock.Visibility = Visibility.Collapsed;
            // The saved bounds and state are a fallback for exit if restoring the placement fails.
            _boundsBeforeFullscreen = SessionFrame.Current(this);
            // The window is set to Normal before the monitor-sized rectangle is applied; the
            // earlier state is already saved in `_stateBeforeFullscreen`.
            WindowState = WindowState.Normal;
            ResizeMode = ResizeMode.NoResize;
            SetWindowPos(hwnd, HWND_TOPMOST, screen.X, screen.Y, screen.Width, screen.Height, 0x0060); // SWP_FRAMECHANGED | SWP_SHOWWINDOW
            // The actual rectangle is compared with the monitor bounds, and on any mismatch the
            // same placement is applied once more.
            if (GetWindowRect(hwnd, out var fullscreenRect) && (
                fullscreenRect.Left != screen.X || fullscreenRect.Top != screen.Y ||
                fullscreenRect.Right - fullscreenRect.Left != screen.Width ||
                fullscreenRect.Bottom - fullscreenRect.Top != screen.Height))
            {
                Trace(() => $"전체 화면 자리 어긋남 · 창 {WindowRectText(hwnd)} · 다시 놓음");
                SetWindowPos(hwnd, HWND_TOPMOST, screen.X, screen.Y, screen.Width, screen.Height, 0x0060);
            }
            // The docks and the mark are made topmost so they stay above the now-topmost video
            // window.
            if (_top is not null && _bottom is not null) _top.Topmost = _bottom.Topmost = true;
            if (_mark is not null) _mark.Topmost = true;
            Trace(() => $"전체 화면 놓음 · 창 {WindowRectText(hwnd)}");
        }
        else
        {
            TopDock.Visibility = Visibility.Visible;
            Topmost = _alwaysOnTop;
            // Only the z-order changes here; `SWP_NOSIZE` and `SWP_NOMOVE` leave the restored
            // bounds to the code below.
            SetWindowPos(hwnd, _alwaysOnTop ? HWND_TOPMOST : HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
            if (_top is not null && _bottom is not null) _top.Topmost = _bottom.Topmost = _alwaysOnTop;
            if (_mark is not null) _mark.Topmost = _alwaysOnTop;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            _placementBeforeFullscreen.ShowCmd = ShowCmdAfterFullscreen(_placementBeforeFullscreen.ShowCmd);
            // If no placement was saved or `SetWindowPlacement` fails, the saved `SessionFrame`
            // bounds are applied and maximized is restored by hand.
            if (!_hasPlacementBeforeFullscreen || !SetWindowPlacement(hwnd, ref _placementBeforeFullscreen))
            {
                SessionFrame.Apply(this, _boundsBeforeFullscreen);
                if (_stateBeforeFullscreen == WindowState.Maximized) WindowState = WindowState.Maximized;
            }
            Cursor = null;
            Trace(() => $"전체 화면 나옴 · 부른 곳 {from} · 창 {WindowRectText(hwnd)} · 상태 {WindowState}");
            // The Esc hint is shown only the first time fullscreen is left into a maximized
            // window.
            if (WindowState == WindowState.Maximized && !_escHintShown)
            {
                _escHintShown = true;
                Osd("Esc 로 원래 크기", 2500);
            }
        }
        Activate();
        KeepKeyFocusSoon(this);
        if (TryFindResource(_fullscreen ? "Icon.Restore" : "Icon.Fullscreen") is Geometry icon) FullscreenGlyph.Data = icon;
        // Placement is deferred to Loaded priority so layout finishes after the state and size
        // changes first.
        PlaceControlsSoon();
        ShowControls();
    }

    void CreateControls()
    {
        // A guard that makes repeat calls do nothing; `_top` is set only here.
        if (_top is not null) return;
        // An element can have only one parent, so the docks are removed from `RootRows` before
        // they become the content of the owned windows.
        RootRows.Children.Remove(TopDock);
        RootRows.Children.Remove(BottomDock);
        Sessions.KeySource = this;

        _top = Float(TopDock, "AXP 플레이어 제목");
        _bottom = Float(BottomDock, "AXP 플레이어 컨트롤");
        CreatePauseMark();
        CreateSeekMark();
        _top.PreviewMouseLeftButtonDown += OnWindowPreviewMouseLeftButtonDown;
        _top.PreviewMouseDown += (_, _) => DismissRestingMark();
        _bottom.PreviewMouseDown += (_, _) => DismissRestingMark();
        // 설정 판의 바깥을 누름을 가로챈다.
        _top.PreviewMouseDown += (_, e) => CloseSettingsOnOutside(e);
        _bottom.PreviewMouseDown += (_, e) => CloseSettingsOnOutside(e);

        // The first call runs before `Show`, while the handles are still zero, so it goes through
        // the DIP path in `PlaceFloat`. The call after `Show` places the windows with
        // `SetWindowPos` at the real window DPI.
        PlaceControls();
        _top.Show();
        _bottom.Show();
        PlaceControls();

        _listWindow = Float(_list, "AXP 재생 목록");
        _listWindow.PreviewMouseDown += (_, _) => DismissRestingMark();
        _send.Watch(_listWindow);
        _listWindow.IsVisibleChanged += (_, _) => _list.SetShown(_listWindow.IsVisible);
        // Reopens the list if it was open last time.
        if (_lastPlaylistOpen) { _listWindow.Show(); PlaceList(); }
    }

    Window Float(FrameworkElement dock, string title, bool wakesControls = true)
    {
        // Owned, borderless, transparent, kept out of the taskbar and not activated when shown, so
        // it floats over the main window without taking the foreground.
        var window = new Window
        {
            Owner = this, WindowStyle = WindowStyle.None, AllowsTransparency = true,
            Background = Brushes.Transparent, ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false, ShowActivated = false, Content = dock, Title = title,
            Topmost = _alwaysOnTop
        };
        window.SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(window).Handle;
            // The extended styles can only be set once the handle exists. `WS_EX_NOACTIVATE` keeps
            // clicks from moving the foreground, and `WS_EX_TOOLWINDOW` keeps the window out of
            // the task switcher.
            SetWindowLong(handle, GWL_EXSTYLE, GetWindowLong(handle, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
            if (_cloaked) Cloak(handle, true);
            // Only the two docks get the `FloatProc` hook and the file-drop handlers; the list
            // window gets neither.
            if (dock == TopDock || dock == BottomDock) HwndSource.FromHwnd(handle)?.AddHook(FloatProc);
        };
        if (dock == TopDock || dock == BottomDock)
        {
            window.AllowDrop = true;
            window.DragEnter += OnDragOver;
            window.DragOver += OnDragOver;
            window.Drop += OnDrop;
        }
        window.Deactivated += (_, _) =>
        {
            Trace(() => "칸 앞 창 내줌 · " + window.Title);
            // Losing activation schedules `LeaveSoon`, which checks the foreground before hiding
            // anything.
            LeaveSoon();
        };
        window.Focusable = true;
        window.FocusVisualStyle = null;
        window.Activated += (_, _) => KeepKeyFocusSoon(window);
        window.Activated += (_, _) => Trace(() => "칸 앞 창 됨 · " + window.Title);
        if (wakesControls) window.MouseMove += (_, _) => ShowControls();
        window.MouseLeave += (_, _) => LeaveIfOutside();
        // `Sessions` sees each key first, and only keys it leaves unhandled reach the player's
        // shortcuts.
        window.PreviewKeyDown += (s, e) =>
        {
            Sessions.HandleKey(e);
            if (!e.Handled) OnPreviewKeyDown(s, e);
        };
        return window;
    }

    /// <summary>
    /// This runs at Input priority so it sees focus after activation has settled, and focuses the
    /// window only if it is still active.
    /// </summary>
    void KeepKeyFocusSoon(Window window) => Dispatcher.BeginInvoke(() =>
    {
        if (window.IsActive && NeedsKeyFocus(window, Keyboard.FocusedElement)) Keyboard.Focus(window);
    }, System.Windows.Threading.DispatcherPriority.Input);

    /// <summary>
    /// True when nothing usable has focus, or when the focused element belongs to some other
    /// window.
    /// </summary>
    internal static bool NeedsKeyFocus(Window window, IInputElement? focused) =>
        focused is not DependencyObject element || Window.GetWindow(element) != window;

    void PlaceControls()
    {
        if (_top is null || _bottom is null || !IsLoaded || WindowState == WindowState.Minimized || PresentationSource.FromVisual(this) is null) return;
        // While the main window is being moved, only the list is placed.
        if (_moving) { PlaceList(); return; }
        var topLeft = Screen.PointToScreen(new Point(0, 0));
        var bottomRight = Screen.PointToScreen(new Point(Screen.ActualWidth, Screen.ActualHeight));
        var width = Math.Max(bottomRight.X - topLeft.X, 1);
        // The docks span the `Screen` element's width, with the top dock hanging from its top and
        // the bottom dock resting on its bottom.
        Fit(_top, TopDockHeight(), topLeft.X, width, top: topLeft.Y);
        Fit(_bottom, BottomDockHeight(), topLeft.X, width, bottom: bottomRight.Y);
        LiftSubtitles();
        PlaceList();
        RepositionPopups();
        UpdatePauseMark();
        if (_seekMark?.IsVisible == true) PlaceSeekMark();
    }

    void Fit(Window window, double height, double left, double width, double? top = null, double? bottom = null)
        => PlaceFloat(window, scale =>
        {
            // The height is converted to pixels and rounded up. A 50-DIP dock at scale 1.25
            // becomes 63 px, so for a bottom edge of 1000 its top is at 937.
            var actual = Math.Max(Math.Ceiling(height * scale), 1);
            return new Rect(left, top ?? (bottom!.Value - actual), width, actual);
        });

    double TopDockHeight() => TopDock.Visibility == Visibility.Visible
        ? TopBar.Height + TopDock.RowDefinitions[1].Height.Value
        : 0;

    void PlaceControlsSoon() => Dispatcher.BeginInvoke(PlaceControls, System.Windows.Threading.DispatcherPriority.Loaded);

    void OnAnyMouseMove(object sender, MouseEventArgs e)
    {
        var point = e.GetPosition(this);
        // Move events with an unchanged position are ignored, so they don't wake the controls or
        // restart the idle timer.
        if (point == _lastMouse) return;
        _lastMouse = point;
        ShowControls();
    }

    void ShowControls()
    {
        // Every call restarts the idle timer and restores the cursor; the fade and clock start
        // only when the controls go from hidden to shown.
        RestartMarkIdle();
        Cursor = null;
        _idleTimer.Stop();
        _idleTimer.Start();
        if (_controlsShown) return;
        _controlsShown = true;
        SyncClock();
        RunClock();
        Fade(1, 160, EasingMode.EaseOut);
        LiftSubtitles();
    }

    void LiftSubtitles()
    {
        if (_mpv is null || Screen.ActualHeight <= 0) return;
        var pos = SubtitlePos(Screen.ActualWidth, Screen.ActualHeight, _videoAspect,
            _controlsShown ? Transport.ActualHeight : 0);
        // A new `sub-pos` is sent only when the rounded value changes.
        if (pos != _subPos) _mpv.Set("sub-pos", _subPos = pos);
    }

    internal static double SubtitlePos(double hostWidth, double hostHeight, double aspect, double controls)
    {
        // 100 keeps subtitles at mpv's default; invalid sizes or hidden controls return it
        // unchanged.
        if (hostWidth <= 0 || hostHeight <= 0 || controls <= 0) return 100;
        var video = aspect > 0 ? Math.Min(hostHeight, hostWidth / aspect) : hostHeight;
        // 1920×1080 at 16:9 gives video 1080, bottom margin 62.64 and, with 100-px controls, a
        // lift of 48.16, which yields 96. At 2.35:1 the letterbox gives a bottom of about 178.9,
        // so the lift is 0 and the result is 100. The result is clamped to 50–100.
        var bottom = (hostHeight - video) / 2 + 0.058 * video;
        var lift = Math.Max(0, controls + video * 0.01 - bottom);
        return Math.Round(Math.Clamp(100 - 100 * lift / video, 50, 100));
    }

    void LeaveIfOutside() => Dispatcher.BeginInvoke(() =>
    {
        // If the cursor is still over the player, the list or a popup, the idle timer is restarted
        // instead of hiding the controls.
        if (CursorInside())
        {
            _idleTimer.Stop();
            _idleTimer.Start();
            return;
        }
        HideControls(now: true);
    }, System.Windows.Threading.DispatcherPriority.Input);

    bool CursorInside()
    {
        // If the cursor position can't be read, the cursor counts as inside, which keeps the
        // controls shown.
        if (!GetCursorPos(out var p)) return true;
        var handles = new List<IntPtr>();
        foreach (var window in new Window?[] { this, _listWindow })
            if (window is not null && window.IsVisible) handles.Add(new WindowInteropHelper(window).Handle);
        handles.AddRange(PopupHandles());
        foreach (var handle in handles)
            if (GetWindowRect(handle, out var r) && p.X >= r.Left && p.X < r.Right && p.Y >= r.Top && p.Y < r.Bottom)
                return true;
        return false;
    }

    void LeaveSoon() => Dispatcher.BeginInvoke(() =>
    {
        Trace(() => "앞 창 내줌 · " + ForegroundText());
        // Activation moving between the app's own windows hides nothing.
        if (OwnsForeground()) return;
        // In fullscreen, when another window takes the foreground on the same monitor, topmost is
        // dropped so that window can come above; `_loweredInFullscreen` records the change.
        if (_fullscreen && SameMonitorAsForeground())
        {
            SetWindowPos(HandleOf(this), HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
            _loweredInFullscreen = true;
        }
        CloseSettingsPanel();
        CloseVolume();
        HideControls(now: true);
    }, System.Windows.Threading.DispatcherPriority.Input);

    void HideControls(bool now = false)
    {
        _idleTimer.Stop();
        if (!_opened || _audioMode || _dragging || !_controlsShown) return;
        // 잡힌 마우스 아래의 칸은 숨기지 않는다.
        if (Mouse.Captured is Visual captured && (TopDock.IsAncestorOf(captured) || BottomDock.IsAncestorOf(captured))) return;
        // An open menu or a settings panel (without `now`) postpones hiding by restarting the
        // timer. With `now`, the panel is closed and hiding goes on.
        if (Sessions.IsMenuOpen) { _idleTimer.Start(); return; }
        if (_settingsPopup?.IsOpen == true && !now) { _idleTimer.Start(); return; }
        if (_settingsPopup?.IsOpen == true) CloseSettingsPanel();
        if (VolumeBusy() || (!now && _volumeFlash.IsEnabled)) { _idleTimer.Start(); return; }
        // A mouse over either dock cancels an idle hide without restarting the timer; the next
        // mouse move restarts it.
        if (!now && (_top?.IsMouseOver == true || _bottom?.IsMouseOver == true)) return;
        CloseVolume();
        _controlsShown = false;
        RunClock();
        HideSeekPreview();
        Fade(0, now ? 120 : 180, EasingMode.EaseIn);
        LiftSubtitles();
        // The cursor is hidden only over the main window, and only in fullscreen or when the
        // hide-cursor option is on during playback.
        if (IsMouseOver && (_fullscreen || (_hideCursor && _playing))) Cursor = Cursors.None;
    }

    void Fade(double to, int ms, EasingMode mode)
    {
        foreach (var dock in new FrameworkElement[] { TopDock, BottomDock })
        {
            var animation = new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms))
            {
                EasingFunction = new CubicEase { EasingMode = mode }
            };
            // Hit testing comes back at once on show. On hide it turns off only after the fade
            // ends, and only if no `ShowControls` ran in the meantime.
            if (to > 0) dock.IsHitTestVisible = true;
            else animation.Completed += (_, _) => { if (!_controlsShown) dock.IsHitTestVisible = false; };
            dock.BeginAnimation(OpacityProperty, animation);
        }
    }

    IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_GETMINMAXINFO) WindowHelpers.ClampMaximized(hwnd, lParam);
        if (msg == WM_ENTERSIZEMOVE) OnEnterMove();
        if (msg == WM_EXITSIZEMOVE) OnExitMove();
        if (msg == WM_NCHITTEST)
        {
            // A nonzero edge code lets the borderless window be resized from its edges.
            var hit = EdgeHit(lParam);
            if (hit != 0) { handled = true; return new IntPtr(hit); }
        }
        if (msg == 0x0021) // WM_MOUSEACTIVATE
        {
            // In fullscreen, `MouseActivateResult` may answer the activation click itself. A
            // nonzero answer is returned as the message result and marks the message handled.
            var back = MouseActivateResult(_fullscreen, OwnsForeground());
            if (back != 0) { Trace(() => "전체 화면 · 앞 창 되찾는 누름(재생 · 멈춤으로 보내지 않음)"); handled = true; return new IntPtr(back); }
        }
        return IntPtr.Zero;
    }

    void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        Trace(() => "앞뒤 진짜 누름 · " + e.Key + (e.IsRepeat ? " 되풀이" : "") + " · " + ForegroundText());
        RestartMarkIdle();
        // Keys typed into text boxes are left alone, so they never trigger shortcuts.
        if (Keyboard.FocusedElement is TextBoxBase) return;
        if (e.Key == Key.Escape)
        {
            if (_settingsPopup?.IsOpen == true)
            {
                CloseSettingsPanel();
                e.Handled = true;
                return;
            }
        }
        if (HandleSelectionKey(e)) { e.Handled = true; return; }
        _keyRepeat = e.IsRepeat;
        // Bindings are tried in order. An action that returns false lets a later binding for the
        // same key try, and a repeat of a key in `NoRepeatKeys` is swallowed without running
        // anything.
        foreach (var (key, action) in PlayerKeys)
        {
            if (!IsShortcut(key, e)) continue;
            if (e.IsRepeat && NoRepeatKeys.Contains(key)) { e.Handled = true; return; }
            if (action()) { e.Handled = true; return; }
        }
    }
}
