/*
 * Draws an audio waveform as a stack of DrawingVisual layers hosted by a FrameworkElement: a base
 * with title, lanes and ruler, a selection band, unplayed and played waveform copies, a playhead,
 * a hover readout and a clock. The host pushes state in through Reset, Peaks, Grew, Info, Status,
 * Duration, Position and SetSelection, and each of these redraws only the layers it affects, while
 * Redraw rebuilds all of them from the cached wave rectangle. Playback movement only changes the
 * played layer's clip and the playhead's translation, so the bitmap-cached wave geometry is not
 * re-rendered. A left press starts a scrub that captures the mouse, moves the playhead locally and
 * raises SeekRequested, with final true only on release.
 */
namespace EVRARO;

using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

/// <summary>파일을 읽는 중에도 앞부분이 바로 보이고, 재생 커서와 직접 찾기를 받는 파형 그림.</summary>
/// <remarks>남은 파형과 지나간 파형 두 겹은 <see cref="CacheMode"/>(<see cref="BitmapCache"/>)으로 굳혀 둔다. 재생 위치가 움직일 때는
/// 지나간 겹을 잘라 보이는 폭과 커서 위치만 바꾼다.</remarks>
public sealed class WaveformView : FrameworkElement
{
    /// <summary>
    /// Layout sizes in device-independent units: Side is the outer left and right margin,
    /// HeaderHeight the space above the wave for title and clock, RulerHeight the strip below it,
    /// LabelWidth the L/R gutter (also reused as the clock's top offset and the hover bubble's
    /// offset), LaneGap the space between channel lanes.
    /// </summary>
    const double Side = 28, HeaderHeight = 90, RulerHeight = 26, LabelWidth = 22, LaneGap = 10;

    AudioPeaks? _peaks;
    /// <summary>
    /// Zero means the length is not known yet, and then Seconds falls back to the length of the
    /// peaks read so far.
    /// </summary>
    double _duration;
    double _position;
    /// <summary>
    /// True from a press inside the wave until release or lost capture; while set, the Position
    /// setter ignores values from the host.
    /// </summary>
    bool _scrubbing;
    readonly VisualCollection _layers;
    /// <summary>
    /// Whether the last base drawing already saw finished peaks, so Grew redraws the base only once
    /// to add the peak level.
    /// </summary>
    bool _drawnDone;
    /// <summary>
    /// Cached wave rectangle, recomputed only in Redraw; all other drawing reads it instead of
    /// calling WaveArea.
    /// </summary>
    Rect _area;
    string _title = "", _info = "", _status = "";

    readonly DrawingVisual _base = new(), _band = new(), _rest = new(), _played = new(), _head = new(), _hover = new(), _clock = new();
    /// <summary>
    /// Clip of the played layer, stretched from the wave's left edge to the playhead so the
    /// coloured copy shows only the part already passed.
    /// </summary>
    readonly RectangleGeometry _playedClip = new(Rect.Empty);
    /// <summary>
    /// The playhead is drawn once around x = 0.5 and moved by this translation, avoiding a
    /// re-render on every position change.
    /// </summary>
    readonly TranslateTransform _headAt = new();
    /// <summary>
    /// Last clock text drawn; an empty string forces MoveHead to redraw the clock.
    /// </summary>
    string _clockText = "";

    public WaveformView()
    {
        Focusable = false;
        ClipToBounds = true;
        Cursor = Cursors.Arrow;
        // Order in the collection is drawing order, so the played layer covers the grey rest layer
        // inside its clip and the head, hover and clock sit on top.
        _layers = new VisualCollection(this) { _base, _band, _rest, _played, _head, _hover, _clock };

        _rest.CacheMode = new BitmapCache { SnapsToDevicePixels = true };
        _played.CacheMode = new BitmapCache { SnapsToDevicePixels = true };
        _played.Clip = _playedClip;
        _head.Transform = _headAt;
    }

    /// <summary>
    /// Both overrides are needed for WPF to render and hit-test the layers held in the
    /// VisualCollection.
    /// </summary>
    protected override int VisualChildrenCount => _layers.Count;
    protected override Visual GetVisualChild(int index) => _layers[index];

