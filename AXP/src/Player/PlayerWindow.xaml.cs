using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace EVRARO;

/// <summary>
/// Main AXP window: a mpv video area with an overlay control bar.
/// </summary>
public partial class PlayerWindow
{
    string _aiLanguage = "auto";
    string _aiShown = "";


    /// <summary>A style mpv draws itself — wanted only for a subtitle that has none.</summary>
    void AttachStyled(string file, Track original, string path, CancellationToken token)
    {
            // The styled file can arrive after cancellation or after another file opened; the path
            // check is case-insensitive.
            if (token.IsCancellationRequested || _mpv == null || !_opened
                || !string.Equals(_path, file, StringComparison.OrdinalIgnoreCase)) return;
            // Read before adding, so the new track takes over the selection only when the original
            // was showing.
            bool removed = LogicalSub() == original.Id;
            if (_mpv.Command("sub-add", path, "auto", original.Title ?? "", original.Lang ?? "") < 0) return;
            // Drops cached tracks so the list read next includes the new one.
            ForgetTracks();
            string name = Path.GetFileName(path);
            // Matched by file-name ending; if the same name was added before, the last match wins.
            var added = Tracks().LastOrDefault(t => t.Type == "sub"
                && (t.ExternalFile?.EndsWith(name, StringComparison.OrdinalIgnoreCase) ?? false));
            // An Id of 0 or less means no match was found.
            if (added.Id <= 0) return;
            _styledSubs[original.Id] = added.Id;
            if (removed) _mpv.Set("sid", added.Id.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>The log file path, opening a fresh file per run, or null when off — dev builds only.</summary>
    internal static string? MpvLogFile(bool dev, string folder, int pid)
    {
            if (!dev) return null;
            try
            {
                Directory.CreateDirectory(folder);
                // Logs older than three days are deleted. A file that cannot be deleted is skipped
                // and the rest still go.
                var cutoff = DateTime.UtcNow.AddDays(-3);
                foreach (var old in new DirectoryInfo(folder).GetFiles("axp-mpv-*.log")
                         .Where(f => f.LastWriteTimeUtc < cutoff))
                {
                    try { old.Delete(); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                // The process id keeps concurrent runs in separate files.
                return Path.Combine(folder, $"axp-mpv-{pid}.log");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>mpv 로그에 남길 한 줄 — dev 전용이라 배포본엔 흔적도 남지 않으며, mpv 가 뜨기 전엔
    /// 대기열에 쌓았다가 열리는 순간 한 번에 흘린다.</summary>
    void Trace(Func<string> text)
    {
            if (!BuildInfo.IsDev) return;
            // The text is a delegate so release builds never build the string.
            string line = $"{DateTime.Now:HH:mm:ss.fff} AXP · {text()}";
            if (_mpv == null)
            {
                // At most 200 lines wait for mpv; later ones are dropped.
                if (_traceWaiting.Count < 200) _traceWaiting.Add(line);
                return;
            }
            // Waiting lines go out first so the log keeps its order.
            FlushTrace();
            _mpv.Command("print-text", line);
    }

    void FlushTrace()
    {
            if (_mpv == null || _traceWaiting.Count == 0) return;
            foreach (string line in _traceWaiting)
                _mpv.Command("print-text", line + " (mpv 뜨기 전)");
            _traceWaiting.Clear();
    }

    string TraceState()
        => $"pos={Position():0.00} playing={_playing} pause={_mpv?.GetString("pause")} "
         + $"eof={_mpv?.GetString("eof-reached")} active={IsActive} "
         + $"focus={Keyboard.FocusedElement?.GetType().Name}";

    /// <summary>The next guess for an offset that landed too early, or null when it cannot say.</summary>
    internal static double? NextTsSeekOffset(double offset, double target, double landed)
    {
        // Returns null when the landing is within slack, when the difference is NaN, or once the
        // offset reached TsSeekMax. Otherwise the offset at least doubles: offset 2, target 100
        // and landed 105 give max(4, 8) = 8, capped at TsSeekMax.
        double overshoot = landed - target;
        if (!(overshoot > TsSeekSlack) || offset >= TsSeekMax) return null;
        return Math.Min(TsSeekMax, Math.Max(offset * 2, offset + overshoot + 1));
    }

    /// <summary>Reads the container and primes an exact seek — only ts can land before its target.</summary>
    void PrepareTsSeek()
    {
        _tsSeek = _mpv?.GetString("file-format") == "mpegts";
        lock (_tsSeekLock)
        {
            // ts starts at a 2-second offset, and any other container at 0. The pending target is
            // cleared with it.
            _tsSeekOffset = _tsSeek ? 2 : 0;
            _tsSeekTarget = double.NaN;
        }
        _mpv?.Set("hr-seek-demuxer-offset", _tsSeekOffset);
    }

    /// <summary>One right seek, aiming where the last one meant to be.</summary>
    bool TsSeekBy(double seconds)
    {
        if (!_tsSeek || _mpv == null) return false;
        double target;
        lock (_tsSeekLock)
            target = _tsSeekTarget = Math.Clamp((double.IsNaN(_tsSeekTarget) ? Position() : _tsSeekTarget) + seconds,
                0, SeekBar.Maximum);
        // Invariant culture keeps a dot as the decimal separator in every locale.
        _mpv.Command("seek", target.ToString("0.###", CultureInfo.InvariantCulture), "absolute+exact");
        return true;
    }

    void NoteTsSeek(double seconds, bool exact)
    {
        if (!_tsSeek) return;
        // An exact seek becomes the base for the next step; any other seek clears it, so the next
        // step starts from Position.
        lock (_tsSeekLock) _tsSeekTarget = exact ? seconds : double.NaN;
    }

    /// <summary>Reaches a requested spot that an offset left behind, or false once there.</summary>
    bool RetryTsSeek(Mpv mpv)
    {
        if (!_tsSeek) return false;
        double target, offset;
        lock (_tsSeekLock)
        {
            target = _tsSeekTarget;
            // Cleared under the lock and put back only when a retry is actually issued.
            _tsSeekTarget = double.NaN;
            if (!double.IsNaN(target) && mpv.GetDouble("time-pos") is { } landed
                && NextTsSeekOffset(_tsSeekOffset, target, landed) is { } next)
                _tsSeekOffset = offset = next;
            else return false;
            _tsSeekTarget = target;
        }
        // Runs on the mpv event thread, outside the lock.
        mpv.Set("hr-seek-demuxer-offset", offset);
        mpv.Command("seek", target.ToString("0.###", CultureInfo.InvariantCulture), "absolute+exact");
        return true;
    }

    /// <summary>Where decoded peaks live, kept apart from the generic thumbnails.</summary>
    internal static string WaveCacheFolder
        => Path.Combine(PlayerHost.SettingsFolderOverride ?? SettingsFolder.Default, "axp-waves");

    void InitWaveform()
    {
        Wave.SeekRequested += (s, final) => { SeekTo(s, final); if (final) SyncClock(); };
        _waveClock.Tick += (_, _) => TickWave();
        // The grow timer fires once per start.
        _waveGrow.Tick += (_, _) => { _waveGrow.Stop(); _lastGrow = Environment.TickCount64; Wave.Grew(); };
        Transport.SizeChanged += (_, _) => PlaceWave();
        TopBar.SizeChanged += (_, _) => PlaceWave();
    }

    /// <summary>Puts the wave layer up when the file has sound but no picture; an album cover counts as picture.</summary>
    void CheckAudioOnly()
    {
        var player = _mpv;
        // Audio mode needs an audio track and no video track; a cover picture is a video track, so
        // it keeps video mode.
        if (player != null && player.GetString("current-tracks/video/id") == null
            && player.GetString("current-tracks/audio/id") is not null) EnterAudioMode();
        else LeaveAudioMode();
    }

    void EnterAudioMode()
    {
        if (_mpv is not { } mpv || _path is not { } path) return;
        _audioMode = true;
        VideoHost.Visibility = Visibility.Hidden;
        Wave.Visibility = Visibility.Visible;
        BottomFade.Visibility = Visibility.Hidden;
        SetSeekStrip(Visibility.Hidden);
        PlaceWave();
        // A read still running for the previous file is cancelled before the new one starts.
        _waveLoad?.Cancel();
        var cts = new CancellationTokenSource();
        _waveLoad = cts;
        double duration = mpv.GetDouble("duration") ?? 0;
        // Channels are held to 1..2, defaulting to 2 when unknown.
        int channels = Math.Clamp((int)Math.Round(mpv.GetDouble("current-tracks/audio/demux-channel-count") ?? 2), 1, 2);
        int perBucket = AudioPeakReader.SamplesPerBucket(duration);
        var cached = WaveCache.Load(WaveCacheFolder, path, channels, perBucket);
        var peaks = cached ?? new AudioPeaks(channels, perBucket / 16000.0);
        Wave.Reset(Path.GetFileName(path));
        Wave.Duration = duration;
        Wave.Peaks = peaks;
        if (cached != null) Wave.Status = "";
        Wave.SetSelection(_markIn, _markOut);
        // The file is read only when the cache missed.
        LoadWave(path, peaks, perBucket, cached == null, cts.Token);
        FitAudioWindow();
        RunWaveClock();
        ShowControls();
    }

    void LeaveAudioMode()
    {
        // Every exit cancels the read, even while the wave layer never showed.
        _waveLoad?.Cancel();
        _waveLoad = null;
        _waveClock.Stop();
        _waveGrow.Stop();
        if (!_audioMode) return;
        _audioMode = false;
        Wave.Visibility = Visibility.Collapsed;
        Wave.Peaks = null;
        BottomFade.Visibility = Visibility.Visible;
        SetSeekStrip(Visibility.Visible);
    }

    void SetSeekStrip(Visibility visibility)
    {
        SeekBar.Visibility = visibility;
        SeekPaint.Visibility = visibility;
        SelectionBand.Visibility = visibility;
    }

    /// <summary>Reads the peaks in the background, repainting while the whole file is still coming.</summary>
    async void LoadWave(string path, AudioPeaks peaks, int perBucket, bool read, CancellationToken token)
    {
        try
        {
            Task<string> describing = AudioPeakReader.DescribeAsync(path);
            Task<WaveRead> reading = read
                ? AudioPeakReader.ReadAsync(path, peaks.Channels, perBucket,
                    (min, max, squares) => Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Appends queued before cancellation still run, so the token is checked
                        // again on the UI thread.
                        if (token.IsCancellationRequested) return;
                        peaks.Append(min, max, squares);
                        GrowSoon();
                    })), token)
                : Task.FromResult(WaveRead.Full);
            string info = await describing;
            if (!token.IsCancellationRequested) Wave.Info = info;
            var outcome = await reading;
            // A cached wave returns here and is never saved again.
            if (token.IsCancellationRequested || !read) return;
            _waveGrow.Stop();
            peaks.Done = true;
            peaks.Sampled = outcome == WaveRead.Sampled;
            Wave.Status = outcome == WaveRead.None ? "파형을 읽지 못했습니다" : "";
            Wave.Grew();
            if (outcome != WaveRead.None)
            {
                // A dull write after the last paint must not hold up engine work.
                string folder = WaveCacheFolder;
                // The folder is read on the UI thread. The save is not awaited, and its outcome is
                // not observed.
                _ = Task.Run(() => WaveCache.Save(folder, path, peaks, perBucket));
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { if (!token.IsCancellationRequested) Wave.Status = "파형을 읽지 못했습니다 · " + e.Message; }
    }

    /// <summary>Keeps the wave under the title bar and over the control bar.</summary>
    void PlaceWave()
    {
        if (!_audioMode) return;
        // The bottom margin keeps the seek bar's height free.
        Wave.Margin = new Thickness(0, TopBar.ActualHeight, 0,
            Math.Max(0, Transport.ActualHeight - SeekBar.ActualHeight));
    }

    /// <summary>Asks for a repaint at most four times a second while pixels stream in.</summary>
    void GrowSoon()
    {
        if (_waveGrow.IsEnabled) return;
        // With 250 ms as the floor, a repaint at 1000 ms and an append at 1100 ms leave the timer
        // to paint later.
        if (Environment.TickCount64 - _lastGrow >= 250) { _lastGrow = Environment.TickCount64; Wave.Grew(); }
        else _waveGrow.Start();
    }

    void RunWaveClock()
    {
        bool shown = _audioMode && _opened && _playing && IsVisible && WindowState != WindowState.Minimized;
        if (shown)
        {
            // Files of an hour or more tick every 100 ms; shorter ones every 33 ms.
            _waveClock.Interval = TimeSpan.FromMilliseconds(SeekBar.Maximum >= 3600 ? 100 : 33);
            if (!_waveClock.IsEnabled) _waveClock.Start();
        }
        else
        {
            // The last position is written once as the clock stops.
            if (_waveClock.IsEnabled && _audioMode && _opened) Wave.Position = Position();
            _waveClock.Stop();
        }
    }

    void TickWave()
    {
        if (!_audioMode || !_opened || !IsVisible) { _waveClock.Stop(); return; }
        Wave.Position = Position();
        RunWaveClock();
    }

    /// <summary>Sizes a window for a music file once, and stops the moment the person resizes it.</summary>
    void FitAudioWindow()
    {
        // One-shot: cleared before the checks, so a maximized or fullscreen window loses its
        // chance.
        if (!_sizePending) return;
        _sizePending = false;
        if (_fullscreen || WindowState != WindowState.Normal) return;
        Rect work = SystemParameters.WorkArea;
        // 1180×520, reduced to the work area, centered where the window was.
        double width = Math.Min(1180, work.Width), height = Math.Min(520, work.Height);
        Point center = new(Left + ActualWidth / 2, Top + ActualHeight / 2);
        Left = center.X - width / 2;
        Top = center.Y - height / 2;
        Width = width;
        Height = height;
    }
    /// <summary>Whether the engine can open the given file.</summary>
    public static bool IsPlayable(string path) => Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>Where the engine keeps its compiled shader results, next to the settings.</summary>
    internal static string ShaderCacheFolder
        => Path.Combine(PlayerHost.SettingsFolderOverride ?? SettingsFolder.Default, "mpv-cache");
    /// <summary>The option list, plus where the shader and GPU disk caches live when that folder can be made.</summary>
    internal static KeyValuePair<string, string>[] EngineOptions()
    {
        try
        {
            // CreateDirectory also returns an existing folder.
            string cache = Directory.CreateDirectory(ShaderCacheFolder).FullName;
            string? log = MpvLogFile(BuildInfo.IsDev,
                Path.GetDirectoryName(CrashGuard.LogPath)!, Environment.ProcessId);
            if (log != null)
                return [.. Options, new("gpu-shader-cache-dir", cache), new("log-file", log)];
            return [.. Options, new("gpu-shader-cache-dir", cache)];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Options; }
    }

    double SpeedValue => _speed / 100.0;

    public PlayerWindow()
    {
            // Copied before InitializeComponent and written back after the bar is set, so a
            // handler fired by the bar's initial value cannot replace the saved volume.
            var savedVolume = _lastVolume;
            InitializeComponent();
            LastToolWatch.Attach(this, "axp");
            Bench.Mark("window-xaml");
            Sessions.LookUpShortcut = PlayerHost.Common.ShortcutFor;
            _clock.Tick += (_, _) => SyncClock();
            _idleTimer.Tick += (_, _) => HideControls();
            _trimTimer.Tick += (_, _) => { _trimTimer.Stop(); TrimWorkingSet(); };
            VolumeBar.Value = savedVolume;
            _lastVolume = savedVolume;
            InitVolume();
            UpdateSpeaker();
            InitSettingsPanel();
            PlaylistToggle.IsChecked = _lastPlaylistOpen;
            InitSelection();
            InitSeekPreview();
            InitSeekBar();
            InitWaveform();
            Topmost = _alwaysOnTop;
            Sessions.MenuOpening += menu => menu.Items.Add(AxToolbar.MenuLine(
                "항상 위", "Icon.Pin", () => SetAlwaysOnTop(!_alwaysOnTop), checkable: _alwaysOnTop));

            VideoHost.Created += (_, _) =>
            {
                // A file asked for before the video panel existed opens now.
                if (_pending is { } pending) { _pending = null; Open(pending.path, pending.start, pending.autoPlay); }
            };
            SourceInitialized += (_, _) =>
            {
                HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WindowProc);
                PlayerHost.AttachSignals(this);
            };
            StateChanged += (_, _) =>
            {
                Trace(() => $"창 상태 {WindowState} · 창 {WindowRectText(HandleOf(this))}");
                UpdateMaximizeGlyph();
                PlaceControlsSoon();
                // Only a paused or stopped minimized window trims its memory.
                if (WindowState == WindowState.Minimized && !_playing) TrimWorkingSet();
            };
            LocationChanged += (_, _) => PlaceControls();
            Screen.SizeChanged += (_, e) => { ScaleBar(e.NewSize.Height); PlaceControls(); };
            Loaded += (_, _) => CreateControls();
            // A run's share depends on the window width, so the labels refold whenever it changes.
            ButtonRow.SizeChanged += (_, _) => FoldBar();
            // The toolbar paints late (it must measure itself first), so new menu entries
            // added before that would stay black without one re-push after the paint.
            Sessions.Loaded += (_, _) => WhitenToolbar();
            MouseLeave += (_, _) => LeaveIfOutside();
            // Auto-hide must not stop once another window has the focus.
            Deactivated += (_, _) => { Trace(() => "앞 창 내줌"); LeaveSoon(); };
            // A window without a control cannot put itself on top, so a hidden
            // bar got stuck on once it fell behind the window that had taken focus.
            Focusable = true;
            FocusVisualStyle = null;
            Activated += (_, _) => KeepKeyFocusSoon(this);
            Activated += (_, _) => PlayerLastSlot.Write(Environment.ProcessId);
            Activated += (_, _) => Trace(() => "앞 창 됨");
            Activated += (_, _) =>
            {
                // The lowering belongs to one fullscreen stay, not to the next one.
                if (_fullscreen && _loweredInFullscreen)
                {
                    _loweredInFullscreen = false;
                    // Puts the window back on top when it returns while still fullscreen.
                    SetWindowPos(HandleOf(this), HWND_TOPMOST, 0, 0, 0, 0,
                        SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
                }
            };

            // Without a focused control and an active window the great majority
            // of the keys fall on the desktop, and nothing runs.
            MouseMove += (_, _) =>
            {
                // The hint is shown once.
                if (_fullscreen && !IsActive && !OwnsForeground() && !_keyHintShown)
                {
                    _keyHintShown = true;
                    Osd("키를 쓰려면 화면을 한 번 누르세요", 2500);
                }
            };
            Closing += OnClosingWindow;
            PreviewMouseDown += (_, _) => DismissRestingMark();
            PreviewMouseDown += (_, e) => CloseSettingsOnOutside(e);

            _list.DialogOwner = this;
            // A playing song must not hold these files open while they move, or deleting works
            // and changing back to it ends with "The system cannot find the file specified".
            _list.MovePlaying = ReleaseWhile;
            _list.PlayRequested += path => Open(path);
            _list.CloseRequested += () => PlaylistToggle.IsChecked = false;
            _list.Message += Notify;
            _list.Changed += UpdateNavButtons;
            _list.EditingChanged += SetListTyping;
            _send = new SendPanes(Sessions).Watch(this)
                .Add(_list, _list.SelectedPaths);
            _list.SendMenu = paths => Sessions.SendMenu(paths);
            Sessions.Notice += (_, text) => Notify(text);
            _emergency = CrashGuard.OnEmergency("player", _ => SavePlayerState());
    }

    /// <summary>Entries sent by another player — added to the playlist.</summary>
    public void ReceiveSent(IReadOnlyList<string> paths)
    {
        PlaylistToggle.IsChecked = true;
        _list.AddSentAsync(paths);
    }

    /// <summary>The file playing now, and where it is.</summary>
    public string? CurrentPath => _path;
    public TimeSpan CurrentPosition => _opened ? TimeSpan.FromSeconds(Position()) : TimeSpan.Zero;

    /// <summary>Creates the mpv instance on first playback, once the video panel exists.</summary>
    bool EnsureEngine()
    {
            if (_mpv != null) return true;
            // No panel window yet means no engine; the caller gets false.
            if (VideoHost.Window == IntPtr.Zero) return false;
            if (Mpv.LibraryPath == null)
                throw new FileNotFoundException("libmpv-2.dll 을 찾지 못했습니다. 실행 파일 옆 tools 폴더에 두세요.");
            Bench.Mark("engine-start");

            var mpv = new Mpv(VideoHost.Window, EngineOptions());
            Bench.Mark("engine-ready");
            // Volume is stored as 0..1 and mpv takes 0..100, so 0.35 becomes 35.
            mpv.Set("volume", Math.Round(_lastVolume * 100));
            mpv.Set("af", _normalize ? NormalizeFilter : "");
            mpv.PropertyChanged += (name, value) =>
            {
                bool ofFile = name is "time-pos" or "duration" or "eof-reached";
                if (ofFile && !mpv.OnCurrentFile) return;   // a dying track saying goodbye late
                if (name == "time-pos" && value is double d)
                {
                    // Playhead updates stay on the event thread; the UI is touched only while not
                    // playing.
                    _timePos = (float)d;
                    CheckRange(d);
                    if (!_playing) Ui(SyncClock);
                    return;
                }
                // The tag is taken on the event thread and compared again on the UI thread, so
                // late events from a replaced file are dropped.
                long tag = mpv.FileTag;
                Ui(() => { if (!ofFile || tag == mpv.FileTag) OnProperty(name, value); });
            };
            mpv.FileLoaded += tag =>
            {
                Bench.Mark("file-loaded", allow: true);
                Ui(() => { if (tag == mpv.FileTag) OnFileLoaded(); });
            };
            mpv.PlaybackRestart += tag =>
            {
                if (tag != mpv.FileTag) return;
                // A ts retry seek holds back the first-frame work until the final landing.
                if (RetryTsSeek(mpv)) return;
                _seekPending = false;
                Bench.Mark("first-frame", allow: true);
                Ui(() =>
                {
                    if (tag != mpv.FileTag) return;
                    RememberDisplaySize();
                    TrimAfterStart();
                    FitSourceIfPending();
                    SubtitlesAtFirstFrame();
                    RevealVideo();
                    SyncClock();
                });
            };
            mpv.EndFile += (reason, error, tag) =>
            {
                if (reason == 4) Ui(() => { if (tag == mpv.FileTag) OnFailed(error); });
            };
            mpv.VideoDeviceLost += () => Ui(() => OnVideoDeviceLost(mpv));
            mpv.Observe("duration", MpvFormat.Double);
            mpv.Observe("pause", MpvFormat.Flag);
            mpv.Observe("eof-reached", MpvFormat.Flag);
            mpv.Observe("sid", MpvFormat.String);
            mpv.Observe("osd-dimensions", MpvFormat.String);
            // Rebuilds the track menu on a change, and marks a file that has no video picture.
            mpv.Observe("track-list/count", MpvFormat.Double);

            // _mpv is set only after the handlers and observers are in place.
            _mpv = mpv;
            WatchTime(InSelection);
            WatchPower();
            return true;
    }

    /// <summary>The playhead only while something reads it.</summary>
    void WatchTime(bool on)
    {
            // Repeating the current on or off does nothing.
            if (_mpv is not { } mpv || on == _watchingTime) return;
            _watchingTime = on;
            if (on) mpv.Observe("time-pos", MpvFormat.Double, replyId: 1);
            else mpv.Unobserve(1);
    }

    /// <summary>
    /// A missing or non-finite value falls back to the last known playhead.
    /// </summary>
    double Position() => _mpv?.GetDouble("time-pos") is { } p && double.IsFinite(p)
        ? _timePos = (float)p : _timePos;

    /// <summary>Core event threads cannot touch WPF directly.</summary>
    void Ui(Action action) => Dispatcher.BeginInvoke(action);
}
