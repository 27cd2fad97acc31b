/*
 * Draws the player's seek bar and handles the controls built on it: the bar is split into panels
 * at chapter starts (or at the selection marks when there are no chapters), and it shows a hover
 * preview, a floating skip total and the repeat and selection controls. Chapters flow from mpv
 * into _chapters, then through SeekBounds and SeekEdges into DrawSeekBar. Mouse moves set
 * _seekHoverX, which both the hover layer and MarkSpot read. Thumbnails are fetched per time
 * bucket by one ffmpeg loop and cached as JPEG bytes in _previewCache. SeekX and
 * SeekPreviewSeconds share the 9-pixel offset and are inverses, so drawing and picking agree.
 * Unset marks are NaN, and the mark setters keep _markIn below _markOut.
 */
namespace EVRARO;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

public partial class PlayerWindow
{
    private void InitSeekBar()
    {
        // Any value or size change repaints, so the played layer tracks playback and panel
        // positions follow layout.
        SeekBar.ValueChanged += (_, _) => DrawSeekBar();
        SeekBar.SizeChanged += (_, _) => DrawSeekBar();
        SeekBar.MouseLeave += (_, _) =>
        {
            // Clearing the hover position removes the brighter hover layer on the next paint.
            _seekHoverX = null;
            DrawSeekBar();
        };
    }

    private void LoadChapters()
    {
        // The whole chapter list is tried first as one JSON string; the per-index property reads
        // below are the fallback when that string is missing or not a JSON array.
        var json = _mpv?.GetString("chapter-list");
        if (json is { Length: > 0 })
        {
            var parsed = ParseChapters(json);
            if (parsed != null)
            {
                // Chapters are kept sorted by start time, which ChapterAt relies on to find the
                // chapter under a point.
                _chapters = [.. parsed.OrderBy(c => c.time)];
                DrawSeekBar();
                return;
            }
        }

        var entries = new List<(double time, string title)>();
        // With no _mpv the count is 0, so _chapters becomes empty and the bar falls back to the
        // selection marks.
        var count = (int)(_mpv?.GetDouble("chapter-list/count") ?? 0);
        for (var i = 0; i < count; i++)
        {
            var t = _mpv?.GetDouble($"chapter-list/{i}/time") ?? double.NaN;
            // Entries with a missing or non-finite time are skipped rather than placed at a bogus
            // spot.
            if (!double.IsFinite(t))
            {
                continue;
            }
            entries.Add((t, _mpv?.GetString($"chapter-list/{i}/title") ?? ""));
        }
        _chapters = [.. entries.OrderBy(c => c.time)];
        DrawSeekBar();
    }