    /// <summary>파일이 바뀌면 — 파형·길이·위치·표시 구간을 비우고 다시 그린다.</summary>
    public void Reset(string title)
    {
        _peaks = null;
        _title = title;
        _info = "";
        _status = "파형 읽는 중…";
        _duration = 0;
        _position = 0;
        // NaN marks mean no selection, which DrawBand treats as nothing to draw.
        _markIn = _markOut = double.NaN;
        Redraw();
    }

    /// <summary>읽는 중인 파형 — 바꾸면 전부 다시 그린다.</summary>
    public AudioPeaks? Peaks
    {
        get => _peaks;
        set { _peaks = value; Redraw(); }
    }

    /// <summary>제목 옆에 작게 붙는 사실들 — 포맷·코덱·음역.</summary>
    public string Info { set { _info = value; DrawBase(); } }

    /// <summary>
    /// The status text is drawn on the wave layers, so only DrawWave runs here.
    /// </summary>
    public string Status { set { _status = value; DrawWave(); } }

    /// <summary>메타가 읽히면 끝 시각과 시간축을 고쳐 그린다.</summary>
    public double Duration
    {
        set
        {
            if (value == _duration) return;
            _duration = value;
            Redraw();
        }
    }

    /// <summary>재생 위치(초). 드래그 중에는 읽어 가는 값에 밀리지 않는다 — 사용자의 손을 따른다.</summary>
    public double Position
    {
        get => _position;
        set
        {
            // Changes under 4 ms are skipped, e.g. 10.000 to 10.003 s leaves the head where it is.
            if (_scrubbing || Math.Abs(value - _position) < 0.004) return;
            _position = value;
            MoveHead();
        }
    }

    double _markIn = double.NaN, _markOut = double.NaN;

    /// <summary>표시 구간(앞 점·뒤 점, 초 — 빈 값이면 파일 처음·끝). 바뀔 때만 띠를 다시 그린다.</summary>
    public void SetSelection(double markIn, double markOut)
    {
        // Equals is used because NaN == NaN is false, while Equals treats two NaNs as equal, so
        // repeated clears are skipped.
        if (markIn.Equals(_markIn) && markOut.Equals(_markOut)) return;
        (_markIn, _markOut) = (markIn, markOut);
        DrawBand();
    }

    /// <summary>파형이 더 읽혔을 때 — 파형을 고쳐 그리고, 다 읽히면 피크 표기를 위해 바탕을 한 번 다시 그린다.</summary>
    public void Grew()
    {
        DrawWave();
        // Peaks finishing is the one event that changes the base's info line, via the peak level
        // added in DrawBase.
        if (_peaks is { Done: true } && !_drawnDone) DrawBase();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        Redraw();
    }

    /// <summary>
    /// For an 800×400 control this gives (50, 90, 722, 278); Max(1) keeps the width positive so
    /// SecondsAt never divides by zero.
    /// </summary>
    Rect WaveArea() => new(Side + LabelWidth, HeaderHeight, Math.Max(1, ActualWidth - Side - LabelWidth - Side), Math.Max(1, ActualHeight - HeaderHeight - RulerHeight - 6));
    /// <summary>
    /// Below this size every layer is cleared and only the base background is painted.
    /// </summary>
    bool Drawable => ActualWidth >= 120 && ActualHeight >= 156;
    /// <summary>
    /// Two lanes are laid out before any peaks exist.
    /// </summary>
    int Channels => _peaks?.Channels ?? 2;

    /// <summary>채널마다 한 줄씩 아래위로 나눈다.</summary>
    double LaneHeight(Rect area) => (area.Height - LaneGap * (Channels - 1)) / Channels;
    /// <summary>
    /// With area height 278 and two channels each lane is (278 − 10) / 2 = 134 high, the second
    /// starting 144 below the top.
    /// </summary>
    Rect LaneRect(Rect area, int c) => new(area.Left, area.Top + c * (LaneHeight(area) + LaneGap), area.Width, LaneHeight(area));

