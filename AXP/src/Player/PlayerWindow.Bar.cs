/*
 * Runs the player's bottom bar and the work around it. The AI subtitle path goes from a timer tick
 * through TickAiSubs into DrawAiSubs and ShowAiProgress. Bar sizing starts from the window height
 * and collapses bar items when the width runs short. The file also handles the volume and settings
 * popups, shutdown, recovery after GPU device loss, frame capture and stepping, and hiding
 * companion windows while the window is dragged. ScaleBar writes the BottomDock resource keys that
 * BarSlots and BottomDockHeight read back, and StopAiSubs tears down the reader that TickAiSubs
 * polls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace EVRARO;

public partial class PlayerWindow
{
    private void ShowAiProgress(AiSubsReader reader)
    {
        // Refreshes at most once per 1000 ms of TickCount64, and only while a read-all pass is
        // still running.
        if (reader.Complete || !reader.ReadAll || Environment.TickCount64 - _aiProgressAt < 1000) return;
        _aiProgressAt = Environment.TickCount64;
        double fraction = reader.Progress(_mpv?.GetDouble("duration") ?? 0);
        if (_panelPage == "aisubs") RefreshSettingsPanel();
        if (!_aiSaveAll) return;
        // A zero start time marks the first sample of this save-all run. The baseline fraction is
        // recorded so the estimate measures the rate since saving began, not since zero.
        if (_aiSaveStartedAt == 0)
        {
            _aiSaveStartedAt = Environment.TickCount64;
            _aiSaveStartedFrom = fraction;
        }
        double done = fraction - _aiSaveStartedFrom;
        double seconds = (Environment.TickCount64 - _aiSaveStartedAt) / 1000.0;
        // The estimate is left only after 3 s and some progress. For example, starting at 0.20 and
        // reaching 0.30 after 60 s gives done = 0.10, so left = 60 / 0.10 × 0.70 = 420 s, which
        // shows as 7 minutes.
        double? left = done > 0 && seconds >= 3 ? seconds / done * (1 - fraction) : null;
        // Under 60 s shows the less-than-a-minute text; otherwise the minutes are rounded up.
        string eta = left is double rest
            ? rest < 60 ? " · 남은 시간 1분 미만" : $" · 남은 시간 약 {Math.Ceiling(rest / 60):0}분"
            : "";
        Osd($"전체 자막 저장 중 · {fraction:P0}{eta}", 1500);
    }

    /// <summary>
    /// Builds the status text for the settings panel: the saved marker when an SRT already exists
    /// for the open file, a percentage during an unfinished read-all pass, and otherwise empty.
    /// </summary>
    private string AiSaveValue()
    {
        if (_path is not null && AiSubsStore.HasSrt(_path)) return "저장됨";
        var reader = _aiReader;
        return reader is { ReadAll: true, Complete: false }
            ? $"{reader.Progress(_mpv?.GetDouble("duration") ?? 0):P0}" : "";
    }

    private void CloseAiReader()
    {
        // Drawing a null cue after disposal produces an empty event string, which DrawAiSubs turns
        // into a "none" overlay so stale text leaves the screen.
        _aiReader?.Dispose();
        _aiReader = null;
        DrawAiSubs(null);
    }

    private void StopAiSubs()
    {
        // Clearing the flags and cancelling the pending start come before disposal, so no late
        // start or tick reuses the parts being released.
        _aiOn = false;
        _aiSaveAll = false;
        _aiStarting?.Cancel();
        _aiStarting = null;
        _aiTimer?.Stop();
        CloseAiReader();
        _aiServers?.Dispose();
        _aiServers = null;
        _aiRunLock?.Dispose();
        _aiRunLock = null;
        _aiSavedShown = false;
        // Subtitle selection is reset to auto only when the AI feature itself had muted it.
        if (_aiMutedSid) { _aiMutedSid = false; _mpv?.Set("sid", "auto"); }
        RefreshSettingsPanel();
    }

    private void FailAiSubs(string message)
    {
        // Tears everything down first, then shows the message together with the log file path so
        // the user can look at the record.
        StopAiSubs();
        AxMessage.Tell(this, "AI 자막이 멈췄습니다", "기록을 보고 다시 켜 주세요.",
            AxMessageIcon.Warning, $"{message}\n\n{AiSubsPack.LogFile}");
    }

    private void SetAiLanguage(string code)
    {
        // A repeated code is ignored. Otherwise the reader is reopened while the feature is on, so
        // the new language takes effect at once.
        if (code == _aiLanguage) return;
        _aiLanguage = code;
        if (_aiOn) OpenAiReader();
    }

    private void SetAiOriginal(bool on)
    {
        _aiOriginal = on;
        // Setting this sentinel makes the next DrawAiSubs comparison see a change and resend the
        // overlay with or without the original line.
        _aiShown = "\0";
    }

    /// <summary>
    /// Passed to the reader on each tick: true while auto-save is on, playback is running, and no
    /// save-all pass is active.
    /// </summary>
    private bool AiHold =>
        _aiAutoSave && !_aiSaveAll && _playing;

    private void TickAiSubs()
    {
        // Works from one local copy of the reader for the whole tick. The playhead and hold state
        // are updated before the cue lookup, so the cue matches the current position.
        var reader = _aiReader;
        if (reader is null || _mpv is null) return;
        var now = Position();
        reader.Playhead = now;
        reader.Hold = AiHold;
        DrawAiSubs(reader.CueAt(now));
        ShowAiProgress(reader);
    }

    /// <summary>자막이 바뀔 때만 그립니다 — ASS 는 화면 모양에서 만들어 영상 비율과 자막 위치가 바뀌어도 갱신합니다.</summary>
    private void DrawAiSubs(AiCue? cue)
    {
        if (_mpv is null) return;
        // Screen size, video aspect and subtitle position are inputs here, so resizing changes the
        // string and forces a redraw even when the cue stays the same.
        var ass = cue is null ? "" : AiSubsOverlay.Events(cue.Text, _aiOriginal ? cue.Original : null,
            Screen.ActualWidth, Screen.ActualHeight, _videoAspect, _subPos);
        if (ass == _aiShown) return;
        _aiShown = ass;
        // The overlay canvas is 1080 units tall and its width follows the screen aspect: a
        // 1000×500 screen gives 2160, and a zero height gives 0.
        int width = Screen.ActualHeight > 0
            ? (int)(1080 * Screen.ActualWidth / Screen.ActualHeight) : 0;
        // Empty text sends "none", which removes this overlay id instead of drawing nothing.
        _mpv.Command("osd-overlay", AiOverlayId,
            ass.Length == 0 ? "none" : "ass-events", ass,
            width.ToString(System.Globalization.CultureInfo.InvariantCulture),
            1080.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "0", "no", "no");
    }

    /// <summary>
    /// Vertical space of the bar outside the buttons: the seek bar, the row margins and the
    /// transport padding.
    /// </summary>
    private double TransportChrome =>
        SeekBar.Height + ButtonRow.Margin.Top + ButtonRow.Margin.Bottom
        + Transport.Padding.Top + Transport.Padding.Bottom;

    /// <summary>막대의 높이를 따라가는 아이콘 크기입니다.</summary>
    internal static double ControlIconSize(double height) =>
        Math.Clamp(Math.Round(height * IconRatio), IconMin, 44);

    /// <summary>
    /// Derives every bar size from one icon size. With icon 24: button 38, play icon 28, stroke
    /// 2.64, pause stroke 3.72, and gap (55.2 − 38) / 2 = 8.6. The early return skips the resource
    /// writes when neither size changed.
    /// </summary>
    private void ScaleBar(double height)
    {
        if (height <= 0) return;
        double icon = ControlIconSize(height);
        double title = Math.Clamp(Math.Round(height * 0.018), TitleGap, TitleMax);
        if (icon == _scaledIcon && title == _scaledTitle) return;
        _scaledIcon = icon;
        _scaledTitle = title;
        ResourceDictionary sizes = BottomDock.Resources;
        double button = Math.Round(icon * 1.6);
        sizes["Axp.Icon"] = icon;
        sizes["Axp.PlayIcon"] = Math.Round(icon * 1.15);
        sizes["Axp.Button"] = button;
        sizes["Axp.Stroke"] = Math.Round(icon * 0.11, 2);
        sizes["Axp.PauseStroke"] = Math.Round(icon * 0.155, 2);
        sizes["Axp.SwitchW"] = Math.Round(icon * 40 / CornerDip);
        sizes["Axp.Time"] = Math.Max(TitleGap, Math.Round(icon * 0.55));
        sizes["Axp.Title"] = title;
        double gap = Math.Max(0, Math.Round((icon * 2.3 - button) / 2, 1));
        sizes["Axp.Gap"] = new Thickness(gap, 0, gap, 0);
        // The fade row is sized to the chrome plus one button so it covers the whole bar.
        FadeRow.Height = new GridLength(TransportChrome + button);
        ScaleSettingsPanel(icon);
        FoldBar();
        // FoldBar above still sees the old ActualWidth. This deferred pass at Loaded priority runs
        // after layout has applied the new sizes, then folds and places the controls again.
        Dispatcher.BeginInvoke(new System.Action(() => { RemeasureBar(); FoldBar(); PlaceControls(); }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Falls back to 38 until ScaleBar has stored a button size.
    /// </summary>
    private double BottomDockHeight() =>
        FadeRow.Height.Value + TransportChrome + (BottomDock.Resources["Axp.Button"] is double icon ? icon : 38);

    private void RemeasureBar()
    {
        // Walks every visual descendant so elements sized from the changed resources get measured
        // again.
        void Invalidate(DependencyObject node)
        {
            if (node is UIElement element) element.InvalidateMeasure();
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++) Invalidate(VisualTreeHelper.GetChild(node, i));
        }
        Invalidate(BottomDock);
    }

    /// <summary>막대에서 자리를 차지하는 것을 줄이는 순서 1=제목 2=시간칸 3=목록 4=설정입니다.</summary>
    internal static int BarFolds(double width, double left, double right, double time, double list)
    {
        // No folding is needed while the title, centered between the wider group and a gap on each
        // side, still keeps TitleMin of width.
        if (width - 2 * (Math.Max(left, right) + TitleGap) >= TitleMin) return 0;
        // Each fold removes one more item and checks again with 8 spare units. Example: width 500,
        // left 400 (time 120, list 50) and right 100 gives 508, too wide; after removing the time
        // it gives 388, so the result is 2.
        if (left + right + 8 <= width) return 1;
        left -= time;
        if (left + right + 8 <= width) return 2;
        left -= list;
        return left + right + 8 <= width ? 3 : 4;
    }

    private void FoldBar()
    {
        // Before the first layout the width is 0, so nothing is folded.
        double width = ButtonRow.ActualWidth;
        if (width <= 0) return;
        var (slot, toggle, time) = BarSlots();
        double left = GroupWidth(LeftGroup, slot, toggle, time), right = GroupWidth(RightGroup, slot, toggle, time);
        int folds = BarFolds(width, left, right, time, slot);
        // Folds add up: each level hides its own item plus every item of the lower levels.
        TitleText.Visibility = folds >= 1 ? Visibility.Collapsed : Visibility.Visible;
        TimeBox.Visibility = folds >= 2 ? Visibility.Collapsed : Visibility.Visible;
        PlaylistToggle.Visibility = folds >= 3 ? Visibility.Collapsed : Visibility.Visible;
        SettingsButton.Visibility = folds >= 4 ? Visibility.Collapsed : Visibility.Visible;
        // Once the settings button is hidden, an open settings panel would be left with no anchor,
        // so it is closed.
        if (folds >= 4) CloseSettingsPanel();
        // The title margin is the wider of the remaining groups plus the gap on both sides, so the
        // title stays centered and clear of both groups. The margin is set only when it changed.
        double side = Math.Max(left - (folds >= 2 ? time : 0) - (folds >= 3 ? slot : 0), right - (folds >= 4 ? slot : 0)) + TitleGap;
        var margin = new Thickness(side, 0, side, 0);
        if (TitleText.Margin != margin) TitleText.Margin = margin;
    }

    /// <summary>
    /// A slot is one button plus its horizontal gap, and the toggle is the switch width plus the
    /// same gap.
    /// </summary>
    private (double Slot, double Toggle, double Time) BarSlots()
    {
        ResourceDictionary sizes = BottomDock.Resources;
        double button = sizes["Axp.Button"] is double icon ? icon : 38;
        Thickness gap = sizes["Axp.Gap"] is Thickness g ? g : new Thickness(8);
        double extra = gap.Left + gap.Right;
        double toggle = (sizes["Axp.SwitchW"] is double switchWidth ? switchWidth : 40) + extra;
        string text = DurationText.Text;
        double size = TimeText.FontSize;
        double dip = VisualTreeHelper.GetDpi(TimeText).PixelsPerDip;
        var key = _timeWidthKey;
        // The time width is measured on "duration / duration" and cached by text, font size and
        // DPI, so a FormattedText is built only when one of those changes.
        if (key.Item1 != text || key.Item2 != size || key.Item3 != dip)
        {
            var formatted = new FormattedText($"{text} / {text}",
                System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(TimeText.FontFamily, TimeText.FontStyle, TimeText.FontWeight, TimeText.FontStretch),
                size, Brushes.White, dip);
            _timeWidth = Math.Ceiling(formatted.WidthIncludingTrailingWhitespace);
            _timeWidthKey = (text, size, dip);
        }
        double time = _timeWidth + TimeBox.Padding.Left + TimeBox.Padding.Right;
        return (button + extra, toggle, time);
    }

    /// <summary>
    /// Popups take no bar space. Other children count by their kind whether visible or not, so
    /// BarFolds can subtract the time and list widths itself.
    /// </summary>
    private double GroupWidth(Panel group, double slot, double toggle, double time)
    {
        double width = 0;
        foreach (UIElement child in group.Children)
            width += child is Popup ? 0 : child == TimeBox ? time : child == RepeatSwitch ? toggle : slot;
        return width;
    }

    private void SetTitleText(string? path)
    {
        var name = path is null ? "" : System.IO.Path.GetFileName(path);
        TitleText.Text = name;
        // An empty name leaves the tooltip null instead of showing an empty tip.
        TitleText.ToolTip = name.Length > 0 ? name : null;
        // Refolds so the title margin and visibility match the new text.
        FoldBar();
    }

    private void InitVolume()
    {
        // Centers the volume popup over its target, 2 units above it.
        VolumePopup.CustomPopupPlacementCallback = (popup, target, _) =>
            [new CustomPopupPlacement(new System.Windows.Point((target.Width - popup.Width) / 2, -popup.Height - 2), PopupPrimaryAxis.Horizontal)];
        MuteButton.MouseEnter += (_, _) => OpenVolume();
        MuteButton.MouseLeave += (_, _) => CloseVolumeSoon();
        // Entering the panel cancels a pending close started when the cursor left the mute button.
        VolumePanel.MouseEnter += (_, _) => _volumeClose.Stop();
        VolumePanel.MouseLeave += (_, _) => CloseVolumeSoon();
        // Popup 의 내용은 따로 된 창이라 커서가 안에서 움직여도 바탕 창에 닿지 않습니다 — 그래서 여기서 막대를 보이게 둡니다.
        VolumePanel.MouseMove += (_, _) => ShowControls();
        _volumeClose.Tick += (_, _) =>
        {
            // Both timers fire once, and the close is skipped while the panel is in use.
            _volumeClose.Stop();
            if (!VolumeBusy()) CloseVolume();
        };
        _volumeFlash.Tick += (_, _) =>
        {
            _volumeFlash.Stop();
            if (!VolumeBusy()) CloseVolume();
        };
        VolumePanel.MouseWheel += (_, e) =>
        {
            // Each wheel notch moves the volume by 0.05 in either direction. Marking the event
            // handled keeps the wheel from reaching the window below.
            NudgeVolume(e.Delta > 0 ? 0.05 : -0.05);
            e.Handled = true;
        };
    }

    /// <summary>숨었거나 최소화된 창에서는 펼치지 않습니다.</summary>
    private void FlashVolume()
    {
        if (!IsVisible || WindowState == WindowState.Minimized) return;
        ShowControls();
        OpenVolume();
        // Restarting the timer lets repeated volume changes keep the popup open longer.
        _volumeFlash.Stop();
        _volumeFlash.Start();
    }

    private void OpenVolume()
    {
        _volumeClose.Stop();
        // Opens only while the bar is shown, so the popup never floats over a hidden bar.
        if (_controlsShown && !VolumePopup.IsOpen) VolumePopup.IsOpen = true;
    }

    private void CloseVolumeSoon()
    {
        // Restarting acts as a debounce: quick moves between the button and the panel never let
        // the timer expire.
        _volumeClose.Stop();
        _volumeClose.Start();
    }

    private void CloseVolume()
    {
        _volumeClose.Stop();
        _volumeFlash.Stop();
        if (VolumePopup.IsOpen) VolumePopup.IsOpen = false;
    }

    /// <summary>커서가 아직 안에 있거나 트랙을 눌러 끌고 있는 동안에는 닫지 않습니다.</summary>
    private bool VolumeBusy()
    {
        if (!VolumePopup.IsOpen) return false;
        if (VolumePanel.IsMouseOver || MuteButton.IsMouseOver) return true;
        // Mouse capture on the panel or a descendant means the slider is being dragged, even when
        // the cursor has left it.
        return Mouse.Captured is DependencyObject captured
            && (captured == VolumePanel || VolumePanel.IsAncestorOf(captured));
    }

    private IEnumerable<Popup> BarPopups()
    {
        yield return VolumePopup;
        // The settings popup exists only after InitSettingsPanel has run.
        if (_settingsPopup is not null) yield return _settingsPopup;
    }

    private IEnumerable<nint> PopupHandles()
    {
        foreach (var popup in BarPopups())
        {
            if (popup is null || !popup.IsOpen || popup.Child is not UIElement child) continue;
            // Popup content lives in its own HwndSource, so each open popup yields its own native
            // handle.
            if (PresentationSource.FromVisual(child) is HwndSource source) yield return source.Handle;
        }
    }

    private void RepositionPopups()
    {
        foreach (var popup in BarPopups())
        {
            if (!popup.IsOpen) continue;
            double x = popup.HorizontalOffset;
            // Changing the offset and setting it back makes the popup recompute its placement
            // while the final offset stays the same.
            popup.HorizontalOffset = x + 1;
            popup.HorizontalOffset = x;
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => PlayerHost.QuitAsync();

    private void OnClosingWindow(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Closing goes through the host's quit path unless CloseQuietly has already allowed it.
        // The quit runs later on the dispatcher, outside the closing event.
        if (_allowClose) return;
        e.Cancel = true;
        Dispatcher.BeginInvoke(() => PlayerHost.QuitAsync());
    }

    /// <summary>
    /// Optional hook called with a stage name at each step of CloseQuietly.
    /// </summary>
    internal static Action<string>? CloseProbe { get; set; }

    public void CloseQuietly(bool saveFrame = true)
    {
        // Window geometry is saved only in the normal windowed state, so fullscreen, maximized and
        // minimized bounds are not stored.
        if (saveFrame && !_fullscreen && WindowState == WindowState.Normal)
            PlayerHost.SaveFrame(SessionFrame.Current(this));
        SavePlayerState();
        foreach (var window in new Window?[] { _top, _bottom, _mark, _listWindow }) window?.Hide();
        Hide();
        CloseProbe?.Invoke("숨김");

        // Playback stops before list work is cancelled and timers stop. The player is disposed
        // only after that, and subtitles are finished afterwards.
        _mpv?.Command("stop");
        CloseProbe?.Invoke("mpv 멈춤");
        _emergency?.Dispose();
        _emergency = null;
        _list.CancelWork();
        CloseProbe?.Invoke("옮기기 기다림 끝");
        ResetSubtitles();
        _clock.Stop();
        _idleTimer.Stop();
        _trimTimer.Stop();
        _markIdle.Stop();
        _volumeClose.Stop();
        ReleaseSeekPreview();
        KeepAwake(true);
        UnwatchPower();

        _mpv?.Dispose();
        _mpv = null;
        FinishSubtitles();
        // Set before Close so OnClosingWindow lets this close through.
        _allowClose = true;
        Close();
    }

    private void OnVideoDeviceLost(Mpv mpv)
    {
        // Losses reported while a restart is running, or by a replaced player instance, are
        // ignored.
        if (_restartingVideo || mpv != _mpv) return;
        var now = DateTime.UtcNow;
        // Keeps only the losses within RestartSpan. A sixth loss inside that span makes the count
        // 6 and gives up.
        _deviceLosses.RemoveAll(at => now - at > RestartSpan);
        _deviceLosses.Add(now);
        CrashGuard.Note("gpu-lost", $"영상 GPU 장치 분실 · 1분 안 {_deviceLosses.Count}번째");
        Trace(() => $"GPU 장치 분실 · 1분 안 {_deviceLosses.Count}번째 · {TraceState()}");
        if (_deviceLosses.Count > 5)
        {
            OnFailed(RestartFailed);
            return;
        }
        _restartingVideo = true;
        RestartVideoAsync(mpv);
    }

    private async Task RestartVideoAsync(Mpv mpv)
    {
        try
        {
            // Attempt 1 restarts the video output, and attempts 2 and 3 reopen the file. Each
            // attempt polls vo-configured every 100 ms up to RestartPolls times.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                if (attempt == 1) await mpv.RestartVideoOutput();
                else ReopenHere();
                for (int poll = 0; poll < RestartPolls; poll++)
                {
                    await Task.Delay(100);
                    // Stops quietly once the player has been replaced, because this recovery no
                    // longer owns it.
                    if (mpv != _mpv) return;
                    if (mpv.GetFlag("vo-configured") == true)
                    {
                        Trace(() => $"영상 되살림 · {attempt}번째 · {TraceState()}");
                        CrashGuard.Note("gpu-lost", $"영상 되살림 · {attempt}번째");
                        return;
                    }
                }
            }
            CrashGuard.Note("gpu-lost", "영상을 되살리지 못함");
            OnFailed(RestartFailed);
        }
        finally
        {
            // Cleared on every exit path so later losses can start a new recovery.
            _restartingVideo = false;
        }
    }

    private void ReopenHere()
    {
        if (_path is not { } path) return;
        // Saves position, pause state and marks first, then restores the marks after Open and
        // reapplies the selection.
        var position = CurrentPosition;
        bool wasPaused = !_playing;
        var savedIn = _markIn;
        var savedOut = _markOut;
        _opened = false;
        Open(path, position, false);
        if (wasPaused) _mpv?.Set("pause", true);
        (_markIn, _markOut) = (savedIn, savedOut);
        ApplySelection();
    }

    private async void SaveFrame()
    {
        var mpv = _mpv;
        // _sendingFrame blocks overlapping captures until the current one finishes.
        if (mpv is null || !_opened || _path is null || _sendingFrame) return;
        _sendingFrame = true;
        try
        {
            try
            {
                CommonSettings common = PlayerHost.Common;
                // Reloaded so a capture folder changed elsewhere is picked up.
                common.Reload();
                string folder = Path.Combine(common.ShotCaptureDirectory, EVRARO.Shot.ShotTaker.DayFolder(DateTime.Now));
                // The stem is the file name plus the position, such as "clip 01-02-03.456".
                string stem = $"{Path.GetFileNameWithoutExtension(_path)} "
                    + CurrentPosition.ToString(@"hh\-mm\-ss\.fff", System.Globalization.CultureInfo.InvariantCulture);
                // The screenshot first goes to a hidden, unique temporary name and is renamed only
                // once it exists. The finally block removes any leftover.
                string temp = Path.Combine(folder, $".{Guid.NewGuid():N}.png");
                string? path = null;
                try
                {
                    await Task.Run(() => Directory.CreateDirectory(folder));
                    // A non-negative command result is taken as success.
                    if (await mpv.CommandInBackground("screenshot-to-file", temp, "video") >= 0)
                        path = await Task.Run(() =>
                        {
                            if (!File.Exists(temp)) return null;
                            // 여러 장을 찍을 때 같은 이름을 덮지 않습니다.
                            string target = Path.Combine(folder, stem + ".png");
                            // A taken name gets " (2)", then " (3)", and so on.
                            for (int number = 2; File.Exists(target); number++)
                                target = Path.Combine(folder, $"{stem} ({number}).png");
                            File.Move(temp, target);
                            return target;
                        });
                }
                finally
                {
                    if (File.Exists(temp)) File.Delete(temp);
                }
                if (path is null)
                {
                    Notify("지금 장면을 그림으로 쓰지 못했습니다");
                    return;
                }
                Osd($"장면을 그림으로 저장했습니다 · {path}", 4000);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                Notify($"지금 장면을 저장하지 못했습니다 · {ex.Message}");
            }
        }
        finally
        {
            _sendingFrame = false;
        }
    }

    private void FrameStep(int direction)
    {
        if (!_opened || _mpv is not { } mpv) return;
        // The hold timer restarts on a fresh press, so auto-repeat speeds up the longer the key is
        // held.
        if (!_keyRepeat) _frameHold.Restart();
        double held = _keyRepeat ? _frameHold.Elapsed.TotalSeconds : 0;
        // Below 0.4 s one frame, then 2, 4 and 8 frames as the hold grows.
        int step = held < 0.4 ? 1 : held < 1.2 ? 2 : held < 2.4 ? 4 : 8;
        mpv.Set("pause", true);
        if (step == 1)
        {
            mpv.Command(direction > 0 ? "frame-step" : "frame-back-step");
            return;
        }
        // Falls back to 30 fps when the container rate is missing, not finite, or at most 1. For
        // example, 4 frames at 24 fps seek 0.166667 s.
        double fps = mpv.GetDouble("container-fps") is { } f && double.IsFinite(f) && f > 1 ? f : 30;
        _seekPending = true;
        mpv.Command("seek", (direction * step / fps).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture), "relative+exact");
    }

    private void OnEnterMove()
    {
        // Closes popups and the seek preview, then records each companion window it hides with the
        // Win32 hide command.
        _moving = true;
        _hiddenWhileMoving.Clear();
        CloseVolume();
        CloseSettingsPanel();
        HideSeekPreview();
        // 창을 옮기는 동안 따라붙는 창도 가립니다.
        foreach (var window in new Window?[] { _top, _bottom, _mark, _seekMark })
        {
            if (window is null || !window.IsVisible) continue;
            nint h = new WindowInteropHelper(window).Handle;
            if (h == 0 || !IsWindowVisible(h)) continue;
            ShowWindow(h, 0);
            _hiddenWhileMoving.Add(h);
        }
    }

    private void OnExitMove()
    {
        // Ignored unless a move started here. Controls are placed first, then the hidden windows
        // come back with show-without-activate.
        if (!_moving) return;
        _moving = false;
        PlaceControls();
        foreach (var h in _hiddenWhileMoving) ShowWindow(h, 4);
        _hiddenWhileMoving.Clear();
    }

    internal string PanelPage => _panelPage;

    private void InitSettingsPanel()
    {
        _panelRows = new StackPanel();
        // The scroll viewer limits the panel height and never scrolls sideways.
        _panelScroll = new ScrollViewer
        {
            Content = _panelRows,
            Focusable = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        _panel = new Border
        {
            Width = PanelWidth,
            Background = Frozen(Color.FromArgb(0xE6, 28, 28, 28)),
            CornerRadius = new CornerRadius(TitleGap),
            Padding = new Thickness(0, 8, 0, 8),
            Child = _panelScroll,
            LayoutTransform = _panelScale,
        };
        _panel.MouseMove += (_, _) => ShowControls();
        // Stays open until closed in code. The right edge lines up with the settings button, 6
        // units above it.
        _settingsPopup = new Popup
        {
            AllowsTransparency = true,
            StaysOpen = true,
            Focusable = false,
            Child = _panel,
            Placement = PlacementMode.Custom,
            PlacementTarget = SettingsButton,
            CustomPopupPlacementCallback = (popup, target, _) =>
                [new CustomPopupPlacement(new System.Windows.Point(target.Width - popup.Width, -popup.Height - 6), PopupPrimaryAxis.Horizontal)],
        };
        // Any close returns the panel to the main page for the next opening.
        _settingsPopup.Closed += (_, _) => _panelPage = "main";
    }

    private void ScaleSettingsPanel(double icon)
    {
        // The scale follows the icon size within 1.0–1.6. The height limit is divided by the scale
        // because the layout transform enlarges the panel: height 1000 at scale 1.2 gives 880 /
        // 1.2 ≈ 733, never below 160.
        double scale = Math.Clamp(icon / CornerDip, 1.0, 1.6);
        _panelScale.ScaleX = _panelScale.ScaleY = scale;
        if (_panelScroll is not null) _panelScroll.MaxHeight = Math.Max(160, (Screen.ActualHeight - 120) / scale);
    }

    private void OnSettingsButtonClick(object sender, RoutedEventArgs e)
    {
        if (_settingsPopup is null) return;
        // The button toggles the panel. On opening, it closes the volume popup, resizes the panel
        // for the current screen, and rebuilds the main page.
        if (_settingsPopup.IsOpen)
        {
            CloseSettingsPanel();
            return;
        }
        CloseVolume();
        ScaleSettingsPanel(ControlIconSize(Screen.ActualHeight));
        BuildPanel("main");
        _settingsPopup.IsOpen = true;
        ShowControls();
    }

    private void CloseSettingsPanel()
    {
        if (_settingsPopup is { IsOpen: true }) _settingsPopup.IsOpen = false;
    }

    private void CloseSettingsOnOutside(MouseButtonEventArgs e, bool swallow = true)
    {
        if (_settingsPopup is not { IsOpen: true }) return;
        // Clicks on the settings button are left alone so its own handler toggles the panel. Other
        // clicks close it, and are swallowed when requested.
        if (e.OriginalSource is DependencyObject source
            && (source == SettingsButton || SettingsButton.IsAncestorOf(source))) return;
        CloseSettingsPanel();
        if (swallow) e.Handled = true;
    }
}
