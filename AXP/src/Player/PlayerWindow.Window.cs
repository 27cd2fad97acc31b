/*
 * Maps keyboard command ids to player actions, sizes the window to the video, and handles the
 * frameless window's dragging, maximizing and resize-edge hit testing. Handlers in the command
 * table return false when a command does not apply at that moment; Do wraps plain actions so they
 * always report true. The video size is read from mpv track properties and cached by DisplaySize
 * once a file is open; ForgetDisplaySize clears the cache. Park and Unpark hide and restore the
 * player and its companion windows. ShowCloaked shows the window cloaked until Uncloak runs,
 * either from UncloakSoon or after a two-second timer, and Uncloak uncloaks every companion window
 * along with it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Interop;

namespace EVRARO
{
    public partial class PlayerWindow : Window
    {
        (string Id, Func<bool> Run)[] PlayerKeys => _playerKeys ??= [
            ("player.play", Do(TogglePlay)),
            ("player.seekBack", Do(() => SeekBy(-5))),
            ("player.seekForward", Do(() => SeekBy(5))),
            ("player.seekBackShort", Do(() => SeekBy(-1))),
            ("player.seekForwardShort", Do(() => SeekBy(1))),
            ("player.seekBackLong", Do(() => SeekBy(-30))),
            ("player.seekForwardLong", Do(() => SeekBy(30))),
            ("player.frameBack", Do(() => FrameStep(-1))),
            ("player.frameForward", Do(() => FrameStep(1))),
            ("player.volumeUp", Do(() => NudgeVolume(0.05))),
            ("player.volumeDown", Do(() => NudgeVolume(-0.05))),
            ("player.mute", Do(ToggleMute)),
            ("player.prevFile", Do(() => GoTo(-1))),
            ("player.nextFile", Do(() => GoTo(1))),
            ("player.faster", Do(() => SetSpeed(SpeedStep(_speed, 1)))),
            ("player.slower", Do(() => SetSpeed(SpeedStep(_speed, -1)))),
            ("player.normalSpeed", Do(() => SetSpeed(100))),
            ("player.subtitle", Do(CycleSubtitle)),
            ("player.fullscreen", Do(() => ToggleFullscreen("키"))),
            ("player.fullscreenAlt", Do(() => ToggleFullscreen("키"))),
            ("player.leaveFullscreen", LeaveOrRestore),
            ("player.fitVideo", Do(() => SizeToVideo(1))),
            ("player.size50", Do(() => SizeToVideo(0.5))),
            ("player.size100", Do(() => SizeToVideo(1))),
            ("player.size150", Do(() => SizeToVideo(1.5))),
            ("player.size200", Do(() => SizeToVideo(2))),
            ("player.sizeDesktop", Do(() => SizeToVideo(0))),
            ("player.playlist", Do(() => PlaylistToggle.IsChecked = !PlaylistToggle.IsChecked ?? true)),
            ("player.rename", () => _listWindow is { IsVisible: true } && _list.CanRename && _list.BeginRename()),
            ("player.open", Do(OpenWithDialog)),
            ("player.frameImage", () => {
                // Saving a frame needs an open file with a path and a video picture, so the key is
                // reported as unhandled otherwise.
                if (!_opened || _path == null || _audioMode) return false;
                SaveFrame();
                return true;
            }),
            ("player.clearSelection", Do(ClearSelection)),
        ];

        /// <summary>
        /// Adapts an Action to the table's Func&lt;bool&gt; shape, for commands that always count
        /// as handled.
        /// </summary>
        static Func<bool> Do(Action action) => () => {
            action();
            return true;
        };

        /// <summary>
        /// Esc does something only in fullscreen or when maximized; in a normal window
        /// LeaveOrRestore returns false.
        /// </summary>
        internal static bool EscRestores(bool fullscreen, WindowState state) =>
            fullscreen || state == WindowState.Maximized;

        /// <summary>
        /// Keeps 3 and maps every other value to 1.
        /// </summary>
        internal static int ShowCmdAfterFullscreen(int before) =>
            before == 3 ? 3 : 1;

        /// <summary>
        /// Esc handler: leaves fullscreen first if active, otherwise un-maximizes; returns false
        /// when there was nothing to leave.
        /// </summary>
        bool LeaveOrRestore()
        {
            if (!EscRestores(_fullscreen, WindowState)) return false;
            if (_fullscreen)
            {
                ToggleFullscreen("키");
                return true;
            }
            WindowState = WindowState.Normal;
            Trace(() => "최대화에서 Esc · 보통 창으로");
            return true;
        }

        (double W, double H)? DisplaySize()
        {
            // A cached size is returned without querying mpv again.
            if (_displaySizeKnown) return _displaySize;
            var size = ReadDisplaySize(out var fromTrack);
            // Only sizes read from the track of an opened file are cached; fallback sizes from
            // dwidth/dheight are re-read on every call.
            if (fromTrack && _opened)
            {
                _displaySize = size;
                _displaySizeKnown = true;
            }
            return size;
        }

        void ForgetDisplaySize()
        {
            _displaySize = null;
            _displaySizeKnown = false;
        }

        // 첫 장면에서 트랙의 영상 크기를 읽어 둔다.
        void RememberDisplaySize() => DisplaySize();

        (double W, double H)? ReadDisplaySize(out bool fromTrack)
        {
            // fromTrack stays false unless the demuxer reported a positive width and height.
            fromTrack = false;
            if (_mpv == null) return null;
            double w = _mpv.GetDouble("current-tracks/video/demux-w") ?? 0;
            double h = _mpv.GetDouble("current-tracks/video/demux-h") ?? 0;
            if (w > 0 && h > 0)
            {
                fromTrack = true;
                var par = _mpv.GetDouble("current-tracks/video/demux-par") ?? 1;
                // Pixel aspect ratio widens the width when above 1 and stretches the height when
                // below 1, so the result is never shrunk. Example: 720×480 with par 1.185 becomes
                // about 853×480.
                if (par > 1) w *= par;
                else if (par > 0 && par < 1) h /= par;
                // Normalizes any rotation into 0..359, including negatives: -90 gives (-90 % 360 +
                // 360) % 360 = 270.
                int rotation = ((int)Math.Round(_mpv.GetDouble("current-tracks/video/demux-rotation") ?? 0) % 360 + 360) % 360;
                // Rotations of 90 or 270 swap width and height, so a 1920×1080 clip rotated 270 is
                // sized as 1080×1920.
                if (rotation % 180 == 90) (w, h) = (h, w);
                return (w, h);
            }
            // Falls back to mpv's display size when the track gives no usable dimensions; null
            // means the size is still unknown.
            w = _mpv.GetDouble("dwidth") ?? 0;
            h = _mpv.GetDouble("dheight") ?? 0;
            return w > 0 && h > 0 ? (w, h) : null;
        }

        /// <summary>
        /// scale 0 fills the work area, null sizes from the Screen element's width, and any other
        /// value multiplies the file's pixel size converted to device-independent units. Returns
        /// false when there is no player, no opened file, fullscreen, no presentation source or no
        /// known size.
        /// </summary>
        bool SizeToVideo(double? scale, bool announce = true)
        {
            if (_mpv == null || !_opened || _fullscreen ||
                PresentationSource.FromVisual(this)?.CompositionTarget is not { } presentationTarget) return false;
            if (DisplaySize() is not var (displayWidth, displayHeight)) return false;
            // 파일 픽셀 : 화면 물리 픽셀
            double fileAspect = displayWidth / displayHeight;
            // Converts physical pixels to WPF units, so scale 1 shows one file pixel per screen
            // pixel: 1920×1080 at 150% DPI becomes 1280×720.
            var fileToScreen = presentationTarget.TransformFromDevice;
            var filePixels = fileToScreen.Transform(new Point(displayWidth, displayHeight));
            // Un-maximizes first so the new Width and Height take effect.
            if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
            var work = WorkArea();
            // The old center is taken before resizing so explicit scales keep the window centered
            // where it was.
            var center = new Point(Left + Width / 2, Top + Height / 2);
            double desiredWidth;
            if (scale == 0)
            {
                Left = work.Left;
                Top = work.Top;
                Width = work.Width;
                Height = work.Height;
                if (announce) Osd("바탕화면 크기", 1200);
                return true;
            }
            desiredWidth = scale is null
                ? Math.Max(Screen.ActualWidth, 1)
                : filePixels.X * scale.Value;
            // Clamps to the work area while keeping the aspect. Example: 1280×720 units at scale 2
            // asks for 2560 wide; a 1536×816 work area gives width 1536, height 864, which is over
            // 816, so the height becomes 816 and the width about 1451.
            var width = Math.Min(desiredWidth, work.Width);
            double desiredHeight = width / fileAspect;
            if (desiredHeight > work.Height)
            {
                desiredHeight = work.Height;
                width = desiredHeight * fileAspect;
            }
            // MinWidth and MinHeight can override the aspect for very small videos.
            Width = Math.Max(width, MinWidth);
            Height = Math.Max(desiredHeight, MinHeight);
            if (scale is null)
            {
                // With no explicit scale the window keeps its position and is only pushed back
                // inside the work area if it overflows right or bottom.
                if (Top + Height > work.Bottom) Top = Math.Max(work.Top, work.Bottom - Height);
                if (Left + Width > work.Right) Left = Math.Max(work.Left, work.Right - Width);
            }
            else
            {
                // The upper clamp bound is kept at least at work.Left/work.Top, so Math.Clamp
                // never gets a max below its min when the window is larger than the work area.
                Left = Math.Clamp(center.X - Width / 2, work.Left, Math.Max(work.Left, work.Right - Width));
                Top = Math.Clamp(center.Y - Height / 2, work.Top, Math.Max(work.Top, work.Bottom - Height));
            }
            if (announce)
                Osd(scale is { } value
                        ? $"크기 {value * 100:0}%"
                        : $"영상 비율 {displayWidth:0}×{displayHeight:0}", 1200);
            return true;
        }

        Rect WorkArea()
        {
            // WinForms reports the monitor's working area in physical pixels for the monitor
            // holding this window.
            var physical = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(this).Handle).WorkingArea;
            // Without a presentation source the physical rectangle is returned unconverted.
            if (PresentationSource.FromVisual(this)?.CompositionTarget is not { } presentationTarget)
                return new Rect(physical.X, physical.Y, physical.Width, physical.Height);
            var physicalToScreen = presentationTarget.TransformFromDevice;
            return new Rect(physicalToScreen.Transform(new Point(physical.Left, physical.Top)),
                physicalToScreen.Transform(new Point(physical.Right, physical.Bottom)));
        }

        /// <summary>
        /// Neighbour returning null, as at the ends of the list, leaves the current file playing.
        /// </summary>
        void GoTo(int step) { if (_list.Neighbour(step) is { } p) Open(p); }

        void OnPlayClick(object sender, RoutedEventArgs e) => TogglePlay();
        void OnNextClick(object sender, RoutedEventArgs e) => GoTo(1);
        void OnMuteClick(object sender, RoutedEventArgs e) => ToggleMute();
        void OnFullscreenClick(object sender, RoutedEventArgs e) => ToggleFullscreen("단추");

        void OpenWithDialog()
        {
            // Turns each extension into a wildcard, e.g. ".mkv" into "*.mkv", joined with
            // semicolons as the dialog filter expects.
            var filter = string.Join(";", Extensions.Select(x => "*" + x));
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "영상 열기",
                Filter = "영상|" + filter + "|모든 파일|*.*",
                InitialDirectory = _path is null
                    ? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)
                    : Path.GetDirectoryName(_path),
            };
            // ShowDialog returns bool?; only an explicit true opens the chosen file.
            if (dialog.ShowDialog(this) == true) Open(dialog.FileName);
        }

        /// <summary>
        /// Shows the copy cursor only if at least one dropped path is playable.
        /// </summary>
        void OnDragOver(object sender, DragEventArgs e)
        { e.Effects = DroppedFile(e) != null ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; }

        void OnDrop(object sender, DragEventArgs e)
        {
            // Activate brings the player forward after a drop from another application.
            if (DroppedFile(e) is { } file) { Open(file, default, true); Activate(); }
            e.Handled = true;
        }

        /// <summary>
        /// Picks the first playable path when several files are dropped; null when the data isn't a
        /// file list or none qualifies.
        /// </summary>
        static string DroppedFile(DragEventArgs e) =>
            (e.Data.GetData(DataFormats.FileDrop) as string[])?.FirstOrDefault(IsPlayable);

        void OnToolRequested(object sender, ToolRequestEventArgs e)
        {
        }

        /// <summary>
        /// Falls back to the raw id when the tool table has no entry for it.
        /// </summary>
        void OnToolLaunchFailed(object sender, string id) =>
            Notify((ToolTable.Find(id)?.Name ?? id) + " 을(를) 열지 못했습니다");

        void OnSettingsRequested(object sender, EventArgs e) => PlayerHost.OpenSettings(this, SettingsPage.General);

        void OnWindowPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging and double-click maximize apply only inside the top bar and not when the
            // press started on a button or text box.
            if (!TopBar.IsMouseOver || e.OriginalSource is not DependencyObject origin ||
                IsControl(origin)) return;
            if (e.ClickCount == 2)
            { OnMaximizeClick(this, e); e.Handled = true; return; }
            // A maximized window is not dragged.
            if (WindowState == WindowState.Maximized) return;
            // DragMove throws InvalidOperationException when the left button is no longer down;
            // that case is ignored.
            try { DragMove(); e.Handled = true; }
            catch (InvalidOperationException) { }
        }

        static bool IsControl(DependencyObject source)
        {
            // Walks up the visual tree, falling back to the logical parent for content elements
            // that have no visual parent.
            for (var at = source; at != null;
                 at = VisualTreeHelper.GetParent(at) ?? LogicalTreeHelper.GetParent(at))
                if (at is System.Windows.Controls.Primitives.ButtonBase or
                        System.Windows.Controls.Primitives.TextBoxBase) return true;
            return false;
        }

        void OnMinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        void OnMaximizeClick(object sender, RoutedEventArgs e)
        {
            // In fullscreen the maximize button leaves fullscreen instead of toggling the window
            // state.
            if (_fullscreen)
            { ToggleFullscreen("최대화 단추"); return; }
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal : WindowState.Maximized;
        }

        void UpdateMaximizeGlyph()
        {
            // If the resource is not found the current glyph is left unchanged.
            if (TryFindResource(WindowState == WindowState.Maximized ? "Icon.Restore" : "Icon.Maximize") is Geometry g)
                MaximizeGlyph.Data = g;
        }

        public void Park()
        {
            // Fullscreen is left first so the window state and frame saved below describe the
            // normal window.
            if (_fullscreen) ToggleFullscreen("숨기기");
            // The window frame is saved only in the normal state, so maximized or minimized bounds
            // are never stored.
            if (WindowState == WindowState.Normal)
                PlayerHost.SaveFrame(SessionFrame.Current(this));
            SavePlayerState();
            _mpv?.Set("pause", true);
            _idleTimer.Stop();
            _trimTimer.Stop();
            _markIdle.Stop();
            _volumeClose.Stop();
            // Companion windows are hidden explicitly; any of them may still be null.
            foreach (var child in new Window[] { _top, _bottom, _mark, _listWindow })
                child?.Hide();
            HideSeekMark();
            ReleaseSeekPreview();
            CloseSettingsPanel();
            CloseVolume();
            KeepAwake(true);
            // VideoHost goes to Hidden rather than Collapsed, and RevealVideo only restores it
            // from Hidden.
            if (VideoHost.Visibility == Visibility.Visible) VideoHost.Visibility = Visibility.Hidden;
            Hide();
        }

        public void RevealVideo()
        {
            // In audio mode the video area stays hidden.
            if (!_audioMode && VideoHost.Visibility == Visibility.Hidden)
                VideoHost.Visibility = Visibility.Visible;
            if (_cloaked) UncloakSoon();
            RunWaveClock();
            UpdatePauseMark();
        }

        public void ShowCloaked()
        {
            // 숨은 창의 첫 보이기를 DWMWA_CLOAK=1로 시작한다.
            // 채워지지 않은 창을 먼저 그리지 않고, 채워진 다음 프레임만 보인다.
            var handle = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
            // Benchmark marker after the native handle exists.
            Bench.Mark("window-handle");
            // Cloaking happens before Show so the first paint stays invisible.
            _cloaked = Cloak(handle, true);
            if (_cloaked)
            {
                // The two-second timer uncloaks the window even if the first frame never arrives.
                _cloakLimit = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                _cloakLimit.Tick += delegate { Uncloak(); };
                _cloakLimit.Start();
            }
            Show();
        }

        void UncloakSoon()
        {
            // ContextIdle lets pending rendering finish before the window is uncloaked.
            Dispatcher.BeginInvoke(Uncloak, DispatcherPriority.ContextIdle);
        }

        void Uncloak()
        {
            // Guards against running twice, because both the timer and UncloakSoon can call this.
            if (!_cloaked) return;
            _cloaked = false;
            _cloakLimit?.Stop();
            _cloakLimit = null;
            // 꺼낼 때 플레이어의 창은 빠짐없이 같이 꺼낸다.
            foreach (var window in new Window[] { this, _top, _bottom, _mark, _seekMark, _listWindow })
                if (window != null)
                {
                    var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
                    // Windows whose handle was never created are skipped.
                    if (handle != IntPtr.Zero) Cloak(handle, false);
                }
        }

        static bool Cloak(nint handle, bool on)
        {
            int value = on ? 1 : 0;
            // Success is a zero result; the size argument is the 4 bytes of the int value.
            try { return DwmSetWindowAttribute(handle, 13 /* DWMWA_CLOAK */, ref value, 4) == 0; }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
        }

        public static void SavePlayerState()
        {
            // Write failures while saving volume and always-on-top are ignored, so hiding or
            // closing still continues.
            try { PlayerHost.Player.SetPlayer(_lastVolume, _alwaysOnTop); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        public void Unpark()
        {
            Show();
            _top?.Show();
            _bottom?.Show();
            // The playlist window comes back only if it was open before parking.
            if (_lastPlaylistOpen) _listWindow?.Show();
            PlaceControlsSoon();
            ShowControls();
        }

        int EdgeHit(nint lParam)
        {
            // Edge resizing is offered only for a normal, non-fullscreen window in grip resize
            // mode; 0 means not handled.
            if (_fullscreen || WindowState != WindowState.Normal ||
                ResizeMode != ResizeMode.CanResizeWithGrip) return 0;
            if (!GetWindowRect(new System.Windows.Interop.WindowInteropHelper(this).Handle,
                    out var box)) return 0;
            // Screen coordinates are signed 16-bit halves of lParam; the short cast keeps negative
            // positions on monitors left of or above the primary.
            int screenX = (short)(lParam.ToInt64() & 0xFFFF);
            int screenY = (short)(lParam.ToInt64() >> 16 & 0xFFFF);
            if (screenX < box.Left || screenX >= box.Right ||
                screenY < box.Top || screenY >= box.Bottom) return 0;
            double dpiX = VisualTreeHelper.GetDpi(this).DpiScaleX;
            // The edge band is 8 units scaled to physical pixels, 12 at 150%.
            int edge = (int)Math.Ceiling(8 * dpiX);
            int corner = (int)Math.Ceiling(CornerDip * dpiX);
            bool left = screenX < box.Left + edge;
            bool right = screenX >= box.Right - edge;
            bool top = screenY < box.Top + edge;
            bool bottom = screenY >= box.Bottom - edge;
            bool leftCorner = screenX < box.Left + corner;
            bool rightCorner = screenX >= box.Right - corner;
            bool topCorner = screenY < box.Top + corner;
            bool bottomCorner = screenY >= box.Bottom - corner;
            // Corners are tested before single edges, so a point near a corner resizes diagonally
            // even inside the edge band along one side.
            if (top && leftCorner || left && topCorner) return HTTOPLEFT;
            if (top && rightCorner || right && topCorner) return HTTOPRIGHT;
            if (bottom && leftCorner || left && bottomCorner) return HTBOTTOMLEFT;
            if (bottom && rightCorner || right && bottomCorner) return HTBOTTOMRIGHT;
            // The left-edge code 10 is also the lower bound FloatProc accepts.
            if (left) return 10;
            return right ? HTRIGHT : top ? HTTOP : bottom ? HTBOTTOM : 0;
        }

        nint FloatProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            if (msg == WM_NCHITTEST)
            {
                // Resize edges take priority over every other hit test.
                int edge = EdgeHit(lParam);
                if (edge != 0) { handled = true; return edge; }
            }
            // Points in the bottom panel's fade row answer -1.
            if (msg == WM_NCHITTEST && hwnd == HandleOf(_bottom) && InFade(lParam))
            { handled = true; return -1; }
            if (msg == 0x00A1 /* WM_NCLBUTTONDOWN */)
            {
                int hit = wParam.ToInt32();
                // Presses on resize codes are turned into a WM_SYSCOMMAND sent to the main window,
                // with the offset derived from the hit code and the cursor position passed on.
                if (hit is >= 10 and <= HTBOTTOMRIGHT)
                {
                    handled = true;
                    SendMessage(new System.Windows.Interop.WindowInteropHelper(this).Handle, 0x0112 /* WM_SYSCOMMAND */,
                        new nint(61440 + wParam.ToInt32() - 9), lParam);
                }
            }
            if (msg == 0x00A3 /* WM_NCLBUTTONUP */ && wParam.ToInt32() is >= 10 and <= HTBOTTOMRIGHT)
                handled = true; // 클릭도 먹어야 DefWindowProc가 핫스팟 추적을 시작하지 않음
            return 0;
        }

        /// <summary>
        /// Returns 2 only in fullscreen when another application's window is in front, otherwise 0.
        /// </summary>
        internal static int MouseActivateResult(bool fullscreen, bool foregroundIsOurs) =>
            fullscreen && !foregroundIsOurs ? 2 : 0;

        /// <summary>
        /// Builds a diagnostic line about the foreground window: class, process, monitor, and which
        /// of the player's windows it is.
        /// </summary>
        string ForegroundText()
        {
            nint h = GetForegroundWindow();
            if (h == IntPtr.Zero) return "앞 창 없음";
            var name = new StringBuilder(256);
            GetClassName(h, name, name.Capacity);
            GetWindowThreadProcessId(h, out uint pid);
            string exe;
            // The process may have exited or the id may be invalid; either case is shown as "?".
            try { using var p = System.Diagnostics.Process.GetProcessById((int)pid); exe = p.ProcessName; }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { exe = "?"; }
            var screen = System.Windows.Forms.Screen.FromHandle(h).Bounds;
            var who = h == HandleOf(this) ? "플레이어" : h == HandleOf(_top) ? "위 칸"
                : h == HandleOf(_bottom) ? "아래 칸" : h == HandleOf(_listWindow) ? "재생 목록"
                : h == HandleOf(_mark) ? "재생 단추" : "";
            return $"새 앞 창 클래스 {name} · 프로세스 {exe} · 모니터 {screen.X},{screen.Y} " +
                   $"{screen.Width}x{screen.Height}" + (who.Length > 0 ? " · 우리 창 " + who : "");
        }

        bool SameMonitorAsForeground()
        {
            nint h = GetForegroundWindow();
            // No foreground window counts as a different monitor.
            return h != IntPtr.Zero &&
                   System.Windows.Forms.Screen.FromHandle(h).DeviceName == System.Windows.Forms.Screen.FromHandle(HandleOf(this)).DeviceName;
        }

        bool OwnsForeground()
        {
            nint h = GetForegroundWindow();
            foreach (var w in new Window[] { this, _top, _bottom, _mark, _listWindow })
                if (w != null && new System.Windows.Interop.WindowInteropHelper(w).Handle == h)
                    return true;
            // Popup handles count as the player's own too.
            return PopupHandles().Contains(h);
        }

        static nint HandleOf(Window window) =>
            window != null ? new System.Windows.Interop.WindowInteropHelper(window).Handle : IntPtr.Zero;

        bool InFade(nint lParam)
        {
            // PointFromScreen requires the dock to be connected to a presentation source, so a
            // detached dock is never in the fade row.
            if (PresentationSource.FromVisual(BottomDock) == null) return false;
            int sx = (short)(lParam.ToInt64() & 0xFFFF), sy = (short)(lParam.ToInt64() >> 16 & 0xFFFF);
            var point = BottomDock.PointFromScreen(new Point(sx, sy));
            // Only the vertical band of the fade row matters; horizontal position is not checked.
            return point.Y >= 0 && point.Y < FadeRow.ActualHeight;
        }

        /// <summary>
        /// Formats a window rectangle with its size for logs, or "?" when GetWindowRect fails.
        /// </summary>
        static string WindowRectText(nint hwnd) =>
            GetWindowRect(hwnd, out var r)
                ? $"{r.Left},{r.Top} ~ {r.Right},{r.Bottom} ({r.Right - r.Left}x{r.Bottom - r.Top})"
                : "?";
    }
}