    /// <summary>파형 폭 전체에 해당하는 버킷 수 — 길이를 알면 그 길이만큼, 모르면 읽은 만큼.</summary>
    double Total(AudioPeaks peaks) => _duration > 0
        ? Math.Max(peaks.Count, _duration / peaks.Bucket)
        : peaks.Count;

    /// <summary>음역 전체 길이(초) — 메타 길이가 있으면 그것, 아직 모르면 파형 줄 길이.</summary>
    double Seconds()
        => _duration > 0 ? _duration
         : _peaks is { } p ? p.Count * p.Bucket
         : 0;

    double XOf(double seconds, Rect area)
    {
        var total = Seconds();
        // With no known length every time maps to the left edge; otherwise the fraction is clamped
        // to the wave.
        return total > 0 ? area.Left + area.Width * Math.Clamp(seconds / total, 0, 1) : area.Left;
    }

    /// <summary>
    /// Inverse of XOf, clamped so clicks beyond the edges give 0 or the full length.
    /// </summary>
    double SecondsAt(double x, Rect area) => Math.Clamp((x - area.Left) / area.Width, 0, 1) * Seconds();

    double Dpi => VisualTreeHelper.GetDpi(this).PixelsPerDip;

    void Redraw()
    {
        // _area must be set first because every Draw method reads it.
        _area = WaveArea();
        DrawBase();
        DrawBand();
        DrawWave();
        DrawHeadLine();
        _clockText = ""; // 폭이 바뀌어 시계가 옮겨진다 — 다시 깐다.
        MoveHead();
        // A full redraw drops the hover readout until the mouse moves again.
        DrawHover(null);
    }

    void DrawBase()
    {
        using var dc = _base.RenderOpen();
        // The background is painted even when the control is too small for anything else.
        dc.DrawRectangle(Back, null, new Rect(0, 0, ActualWidth, ActualHeight));
        if (!Drawable) return;
        var dpi = Dpi;
        var area = _area;

        var titleWidth = Math.Max(40, ActualWidth - Side - Side - 320);
        dc.DrawText(Fit(Make(_title, Sans, 17, Title, dpi), titleWidth), new Point(Side, 16));
        var info = _info;
        _drawnDone = _peaks is { Done: true };
        // Added only for finished peaks above zero, avoiding log of zero; e.g. a peak of 0.5 shows
        // −6.0 dBFS, with ≈ when the peaks were Sampled.
        if (_peaks is { Done: true, Peak: > 0 } ended) info += $"{(info.Length > 0 ? "  ·  " : "")}피크 {(ended.Sampled ? "≈ " : "")}{20 * Math.Log10(ended.Peak):0.0} dBFS";
        dc.DrawText(Fit(Make(info, SansThin, 12, Dim, dpi), titleWidth), new Point(Side, 44));

        // 채널 줄들 — 스테레오는 가운데 선(기준 +0.5으로 가로 1결 선이 흐려지지 않게)과 L/R 표기만 얹고, 재생 때 칠할 모양은 DrawWave가 그리기를 채운다.
        for (var c = 0; c < Channels; c++)
        {
            var lane = LaneRect(area, c);
            dc.DrawRoundedRectangle(Lane, null, lane, 4, 4);
            // 눈금선은 1/4·3/4 높이에 두 줄.
            foreach (var tick in new[] { lane.Top + lane.Height * 0.25, lane.Top + lane.Height * 0.75 })
                dc.DrawLine(Grid, new Point(lane.Left, Math.Round(tick) + 0.5), new Point(lane.Right, Math.Round(tick) + 0.5));
            var mid = Math.Round(lane.Top + lane.Height / 2) + 0.5;
            dc.DrawLine(Center, new Point(lane.Left, mid), new Point(lane.Right, mid));

            // Lane labels appear only when there is more than one channel.
            if (Channels > 1) dc.DrawText(Make(c == 0 ? "L" : "R", SansThin, 11, Dim, dpi), new Point(Side + 4, lane.Top + lane.Height / 2 - 8));
        }

        DrawRuler(dc, area, dpi);
    }

