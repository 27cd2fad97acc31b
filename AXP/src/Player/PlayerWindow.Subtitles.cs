/*
 * Keeps the seek-bar A–B selection, the subtitle and audio track lists read from mpv, and styled
 * copies of plain-text subtitle tracks in step with each other. Selection fields (_markIn,
 * _markOut, _loop, _loopSelection) go through ApplySelection into mpv's ab-loop and loop-file
 * properties and into _rangeEnd, which CheckRange compares against a time before handing
 * OnRangeEnd to Ui. Track lists are cached in _tracks until ForgetTracks clears them.
 * PrepareSubtitles resets subtitle state for an opened file and starts a background task that
 * writes styled .ass files into SubFolder. FinishSubtitles and SweepStaleSubFolders then remove
 * those folders.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.Json.Nodes;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace EVRARO;

public partial class PlayerWindow : Window
{
    void SetLoopSelection(bool on)
    {
        // Returning early when nothing changes keeps the OSD message and the mpv property writes
        // from repeating.
        if (_loopSelection == on) return;
        _loopSelection = on;
        ApplySelection();
        // When no marks are set yet, the "on" message also names the keys that set the start and
        // end of the range.
        Osd(on
            ? Marked ? "구간 플레이 켬" : $"구간 플레이 켬 · {KeyFor("edit.selectionStart")} / {KeyFor("edit.selectionEnd")} 로 구간을 찍으세요"
            : "구간 플레이 끔", 1200);
        // Playback moves back to the mark-in only if it is already running with an active
        // selection and sits outside [_markIn, _markOut). If it is paused, it stays where it is.
        if (on && _playing && InSelection)
        {
            double t = Position();
            if (t < _markIn || t >= _markOut) SeekTo(_markIn, true);
        }
    }

    void ApplySelection()
    {
        bool active = InSelection;
        // NaN means there is no range end, and CheckRange returns early on it. Clearing _rangeHit
        // lets the new range fire once.
        _rangeEnd = active ? (float)_markOut : float.NaN;
        _rangeHit = false;
        WatchTime(active);
        if (_mpv is { } mpv)
        {
            // mpv gets A–B points only in "ab" mode and endless file looping only in "file" mode.
            // Every other combination resets both to "no", so an old loop never lingers.
            string mode = LoopMode(_loop, _loopSelection, Marked);
            mpv.Set("ab-loop-a", mode == "ab" ? Seconds(_markIn) : "no");
            mpv.Set("ab-loop-b", mode == "ab" ? Seconds(_markOut) : "no");
            mpv.Set("loop-file", mode == "file" ? "inf" : "no");
        }
        DrawSelection();
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator for mpv in any locale. For example,
    /// 12.34567 becomes "12.346" and 5.0 becomes "5".
    /// </summary>
    static string Seconds(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    void CheckRange(double t)
    {
        float end = _rangeEnd;
        // _rangeHit latches after the first trigger, so each range end fires once until OnRangeEnd
        // or ApplySelection clears it. Pending seeks are ignored so a stale time from before the
        // seek cannot trigger it.
        if (!_playing || float.IsNaN(end) || _rangeHit || _seekPending) return;
        // When looping, the trigger point moves PastEnd seconds beyond the end. Without looping,
        // it fires at the end itself.
        if (t < (_loop ? end + PastEnd : end)) return;
        _rangeHit = true;
        Ui(OnRangeEnd);
    }

    void OnRangeEnd()
    {
        // The latch is cleared first so that the next pass over the end can fire again.
        _rangeHit = false;
        // The conditions are checked again because the selection, the player or a seek may have
        // changed since CheckRange queued this call.
        if (!InSelection || _mpv is null || _seekPending) return;
        if (_loop)
        {
            SeekTo(_markIn, true);
            return;
        }
        // Pausing before the seek to mark-out leaves playback stopped exactly on the range end
        // instead of running past it.
        _mpv.Set("pause", true);
        SeekTo(_markOut, true);
    }

    bool StartInSelection()
    {
        if (!InSelection) return false;
        double t = Position();
        // A position counts as inside when it lies from _markIn up to 0.01 s before _markOut. With
        // marks 5–10, a position of 9.995 counts as finished and jumps back to 5. A false result
        // tells the caller that nothing was moved.
        if (t >= _markIn && t < _markOut - 0.01) return false;
        SeekTo(_markIn, true);
        return true;
    }

    bool EndInSelection()
    {
        if (!InSelection || _mpv is null) return false;
        // If a seek has already landed on the end, the loop restart is skipped and playback just
        // stops.
        if (_seekedToEnd)
        {
            SetPlaying(false);
            return true;
        }
        if (_loop)
        {
            SeekTo(_markIn, true);
            _mpv.Set("pause", false);
        }
        else
        {
            SetPlaying(false);
        }
        return true;
    }

    static SolidColorBrush Frozen(Color color)
    {
        // A frozen brush is immutable, so WPF can share it across threads and skip change
        // tracking.
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    static Border MarkGrip()
    {
        // The transparent (non-null) background makes the whole MarkGripWidth area hit-testable in
        // WPF, not just the 3-pixel yellow bar.
        return new Border
        {
            Width = MarkGripWidth,
            Background = Brushes.Transparent,
            Cursor = Cursors.SizeWE,
            Child = new Rectangle { Width = 3, Height = MarkHeight, Fill = MarkYellow, RadiusX = 1, RadiusY = 1, VerticalAlignment = VerticalAlignment.Center }
        };
    }

    void InitMarkDrag()
    {
        // isIn tells the two grips apart, and _markDragIn holds which one is being dragged, or
        // null when neither is.
        foreach (var (grip, isIn) in new[] { (_bandIn, true), (_bandOut, false) })
        {
            // Marking the event handled keeps it from reaching other handlers on the seek bar.
            // Mouse capture keeps MouseMove arriving after the pointer leaves the narrow grip.
            grip.MouseLeftButtonDown += (_, e) => { e.Handled = true; if (!_opened) return; _markDragIn = isIn; grip.CaptureMouse(); };
            grip.MouseMove += (_, e) => { if (_markDragIn == isIn && grip.IsMouseCaptured) DragMark(e.GetPosition(SeekBar).X); };
            grip.MouseLeftButtonUp += (_, e) => { if (grip.IsMouseCaptured) { e.Handled = true; grip.ReleaseMouseCapture(); } };
            // Any loss of capture ends the drag, including the release in the MouseLeftButtonUp
            // handler. This makes EndMarkDrag the single place where a drag is committed.
            grip.LostMouseCapture += (_, _) => EndMarkDrag();
        }
    }

    void DragMark(double x)
    {
        // Mark-in is held at 0 or above and at least MinMarkSpan before a set mark-out. Mark-out
        // is held at SeekBar.Maximum or below and at least MinMarkSpan after a set mark-in. During
        // the drag only the drawing changes; mpv is updated in EndMarkDrag.
        if (_markDragIn is not { } isIn || SeekBar.Maximum <= 0.001) return;
        double t = SeekPreviewSeconds(x, SeekBar.ActualWidth, SeekBar.Maximum);
        if (isIn)
            _markIn = Math.Max(0, double.IsFinite(_markOut) ? Math.Min(t, _markOut - MinMarkSpan) : t);
        else
            _markOut = Math.Min(SeekBar.Maximum, double.IsFinite(_markIn) ? Math.Max(t, _markIn + MinMarkSpan) : t);
        DrawSelection();

        long now = Environment.TickCount64;
        // The OSD is refreshed at most every 50 ms, so fast mouse moves do not flood it.
        if (now - _markDragOsdAt < 50) return;
        _markDragOsdAt = now;
        Osd(isIn ? "구간 시작 " + Precise(_markIn) : "구간 끝 " + Precise(_markOut), 1200);
    }

    void EndMarkDrag()
    {
        if (_markDragIn is not { } isIn) return;
        _markDragIn = null;
        ApplySelection();
        Osd(isIn ? "구간 시작 " + Precise(_markIn) : "구간 끝 " + Precise(_markOut), 1200);

        // && binds tighter than ||, so the jump always happens after dragging the start grip.
        // After dragging the end grip, it happens only when both marks are set and the position is
        // outside the new range.
        if (isIn || Marked && Position() is var t && (t < _markIn || t >= _markOut))
            JumpToMarkIn();
    }

    void DrawSelection()
    {
        if (_audioMode) Wave.SetSelection(_markIn, _markOut);

        // The two grips are added to the canvas once, on the first draw.
        if (SelectionBand.Children.Count == 0)
        {
            SelectionBand.Children.Add(_bandIn);
            SelectionBand.Children.Add(_bandOut);
        }

        double width = SeekBar.ActualWidth;
        // A height of 20 is a fallback used before layout has given the band a height.
        double height = SelectionBand.ActualHeight > 0 ? SelectionBand.ActualHeight : 20;
        double usable = Math.Max(0, width - SeekKnob);

        // Seconds map to x as 9 + fraction × usable. The fraction is clamped to [0, 1], and
        // Maximum is floored at 0.001 to avoid dividing by zero. For example, with usable = 300,
        // 30 s of 120 lands at 9 + 0.25 × 300 = 84, so the grip's left edge is 84 − 7 = 77.
        double Place(double seconds) =>
            9 + Math.Clamp(seconds / Math.Max(0.001, SeekBar.Maximum), 0, 1) * usable;

        void Put(Border mark, double seconds)
        {
            mark.Visibility = _opened && double.IsFinite(seconds) ? Visibility.Visible : Visibility.Collapsed;
            if (mark.Visibility != Visibility.Visible) return;
            mark.Height = height;
            Canvas.SetLeft(mark, Math.Round(Place(seconds) - 7));
            Canvas.SetTop(mark, 0);
        }

        Put(_bandIn, _markIn);
        Put(_bandOut, _markOut);
        // Grips are drawn at 0.55 opacity while the selection is inactive, so marks that are set
        // but not looping still show.
        _bandIn.Opacity = _bandOut.Opacity = InSelection ? 1 : 0.55;
        DrawSeekBar();
    }

    void OnSeekMenu(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // A new menu is built on each right-click. Its item is enabled when either mark is set.
        var clear = new MenuItem
        {
            Header = "Clear Selection Range",
            InputGestureText = KeyFor("player.clearSelection"),
            IsEnabled = double.IsFinite(_markIn) || double.IsFinite(_markOut)
        };
        clear.Click += (_, _) => ClearSelection();
        var menu = new ContextMenu { PlacementTarget = SeekBar, Placement = PlacementMode.MousePoint };
        menu.Items.Add(clear);
        menu.IsOpen = true;
    }

    void ForgetTracks() => _tracks = null;

    /// <summary>
    /// The list is read from mpv once and reused until ForgetTracks clears the cache.
    /// </summary>
    List<Track> Tracks() => _tracks ??= ReadTracks();

    List<Track> ReadTracks()
    {
        string? list = _mpv?.GetString("track-list");
        // The whole track-list is read as JSON first. If the string is empty or does not parse,
        // each index is read separately instead.
        if (list is { Length: > 0 })
            if (ParseTracks(list) is { } many) return many;
        return ReadTracksOneByOne();
    }

    internal static List<Track>? ParseTracks(string json)
    {
        try
        {
            // Null means the input could not be used, and the caller then falls back. Array
            // entries that are not objects are skipped. A missing id becomes 0 and a missing type
            // becomes "".
            if (System.Text.Json.Nodes.JsonNode.Parse(json) is not JsonArray array) return null;
            var found = new List<Track>();
            foreach (var t in array.OfType<JsonObject>())
            {
                found.Add(new Track(Number("id") ?? 0,
                    Text("type") ?? "",
                    StringOf(Text("title")), StringOf(Text("lang")), Text("codec"),
                    Flag("external"), StringOf(Text("external-filename")),
                    Number("ff-index") is { } ff ? (int)ff : null));
                // continue only separates the loop body from the local helpers below it. Those
                // helpers read the current t.
                continue;

                // A non-numeric id or ff-index makes GetValue throw, and the catch below turns
                // that into null. Flag is true only for an actual JSON true.
                long? Number(string name) => t[name]?.GetValue<long?>();
                bool Flag(string name) => t[name] is JsonValue v && v.TryGetValue<bool>(out var on) && on;
                string? Text(string name) => t[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
            }
            return found;
        }
        catch (Exception x) when (x is System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    List<Track> ReadTracksOneByOne()
    {
        var found = new List<Track>();
        if (_mpv is null) return found;
        // mpv returns these numbers as doubles, and the casts truncate them. If count is missing,
        // the list comes back empty.
        int count = (int)(_mpv.GetDouble("track-list/count") ?? 0);
        for (int n = 0; n < count; n++)
        {
            string prefix = "track-list/" + n.ToString(CultureInfo.InvariantCulture) + "/";
            long id = (long)(_mpv.GetDouble(prefix + "id") ?? 0);
            double? ff = _mpv.GetDouble(prefix + "ff-index");
            found.Add(new Track(id, _mpv.GetString(prefix + "type") ?? "",
                Text("title"), Text("lang"), _mpv.GetString(prefix + "codec"),
                _mpv.GetString(prefix + "external") == "yes", Text("external-filename"),
                ff is { } v ? (int)v : null));
            continue;

            string? Text(string name) => StringOf(_mpv.GetString(prefix + name));
        }
        return found;
    }

    /// <summary>
    /// A track whose external file lies under SubFolderName is a styled copy made by this code, so
    /// the user-facing lists hide it.
    /// </summary>
    static bool IsStyled(Track track) => track.ExternalFile is not null &&
        track.ExternalFile.Contains(SubFolderName, StringComparison.OrdinalIgnoreCase);

    List<Track> SubTracks(List<Track>? all = null) => (all ?? Tracks()).Where(t => t.Type == "sub" && !IsStyled(t)).ToList();

    List<Track> AudioTracks(List<Track>? all = null) => (all ?? Tracks()).Where(t => t.Type == "audio").ToList();

    long? LogicalSub()
    {
        // A non-numeric sid gives null. An attached styled track is reported as the original track
        // it stands for in _styledSubs, so menus show the id the user picked.
        if (!long.TryParse(_mpv?.GetString("sid"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var actual)) return null;
        foreach (var pair in _styledSubs)
            if (pair.Value == actual) return pair.Key;
        return actual;
    }

    long? CurrentAudio() =>
        long.TryParse(_mpv?.GetString("aid"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : null;

    void SelectSubtitle(long? id)
    {
        if (_mpv is null) return;

        // A default Track has Id 0. An id that matches no subtitle track therefore only refreshes
        // the panel and changes nothing in mpv.
        var wanted = id is { } value ? SubTracks().FirstOrDefault(t => t.Id == value) : default;
        if (id is { } && wanted.Id <= 0)
        {
            RefreshSettingsPanel();
            return;
        }

        if (_aiOn) StopAiSubs();

        // The logical id is swapped for its styled copy when one has been attached. A null id sets
        // sid to "no".
        long? actual = id is { } logical ? (_styledSubs.TryGetValue(logical, out var mapped) ? mapped : logical) : (long?)null;
        _mpv.Set("sid", actual?.ToString(CultureInfo.InvariantCulture) ?? "no");
        _subsOff = id is null;
        Osd(id is null ? "자막 끔" : "자막 · " + TrackName(wanted), 1200);
        RefreshSettingsPanel();
    }

    void SelectAudio(long id)
    {
        _mpv?.Set("aid", id.ToString(CultureInfo.InvariantCulture));
        var wanted = AudioTracks().FirstOrDefault(t => t.Id == id);
        // The OSD appears only when the id matched a listed audio track. The audio is switched in
        // mpv either way.
        if (wanted.Id > 0) Osd("오디오 · " + TrackName(wanted), 1200);
        ReopenAiForAudio();
        RefreshSettingsPanel();
    }

    void CycleSubtitle()
    {
        if (_mpv is null || !SubtitleToggle.IsEnabled) return;
        var ids = SubTracks().Select(t => t.Id).ToList();
        if (ids.Count == 0) return;
        var current = LogicalSub();
        int index = current is { } c ? ids.IndexOf(c) : -1;
        // The order runs: off → first track, each track → the next, and the last or an unknown
        // track → off. With ids [1, 3], the cycle goes none → 1 → 3 → off.
        SelectSubtitle(current is null ? ids[0] : index >= 0 && index + 1 < ids.Count ? ids[index + 1] : null);
    }

    void UpdateSubtitleButton()
    {
        int count = SubTracks().Count;
        SubtitleToggle.IsEnabled = count > 0;
        SubtitleToggle.ToolTip = count > 0
            ? $"자막 {count}개 · 누르면 다음 자막 / 끄기 · {KeyFor("player.subtitle")} · 고르기는 설정(톱니) → 자막"
            : "자막 없음";
    }

    string SubtitleValue(List<Track> all)
    {
        // While AI translation is on, it takes priority over any mpv subtitle track in the label.
        if (_aiOn) return "AI 번역";
        var current = LogicalSub();
        var wanted = current is { } id ? SubTracks(all).FirstOrDefault(t => t.Id == id) : default;
        return wanted.Id > 0 ? TrackName(wanted) : "사용 안 함";
    }

    string AudioValue(List<Track> all)
    {
        var current = CurrentAudio();
        var wanted = current is { } id ? AudioTracks(all).FirstOrDefault(t => t.Id == id) : default;
        return wanted.Id > 0 ? TrackName(wanted) : "";
    }

    internal static string TrackName(Track track)
    {
        var lang = LanguageName(track.Lang);
        var title = track.Title;
        // For external tracks the title is a file name, so its extension is dropped.
        if (title is not null && track.External) title = Path.GetFileNameWithoutExtension(title);
        // The language is added only when the title does not already contain it. For example,
        // "Commentary" with "eng" becomes "Commentary · 영어". Otherwise the title, then the
        // language, then "트랙 N" is used.
        return title is { } value && lang is not null && !value.Contains(lang, StringComparison.OrdinalIgnoreCase)
            ? value + " · " + lang
            : title ?? lang ?? $"트랙 {track.Id}";
    }

    internal static string? LanguageName(string? code)
    {
        // Empty and "und" codes give null. Codes not in this table are returned as given, in their
        // original case.
        return code?.ToLowerInvariant() switch
        {
            null or "" or "und" => null,
            "kor" or "ko" => "한국어",
            "eng" or "en" => "영어",
            "jpn" or "ja" => "일본어",
            "chi" or "zho" or "zh" => "중국어",
            "spa" or "es" => "스페인어",
            "fre" or "fra" or "fr" => "프랑스어",
            "ger" or "deu" or "de" => "독일어",
            _ => code
        };
    }

    void ResetSubtitles()
    {
        // Cancelling the work and clearing both the styled-id map and the track cache keeps
        // results from the previous file from attaching to the next.
        _subWork?.Cancel();
        _subWork = null;
        _subsAtFirstFrame = false;
        _styledSubs.Clear();
        ForgetTracks();
        CloseAiReader();
    }

    void FinishSubtitles()
    {
        // The wait is capped at 2 s, and a cancelled task surfaces as AggregateException. The
        // folder is then removed even if the task is still running after the timeout.
        try { _subTask?.Wait(TimeSpan.FromSeconds(2)); }
        catch (AggregateException) { /* 취소된 일이다 */ }
        _subTask = null;
        RemoveSubFolder();
    }

    static void DeleteSubFiles()
    {
        try
        {
            if (!Directory.Exists(SubFolder)) return;
            // Each file is deleted on its own, so one locked file does not stop the rest. The
            // folder itself is kept.
            foreach (var item in Directory.EnumerateFiles(SubFolder))
                try { File.Delete(item); }
                catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
    }

    static void RemoveSubFolder()
    {
        try { if (Directory.Exists(SubFolder)) Directory.Delete(SubFolder, recursive: true); }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
    }

    internal static void SweepStaleSubFolders(string liveName = "ELRENEX")
    {
        // Errors that only mean the process cannot be inspected count as running, which keeps its
        // folder. A missing pid (ArgumentException) or InvalidOperationException counts as not
        // running.
        static bool IsRunning(int pid, string name)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                return string.Equals(process.ProcessName, name, StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException) { return false; }                        // 없는 PID
            catch (System.ComponentModel.Win32Exception) { return true; }      // 이름을 못 볼 뿐, 없는 것이 아니다
            catch (InvalidOperationException) { return false; }
            catch (NotSupportedException) { return true; }
            catch (System.Security.SecurityException) { return true; }
        }

        try
        {
            if (!Directory.Exists(SubRoot)) return;
            foreach (var dir in Directory.EnumerateDirectories(SubRoot))
            {
                // Folders under SubRoot are named by process id, and other names are skipped. A
                // folder is deleted unless it is ours or a running process with that id has the
                // name liveName.
                if (!int.TryParse(Path.GetFileName(dir), NumberStyles.Integer, CultureInfo.InvariantCulture, out int pid)) continue;
                if (pid == Environment.ProcessId) continue;
                if (IsRunning(pid, liveName)) continue;
                try { Directory.Delete(dir, recursive: true); }
                catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
    }

    void PrepareSubtitles(bool atFirstFrame = false)
    {
        _subWork?.Cancel();
        ForgetTracks();
        // Only the first pass for a file resets _aiSaveAll and opens either the AI reader or a
        // saved SRT. The first-frame rerun skips this.
        if (!atFirstFrame) _aiSaveAll = false;
        if (!atFirstFrame && _aiOn) OpenAiReader();
        else if (!atFirstFrame) ShowSavedSrtOnOpen();
        _styledSubs.Clear();

        // If mpv does not yet report a video width, _subsAtFirstFrame defers the styled work to
        // SubtitlesAtFirstFrame. The aspect stays 0 until then.
        bool known = atFirstFrame || _mpv?.GetDouble("current-tracks/video/demux-w") is > 0;
        _subsAtFirstFrame = !known;
        _videoAspect = known && DisplaySize() is { } size ? size.Item1 / size.Item2 : 0;
        VideoHost.Aspect = _videoAspect;
        if (_mpv is null) return;

        if (!_staleSubsSwept)
        {
            _staleSubsSwept = true;
            // The stale-folder sweep runs once per window, on a background task.
            _ = Task.Run(static () => SweepStaleSubFolders());
        }

        // Subtitle sizes follow the video aspect, and 16:9 is assumed while it is unknown.
        var (font, border, blur) = SubtitleStyle.MpvSizes(_videoAspect > 0 ? _videoAspect : 16.0 / 9);
        _mpv.Set("sub-font-size", font);
        _mpv.Set("sub-border-size", border);
        _mpv.Set("sub-blur", blur);

        _subPos = -1;
        LiftSubtitles();
        // Styled files from the previous file are deleted before any new extraction starts.
        DeleteSubFiles();

        var file = _path;
        if (file is null || _videoAspect <= 0) return;

        // ASS/SSA tracks are queued before other subtitle tracks.
        var jobs = SubTracks().Where(t => t.Type == "sub" && !IsStyled(t)).OrderBy(t => t.Codec is "ass" or "ssa" ? 0 : 1).ToList();
        if (jobs.Count == 0) return;

        var work = _subWork = new CancellationTokenSource();
        var token = work.Token;
        var aspect = _videoAspect;
        _subTask = Task.Run(() =>
        {
            Mpv? reader = null;
            try
            {
                foreach (var track in jobs)
                {
                    if (token.IsCancellationRequested) return;
                    // A single decoding reader is created lazily, with the first job's sid, and
                    // reused for every later track.
                    reader ??= new Mpv(MpvOptions.Decode + ",sid=" + track.Id.ToString(CultureInfo.InvariantCulture));
                    ExtractSubtitles(reader, file, track, aspect, token);
                }
            }
            catch (SubtitleMuxer.Failed)
            {
            }
            finally
            {
                reader?.Dispose();
            }
        }, token);
    }

    /// <summary>스타일 없는 글자 자막 트랙을 SubFolder 에 우리 스타일의 .ass 로 풀어 두고, 재생 중인 파일에 붙인다.</summary>
    void ExtractSubtitles(Mpv reader, string file, Track track, double aspect, CancellationToken token)
    {
        // Only plain-text codecs with a known ff-index are converted. External tracks are read
        // from their own file and embedded ones from the playing file.
        if (track.Codec is not ("subrip" or "mov_text" or "webvtt" or "text") || track.FfIndex is not { } stream) return;
        // The tick count in the name keeps repeated extractions of the same track id from
        // overwriting each other.
        string path = Path.Combine(SubFolder, $"{Environment.TickCount64}-{track.Id}.ass");
        SubtitleMuxer.Write(track.External ? track.ExternalFile : file, stream, path, aspect, token);
        Ui(() => AttachStyled(file, track, path, token));
    }

    void SubtitlesAtFirstFrame()
    {
        // The rerun happens only when the first pass was deferred and a file is still open.
        if (_subsAtFirstFrame && _opened) PrepareSubtitles(atFirstFrame: true);
    }
}