    /// <summary>
    /// Returns null only when the text is not a JSON array or cannot be parsed; an empty array
    /// gives an empty list, and in that case LoadChapters does not fall back.
    /// </summary>
    internal static List<(double time, string title)> ParseChapters(string json)
    {
        try
        {
            if (System.Text.Json.Nodes.JsonNode.Parse(json) is not System.Text.Json.Nodes.JsonArray list)
            {
                return null;
            }
            var chapters = new List<(double, string)>();
            foreach (var item in list.OfType<System.Text.Json.Nodes.JsonObject>())
            {
                // Non-object items and items without a finite numeric time are dropped; a missing
                // or non-string title becomes an empty string.
                if (item["time"] is System.Text.Json.Nodes.JsonValue tv && tv.TryGetValue(out double t) && double.IsFinite(t))
                {
                    chapters.Add((t, item["title"] is System.Text.Json.Nodes.JsonValue ttv && ttv.TryGetValue(out string title) ? title : ""));
                }
            }
            return chapters;
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Chapter starts take priority; the marks are used only when there are no chapters. Non-finite
    /// marks (unset NaN) are dropped, as is any point within 1 ms of either end, and duplicates
    /// collapse. For example, with duration 100 and chapters at 0, 30, 30 and 99.9995, the result
    /// is [30].
    /// </summary>
    internal static double[] SeekBounds((double time, string title)[] chapters, double markIn, double markOut, double duration)
    {
        var points = chapters.Length > 0
            ? chapters.Select(c => c.time)
            : (IEnumerable<double>)[markIn, markOut];
        return [.. points
            .Where(t => double.IsFinite(t) && t > 0.001 && t < duration - 0.001)
            .Distinct()
            .OrderBy(t => t)];
    }

    /// <summary>
    /// Scans every chapter and keeps the last title whose start is at or before the given time. A
    /// blank or whitespace title returns null, so the preview then shows only the clock.
    /// </summary>
    private string ChapterAt(double seconds)
    {
        string last = null;
        foreach (var (time, title) in _chapters)
        {
            if (time <= seconds)
            {
                last = title;
            }
        }
        return string.IsNullOrWhiteSpace(last) ? null : last;
    }

    /// <summary>
    /// Converts each bound to a pixel and keeps it only when the panel to its left and the panel to
    /// its right are both at least 5 px wide. For example, with width 300 and bounds at x 3, 120
    /// and 297, only 120 survives, giving edges 0, 120, 300.
    /// </summary>
    internal static void SeekEdges(List<double> edges, double[] bounds, double width, double duration)
    {
        edges.Clear();
        edges.Add(0);

        const double minPanel = 5;
        foreach (var bound in bounds)
        {
            var x = SeekX(bound, width, duration);
            if (x - edges[^1] >= minPanel && width - x >= minPanel)
            {
                edges.Add(x);
            }
        }
        edges.Add(width);
    }

    private static double SeekX(double seconds, double width, double duration)
    {
        // Maps a time to a pixel 9 px in from the left, with the ratio clamped to 0..1. For
        // example, if width minus SeekKnob is 200, then 30 s of a 60 s file maps to 9 + 100 = 109.
        return 9 + (Math.Clamp(seconds / duration, 0, 1) * (width - SeekKnob));
    }

    /// <summary>
    /// The resting panel is white at alpha 0x4D; the hover layer below it is a brighter white at
    /// alpha 0x80.
    /// </summary>
    private static readonly System.Windows.Media.Brush SeekRest = Frozen(System.Windows.Media.Color.FromArgb(0x4D, 0xFF, 0xFF, 0xFF));
    private static readonly System.Windows.Media.Brush SeekHover = Frozen(System.Windows.Media.Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF));

    // 탐색 막대를 챕터(없으면 구간 끝점)마다 칸으로 나눠 그립니다 — 바탕, 가리킨 곳까지, 재생한 곳까지.
    private void DrawSeekBar()
    {
        // shown counts the shapes painted this pass; shapes from that index on are collapsed at
        // the end, which hides panels left over from an earlier draw.
        var shown = 0;
        var width = SeekBar.ActualWidth;
        var duration = SeekBar.Maximum;
        // When nothing is open, or the bar is too narrow, or the duration is near zero, nothing is
        // painted and every shape is collapsed.
        if (_opened && width > SeekKnob && duration > 0.001)
        {
            const double thick = 4;
            // Falls back to the bar's own height when the paint layer has not been laid out yet;
            // top is rounded so the 4 px stroke sits on whole pixels.
            var height = SeekPaint.ActualHeight > 0 ? SeekPaint.ActualHeight : SeekBar.ActualHeight;
            var top = Math.Round((height - thick) / 2);
            var start = SeekX(0, width, duration);
            var end = SeekX(duration, width, duration);
            var played = SeekX(SeekBar.Value, width, duration);
            var edges = new List<double>();
            SeekEdges(edges, SeekBounds(_chapters, _markIn, _markOut, duration), width, duration);
            for (var i = 0; i + 1 < edges.Count; i++)
            {
                // 칸 사이에 1px 씩 틈을 둡니다.
                var left = Math.Max(edges[i], start) + (i > 0 ? 1 : 0);
                // Every panel except the first loses 1 px on its left and every panel except the
                // last loses 1 px on its right, which leaves a 2 px gap at each inner edge.
                var right = Math.Min(edges[i + 1], end) - (i + 2 < edges.Count ? 1 : 0);
                // The layers are painted in order: the resting panel, then the hover layer up to
                // the pointer, then the played layer up to the playhead, each clipped to this
                // panel's right edge.
                PaintSegment(left, right, top, thick, SeekRest, ref shown);
                if (_seekHoverX is { } hover)
                {
                    PaintSegment(left, Math.Min(right, hover), top, thick, SeekHover, ref shown);
                }
                PaintPlayedSegment(left, Math.Min(right, played), top, thick, played, ref shown);
            }
        }
        for (var i = shown; i < _seekShapes.Count; i++)
        {
            _seekShapes[i].Visibility = Visibility.Collapsed;
        }
    }

    // 건너뛰기 표시 — 받은 만큼 누적해 보여 줍니다. 연타도 한 창에서 처리합니다.
    // WS_EX_TRANSPARENT라 보기만 합니다.
    private void CreateSeekMark()
    {
        // The text and the rounded pill are built once; later flashes only change the text, the
        // opacity and the position.
        _seekMarkText = new System.Windows.Controls.TextBlock
        {
            Foreground = System.Windows.Media.Brushes.White,
            FontSize = 20,
            FontWeight = System.Windows.FontWeights.SemiBold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        _seekMarkPill = new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xB3, 0x00, 0x00, 0x00)),
            CornerRadius = new System.Windows.CornerRadius(26),
            Padding = new System.Windows.Thickness(IconMin, 10, IconMin, 10),
            Child = _seekMarkText,
            Opacity = 0,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        _seekMark = Float(_seekMarkPill, "ELRENEX 건너뛰기 표시", false);
        _seekMark.SourceInitialized += (_, _) =>
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(_seekMark).Handle;
            // Adding the transparent extended style lets mouse input pass through the floating
            // window to whatever lies under it.
            SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WsExTransparent);
        };
        // The hold timer works as a one-shot: it stops itself, then starts the fade.
        _seekMarkHold.Tick += (_, _) =>
        {
            _seekMarkHold.Stop();
            FadeSeekMark();
        };
    }

    // 방향이 바뀌면 새 합계로, 같은 방향이면 누적합니다.
    private void FlashSeekMark(double seconds)
    {
        // Flashes are ignored for zero seconds and while the player is hidden or minimized, so no
        // floating window appears over nothing.
        if (_seekMark == null || !IsVisible || WindowState == System.Windows.WindowState.Minimized || seconds == 0)
        {
            return;
        }
        var side = Math.Sign(seconds);
        // A change of direction, or a mark that has already disappeared, restarts the total. For
        // example, +10 then +10 shows "20초 ▶▶", and a following -5 shows "◀◀  5초".
        if (side != _seekMarkSide || !_seekMark.IsVisible)
        {
            _seekMarkTotal = 0;
        }
        _seekMarkSide = side;
        _seekMarkTotal += Math.Abs(seconds);
        _seekMarkText.Text = side < 0 ? $"◀◀  {_seekMarkTotal:0}초" : $"{_seekMarkTotal:0}초  ▶▶";

        // The mark is placed before Show so it does not first appear at a stale spot.
        PlaceSeekMark();
        if (!_seekMark.IsVisible)
        {
            _seekMark.Show();
        }
        _seekMarkPill.BeginAnimation(OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(1, System.TimeSpan.FromMilliseconds(90)));
        _seekMarkHold.Stop();
        // Restarting the hold timer on every flash keeps the mark up for as long as presses keep
        // coming.
        _seekMarkHold.Start();
        ShowControls();
    }

    private void FadeSeekMark()
    {
        if (_seekMark == null)
        {
            return;
        }
        var animation = new System.Windows.Media.Animation.DoubleAnimation(0, System.TimeSpan.FromMilliseconds(300));
        animation.Completed += (_, _) =>
        {
            // 유지 중 다시 누른 실행은 사라지기로 넘어가지 않아 안심하고 숨길 수 있습니다.
            if (!_seekMarkHold.IsEnabled && _seekMarkPill.Opacity <= 0.01)
            {
                _seekMark.Hide();
                _seekMarkTotal = 0;
            }
        };
        _seekMarkPill.BeginAnimation(OpacityProperty, animation);
    }

    // 창이 사라질 때 갈 곳 없는 창을 남기지 않습니다.
    private void HideSeekMark()
    {
        _seekMarkHold.Stop();
        // Removing the animation first is needed because a running WPF animation would override
        // the local Opacity value set below.
        _seekMarkPill?.BeginAnimation(OpacityProperty, null);
        if (_seekMarkPill != null)
        {
            _seekMarkPill.Opacity = 0;
        }
        _seekMark?.Hide();
        _seekMarkTotal = 0;
    }

    // 창 자체를 옮기지 않고 그 위에 떠 있도록 투명한 창을 따로 둡니다.
    private void PlaceSeekMark()
    {
        // PointToScreen needs the Screen element to be connected to a presentation source, so
        // placement is skipped until the Screen element is attached and has a width.
        if (_seekMark == null || Screen.ActualWidth <= 0 || PresentationSource.FromVisual(Screen) == null)
        {
            return;
        }
        // Measuring against infinite space gives the pill's natural size in device-independent
        // units.
        _seekMarkPill.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        var desired = _seekMarkPill.DesiredSize;
        var topLeft = Screen.PointToScreen(new System.Windows.Point(0, 0));
        var bottomRight = Screen.PointToScreen(new System.Windows.Point(Screen.ActualWidth, Screen.ActualHeight));
        // Backward skips are centered at 25% of the video width and forward skips at 75%, both at
        // mid-height.
        var centerX = topLeft.X + (bottomRight.X - topLeft.X) * (_seekMarkSide < 0 ? 0.25 : 0.75);
        var centerY = (topLeft.Y + bottomRight.Y) / 2;
        PlaceFloat(_seekMark, scale =>
        {
            // The callback scales the measured size by the factor PlaceFloat passes in, rounds it
            // up and adds 4, and centers the window on whole pixels.
            var width = Math.Ceiling(desired.Width * scale) + 4;
            var height = Math.Ceiling(desired.Height * scale) + 4;
            return new System.Windows.Rect(Math.Round(centerX - width / 2), Math.Round(centerY - height / 2), width, height);
        });
    }

    // 마우스로 재생 위치를 고를 때 그 위에 뜨는 시간·챕터 미리보기만 담당합니다.
    private void InitSeekPreview()
    {
        SeekBar.MouseMove += OnSeekHover;
        SeekBar.MouseLeave += (_, _) => HideSeekPreview();
    }

    private void CreateSeekPreview()
    {
        // UniformToFill together with ClipToBounds on the frame crops the thumbnail to fill the
        // frame instead of letterboxing it.
        _previewImage = new System.Windows.Controls.Image { Stretch = System.Windows.Media.Stretch.UniformToFill };
        _previewFrame = new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x10, 0x10, 0x10)),
            Child = _previewImage,
            ClipToBounds = true,
        };
        _previewTime = new System.Windows.Controls.TextBlock
        {
            Foreground = System.Windows.Media.Brushes.White,
            FontSize = 13,
            FontWeight = System.Windows.FontWeights.SemiBold,
            FontFamily = (System.Windows.Media.FontFamily)FindResource("MonoFont"),
        };
        // 시간 뒤에 그 구간의 챕터가 같이 뜹니다. 챕터가 없으면 시간만입니다.
        var badge = new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xE6, 0x26, 0x26, 0x26)),
            CornerRadius = new System.Windows.CornerRadius(TitleGap),
            Padding = new System.Windows.Thickness(10, 3, 10, 4),
            Margin = new System.Windows.Thickness(0, 8, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Child = _previewTime,
        };
        // Both the stack and the popup are not hit-testable, so the popup under the pointer does
        // not take mouse input from the bar.
        var stack = new System.Windows.Controls.StackPanel
        {
            Children = { _previewFrame, badge },
            IsHitTestVisible = false,
        };
        _preview = new System.Windows.Controls.Primitives.Popup
        {
            AllowsTransparency = true,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Relative,
            PlacementTarget = SeekBar,
            Child = stack,
            IsHitTestVisible = false,
            Focusable = false,
        };
    }

    internal static double SeekPreviewSeconds(double x, double barWidth, double duration)
    {
        // Inverts SeekX. The divisor is at least 1, so a bar narrower than the knob cannot divide
        // by zero or flip the sign. For example, if width minus SeekKnob is 200, then x = 109 on a
        // 60 s file gives 0.5 × 60 = 30 s.
        return Math.Clamp((x - 9) / Math.Max(1, barWidth - SeekKnob), 0, 1) * duration;
    }

    internal static string SeekPreviewClock(double seconds)
    {
        // Fractions are floored and negative times show as zero. For example, 3725.9 gives
        // "1:02:05" and 65 gives "1:05".
        var span = TimeSpan.FromSeconds(Math.Max(0, Math.Floor(seconds)));
        return span.TotalHours >= 1
            ? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}"
            : $"{span.Minutes}:{span.Seconds:00}";
    }

    internal static double SeekPreviewStep(double duration)
    {
        // Bucket width in seconds: duration / 300, kept between 1 and 10. For example, 600 s gives
        // 2 s buckets, 30 s gives 1 s buckets and 7200 s gives 10 s buckets.
        return Math.Clamp(duration / 300, 1, 10);
    }

    private void OnSeekHover(object sender, System.Windows.Input.MouseEventArgs e)
    {
        var duration = SeekBar.Maximum;
        if (!_opened || !SeekBar.IsEnabled || _path is null || duration <= 0.001)
        {
            HideSeekPreview();
            return;
        }

        if (_preview == null)
        {
            CreateSeekPreview();
        }
        // A new file invalidates every cached frame and the wanted bucket; resetting
        // _previewHoverX forces the next move to redraw even at the same x.
        if (_previewFile != _path)
        {
            _previewCache.Clear();
            _previewFile = _path;
            _previewWant = -1;
            _previewImage.Source = null;
            _previewHoverX = double.NaN;
        }

        var x = Math.Clamp(e.GetPosition(SeekBar).X, 0, SeekBar.ActualWidth);
        // Repeated move events at the same clamped x are ignored while the popup is open.
        if (x == _previewHoverX && _preview.IsOpen)
        {
            return;
        }
        _previewHoverX = x;
        var seconds = SeekPreviewSeconds(x, SeekBar.ActualWidth, duration);
        _previewTime.Text = ChapterAt(seconds) is { } chapter
            ? SeekPreviewClock(seconds) + "   " + chapter
            : SeekPreviewClock(seconds);
        // This hover position drives the hover layer and also tells MarkSpot where a mark key
        // should land.
        _seekHoverX = x;
        DrawSeekBar();

        // When no display size is available the frame collapses and only the time badge shows.
        if (DisplaySize() is { } display)
        {
            var (displayWidth, displayHeight) = display;
            _previewFrame.Visibility = Visibility.Visible;
            _previewFrame.Width = Math.Round(Math.Clamp(Screen.ActualWidth * 0.16, 160, 300));
            // The frame is 16% of the video width, kept between 160 and 300, and its height
            // follows the display's aspect ratio.
            _previewFrame.Height = Math.Round(_previewFrame.Width * displayHeight / displayWidth);
            var bucket = (long)Math.Floor(seconds / SeekPreviewStep(duration));
            if (_previewCache.TryGetValue(bucket, out var jpeg))
            {
                // 같은 구간이면 이미 보이는 그림을 그대로 둡니다.
                if (bucket != _previewWant)
                {
                    // Decoding only when the bucket changes avoids reloading the picture that is
                    // already on screen.
                    _previewImage.Source = DecodeFrame(jpeg);
                }
            }
            else
            {
                // A cache miss leaves the previous picture in place until the worker delivers the
                // new frame.
                RequestPreview(bucket);
            }
            _previewWant = bucket;
        }
        else
        {
            _previewFrame.Visibility = Visibility.Collapsed;
        }

        var child = (System.Windows.FrameworkElement)_preview.Child;
        child.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        var popupWidth = child.DesiredSize.Width;
        // 미리보기가 막대 밖으로 나가지 않게 맞춥니다.
        _preview.HorizontalOffset = Math.Clamp(x - popupWidth / 2, 0, Math.Max(0, SeekBar.ActualWidth - popupWidth));
        // Relative placement puts the popup just above the bar: its height plus a 2 px gap.
        _preview.VerticalOffset = -child.DesiredSize.Height - 2;
        _preview.IsOpen = true;
    }

    private void HideSeekPreview()
    {
        if (_preview != null)
        {
            _preview.IsOpen = false;
        }
        // A wanted bucket of -1 ends the fetch loop in RequestPreview once its current grab
        // returns.
        _previewWant = -1;
        _previewHoverX = double.NaN;
        _seekHoverX = null;
        DrawSeekBar();
    }

    // 요청이 겹치면 하나만 돌리고, 받는 동안 마지막으로 원한 구간을 이어서 받습니다.
    private async void RequestPreview(long bucket)
    {
        // Every call records the latest wanted bucket; if a loop is already running it picks this
        // bucket up on its next pass, so intermediate buckets are skipped.
        _previewWant = bucket;
        if (_previewBusy)
        {
            return;
        }
        _previewBusy = true;
        try
        {
            // The loop and its state live on the UI thread between awaits; only the ffmpeg call
            // runs on the thread pool.
            while (_previewWant >= 0 && !_previewCache.ContainsKey(_previewWant))
            {
                if (_previewFile is not { } file)
                {
                    break;
                }
                var want = _previewWant;
                var step = SeekPreviewStep(SeekBar.Maximum);
                // Aims at the middle of the bucket but no later than duration minus MinMarkSpan,
                // and never below zero. For example, a 2 s step and bucket 5 give 11 s.
                var time = Math.Min(want * step + step / 2, Math.Max(0, SeekBar.Maximum - MinMarkSpan));
                var (jpeg, outcome) = await System.Threading.Tasks.Task.Run(() => GrabFrameResult(file, time, PreviewPixels));
                if (_previewFile != file)
                {
                    // If the file changed during the grab, the frame is dropped and the loop
                    // re-checks the wanted bucket against the new file.
                    continue;
                }
                if (outcome is GrabOutcome.Failed or GrabOutcome.TimedOut)
                {
                    // A failure or timeout stops the loop so a broken file is not retried on every
                    // bucket; an empty result is cached as null and is not requested again.
                    break;
                }
                if (_previewCache.Count >= PreviewCacheLimit)
                {
                    // When the cache reaches its limit it is cleared as a whole rather than
                    // trimmed.
                    _previewCache.Clear();
                }
                _previewCache[want] = jpeg;
                if (_previewWant == want)
                {
                    // The picture is set only if the pointer still wants this bucket; otherwise
                    // the frame just waits in the cache.
                    _previewImage.Source = DecodeFrame(jpeg);
                }
            }
        }
        catch (Exception ex)
        {
            CrashGuard.Log("player-preview", ex);
        }
        finally
        {
            _previewBusy = false;
        }
    }

    private void ReleaseSeekPreview()
    {
        HideSeekPreview();
        _previewCache.Clear();
        _previewFile = null;
        if (_preview != null)
        {
            // _previewImage exists only after CreateSeekPreview has run, which the _preview check
            // confirms.
            _previewImage.Source = null;
        }
    }

    // ffmpeg에서 한 장만 받아 메모리로 받습니다.
    internal static byte[] GrabFrame(string path, double seconds, int width)
    {
        return GrabFrameResult(path, seconds, width).jpeg;
    }

    // 받아 왔는지만이 아니라 왜 비웠는지도 알려 줍니다.
    internal static (byte[] jpeg, GrabOutcome outcome) GrabFrameResult(string path, double seconds, int width)
    {
        Process process = null;
        try
        {
            // Placing -ss before -i makes ffmpeg seek in the input, and -noaccurate_seek trades
            // precision for speed. The invariant culture keeps a dot as the decimal separator, and
            // scale -2 keeps the height even.
            process = MediaTools.Start("ffmpeg",
            [
                "-v", "error", "-nostdin", "-threads", "1",
                "-ss", seconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), "-noaccurate_seek",
                "-i", path, "-frames:v", "1", "-an", "-sn",
                "-vf", $"scale={width}:-2",
                "-f", "image2pipe", "-c:v", "mjpeg", "-q:v", "5", "-",
            ], ToolPriority.Background);
            // Draining stderr keeps ffmpeg from blocking on a full error pipe; the text itself is
            // not used.
            _ = process.StandardError.ReadToEndAsync();
            using var pending = new MemoryStream();
            // The JPEG is read from stdout until ffmpeg closes it; if that takes longer than
            // PreviewTimeout, the process is killed and the result reports a timeout.
            if (!process.StandardOutput.BaseStream.CopyToAsync(pending).Wait(PreviewTimeout))
            {
                MediaTools.Kill(process);
                return (null, GrabOutcome.TimedOut);
            }
            process.WaitForExit(2000);
            // A closed pipe with no bytes is reported as Empty rather than Failed.
            return pending.Length > 0 ? (pending.ToArray(), GrabOutcome.Frame) : (null, GrabOutcome.Empty);
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or InvalidOperationException or AggregateException)
        {
            if (process is not null)
            {
                MediaTools.Kill(process);
            }
            return (null, GrabOutcome.Failed);
        }
        finally
        {
            process?.Dispose();
        }
    }

    internal static System.Windows.Media.Imaging.BitmapSource DecodeFrame(byte[] jpeg)
    {
        if (jpeg is null)
        {
            return null;
        }
        try
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit, and Freeze makes the bitmap immutable
            // and usable from any thread.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(jpeg, false);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or FileFormatException or InvalidOperationException)
        {
            return null;
        }
    }

    // ───── 한곡 반복· 구간 반복 ─────

    // 한곡 반복이 켜져 있는지. 구간이 찍혀 있으면 그 구간만, 없으면 파일 전체를 돕니다.
    private static bool _loop => _repeat == "one";
    /// <summary>
    /// Marks count only when both are finite and the end is after the start.
    /// </summary>
    private bool Marked => double.IsFinite(_markIn) && double.IsFinite(_markOut) && _markOut > _markIn;
    /// <summary>
    /// The selection is in force when marks exist and either repeat-one or _loopSelection is on.
    /// </summary>
    private bool InSelection => Marked && (_loop || _loopSelection);

    // 한곡 반복·구간 반복 여부로 파일 끝 처리 모드를 고릅니다.
    internal static string LoopMode(bool loop, bool loopSelection, bool marked)
    {
        if (!loop)
        {
            // Truth table: no repeat-one and no marks gives "none"; selection looping with marks
            // gives "stop"; repeat-one with marks gives "ab"; repeat-one without marks gives
            // "file".
            return loopSelection & marked ? "stop" : "none";
        }
        return marked ? "ab" : "file";
    }

    private void InitSelection()
    {
        RepeatSwitch.IsChecked = _loop;
        SeekBar.SizeChanged += (_, _) => DrawSelection();
        InitMarkDrag();
        foreach (var host in new System.Windows.FrameworkElement[]
        {
            RepeatSwitch,
            PlayButton,
            NextButton,
            PlaylistToggle,
            FullscreenButton,
            SettingsButton
        })
        {
            // The tooltips are rebuilt each time one opens, so shortcut changes made elsewhere
            // show up without a restart.
            host.ToolTipOpening += (_, _) => DescribeSelection();
        }
        DescribeSelection();
    }

    // 입력과 표시를 같은 설정에서 읽습니다.
    private static string KeyFor(string id)
    {
        return PlayerHost.Common.ShortcutFor(id);
    }

    private static bool IsShortcut(string id, System.Windows.Input.KeyEventArgs e)
    {
        // An unparseable shortcut setting never matches.
        return ShortcutKey.TryParse(KeyFor(id), out var key) && key.Matches(e);
    }

    private void DescribeSelection()
    {
        var bracketIn = KeyFor("edit.selectionStart");
        var bracketOut = KeyFor("edit.selectionEnd");
        RepeatSwitch.ToolTip = "한곡 반복 켜기 / 끄기"
            + Environment.NewLine + $"구간(시작 {bracketIn} / 끝 {bracketOut} / 지우기 {KeyFor("player.clearSelection")} · 탐색 막대를 가리키며 찍으면 그 자리)이 찍혀 있으면 그 구간만, 없으면 파일 전체를 돕니다"
            + Environment.NewLine + "끄면 설정(톱니) → 반복 재생에서 고른 대로 파일 끝을 처리합니다";
        PlayButton.ToolTip = "재생 · 정지 · " + KeyFor("player.play");
        NextButton.ToolTip = "다음 파일 · " + KeyFor("player.nextFile");
        SettingsButton.ToolTip = "설정 · 반복 재생 · 재생 속도 · 자막 · 오디오 트랙 · 항상 위";
        PlaylistToggle.ToolTip = "재생 목록 · " + KeyFor("player.playlist");
        FullscreenButton.ToolTip = "전체 화면 · " + KeyFor("player.fullscreen") + " · 화면 더블클릭";
    }

    private bool HandleSelectionKey(System.Windows.Input.KeyEventArgs e)
    {
        // Returns true when the key was a mark key and has been handled.
        if (IsShortcut("edit.selectionStart", e)) { SetMarkIn(); return true; }
        if (IsShortcut("edit.selectionEnd", e)) { SetMarkOut(); return true; }
        return false;
    }

    // 탐색 막대 위에 마우스가 있으면 그 자리, 아니면 지금 재생 위치.
    private double MarkSpot()
    {
        if (_seekHoverX is { } hover && SeekBar.Maximum > 0.001)
        {
            return SeekPreviewSeconds(hover, SeekBar.ActualWidth, SeekBar.Maximum);
        }
        return Position();
    }

    private void SetMarkIn()
    {
        if (!_opened)
        {
            return;
        }
        // The mark is clamped to 0..duration. If the end is no longer after the start it is
        // cleared, so the selection is never inverted. For example, with end 20 and a new start at
        // 25, the end becomes NaN and no jump happens.
        _markIn = Math.Clamp(MarkSpot(), 0, SeekBar.Maximum);
        if (double.IsFinite(_markOut) && _markOut <= _markIn)
        {
            _markOut = double.NaN;
        }
        ApplySelection();
        Osd("구간 시작 " + Precise(_markIn), 1200);
        JumpToMarkIn();
    }

    private void SetMarkOut()
    {
        if (!_opened)
        {
            return;
        }
        _markOut = Math.Clamp(MarkSpot(), 0, SeekBar.Maximum);
        // This mirrors SetMarkIn. After a valid end is set, playback still jumps to the start, so
        // the new range plays from its beginning.
        if (double.IsFinite(_markIn) && _markIn >= _markOut)
        {
            _markIn = double.NaN;
        }
        ApplySelection();
        Osd("구간 끝 " + Precise(_markOut), 1200);
        JumpToMarkIn();
    }

    private void JumpToMarkIn()
    {
        if (Marked)
        {
            SeekTo(_markIn, true);
        }
    }

    private void ClearSelection()
    {
        // With nothing marked, this does nothing and shows no on-screen message.
        if (!double.IsFinite(_markIn) && !double.IsFinite(_markOut))
        {
            return;
        }
        _markIn = _markOut = double.NaN;
        ApplySelection();
        Osd("구간 지움", 1200);
    }

    /// <summary>
    /// Unlike ClearSelection, this clears the marks silently.
    /// </summary>
    private void ResetSelection()
    {
        _markIn = _markOut = double.NaN;
        ApplySelection();
    }

    private static string Precise(double seconds)
    {
        var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
        // The format is zero-padded hours through milliseconds. For example, 65.25 gives
        // "00:01:05.250".
        return $"{(int)span.TotalHours:00}:{span.Minutes:00}:{span.Seconds:00}.{span.Milliseconds:000}";
    }

    private void OnRepeatSwitched(object sender, System.Windows.RoutedEventArgs e)
    {
        SetLoop(RepeatSwitch.IsChecked == true);
    }

    // 한곡 반복 켜고 끄기 — 끄면 그 전에 쓰던 반복 모드로 돌아갑니다.
    private void SetLoop(bool on)
    {
        // Returns early when both the mode and the switch already agree, which avoids a repeated
        // message and setting write.
        if (_loop == on && RepeatSwitch.IsChecked == on)
        {
            return;
        }
        // Turning repeat-one off restores the last mode that was not "one", as recorded by
        // SetRepeat.
        SetRepeat(on ? "one" : _repeatBeforeOne);
        // 켜질 때 재생 위치가 구간 밖이면 시작으로(안이면 그대로 두고 이어 봅니다).
        if (on && _playing && InSelection)
        {
            var position = Position();
            if (position < _markIn || position >= _markOut)
            {
                SeekTo(_markIn, true);
            }
        }
    }

    // 반복 모드를 바로 적용하고 설정에도 남깁니다.
    private void SetRepeat(string mode)
    {
        // Unknown modes are ignored, so _repeat only ever holds a mode listed in
        // PlayerRepeats.Modes.
        if (!PlayerRepeats.Modes.Contains(mode))
        {
            return;
        }
        if (mode != "one")
        {
            // Remembering the last mode other than "one" is what lets SetLoop return to it.
            _repeatBeforeOne = mode;
        }
        _repeat = mode;
        RepeatSwitch.IsChecked = _loop;
        ApplySelection();
        RefreshSettingsPanel();
        try
        {
            PlayerHost.Player.SetPlayerRepeat(mode);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        Osd(mode == "one" && Marked ? "한곡 반복 · 구간만" : "반복 재생 · " + RepeatLabel(mode), 1200);
    }

    private static string RepeatLabel(string mode)
    {
        return mode switch
        {
            "sequential" => "순차 재생 · 끝나면 다음 파일",
            "all" => "전체 반복",
            "one" => "한곡 반복",
            _ => "사용하지 않음",
        };
    }
}