    void DrawRuler(DrawingContext dc, Rect area, double dpi)
    {
        var total = Seconds();
        if (total <= 0) return;
        // 글자가 겹치지 않는 가장 촘촘한 주기.
        var steps = new[] { 0.05, 0.1, 0.25, 0.5, 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600, 7200 };
        // The first step giving at least 90 px between labels is used; for 60 s over 722 px, 5 s
        // gives 60 px and 10 s gives 120 px, so the step is 10 s, and if none fits the largest
        // step is used.
        var step = steps.FirstOrDefault(s => s / total * area.Width >= 90, steps[^1]);
        var y = area.Bottom + 6;
        // The tiny tolerance keeps the final tick at the total despite rounding from repeated
        // addition.
        for (double t = 0; t <= total + 1e-9; t += step)
        {
            var x = Math.Round(XOf(t, area)) + 0.5;
            dc.DrawLine(Tick, new Point(x, y), new Point(x, y + 6));
            // Four minor ticks split each step into fifths, stopping once past the right edge.
            for (var i = 1; i < 5; i++) // 본눈금 사이 작은 눈금
            {
                var sx = XOf(t + step * i / 5, area);
                if (sx > area.Right) break;
                dc.DrawLine(Grid, new Point(Math.Round(sx) + 0.5, y), new Point(Math.Round(sx) + 0.5, y + 3));
            }
            // Labels show fractions of a second only when the step is under one second.
            var label = Make(Format(t, total, step < 1), Mono, 10.5, Faint, dpi);
            // The label is moved left as needed so it never runs past the right edge.
            dc.DrawText(label, new Point(Math.Min(x + 3, area.Right - label.Width), y + 4));
        }
    }

    /// <summary>표시 구간의 띠와 앞·뒤 점 선 — 구간이 바뀔 때나 전체를 다시 그릴 때만 깐다.</summary>
    void DrawBand()
    {
        using var dc = _band.RenderOpen();
        // Opening the context first means an empty or undrawable state leaves the band layer
        // cleared.
        if (!Drawable || Seconds() <= 0) return;
        var area = _area;
        var hasIn = double.IsFinite(_markIn);
        var hasOut = double.IsFinite(_markOut);
        // The fill needs both marks in order, but an edge line is drawn for each mark that exists
        // on its own.
        if (hasIn && hasOut && _markOut > _markIn)
            dc.DrawRectangle(Band, null, new Rect(XOf(_markIn, area), area.Top, Math.Max(1, XOf(_markOut, area) - XOf(_markIn, area)), area.Height));
        foreach (var (has, at) in new[] { (hasIn, _markIn), (hasOut, _markOut) })
        {
            if (!has) continue;
            var x = Math.Round(XOf(at, area)) + 0.5; // 가로 1결
            dc.DrawLine(BandEdge, new Point(x, area.Top), new Point(x, area.Bottom));
        }
    }

