/*
 * Drives the playback side of the player window. It reacts to property changes reported by the mpv
 * engine and turns mouse input on the video into play/pause, window dragging, fullscreen and
 * volume changes. It also builds the context menu and opens, reopens, seeks and ends files. Open
 * records the path and asks the engine to load it, and OnFileLoaded, OnEnded and OnFailed react
 * later to what the engine reports; _opened stays false in between, so play and seek commands
 * return early. SyncClock writes the engine position into the seek bar under the _syncing flag, so
 * OnSeekChanged does not mistake it for a user seek.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace EVRARO;

/// <summary>
/// 동영상 플레이어 창. 화면은 mpv가 그린다.
/// </summary>
public partial class PlayerWindow : Window
{
    /// <summary>
    /// Dispatches engine property notifications by name; a value whose runtime type does not match
    /// the pattern, such as a null duration, is ignored, and unknown names fall through.
    /// </summary>
    private void OnProperty(string name, object value)
    {
        switch (name)
        {
            case "duration":
                if (value is double length)
                {
                    // The maximum is kept at least 0.001 so the slider never gets an empty range;
                    // for example, a length of 0 gives a Maximum of 0.001 and a disabled bar.
                    SeekBar.Maximum = Math.Max(length, 0.001);
                    SeekBar.IsEnabled = length > 0;
                    DurationText.Text = Clock(length);
                    if (_audioMode) Wave.Duration = length;
                    FoldBar();
                    DrawSelection();
                }
                break;

            case "pause":
                // The engine reports paused while the window tracks playing, so the value is
                // inverted.
                if (value is bool paused) SetPlaying(!paused);
                break;

            case "eof-reached":
                // Only a boxed true runs end handling; false or null, as when seeking away from
                // the end, does nothing here.
                if (value is true) OnEnded();
                break;

            case "sid":
                var sid = value as string;
                // A null id or the literal "no" means no subtitle track is selected; any other id
                // checks the toggle.
                SubtitleToggle.IsChecked = sid != null && sid != "no";
                break;

            case "osd-dimensions":
                LiftSubtitles();
                break;

            case "track-list/count":
                ForgetTracks();
                break;
        }
    }

    // ---- 마우스 (영상 위) ----

    private void OnScreenPress(object sender, MouseButtonEventArgs e)
    {
        Trace(() => "영상 누름 ×" + e.ClickCount + " · " + TraceState());

        // 이벤트를 막는다.
        e.Handled = true;

        // On a double click the first press and its release have already toggled playback once,
        // and toggling here again restores it, so the pair only changes fullscreen; clearing
        // _pressAt keeps the second release from toggling a third time.
        if (e.ClickCount >= 2)
        {
            _pressAt = null;
            if (_opened) TogglePlay();
            ToggleFullscreen("두 번 누름");
            return;
        }

        // The press point is in window coordinates, and capture keeps OnScreenDrag and
        // OnScreenRelease receiving events even if the pointer leaves the video surface.
        _pressAt = e.GetPosition(this);
        Screen.CaptureMouse();
    }

    // 누른 자리에서 움직이면 창을 끌고 간다. 움직이지 않으면 재생/멈춤으로 본다.
    private void OnScreenDrag(object sender, MouseEventArgs e)
    {
        // A drag needs a recorded press and a held left button, and it never starts in fullscreen.
        if (_pressAt is not { } origin || e.LeftButton != MouseButtonState.Pressed || _fullscreen)
        {
            return;
        }

        var now = e.GetPosition(this);
        // Movement under the system drag thresholds on both axes still counts as a click, so the
        // release will toggle playback.
        if (Math.Abs(now.X - origin.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(now.Y - origin.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // Clearing the press and releasing capture means the release after a drag does not toggle
        // playback, and DragMove can take over the mouse.
        _pressAt = null;
        Screen.ReleaseMouseCapture();

        // 최대화된 창에서 끌면 이어지도록, 잡은 자리 비율을 원래 크기에 맞춰 돌아가게 한다.
        if (WindowState == WindowState.Maximized)
        {
            var device = PresentationSource.FromVisual(this)?.CompositionTarget;
            if (device is not null)
            {
                // across is the fraction of the width where the pointer sits, so the restored
                // window keeps the pointer at the same fraction; for example, 960 of 1920 gives
                // 0.5, and a 1280-wide restored window gets Left = cursor.X - 640.
                var across = ActualWidth > 0 ? now.X / ActualWidth : 0.5;
                // PointToScreen yields device pixels, and TransformFromDevice converts them to the
                // device-independent units that Left and Top use.
                var cursor = device.TransformFromDevice.Transform(PointToScreen(now));
                WindowState = WindowState.Normal;
                Left = cursor.X - RestoreBounds.Width * across;
                // The grab point's distance from the top is kept, but capped at half the restored
                // height so the pointer stays inside the window.
                Top = cursor.Y - Math.Min(now.Y, RestoreBounds.Height / 2);
            }
        }

        // DragMove throws InvalidOperationException when the left button is no longer down;
        // swallowing it lets a quick release simply end the drag.
        try { DragMove(); }
        catch (InvalidOperationException) { }
    }

    private void OnScreenRelease(object sender, MouseButtonEventArgs e)
    {
        // Releases after a drag or a double click find the press already cleared and are left
        // alone.
        if (_pressAt is null) return;
        _pressAt = null;
        Screen.ReleaseMouseCapture();
        if (_opened) TogglePlay();
        // 이벤트를 막는다.
        e.Handled = true;
    }

    private void OnScreenMenu(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;

        // The menu is rebuilt on every right click, so each enabled and checked state reflects the
        // fields at that moment.
        var menu = new ContextMenu { PlacementTarget = Screen, MinWidth = 220 };
        menu.Items.Add(Item("파일 열기…", KeyFor("player.open"), OpenWithDialog));
        menu.Items.Add(Item("탐색기에서 열기", "", RevealInExplorer, _path is not null && File.Exists(_path)));
        menu.Items.Add(Item("현재 장면을 그림으로 저장", KeyFor("player.frameImage"),
                            SaveFrame, _opened && _path is not null && !_audioMode));
        menu.Items.Add(new Separator());
        menu.Items.Add(PlaybackMenu(Item));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("구간 시작", KeyFor("edit.selectionStart"), SetMarkIn, _opened));
        menu.Items.Add(Item("구간 끝", KeyFor("edit.selectionEnd"), SetMarkOut, _opened));
        // Clearing is offered when either mark is finite, so a one-sided selection can also be
        // cleared.
        menu.Items.Add(Item("구간 지우기", KeyFor("player.clearSelection"), ClearSelection,
                            double.IsFinite(_markIn) || double.IsFinite(_markOut)));
        menu.Items.Add(Item("구간 플레이", "", () => SetLoopSelection(!_loopSelection),
                            check: _loopSelection));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("자막 바꾸기", KeyFor("player.subtitle"),
                            CycleSubtitle, SubtitleToggle.IsEnabled));
        menu.Items.Add(Item(_fullscreen ? "전체 화면 끝내기" : "전체 화면",
                            KeyFor("player.fullscreen"), () => ToggleFullscreen("메뉴")));
        menu.Items.Add(Item("원본 크기", KeyFor("player.fitVideo"),
                            () => SizeToVideo(1, announce: true), _opened && !_fullscreen));
        menu.Items.Add(Item("바탕화면 크기", KeyFor("player.sizeDesktop"),
                            () => SizeToVideo(0, announce: true), _opened && !_fullscreen));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("항상 위", "", () => SetAlwaysOnTop(!_alwaysOnTop), check: _alwaysOnTop));
        menu.Items.Add(Item("재생 목록", KeyFor("player.playlist"),
                            () => PlaylistToggle.IsChecked = PlaylistToggle.IsChecked != true,
                            check: PlaylistToggle.IsChecked == true));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("설정…", "", () => PlayerHost.OpenSettings(this)));
        menu.Items.Add(Item("종료", "Alt+F4", () => _ = PlayerHost.QuitAsync()));
        menu.IsOpen = true;
    }

    // 재생 메뉴. 메뉴 안 아이콘은 빈 자리로 둔다.
    private MenuItem PlaybackMenu(Func<string, string, Action, bool, bool?, MenuItem> item)
    {
        var play = new MenuItem { Header = "재생", Icon = new TextBlock { Width = TitleGap } };
        play.Items.Add(item("재생/일시 중지", KeyFor("player.play"), TogglePlay, _opened, null));
        play.Items.Add(new Separator());
        // Previous and next are enabled only when the list reports a neighbour in that direction.
        play.Items.Add(item("이전 파일 재생", KeyFor("player.prevFile"), () => GoTo(-1), _list.HasNeighbour(-1), null));
        play.Items.Add(item("다음 파일 재생", KeyFor("player.nextFile"), () => GoTo(1), _list.HasNeighbour(1), null));
        play.Items.Add(new Separator());
        var repeat = new MenuItem { Header = "반복 재생", Icon = new TextBlock { Width = TitleGap } };
        repeat.Items.Add(Repeat("반복 재생 순차 선택", "sequential"));
        repeat.Items.Add(new Separator());
        repeat.Items.Add(Repeat("사용하지 않음", "off"));
        repeat.Items.Add(Repeat("전체 반복", "all"));
        repeat.Items.Add(Repeat("한곡 반복", "one"));
        play.Items.Add(repeat);
        play.Items.Add(new Separator());
        play.Items.Add(item("재생 중 마우스 커서 숨기기", "", () => SetHideCursor(!_hideCursor), true, _hideCursor));
        play.Items.Add(item("재생 중 화면 보호기 실행 금지", "", () => SetKeepAwake(!_keepAwake), true, _keepAwake));
        play.Items.Add(item("음량 평준화", "", () => SetNormalize(!_normalize), true, _normalize));
        return play;
    }

    // 반복 재생 메뉴의 한 줄. 지금 모드에 눌림표를 단다.
    private MenuItem Repeat(string header, string mode) =>
        Item(header, "", () => SetRepeat(mode), true, _repeat == mode);

    // 탐색기에서 파일을 골라 보여 준다.
    private void RevealInExplorer()
    {
        if (_path is null)
        {
            return;
        }

        // 못 띄우면 알린다.
        var error = ShellReveal.Reveal([_path]);
        // A non-null result is an error message, shown through Notify.
        if (error is not null)
        {
            Notify(error);
        }
    }

    /// <summary>
    /// The volume is saved together with the flag; a save that fails with an IO or access error is
    /// ignored, so the toggle still applies for this session.
    /// </summary>
    private void SetAlwaysOnTop(bool on)
    {
        _alwaysOnTop = on;
        try { PlayerHost.Player.SetPlayer(PlayerHost.Player.PlayerVolume, on); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // In fullscreen only the field changes and Topmost is left as it is.
        if (!_fullscreen)
        {
            Topmost = on;

            // 띄운 보조 창도 새 설정을 따른다.
            foreach (var window in new Window?[] { _top, _bottom, _mark, _seekMark, _listWindow })
            {
                // Null entries are helper windows that are not open now.
                if (window is not null) window.Topmost = on;
            }
        }

        Osd(on ? "항상 위 켬" : "항상 위 끔");
    }

    /// <summary>
    /// Only the direction of the wheel counts: each event moves the volume by 0.05, and a delta of
    /// 0 counts as down.
    /// </summary>
    private void OnScreenWheel(object sender, MouseWheelEventArgs e) =>
        NudgeVolume(e.Delta > 0 ? 0.05 : -0.05);

    // ---- 첫 장면 ----

    private void TrimAfterStart()
    {
        // Runs at most once per Open, because Open sets _trimPending and this clears it; stopping
        // before starting restarts the timer interval from now.
        if (!_trimPending) return;
        _trimPending = false;
        _trimTimer.Stop();
        _trimTimer.Start();
    }

    // working set을 비운다.
    private static void TrimWorkingSet()
    {
        using var me = Process.GetCurrentProcess();
        // Passing -1 for both sizes asks Windows to remove as many pages as possible from the
        // working set.
        SetProcessWorkingSetSize(me.Handle, -1, -1);
        Bench.Mark("trimmed", true);
    }

    /// <summary>
    /// The duration goes to mpv in milliseconds as invariant text; without an engine nothing is
    /// shown.
    /// </summary>
    private void Osd(string text, int ms = 1200) =>
        _mpv?.Command("show-text", text, ms.ToString(CultureInfo.InvariantCulture));

    // 메뉴 동작의 결과: 재생 중이면 화면 위에, 아니면 빈 화면에 보여 준다.
    public void Notify(string text)
    {
        // An on-screen message would not be seen without an engine or while the empty screen is
        // up, so the text goes to the empty screen then; otherwise it stays on the video for 3
        // seconds.
        var showing = _mpv is not null && EmptyState.Visibility != Visibility.Visible;
        if (!showing)
        {
            EmptyDetail.Text = text;
        }
        else
        {
            Osd(text, 3000);
        }
    }

    // ---- 파일 열기 ----

    // 다시 켤 때 이어서 열 파일과 자리.
    internal string[] ReopenArgs()
    {
        // The path is read once, so the check and the result use the same value.
        var path = _path;
        if (path is null || !File.Exists(path))
        {
            return [];
        }
        // Position is written with up to three decimals in invariant form; for example, 83.25
        // gives [path, "--at", "83.25"].
        return [path, "--at", Position().ToString("0.###", CultureInfo.InvariantCulture)];
    }

    // 파일을 무엇으로 열지: 목록은 펼치고, 받아들이지 않는 형식은 거절하고,
    // 나머지는 그대로 재생한다.
    internal static Entry EntryOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".m3u8" or ".m3u" => Entry.List,
        ".xspf" or ".zip" or ".rar" or ".tar" or ".cbr" or ".cbz" or ".pls" or ".asx"
            or ".wpl" or ".cue" or ".txt" or ".7z" or ".gz" => Entry.Refused,
        _ => Entry.Media,
    };

    /// <summary>
    /// Steps run in order: a missing file clears the window, a list or refused type stops early,
    /// the same open file only seeks, and only then is the engine checked and the new file loaded.
    /// </summary>
    public void Open(string path, TimeSpan? at = null, bool sourceSize = false)
    {
        // 없어진 파일 (최근 목록에 남은 것 등) — 빈 화면으로 돌아간다.
        if (!File.Exists(path))
        {
            // 열려 있던 곡이면 끊는다.
            if (_opened)
            {
                _mpv?.Command("stop");
                _mpv?.Set("pause", true);
                _opened = false;
                SetPlaying(false);
                SeekBar.IsEnabled = false;
            }
            ResetSubtitles();
            ForgetDisplaySize();
            DeleteSubFiles();
            _path = null;
            Title = "AXP 플레이어";
            SetTitleText(null);
            ShowEmpty("파일을 찾을 수 없습니다", path);
            return;
        }
        // Making the path full before comparing lets the same-file check below match a path given
        // in relative form.
        path = Path.GetFullPath(path);
        switch (EntryOf(path))
        {
            case Entry.List:
                _list.OpenListFile(path);
                if (PlaylistToggle.IsChecked != true) PlaylistToggle.IsChecked = true;
                return;

            case Entry.Refused:
                Notify("열 수 없는 형식입니다 · " + Path.GetFileName(path));
                return;
        }

        // 같은 파일이 이미 열려 있으면 새로 열지 않고 그 자리로 이어 간다.
        if (at is { } resume && _opened && _mpv is not null
            && string.Equals(path, _path, StringComparison.OrdinalIgnoreCase))
        {
            // Resuming needs an explicit position; an Open of the same file without one reloads it
            // from the start.
            SeekTo(resume.TotalSeconds, exact: true);
            _mpv.Set("pause", false);
            return;
        }

        EmptyState.Visibility = Visibility.Collapsed;
        if (VideoHost.Visibility == Visibility.Collapsed)
        {
            VideoHost.Visibility = Visibility.Visible;
        }

        // 엔진이 아직 뜨지 않았으면 열 파일을 받아 둔다.
        try
        {
            // When the engine is not ready, this request is stored in _pending and overwrites any
            // earlier one.
            if (!EnsureEngine())
            {
                _pending = (path, at, sourceSize);
                return;
            }
        }
        catch (Exception e) when (e is FileNotFoundException or DllNotFoundException
                                    or InvalidOperationException or BadImageFormatException
                                    or EntryPointNotFoundException or TypeInitializationException)
        {
            // 적힌 탓을 그대로 보여 준다.
            ShowEmpty("재생 엔진을 띄우지 못했습니다", e.Message);
            return;
        }

        _path = path;
        // _opened stays false until OnFileLoaded, which blocks toggles and seeks while the new
        // file loads.
        _opened = false;
        ResetSelection();
        _chapters = [];
        _sizePending = sourceSize;
        _seekedToEnd = false;
        _timePos = (float)(at?.TotalSeconds ?? 0);

        Title = Path.GetFileName(_path) + " — AXP 플레이어";
        _waveLoad?.Cancel(); // 앞선 곡의 파동 계산은 돌릴 필요 없다
        if (_audioMode) Wave.Reset(Path.GetFileName(_path));
        SetTitleText(_path);
        ResetSubtitles();    // 앞선 곡의 외부 자막을 내보낸다
        ForgetDisplaySize();

        // "start" sets where mpv begins the next load; zero or no position sends "none", and 90.5
        // seconds sends "90.5"; OnFileLoaded resets it so later loads do not inherit it.
        _mpv!.Set("start", at is { TotalSeconds: > 0 } t ? t.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture) : "none");
        _mpv.Set("pause", false);
        _trimPending = true;
        VideoHost.Visibility = Visibility.Hidden;
        _mpv.LoadFile(_path);
        _list.Show(_path);

        UpdatePauseMark();
    }

    // 옮기기(이름 바꾸기·이동) 동안 재생기가 파일을 놓아 두었다가,
    // 끝나면 같은 자리에서 다시 연다.
    private async Task ReleaseWhile(Func<Task<string?>> move)
    {
        // With nothing open the move runs directly; otherwise the engine stops so the file is let
        // go, and the file reopens afterwards at the same spot.
        if (_mpv is null || _path is null || !_opened)
        {
            await move();
            return;
        }

        var at = CurrentPosition;
        var paused = !_playing;
        var saved = (_markIn, _markOut);
        var before = _path;

        _mpv.Command("stop");
        // Marking the file closed before awaiting lets the finally block tell a file still waiting
        // to reopen from one that another Open has loaded since.
        _opened = false;

        string? after = null;
        try
        {
            after = await move();
        }
        finally
        {
            // 취소·실패여도 되살린다. 그 사이에 다른 파일이 열렸으면 건드리지 않는다.
            if (string.Equals(_path, before, StringComparison.OrdinalIgnoreCase) && !_opened)
            {
                // The returned path is used, or the old one when the move returns null or throws.
                // Open unpauses and resets the selection, so the saved pause state and marks are
                // applied again right after it.
                Open(after ?? before, at, sourceSize: false);
                if (paused) _mpv?.Set("pause", true);
                (_markIn, _markOut) = saved;
                ApplySelection();
            }
        }
    }

    // 열 파일을 고르지 못했을 때 보여 주는 빈 화면.
    private void ShowEmpty(string title, string detail)
    {
        EmptyTitle.Text = title;
        EmptyDetail.Text = detail;
        LeaveAudioMode();
        VideoHost.Visibility = Visibility.Collapsed;
        EmptyState.Visibility = Visibility.Visible;
        // 그림이 오지 않으니 가림을 걷는다.
        if (_cloaked) UncloakSoon();
        UpdatePauseMark(); // 열 파일이 없는 화면은 멈춤이다
        ShowControls();
    }

    private void FitSourceIfPending()
    {
        // The pending size request is dropped in fullscreen; otherwise it stays pending until
        // SizeToVideo reports success, so a later call can retry.
        if (!_sizePending || !_opened) return;
        if (_fullscreen)
        {
            _sizePending = false;
            return;
        }
        if (SizeToVideo(1, false)) _sizePending = false;
    }

    private void OnFileLoaded()
    {
        _opened = true;
        LoadChapters();
        // Clearing start means a later load that does not set it begins at the start, not at this
        // file's resume point.
        _mpv?.Set("start", "none");
        PrepareTsSeek();
        DrawSelection();
        _mpv?.Set("speed", SpeedValue);
        PrepareSubtitles(false);
        UpdateSubtitleButton();
        SyncClock();
        CheckAudioOnly();
        // Only a file with a known video width is sized; with no engine the comparison is false.
        if (_mpv?.GetDouble("current-tracks/video/demux-w") > 0) FitSourceIfPending();
        UpdatePauseMark();
        ShowControls();
    }

    private void OnEnded()
    {
        Trace(() => "끝 · " + TraceState());
        // If EndInSelection returns true, that call has handled the end and nothing else runs
        // here.
        if (EndInSelection()) return;

        // Sequential advances and stops at the last entry, all wraps to the list edge, and any
        // other mode, one included, gives no next file here.
        var next = _repeat switch
        {
            "sequential" => _list.Neighbour(1),
            "all" => _list.Neighbour(1) ?? _list.Edge(1),
            _ => null,
        };
        // Advancing is skipped when the window is hidden, when the end was reached by seeking, or
        // while the bar is being dragged, so reaching the end by hand never jumps to another file.
        if (IsVisible && !_seekedToEnd && !_dragging && next is not null)
        {
            Open(next);
            return;
        }

        SetPlaying(false);
        SyncClock();
    }

    private void OnFailed(string error)
    {
        _mpv?.Set("pause", true);
        SetPlaying(false);
        _opened = false;
        SeekBar.IsEnabled = false;
        // The format label is the upper-cased extension without its dot: "movie.mkv" gives "MKV",
        // and no path gives an empty label.
        var kind = Path.GetExtension(_path ?? "").TrimStart('.').ToUpperInvariant();
        DeleteSubFiles();
        ShowEmpty("이 파일을 재생하지 못했습니다 (" + kind + ")", error);
    }

    // ---- 재생 ----

    private void TogglePlay()
    {
        if (_path is null)
        {
            // With no file, play asks for one instead.
            OpenWithDialog();
            return;
        }
        if (!_opened || _mpv is null) return;

        Trace(() => "재생 · 멈춤 · " + TraceState());
        if (_playing)
        {
            _mpv.Set("pause", true);
            FlashPauseMark(false);
            return;
        }

        if (StartInSelection())
        {
            _seekedToEnd = false;
        }
        else if (_mpv.GetString("eof-reached") == "yes")
        {
            _seekedToEnd = false;
            _mpv.Command("seek", "0", "absolute");
        }
        _mpv.Set("pause", false);
        FlashPauseMark(true);
    }

    private void SetPlaying(bool playing)
    {
        _playing = playing;
        // TryFindResource keeps the old glyph when the icon is missing.
        if (TryFindResource(playing ? "Icon.Pause" : "Icon.Play") is Geometry glyph)
        {
            PlayGlyph.Data = glyph;
        }
        PlayGlyph.Style = (Style)FindResource(playing ? "BarIcon" : "BarIconFilled");
        if (playing)
        {
            // A resource reference keeps the stroke following theme changes; clearing it when
            // paused lets the style's value apply.
            PlayGlyph.SetResourceReference(System.Windows.Shapes.Shape.StrokeThicknessProperty, "Axp.PauseStroke");
        }
        else
        {
            PlayGlyph.ClearValue(System.Windows.Shapes.Shape.StrokeThicknessProperty);
        }
        // The clock, awake state, pause mark and wave clock are each recomputed from the new
        // playing state.
        RunClock();
        KeepAwake();
        UpdatePauseMark();
        RunWaveClock();
    }

    private void RunClock()
    {
        // The timer runs only while playing with controls shown; the IsEnabled check avoids
        // restarting it.
        if (_playing && _controlsShown)
        {
            if (!_clock.IsEnabled) _clock.Start();
        }
        else
        {
            _clock.Stop();
        }
    }

    // ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED, 풀 때는 ES_CONTINUOUS만.
    private void KeepAwake(bool release = false) =>
        SetThreadExecutionState(!release && _keepAwake && _playing && IsVisible ? 0x80000003u : 0x80000000u);

    private void SetHideCursor(bool on)
    {
        _hideCursor = on;
        // The cursor is reset only outside fullscreen.
        if (!on && !_fullscreen) Cursor = null;
        try { PlayerHost.Player.SetPlayerHideCursor(on); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        Osd(on ? "재생 중 마우스 커서 숨기기 켬" : "재생 중 마우스 커서 숨기기 끔");
    }

    private void SetKeepAwake(bool on)
    {
        _keepAwake = on;
        KeepAwake();
        try { PlayerHost.Player.SetPlayerKeepAwake(on); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        Osd(on ? "재생 중 화면 보호기 실행 금지 켬" : "재생 중 화면 보호기 실행 금지 끔");
    }

    private void SetNormalize(bool on)
    {
        _normalize = on;
        // An empty filter string removes the audio filter.
        _mpv?.Set("af", on ? NormalizeFilter : "");
        try { PlayerHost.Player.SetPlayerNormalize(on); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        Osd(on ? "음량 평준화 켬" : "음량 평준화 끔");
    }

    // ---- 찾아가기 ----

    private void SeekBy(double seconds)
    {
        if (!_opened || _mpv is null) return;

        var atEnd = _mpv.GetString("eof-reached") == "yes";
        // A backward seek from the end resumes playback if the end was reached by playing, or if
        // playback was running when the user sought there; for example, a file that finished on
        // its own resumes after a 5 s step back.
        var resume = seconds < 0 && atEnd && (!_seekedToEnd || _playingAtSeekEnd);
        // Landing within 0.5 s of the maximum counts as a seek to the end; with a maximum of 100,
        // moving from 96 by +5 gives 101 ≥ 99.5.
        NoteSeekEnd(Position() + seconds >= SeekBar.Maximum - 0.5, atEnd);
        Trace(() => $"몇 초씩 {seconds:+0;-0} · 이어 재생 {resume} · {TraceState()}");
        _seekPending = true;
        // A seek that TsSeekBy does not handle is sent as a relative, exact mpv seek.
        if (!TsSeekBy(seconds))
        {
            _mpv.Command("seek", seconds.ToString(CultureInfo.InvariantCulture), "relative+exact");
        }
        if (resume) _mpv.Set("pause", false);
        FlashSeekMark(seconds);
    }

    private void NoteSeekEnd(bool toEnd, bool atEnd)
    {
        // The playing state is saved only on arriving at the end, not when already there, so
        // repeated seeks at the end do not overwrite it.
        if (toEnd && !atEnd) _playingAtSeekEnd = _playing;
        _seekedToEnd = toEnd;
    }

    private void SeekTo(double seconds, bool exact)
    {
        if (!_opened || _mpv is null) return;

        // The target is clamped to the bar range, and _timePos is updated at once so readers see
        // the new spot before the engine reports it.
        seconds = Math.Clamp(seconds, 0, SeekBar.Maximum);
        NoteSeekEnd(seconds >= SeekBar.Maximum - 0.5, _mpv.GetString("eof-reached") == "yes");
        _timePos = (float)seconds;
        _seekPending = true;
        NoteTsSeek(seconds, exact);
        if (exact) Trace(() => $"자리로 {seconds:0.00} · {TraceState()}");
        // Keyframe seeks are used while dragging; all other seeks are exact.
        _mpv.Command("seek", seconds.ToString("0.###", CultureInfo.InvariantCulture),
                     exact ? "absolute+exact" : "absolute+keyframes");
    }

    private void SyncClock()
    {
        // Syncing needs an open file, plus either shown controls or a running drag.
        if (!_opened || !_controlsShown && !_dragging) return;
        if (_dragging)
        {
            // During a drag the label follows the thumb, not the engine.
            ShowPosition(SeekBar.Value);
            return;
        }

        var at = Position();
        // _syncing brackets the assignment so OnSeekChanged ignores the change it raises.
        _syncing = true;
        SeekBar.Value = at;
        _syncing = false;
        ShowPosition(at);
        if (_audioMode) Wave.Position = at;
    }

    private void ShowPosition(double seconds)
    {
        // The label repaints only when the whole second changes, and a non-finite value shows as
        // 0; 12.3 and 12.9 both give 12.
        var second = double.IsFinite(seconds) ? (long)Math.Floor(seconds) : 0L;
        if (second == _shownSecond) return;
        _shownSecond = second;
        PositionText.Text = Clock(seconds);
    }

    private static string Clock(double seconds) => SeekPreviewClock(seconds);

    private void OnSeekChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // A user move of the slider seeks exactly unless a drag is running.
        if (_syncing || !_opened) return;
        SeekTo(e.NewValue, !_dragging);
        ShowPosition(e.NewValue);
    }

    private void OnSeekDragStarted(object sender, DragStartedEventArgs e) => _dragging = true;

    private void OnSeekDragCompleted(object sender, DragCompletedEventArgs e)
    {
        _dragging = false;
        // The drag ends with one exact seek, since the seeks during the drag used keyframes.
        SeekTo(SeekBar.Value, true);
    }
}
