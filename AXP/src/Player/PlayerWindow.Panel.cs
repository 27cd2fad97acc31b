/*
 * Builds the player's settings popup as pages of clickable rows, animates the floating pause mark
 * over the video, and swaps mpv render options while the machine runs on battery. BuildPanel
 * clears `_panelRows` and `_panelUpdates`, then fills them through Header, Row, SwitchRow, Choice
 * and SpeedSlider. Each row also registers a closure that RefreshSettingsPanel can rerun to update
 * the row in place instead of rebuilding. Choice and the speed slider set `_panelQuiet` while
 * their setters run, so any RefreshSettingsPanel call made meanwhile returns early. The pause
 * mark's idle timer, FlashPauseMark, DismissRestingMark and RestMark all animate through Animate,
 * which numbers each run in `_markTurn` so that completions from older runs are ignored.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using RowDefinition = System.Windows.Controls.RowDefinition;
using Shapes = System.Windows.Shapes;
using Size = System.Windows.Size;
using StackPanel = System.Windows.Controls.StackPanel;
using Style = System.Windows.Style;
using TextBlock = System.Windows.Controls.TextBlock;
using Timer = System.Windows.Threading.DispatcherTimer;

namespace EVRARO;

public partial class PlayerWindow
{
    /// <summary>
    /// On the main page, when the audio row's presence still matches, only the update closures run.
    /// Any other case queues one rebuild at Background priority. For example, if the audio tracks
    /// go from 1 to 2, HasAudioChoice turns true while `_panelAudioRow` is still false, so the page
    /// is rebuilt to add the row.
    /// </summary>
    private void RefreshSettingsPanel()
    {
        if (_settingsPopup is not { IsOpen: true } || _panelQuiet)
            return;
        if (_panelPage == "main" && _panelAudioRow == HasAudioChoice(Tracks()))
        {
            foreach (var update in _panelUpdates)
                update();
            return;
        }
        // Coalesces a burst of refresh calls into a single queued rebuild.
        if (_panelRefreshQueued)
            return;
        _panelRefreshQueued = true;
        Dispatcher.BeginInvoke(() =>
        {
            _panelRefreshQueued = false;
            // The popup may have closed between queueing and running.
            if (_settingsPopup is not { IsOpen: true })
                return;
            // Rebuilding while a panel control holds mouse capture, such as a slider being
            // dragged, would remove that control from under the mouse. The rebuild is marked stale
            // instead, and the slider's LostMouseCapture handler replays it.
            if (Mouse.Captured is DependencyObject captured && _panel.IsAncestorOf(captured))
            {
                _panelStale = true;
                return;
            }
            BuildPanel(_panelPage);
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// A single audio track gives nothing to choose, so the main page shows the audio row only for
    /// two or more tracks.
    /// </summary>
    private bool HasAudioChoice(List<Track> tracks) => AudioTracks(tracks).Count >= 2;

    /// <summary>
    /// Resets rows, update closures and the stale flag, then draws the page. Unknown page names
    /// fall through to the main page.
    /// </summary>
    internal void BuildPanel(string page)
    {
        _panelPage = page;
        _panelRows.Children.Clear();
        _panelUpdates.Clear();
        _panelStale = false;
        switch (page)
        {
            case "repeat":
                Header("반복 재생");
                (string Mode, string Label)[] modes = [("off", "사용 안 함"), ("sequential", "순차 재생 · 끝나면 다음 파일"), ("all", "전체 반복 · 목록 반복")];
                foreach (var (mode, label) in modes)
                {
                    Choice(label, _repeat == mode, () => SetRepeat(mode));
                }
                break;
            case "speed":
                Header("재생 속도");
                int[] speeds = [25, 50, 75, 100, 125, 150, 200];
                foreach (var value in speeds)
                    Choice(value == 100 ? "보통" : (value / 100d).ToString("0.##", CultureInfo.InvariantCulture), _speed == value, () => SetSpeed(value));
                SpeedSlider();
                break;
            case "subtitle":
                Header("자막");
                var current = LogicalSub();
                // The "off" entry is checked only when no subtitle track is selected and AI
                // subtitles are also off.
                Choice("사용 안 함", current == null && !_aiOn, () => SelectSubtitle(null));
                foreach (var track in SubTracks())
                {
                    var id = track.Id;
                    Choice(TrackName(track), current == id, () => SelectSubtitle(track.Id));
                }
                Choice("AI 번역 · 한국어", _aiOn, () => SetAiSubs(!_aiOn));
                Row("Icon.Subtitle", "AI 자막 설정", () => AiLanguageName, () => BuildPanel("aisubs"));
                break;
            case "aisubs":
                Header("AI 자막 설정");
                foreach (var (code, label) in AiLanguages)
                    Choice(label, _aiLanguage == code, () => SetAiLanguage(code));
                SwitchRow("Icon.Subtitle", "원문도 함께 보기", () => _aiOriginal, SetAiOriginal);
                SwitchRow("Icon.Subtitle", "자막 자동 저장", () => _aiAutoSave, SetAiAutoSave);
                // The panel closes before saving starts.
                Row("Icon.Subtitle", "전체 자막 저장", AiSaveValue, () => { CloseSettingsPanel(); SaveAiSubsNow(); });
                break;
            case "audio":
                Header("오디오 트랙");
                var currentAudio = CurrentAudio();
                foreach (var track in AudioTracks())
                {
                    var id = track.Id;
                    Choice(TrackName(track), currentAudio == id, () => SelectAudio(track.Id));
                }
                break;
            default:
                // Normalizes any unrecognized page name to "main", so RefreshSettingsPanel's
                // in-place path applies to it.
                _panelPage = "main";
                // The repeat row is disabled while single-file loop is on, and its value then
                // reports the loop instead of the repeat mode.
                Row("Icon.Loop", "반복 재생", () => _loop ? "한곡 반복 중" : RepeatName(_repeat), () => BuildPanel("repeat"), () => !_loop);
                Row("Icon.Clock", "재생 속도", () => SpeedLabel(_speed), () => BuildPanel("speed"));
                Row("Icon.Subtitle", "자막", () => SubtitleValue(Tracks()), () => BuildPanel("subtitle"));
                // Stored so RefreshSettingsPanel can tell when the audio row must appear or
                // disappear.
                _panelAudioRow = HasAudioChoice(Tracks());
                if (_panelAudioRow)
                    Row("Icon.Speaker", "오디오 트랙", () => AudioValue(Tracks()), () => BuildPanel("audio"));
                SwitchRow("Icon.Speaker", "음량 평준화", () => _normalize, SetNormalize);
                SwitchRow("Icon.Pin", "항상 위", () => _alwaysOnTop, SetAlwaysOnTop);
                SwitchRow("Icon.Pointer", "재생 중 마우스 커서 숨기기", () => _hideCursor, SetHideCursor);
                SwitchRow("Icon.Screen", "재생 중 화면 보호기 금지", () => _keepAwake, SetKeepAwake);
                Row("Icon.About", "단축키 · 정보", () => "", () => { CloseSettingsPanel(); PlayerHost.OpenSettings(this, SettingsPage.Help); });
                break;
        }
        // Loaded priority runs after layout, so popup placement sees the new panel size.
        Dispatcher.BeginInvoke(RepositionPopups, DispatcherPriority.Loaded);
    }

    private static string RepeatName(string mode) => mode switch
    {
        "sequential" => "순차 재생",
        "all" => "전체 반복",
        _ => "사용 안 함"
    };

    /// <summary>
    /// Looks up both the style and the geometry by resource key; FindResource throws if a key is
    /// missing.
    /// </summary>
    private Path PanelIcon(string key, double size = 20) => new()
    {
        Style = (Style)FindResource("Icon"),
        Data = (Geometry)FindResource(key),
        Width = size,
        Height = size,
        Stretch = Stretch.Uniform,
        StrokeThickness = 1.8,
        Stroke = Brushes.White,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center
    };

    private static TextBlock PanelText(string text, Brush? brush = null, FontWeight? weight = null) => new()
    {
        Text = text,
        FontSize = MarkGripWidth,
        Foreground = brush ?? Brushes.White,
        FontWeight = weight ?? FontWeights.Normal,
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis
    };

    /// <summary>
    /// The Tag carries the row's label for PanelLabels. Rows are appended, so call order is display
    /// order.
    /// </summary>
    private Button PanelButton(Grid content, string tag, Action act, bool enabled = true)
    {
        var row = new Button { Style = (Style)FindResource("PanelRow"), Content = content, Tag = tag, IsEnabled = enabled };
        row.Click += (_, _) => act();
        _panelRows.Children.Add(row);
        return row;
    }

    /// <summary>
    /// Every panel row is a fixed 40-high grid with the given column widths.
    /// </summary>
    private static Grid Columns(params GridLength[] widths)
    {
        var grid = new Grid { Height = 40 };
        foreach (var width in widths)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        return grid;
    }

    /// <summary>
    /// Sets the column and returns the element so it can be passed straight to Children.Add.
    /// </summary>
    private static UIElement At(UIElement element, int column) { Grid.SetColumn(element, column); return element; }

    /// <summary>
    /// Four columns: icon, label, dimmed value capped at 130 wide, and chevron. The value is read
    /// now and again on each update. Enabled state is re-read only when an `enabled` function is
    /// given.
    /// </summary>
    private void Row(string icon, string label, Func<string> value, Action open, Func<bool>? enabled = null)
    {
        var grid = Columns(new GridLength(48), new GridLength(1, GridUnitType.Star), GridLength.Auto, new GridLength(30));
        grid.Children.Add(At(PanelIcon(icon), 0));
        grid.Children.Add(At(PanelText(label), 1));
        var shown = PanelText(value(), PanelDim);
        shown.MaxWidth = 130;
        shown.Margin = new Thickness(8, 0, 0, 0);
        grid.Children.Add(At(shown, 2));
        grid.Children.Add(At(PanelIcon("Icon.ChevronRight", MarkGripWidth), 3));
        Button row = PanelButton(grid, label, open, enabled?.Invoke() ?? true);
        _panelUpdates.Add(() =>
        {
            var next = value();
            // Skips assigning identical text.
            if (shown.Text != next)
                shown.Text = next;
            if (enabled != null)
                row.IsEnabled = enabled();
        });
    }

    /// <summary>
    /// The toggle is not hit-testable, so a click anywhere lands on the row button. The click flips
    /// the setting through `set(!on())` and then reads `on()` back, so the knob shows the resulting
    /// state rather than the requested one.
    /// </summary>
    private void SwitchRow(string icon, string label, Func<bool> on, Action<bool> set)
    {
        var grid = Columns(new GridLength(48), new GridLength(1, GridUnitType.Star), GridLength.Auto);
        grid.Children.Add(At(PanelIcon(icon), 0));
        grid.Children.Add(At(PanelText(label), 1));
        var knob = new ToggleButton
        {
            Style = (Style)FindResource("RepeatSwitch"),
            Width = 40,
            Height = CornerDip,
            Margin = new Thickness(8, 0, MarkGripWidth, 0),
            IsChecked = on(),
            IsHitTestVisible = false
        };
        // Forces the template to exist now; before it is applied, FindName on the template finds
        // no parts.
        knob.ApplyTemplate();
        if (knob.Template.FindName("KnobGlyph", knob) is UIElement glyph)
            glyph.Visibility = Visibility.Collapsed;
        grid.Children.Add(At(knob, 2));
        PanelButton(grid, label, () => { set(!on()); knob.IsChecked = on(); });
        _panelUpdates.Add(() => knob.IsChecked = on());
    }

    /// <summary>
    /// Back row that returns to the main page, followed by a 1-high divider.
    /// </summary>
    private void Header(string label)
    {
        var grid = Columns(new GridLength(48), new GridLength(1, GridUnitType.Star));
        grid.Children.Add(At(PanelIcon("Icon.Back", SeekKnob), 0));
        grid.Children.Add(At(PanelText(label, weight: FontWeights.SemiBold), 1));
        PanelButton(grid, $"‹ {label}", () => BuildPanel("main"));
        _panelRows.Children.Add(new Border { Height = 1, Background = PanelLine, Margin = new Thickness(0, 4, 0, 4) });
    }

    /// <summary>
    /// The check icon appears only on the chosen entry, and its tag gains a "✓ " prefix. Picking
    /// any entry runs the action quietly, then always returns to the main page.
    /// </summary>
    private void Choice(string label, bool chosen, Action pick)
    {
        var grid = Columns(new GridLength(48), new GridLength(1, GridUnitType.Star));
        if (chosen)
            grid.Children.Add(At(PanelIcon("Icon.Check", 16), 0));
        grid.Children.Add(At(PanelText(label), 1));
        PanelButton(grid, $"{(chosen ? "✓ " : "")}{label}", () =>
        {
            _panelQuiet = true;
            // `finally` clears the quiet flag even if the action throws.
            try { pick(); }
            finally { _panelQuiet = false; }
            BuildPanel("main");
        });
    }

    /// <summary>
    /// The slider runs from 0 to 1 and is converted to and from speed by SpeedToSlider and
    /// SliderToSpeed. While dragging, only the label text changes, not the panel.
    /// </summary>
    private void SpeedSlider()
    {
        var label = PanelText("사용자 지정 · " + SpeedLabel(_speed), PanelDim);
        label.FontSize = 13;
        var slider = new Slider
        {
            Style = (Style)FindResource("SeekSlider"),
            Minimum = 0,
            Maximum = 1,
            Value = SpeedToSlider(_speed),
            ToolTip = "재생 속도 0.1 ~ 10배 · 가운데가 1.0배",
            Margin = new Thickness(0, 4, 0, 0)
        };
        slider.ValueChanged += (_, e) =>
        {
            var speed = SliderToSpeed(e.NewValue);
            // Slider steps that map to the current speed do nothing.
            if (speed == _speed)
                return;
            _panelQuiet = true;
            try { SetSpeed(speed); }
            finally { _panelQuiet = false; }
            label.Text = "사용자 지정 · " + SpeedLabel(_speed);
        };
        // Once the drag releases capture, any rebuild deferred by RefreshSettingsPanel runs.
        slider.LostMouseCapture += (_, _) =>
        {
            if (!_panelStale)
                return;
            _panelStale = false;
            RefreshSettingsPanel();
        };
        var box = new StackPanel { Margin = new Thickness(16, 8, 16, 6) };
        box.Children.Add(label);
        box.Children.Add(slider);
        // Tagged so PanelLabels reports it; the divider borders carry no tag and are skipped.
        box.Tag = "사용자 지정";
        _panelRows.Children.Add(new Border { Height = 1, Background = PanelLine, Margin = new Thickness(0, 4, 0, 0) });
        _panelRows.Children.Add(box);
    }

    /// <summary>
    /// Returns the tags of panel rows in display order, skipping untagged elements.
    /// </summary>
    internal string[] PanelLabels() => _panelRows.Children.OfType<FrameworkElement>()
        .Select(row => row.Tag as string)
        .Where(tag => tag != null)
        .Select(tag => tag!)
        .ToArray();

    /// <summary>
    /// The mark sits at the host's centre, sized from the height the video actually fills. When the
    /// host is relatively narrower than the video, the video is letterboxed: for a 1600×1000 host
    /// and a 1920×800 video, 1.6 &lt; 2.4, so the zone is 1600×800/1920 ≈ 666.7 high. Unknown video
    /// size uses the full host height. The diameter is never below 44.
    /// </summary>
    internal static PauseMarkShape PauseMarkPlace(double hostWidth, double hostHeight, double videoWidth, double videoHeight)
    {
        double zoneHeight = hostHeight;
        if (videoWidth > 0 && videoHeight > 0 && hostWidth / hostHeight < videoWidth / videoHeight)
            zoneHeight = hostWidth * videoHeight / videoWidth;
        return new PauseMarkShape(hostWidth / 2, hostHeight / 2, Math.Max(44, zoneHeight * PauseMarkRatio));
    }

    /// <summary>
    /// The button lives in its own floating window. The idle timer is one-shot: its tick stops it
    /// and settles the mark to rest only if playback is still paused.
    /// </summary>
    private void CreatePauseMark()
    {
        _markButton = new Button
        {
            Style = (Style)FindResource("PauseMarkButton"),
            ToolTip = null,
            RenderTransform = _markScale,
            RenderTransformOrigin = new Point(0.5, 0.5),
            Opacity = 0
        };
        _markButton.Click += (_, _) => TogglePlay();
        _mark = Float(_markButton, "AXP 멈춤 표시", false);
        _markIdle.Tick += (_, _) =>
        {
            _markIdle.Stop();
            if (MarkPaused())
                RestMark();
        };
    }

    /// <summary>
    /// True only for a visible, non-minimized window with opened media, paused playback, and a
    /// visible video host of non-zero size.
    /// </summary>
    private bool MarkPaused()
    {
        return IsVisible && _opened && !_playing && VideoHost.Visibility == Visibility.Visible
            && WindowState != WindowState.Minimized && VideoHost.ActualWidth > 0 && VideoHost.ActualHeight > 0;
    }

    /// <summary>
    /// While paused, starts the idle countdown unless the mark already rests or the countdown is
    /// running. Otherwise the countdown stops and a resting mark is hidden unless an animation is
    /// running.
    /// </summary>
    private void UpdatePauseMark()
    {
        if (_mark == null)
            return;
        if (MarkPaused())
        {
            if (!_markResting && !_markIdle.IsEnabled)
                _markIdle.Start();
        }
        else
        {
            _markIdle.Stop();
            if (_markResting && !_markAnimating)
            {
                _markResting = false;
                _mark.Hide();
            }
            if (!IsVisible || !_opened)
            {
                // Bumping the turn makes any in-flight animation's Completed handler return early,
                // so the forced hide sticks.
                _markTurn++;
                _markAnimating = false;
                _mark.Hide();
            }
        }
        if (_mark.IsVisible)
            PlaceMark();
    }

    /// <summary>
    /// Only restarts a countdown already running, which pushes back the moment the mark comes to
    /// rest.
    /// </summary>
    private void RestartMarkIdle()
    {
        if (!_markIdle.IsEnabled)
            return;
        _markIdle.Stop();
        _markIdle.Start();
    }

    /// <summary>
    /// A resting mark shrinks from 1.0 to 0.7 and fades out over 250 ms, then hides. The countdown
    /// restarts so the mark can rest again if playback stays paused. Without a resting mark, only
    /// the countdown is pushed back.
    /// </summary>
    private void DismissRestingMark()
    {
        if (!_markResting)
        {
            RestartMarkIdle();
            return;
        }
        _markResting = false;
        Animate(true, true,
            [(0, 1.0), (250, 0.7)],
            [(0, 1.0), (250, 0.0)]);
        _markIdle.Stop();
        _markIdle.Start();
    }

    /// <summary>
    /// A resting mark is left alone on pause and faded out on play. Otherwise the mark flashes:
    /// scale goes 0.7→1.0 by 150 ms, holds until 400 ms, and returns to 0.7 at 650 ms, while
    /// opacity rises from 0 and falls back to 0 on the same times.
    /// </summary>
    private void FlashPauseMark(bool playing)
    {
        if (_mark == null || !_opened || VideoHost.Visibility != Visibility.Visible)
            return;
        RestartMarkIdle();
        if (_markResting)
        {
            if (!playing)
                return;
            _markResting = false;
            Animate(true, true,
                [(0, 1.0), (80, 0.9), (330, 0.6)],
                [(0, 1.0), (80, 1.0), (330, 0.0)]);
            return;
        }
        // The Tag is "pause" only when flashing for a pause.
        _markButton.Tag = playing ? null : "pause";
        Animate(true, true,
            [(0, 0.7), (150, 1.0), (400, 1.0), (650, 0.7)],
            [(0, 0.0), (150, 1.0), (400, 1.0), (650, 0.0)]);
    }

    /// <summary>
    /// The resting mark grows in over 200 ms and stays shown. It is not click-through, so clicking
    /// it reaches TogglePlay.
    /// </summary>
    private void RestMark()
    {
        _markResting = true;
        _markButton.Tag = null;
        Animate(false, false,
            [(0, 0.7), (200, 1.0)],
            [(0, 0.0), (200, 1.0)]);
    }

    /// <summary>
    /// Key times are milliseconds. Each call takes a new turn number, and its Completed handler
    /// acts only if no later call or UpdatePauseMark bump happened. The X and Y scales share one
    /// animation, and completion re-runs UpdatePauseMark so the mark matches the current state.
    /// </summary>
    private void Animate(bool clickThrough, bool hideAfter, (int, double)[] scale, (int, double)[] opacity)
    {
        if (_mark is null)
            return;
        int turn = ++_markTurn;
        _markAnimating = true;
        PlaceMark();
        if (!_mark.IsVisible)
            _mark.Show();
        SetClickThrough(clickThrough);
        // Window-level click-through and button hit testing are set together, so a click-through
        // mark takes neither clicks nor hover.
        _markButton.IsHitTestVisible = !clickThrough;
        var scaleAnim = Keyframes(scale);
        var fadeAnim = Keyframes(opacity);
        fadeAnim.Completed += (_, _) =>
        {
            if (turn != _markTurn)
                return;
            _markAnimating = false;
            if (hideAfter)
                _mark.Hide();
            UpdatePauseMark();
        };
        _markScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
        _markScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim);
        _markButton.BeginAnimation(OpacityProperty, fadeAnim);
    }

    /// <summary>
    /// Sets or clears the extended-style transparent bit on the mark's window. Nothing happens
    /// before the window has a handle.
    /// </summary>
    private void SetClickThrough(bool on)
    {
        nint handle = _mark == null ? IntPtr.Zero : new WindowInteropHelper(_mark).Handle;
        if (handle == IntPtr.Zero)
            return;
        int style = GetWindowLong(handle, GWL_EXSTYLE);
        SetWindowLong(handle, GWL_EXSTYLE, on ? style | WsExTransparent : style & ~WsExTransparent);
    }

    /// <summary>
    /// Corners are converted to screen coordinates, so the mark is placed and sized in device
    /// pixels and rounded to whole pixels. PointToScreen needs a presentation source, hence the
    /// check. A missing display size becomes (0, 0), which makes PauseMarkPlace use the host
    /// height.
    /// </summary>
    private void PlaceMark()
    {
        if (_mark == null || VideoHost.ActualWidth <= 0 || VideoHost.ActualHeight <= 0
            || PresentationSource.FromVisual(VideoHost) == null)
            return;
        var topLeft = VideoHost.PointToScreen(new Point(0, 0));
        var bottomRight = VideoHost.PointToScreen(new Point(VideoHost.ActualWidth, VideoHost.ActualHeight));
        var (videoWidth, videoHeight) = DisplaySize() ?? (0, 0);
        PauseMarkShape shape = PauseMarkPlace(bottomRight.X - topLeft.X, bottomRight.Y - topLeft.Y, videoWidth, videoHeight);
        double size = Math.Round(shape.Diameter);
        PlaceFloat(_mark, _ =>
            new Rect(Math.Round(topLeft.X + shape.CenterX - size / 2),
                     Math.Round(topLeft.Y + shape.CenterY - size / 2), size, size));
    }

    /// <summary>
    /// Subscribes at most once and applies the current power state immediately.
    /// </summary>
    private void WatchPower()
    {
        if (_powerWatched)
            return;
        _powerWatched = true;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        SetBatteryRender(OnBattery());
    }

    private void UnwatchPower()
    {
        if (!_powerWatched)
            return;
        _powerWatched = false;
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        // Only status changes, such as switching between mains and battery, are acted on.
        if (e.Mode != PowerModes.StatusChange)
            return;
        Ui(() => SetBatteryRender(OnBattery()));
    }

    internal static bool OnBattery()
    {
        // Only Offline counts as battery; Online and Unknown both count as mains power.
        var status = System.Windows.Forms.SystemInformation.PowerStatus;
        return status.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Offline;
    }

    /// <summary>
    /// A non-null `_renderBeforeBattery` marks battery settings as active, so a call matching the
    /// current state, or made with no player, returns at once. Current values are saved before the
    /// battery ones are applied. On restore, values that read back as empty, including nulls stored
    /// as "", are not set again.
    /// </summary>
    private void SetBatteryRender(bool on)
    {
        var player = _mpv;
        if (player == null || on == (_renderBeforeBattery != null))
            return;
        if (on)
        {
            _renderBeforeBattery = BatteryRender.ToDictionary(option => option.Key, option => player.GetString(option.Key) ?? "");
            foreach (var (name, quality) in BatteryRender)
                player.Set(name, quality);
        }
        else
        {
            foreach (var (name, previous) in _renderBeforeBattery!)
                if (previous.Length > 0)
                    player.Set(name, previous);
            _renderBeforeBattery = null;
        }
    }

    /// <summary>
    /// Freezing makes the brush immutable, which lets it be shared freely, including across
    /// threads.
    /// </summary>
    private static SolidColorBrush FrozenBrush(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }
}