    /// <summary>채널마다 픽셀 열 하나에 피크와 RMS를 모아 그린다 — 남은 부분과 지나간 부분(잘라 보임) 두 겹.</summary>
    void DrawWave()
    {
        using var dc = _rest.RenderOpen();
        using var played = _played.RenderOpen();
        // With no peaks yet, the rest layer shows only the status text and the played layer stays
        // empty.
        if (!Drawable || _peaks is not { Count: > 0 } peaks)
        {
            if (Drawable && _status.Length > 0) dc.DrawText(Make(_status, SansThin, 12, Faint, Dpi), new Point(_area.Left + 12, _area.Top + 8));
            return;
        }
        var area = _area;
        // 길이를 모를 때는 읽은 만큼이 폭을 채우고, 길이를 알면 그 비율로 좁아진다.
        var total = Total(peaks);

        // One column per whole device-independent pixel of width.
        int width = (int)Math.Max(1, Math.Floor(area.Width)), count = peaks.Count;

        for (var c = 0; c < peaks.Channels; c++)
        {
            var lane = LaneRect(area, c);
            var mid = lane.Top + lane.Height / 2;
            var extent = lane.Height / 2 - 2;
            var upper = new List<Point>(width);
            var lower = new List<Point>(width);
            var rmsUpper = new List<Point>(width);
            var rmsLower = new List<Point>(width);
            var min = peaks.Min[c];
            var max = peaks.Max[c];
            var square = peaks.Square![c]!;
            for (var x = 0; x < width; x++)
            {
                // Column x covers buckets from floor(x·total/width) to floor((x+1)·total/width);
                // with 6000 buckets over 722 columns column 0 takes buckets 0–7, and the loop
                // stops at the first column past the read data, leaving the unknown remainder
                // blank.
                var first = (int)Math.Floor(x * total / width);
                if (first >= count) break;
                // Taking at least one bucket lets a short file with fewer buckets than columns
                // repeat each bucket across several columns.
                var last = Math.Min(count, Math.Max(first + 1, (int)Math.Floor((x + 1) * total / width)));
                // Starting at zero keeps the centre line inside every column's outline.
                var lo = 0f; // 이 구간 전체에서의 아래·위 끝
                var hi = 0f;
                double sum = 0;
                for (var i = first; i < last; i++)
                {
                    if (min[i] < lo) lo = min[i];
                    if (max[i] > hi) hi = max[i];
                    sum += square[i];
                }

                var xc = area.Left + x + 0.5;
                // At least 0.6 px each side so silent columns still show a thin line.
                upper.Add(new(xc, mid - Math.Max(.6, hi * extent)));
                lower.Add(new(xc, mid - Math.Min(-.6, lo * extent)));
                // RMS is the square root of the mean of the squares, capped at the column's larger
                // peak and at least 0.5 px.
                var rms = Math.Max(.5, Math.Min(Math.Sqrt(sum / (last - first)), Math.Max(hi, -lo)) * extent); // 피크를 넘지 않게
                rmsUpper.Add(new(xc, mid - rms));
                rmsLower.Add(new(xc, mid + rms));
            }

            // The same outlines go to both layers; the played copy differs only in colour, red for
            // multichannel and blue for mono.
            var outline = Shape(upper, lower);
            var rmsOutline = Shape(rmsUpper, rmsLower);
            dc.DrawGeometry(RestPeak, null, outline);
            dc.DrawGeometry(RestRms, null, rmsOutline);
            var stereo = peaks.Channels > 1;
            played.DrawGeometry(stereo ? StereoPeak : MonoPeak, null, outline);
            played.DrawGeometry(stereo ? StereoRms : MonoRms, null, rmsOutline);
        }

        // The trailing status is drawn only while peaks are still being read.
        if (peaks.Done || _status.Length <= 0) return;
        // Marks where the read data ends; the text starts 12 px to its right but no closer than
        // 160 px to the right edge.
        var rightEnd = area.Left + Math.Min(area.Width, count / Math.Max(1, total) * area.Width);
        dc.DrawText(Make(_status, SansThin, 12, Faint, Dpi), new Point(Math.Min(rightEnd + 12, area.Right - 160), area.Top + 8));
    }

    /// <summary>
    /// Builds one closed polygon along the upper points left to right and back along the lower
    /// points right to left; an empty list gives an empty frozen geometry.
    /// </summary>
    static StreamGeometry Shape(List<Point> upper, List<Point> lower)
    {
        var geo = new StreamGeometry();
        if (upper.Count > 0)
            using (var g = geo.Open())
            {
                g.BeginFigure(upper[0], true, true);
                g.PolyLineTo(upper, false, false);
                g.PolyLineTo(lower.AsEnumerable().Reverse().ToList(), false, false);
            }

        geo.Freeze();
        return geo;
    }

    void DrawHeadLine()
    {
        using var dc = _head.RenderOpen();

        if (!Drawable) return;
        var area = _area;
        // The line and pointer are drawn at local x near 0.5, and MoveHead's rounded translation
        // puts them on a pixel centre.
        dc.DrawLine(Head, new(.5, area.Top - 4), new(.5, area.Bottom + 4));
        var pointer = new StreamGeometry();
        using (var g = pointer.Open())
        {
            // A small downward triangle sits just above the wave's top edge.
            g.BeginFigure(new(-4.5, area.Top - 9), true, true);
            g.LineTo(new(5.5, area.Top - 9), false, false);
            g.LineTo(new(.5, area.Top - 3), false, false);
        }

        pointer.Freeze();
        dc.DrawGeometry(Brushes.White, null, pointer);
    }

    void MoveHead()
    {
        var area = _area;
        var x = XOf(_position, area);
        // The clip reaches 1 px above and below the wave, and its width never goes below zero when
        // the head is at the left edge.
        _playedClip.Rect = new(area.Left, area.Top - 1, Math.Max(0, x - area.Left), area.Height + 2);
        _headAt.X = Math.Round(x);

        var total = Seconds();
        // The clock is rebuilt only when its visible text changes, so playback repaints it at most
        // once per hundredth of a second.
        var stamp = Format(_position, total, true) + '\u0001' + Format(total, total, true);
        if (stamp == _clockText) return;
        using var dc = _clock.RenderOpen();

        // Returning before storing the stamp lets the next call draw the clock once the control is
        // large enough.
        if (!Drawable) return;
        _clockText = stamp;
        var dpi = Dpi;
        var big = Make(Format(_position, total, true), Mono, 30, Title, dpi);
        var small = Make(" / " + Format(total, total, true), Mono, 14, Dim, dpi);
        var right = ActualWidth - Side;
        // Both texts are right-aligned to the margin with their baselines lined up, the large
        // position to the left of the small total.
        dc.DrawText(small, new(right - small.Width, LabelWidth + big.Baseline - small.Baseline));
        dc.DrawText(big, new(right - small.Width - big.Width, LabelWidth));
    }

    void DrawHover(double? x)
    {
        using var dc = _hover.RenderOpen();
        if (x is not { } at || !Drawable) return;
        var area = _area;
        dc.DrawLine(Hover, new Point(Math.Round(at) + 0.5, area.Top), new Point(Math.Round(at) + 0.5, area.Bottom)); // 가로 1결
        var label = Make(Format(SecondsAt(at, area), Seconds(), true), Mono, 11, Title, Dpi);
        // The label is centred on the pointer but kept within the wave's width.
        var left = Math.Clamp(at - label.Width / 2, area.Left, area.Right - label.Width);
        dc.DrawRoundedRectangle(Bubble, null, new Rect(left - 6, area.Top - LabelWidth, label.Width + 12, 18), 3, 3);
        dc.DrawText(label, new Point(left, area.Top - 20));
    }

    bool InWave(Point p)
    {
        var area = _area;
        // The hit zone reaches 4 px beyond each side, 12 px above for the pointer, and down
        // through the ruler.
        return p.X >= area.Left - 4 && p.X <= area.Right + 4
            && p.Y >= area.Top - 12 && p.Y <= area.Bottom + RulerHeight;
    }

    // ───────────────────────── 손 맞춤 ─────────────────────────
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var p = e.GetPosition(this);
        // Double clicks and files of unknown length start no scrub.
        if (!InWave(p) || Seconds() <= 0 || e.ClickCount > 1) return;
        e.Handled = true;
        _scrubbing = true;
        // Capture keeps moves and the release arriving even outside the control.
        CaptureMouse();
        DrawHover(null);
        Scrub(p.X, false);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        if (_scrubbing) { Scrub(p.X, false); e.Handled = true; return; }
        double? at = InWave(p) ? Math.Clamp(p.X, _area.Left, _area.Right) : null;
        Cursor = at is null ? Cursors.Arrow : Cursors.IBeam;
        DrawHover(at);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!_scrubbing) return;
        e.Handled = true;
        Scrub(e.GetPosition(this).X, true);
        // The final seek is raised before clearing the flag; releasing capture also triggers
        // OnLostMouseCapture, which clears it again.
        _scrubbing = false;
        ReleaseMouseCapture();
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        // If capture is lost in another way the scrub simply ends, without a final SeekRequested.
        _scrubbing = false;
        base.OnLostMouseCapture(e);
    }

    protected override void OnMouseLeave(MouseEventArgs e) => DrawHover(null);

    void Scrub(double x, bool final)
    {
        var seconds = SecondsAt(x, _area);
        // Writing the field directly bypasses the Position setter, which would refuse the value
        // while scrubbing.
        _position = seconds;
        MoveHead();
        SeekRequested?.Invoke(seconds, final);
    }

    /// <summary>
    /// Carries the target in seconds and whether the drag has ended.
    /// </summary>
    public event Action<double, bool>? SeekRequested;

    // ───────────────────────── 그림 도우미 ─────────────────────────
    /// <summary>"0:05.23" 꼴 — 한 시간이 넘으면 "1:02:03.4".</summary>
    public static string Format(double seconds, double total, bool fine)
    {
        // Non-finite or negative times show as zero.
        if (!double.IsFinite(seconds) || seconds < 0) seconds = 0;
        var span = TimeSpan.FromSeconds(seconds);
        var clock = total >= 3600
            ? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}"
            : $"{(int)span.TotalMinutes}:{span.Seconds:00}";
        if (!fine) return clock;
        // For 65.237 s in a 2-minute file this gives "1:05.23"; files an hour or longer show
        // tenths, e.g. "1:02:05.4", and both truncate rather than round.
        return total >= 3600
            ? clock + "." + (span.Milliseconds / 100).ToString("0", CultureInfo.InvariantCulture)
            : clock + "." + (span.Milliseconds / 10).ToString("00", CultureInfo.InvariantCulture);
    }

    static FormattedText Make(string text, Typeface face, double size, Brush brush, double dpi)
        => new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face, size, brush, dpi);

    static FormattedText Fit(FormattedText text, double width)
    {
        // Keeps the text to one line, cutting it with an ellipsis at the given width.
        text.MaxTextWidth = width;
        text.MaxLineCount = 1;
        text.Trimming = TextTrimming.CharacterEllipsis;
        return text;
    }

    /// <summary>
    /// Frozen brushes and pens can be shared as statics by every instance.
    /// </summary>
    static Brush Frozen(Color color) { var b = new SolidColorBrush(color); b.Freeze(); return b; }
    static Pen FrozenPen(Color color, double width) { var p = new Pen(Frozen(color), width); p.Freeze(); return p; }

    static readonly Brush Back = Frozen(Color.FromRgb(14, 14, 16));
    static readonly Brush Lane = Frozen(Color.FromRgb(21, 21, 24));
    static readonly Brush StereoPeak = Frozen(Color.FromRgb(168, 52, 58)), StereoRms = Frozen(Color.FromRgb(255, 92, 92));
    static readonly Brush MonoPeak = Frozen(Color.FromRgb(42, 92, 168)), MonoRms = Frozen(Color.FromRgb(92, 168, 255));
    // 아직 재생되지 않은 부분 — 회색조.
    static readonly Brush RestPeak = Frozen(Color.FromRgb(92, 94, 104)), RestRms = Frozen(Color.FromRgb(201, 203, 211));
    static readonly Brush Title = Frozen(Color.FromRgb(242, 242, 242)), Dim = Frozen(Color.FromRgb(140, 142, 150)), Faint = Frozen(Color.FromRgb(90, 92, 100));
    static readonly Brush Band = Frozen(Color.FromArgb(48, 242, 201, 76));
    static readonly Pen BandEdge = FrozenPen(Color.FromRgb(242, 201, 76), 1.5);
    static readonly Pen Grid = FrozenPen(Color.FromRgb(36, 37, 42), 1), Center = FrozenPen(Color.FromRgb(52, 53, 60), 1);
    static readonly Pen Tick = FrozenPen(Color.FromRgb(74, 76, 84), 1);
    static readonly Pen Head = FrozenPen(Colors.White, 1.5);
    static readonly Pen Hover = FrozenPen(Color.FromArgb(112, 255, 255, 255), 1);
    static readonly Brush Bubble = Frozen(Color.FromArgb(208, 34, 34, 38));

    /// <summary>
    /// The family string is a fallback list; later names cover glyphs the first font lacks.
    /// </summary>
    static readonly Typeface Sans = new(new("Segoe UI, Malgun Gothic"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    static readonly Typeface SansThin = new(new("Segoe UI, Malgun Gothic"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    static readonly Typeface Mono = new(new("Cascadia Mono, Consolas"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
}
