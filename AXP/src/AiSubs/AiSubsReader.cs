using System.Diagnostics;
using System.IO;
using System.Linq;

namespace EVRARO;

/// <summary>
/// Turns a film's sound into subtitle cues piece by piece, starting near the playhead.
/// What has been read so far is kept on disk, so the work can go on where it stopped.
/// </summary>
internal sealed partial class AiSubsReader : IDisposable
{
    /// <summary>
    /// Reading reaches at most 60 s past the playhead unless the whole film is wanted.
    /// </summary>
    private const double Ahead = 60;
    /// <summary>
    /// The buffered sound is dropped once the place to read is more than 3 s from it.
    /// </summary>
    private const double MaxLag = 3;
    /// <summary>
    /// At 16 s, LeadWindow fills the 256000-sample buffer exactly.
    /// </summary>
    private const double LeadWindow = 16;
    private const double ShortWindow = 6;
    /// <summary>
    /// Stretches closer than 0.25 s are treated as touching, and the last 0.25 s before the end as
    /// read.
    /// </summary>
    private const double Margin = 0.25;
    private const long SaveEveryMs = 30000L;

    /// <summary>Where playback is — set by the player while the work is running.</summary>
    public double Playhead
    {
        get => Volatile.Read(in _playhead);
        set => Volatile.Write(ref _playhead, value);
    }

    /// <summary>The language of what was heard — null until it has been decided.</summary>
    public string? Language => Volatile.Read(ref _locked);

    /// <summary>The cue being spoken at a time, or null.</summary>
    public AiCue? CueAt(double time)
    {
        // The binary search relies on _cues being sorted by Start without overlaps, which Add
        // keeps. End is exclusive.
        lock (_lock)
        {
            var low = 0;
            var high = _cues.Count - 1;
            while (low <= high)
            {
                var mid = (low + high) / 2;
                var one = _cues[mid];
                if (time < one.Start) high = mid - 1;
                else if (time >= one.End) low = mid + 1;
                else return one;
            }
            return null;
        }
    }

    public AiSubsReader(string path, int audio, string language, double duration, double start, AiSubsServers servers, AiSubsLog log, bool readAll)
    {
        _path = path;
        _audio = audio;
        _language = language;
        _duration = duration;
        _servers = servers;
        _log = log;
        _playhead = start;
        ReadAll = readAll;

        // An earlier save of the partial is still writing on its own thread.
        WaitSaved(TimeSpan.FromSeconds(1));

        var resumed = AiSubsStore.LoadPartial(path, audio, language);
        if (resumed != null)
        {
            // Entries that are not pairs are dropped.
            _covered.AddRange(resumed.Covered.Where(c => c.Length == 2).Select(c => (c[0], c[1])));
            // Only cues starting inside a covered stretch are kept; the rest lie in gaps that will
            // be read again.
            _cues.AddRange(resumed.Cues.Where(c => _covered.Any(r => c.Start >= r.From && c.Start < r.To)));
            _locked = resumed.Language;
            if (resumed.End is { } end) _end = end;
            log.Write($"이어서 만든다 · 자막 {_cues.Count}줄 · 구간 {_covered.Count}개");
        }
    }

    /// <summary>
    /// The loop runs on the thread pool, off the caller's thread.
    /// </summary>
    public void Start() => _work = Task.Run(RunAsync);

    private readonly string _path;
    private readonly string _language;
    private readonly int _audio;
    private readonly double _duration;
    private readonly AiSubsServers _servers;
    private readonly AiSubsLog _log;

    private readonly CancellationTokenSource _stop = new();
    private readonly object _lock = new();
    private readonly List<AiCue> _cues = [];          // kept in Start order

    /// <summary>What has been read, in order and never overlapping.</summary>
    private readonly List<(double From, double To)> _covered = [];

    /// <summary>Where the playhead is right now — moved by the player while the work is running.</summary>
    private double _playhead;

    /// <summary>Whether the whole film is read, not only what is near the playhead.</summary>
    public volatile bool ReadAll = true;

    /// <summary>While the playhead is being moved, only what is next to it is read — the rest waits until it settles.</summary>
    public volatile bool Hold;
    private bool Eager => ReadAll && !Hold;
    private string? _locked;
    private readonly Dictionary<string, int> _seen = [];
    private string? _last;
    private Task _work = Task.CompletedTask;
    /// <summary>
    /// MaxValue means the end of the sound has not been found yet.
    /// </summary>
    private double _end = double.MaxValue;
    private long _savedAt = Environment.TickCount64;

    public event Action<string>? Failed;
    public event Action<bool>? Finished;  // whether the results were written next to the film

    /// <summary>True once the whole file has been read — every cue below is then final.</summary>
    public bool Complete { get; private set; }

    // ------------------------------------------------------------------------
    // The loop
    // ------------------------------------------------------------------------

    /// <summary>
    /// Where reading should go next: the first unread place from the playhead on, or — when
    /// the whole film is wanted — the first gap anywhere in it.
    /// </summary>
    internal double? NextPlace(bool all)
    {
        var gap = FirstGap(Playhead);
        // With the playhead at 100 and 90–130 read, the gap at 130 is within 160, so 130 is next.
        if (gap < _end - Margin && (all || gap <= Playhead + Ahead)) return gap;
        if (!all) return null;
        lock (_lock)
        {
            // With nothing read, reading starts at 0 unless the end is already known to lie within
            // the margin.
            if (_covered.Count == 0) return _end > Margin ? 0.0 : null;
            // Less than the margin unread at the start counts as read.
            if (_covered[0].From > Margin) return 0;
            foreach (var (_, to) in _covered)
            {
                // A stretch reaching the end leaves no gap after it.
                if (to >= _end - Margin) continue;
                return to;
            }
            return null;
        }
    }

    private async Task ReadFromAsync(double from, CancellationToken stop)
    {
        // This is linked to stop so that either a stop or this method's own exit can cut the
        // decoder.
        var cutting = CancellationTokenSource.CreateLinkedTokenSource(stop);
        try
        {
            var process = MediaTools.Start("ffmpeg",
            [
                "-v", "error", "-nostdin", "-ss", from.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                "-i", _path, "-map", "0:a:" + _audio.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "-vn", "-sn", "-dn", "-ac", "1", "-ar", "16000", "-f", "s16le", "-",
            ], ToolPriority.Background);
            using var kill = MediaTools.KillOnCancel(process, cutting.Token);
            // Errors are drained concurrently so the decoder cannot stall on a full error pipe.
            var complaints = process.StandardError.ReadToEndAsync();
            var source = process.StandardOutput.BaseStream;
            _log.Write($"읽기 시작 {from:0.0}초");

            try
            {
                var buffer = new short[256000];      // sixteen seconds of sound — one request's worth, at most
                var bytes = new byte[buffer.Length * 2];
                var count = 0;                       // samples waiting after the last request
                var audioAt = from;                  // where the samples being held begin
                var ended = false;                   // the decoder has reached the end of the file
                // Reading stops at the next stretch already read instead of reading it again.
                var until = NextCovered(from);

                while (!stop.IsCancellationRequested)
                {
                    if (Jumped(audioAt)) break;      // the playhead moved away — the buffered sound is stale

                    // Unless the whole film is wanted, reading stays within a minute of the playhead.
                    if (!Eager && audioAt > Playhead + Ahead)
                    {
                        await Task.Delay(200, stop);
                        continue;
                    }

                    // Well ahead of the playhead there is time for longer windows; close to it,
                    // short ones come back sooner.
                    var focus = audioAt - Playhead > ShortWindow ? LeadWindow : ShortWindow;
                    var remaining = until - audioAt;
                    var need = AiSubsCuts.WindowSize(focus, remaining);

                    while (count < need && !ended)
                    {
                        // Short reads happen only at the end of the stream, so a read under the
                        // amount asked for marks the end.
                        var read = await source.ReadAtLeastAsync(bytes.AsMemory(count * 2, (need - count) * 2), (need - count) * 2, false, cutting.Token);
                        ended = read < (need - count) * 2;
                        Buffer.BlockCopy(bytes, count * 2, buffer, count * 2, read);
                        count += read / 2;
                    }
                    if (count == 0)
                    {
                        // The decoder gave nothing — it failed, or this piece is past the end.
                        await MarkEndAsync(process, complaints, audioAt, stop);
                        break;
                    }

                    // Up against a read stretch, the window runs up to it. At the end of the
                    // stream it takes the rest. Otherwise it cuts at the quietest frame in the
                    // last third: 170666–256000 for a 16 s window.
                    var windowSize = remaining <= focus ? Math.Min(count, need)
                        : ended && count < need ? count
                        : AiSubsCuts.Quietest(buffer, count, need * 2 / 3, need);
                    await RecogniseAsync(buffer, windowSize, audioAt, stop);

                    // 48000 samples starting at 10.0 read up to 13.0.
                    var readTo = audioAt + windowSize / (double)AiSubsCuts.Rate;
                    Cover(audioAt, readTo);
                    audioAt = readTo;
                    // Samples past the cut move to the front and begin the next window.
                    Array.Copy(buffer, windowSize, buffer, 0, count - windowSize);
                    count -= windowSize;
                    if (Environment.TickCount64 - _savedAt > SaveEveryMs) SavePartial();
                    if (audioAt >= until - Margin) break;
                    // The decoder ended before the next read stretch was reached — that is where
                    // the sound runs out.
                    if (ended && count == 0)
                    {
                        await MarkEndAsync(process, complaints, audioAt, stop);
                        break;
                    }
                }
            }
            finally
            {
                await cutting.CancelAsync();
                process.Dispose();
            }
        }
        finally
        {
            cutting.Dispose();
        }
    }

    /// <summary>
    /// Waits for the decoder to end. If it stopped short of the film's end, that is an error;
    /// otherwise this is where the sound ends.
    /// </summary>
    private async Task MarkEndAsync(Process process, Task<string> complaints, double at, CancellationToken stop)
    {
        await process.WaitForExitAsync(stop);
        var said = await complaints;
        if (AiSubsCuts.EndedEarly(process.ExitCode, said, at, _duration))
            throw new IOException($"소리를 끝까지 읽지 못했습니다 · {at:0}초 · {said.Trim().Split('\n')[^1]}");
        // The end only ever moves earlier.
        _end = Math.Min(_end, at);
    }

    /// <summary>The playhead is now well away from where the buffered sound begins.</summary>
    private bool Jumped(double at)
    {
        var gap = FirstGap(Playhead);
        if (gap >= _end - Margin) return false;   // already read — nothing to drop
        // Sound buffered from 100 with the place to read at 104 counts as a jump.
        return gap > at + MaxLag || gap < at - MaxLag;
    }

    /// <summary>The first place at or after a time that needs reading.</summary>
    private double FirstGap(double time)
    {
        lock (_lock)
            foreach (var (from, to) in _covered)
                if (time >= from - Margin && time < to) return to;
        return time;
    }

    /// <summary>The start of the next stretch already read after a time.</summary>
    private double NextCovered(double time)
    {
        lock (_lock)
        {
            foreach (var (from, to) in _covered)
                if (from > time + Margin) return from;
            // No stretch ahead means reading runs to the end.
            return double.MaxValue;
        }
    }

    /// <summary>Keeps what has been written so far — nothing is lost if the process stops before the results.</summary>
    private void SavePartial()
    {
        AiPartial partial;
        // A snapshot is taken under the lock; the file is written outside it.
        lock (_lock)
            partial = new(Language, _end == double.MaxValue ? null : _end,
                _cues.ToList(), _covered.Select(c => new[] { c.From, c.To }).ToList());
        AiSubsStore.SavePartial(_path, _audio, _language, partial);
        _savedAt = Environment.TickCount64;
    }

    // ------------------------------------------------------------------------
    // Results
    // ------------------------------------------------------------------------

    private void Finish()
    {
        Complete = true;
        var whole = SaveAgain();
        _log.Write(".srt " + (whole ? "저장" : "못 씀"));
        Finished?.Invoke(whole);
    }

    /// <summary>
    /// Writes the cues next to the film; when there are none yet or that fails, the partial
    /// is kept instead.
    /// </summary>
    public bool SaveAgain()
    {
        List<AiCue> cues;
        lock (_lock) cues = _cues.ToList();
        // With no cues, no .srt is written and the partial is kept.
        var saved = cues.Count > 0 && AiSubsStore.WriteSrt(_path, cues);
        if (saved) AiSubsStore.DeletePartial(_path, _audio, _language);
        else SavePartial();
        return saved;
    }

    /// <summary>How much of the film has been heard so far, 0 to 1.</summary>
    public double Progress(double duration)
    {
        if (duration <= 0) return 0;
        lock (_lock) return Math.Clamp(_covered.Sum(c => c.To - c.From) / duration, 0, 1);
    }

    /// <summary>Marks a stretch of the film as heard — overlapping and touching ones are joined.</summary>
    private void Cover(double from, double to)
    {
        lock (_lock)
        {
            _covered.Add((from, to));
            // Sorting orders the stretches by From, then To. Merging from the back joins (0,10)
            // and (10.2,20) into (0,20).
            _covered.Sort();
            for (var at = _covered.Count - 1; at > 0; at--)
            {
                if (_covered[at].From > _covered[at - 1].To + Margin) continue;
                _covered[at - 1] = (_covered[at - 1].From, Math.Max(_covered[at].To, _covered[at - 1].To));
                _covered.RemoveAt(at);
            }
        }
    }

    // ------------------------------------------------------------------------
    // One window
    // ------------------------------------------------------------------------

    private async Task RecogniseAsync(short[] pcm, int count, double at, CancellationToken stop)
    {
        // A silent window adds no cues, but the caller still marks it read.
        if (AiSubsCuts.IsSilent(pcm, count)) return;

        var measure = Stopwatch.StartNew();
        // Until the vote settles, the configured language, possibly "auto", is sent.
        var language = Language ?? _language;
        var heard = await _servers.TranscribeAsync(AiSubsCuts.Wav(pcm, count), language, stop);
        var heardMs = measure.ElapsedMilliseconds;
        // Only windows that hold words vote.
        if (AiSubsCuts.HasSpeech(heard)) Decide(heard.Language);

        var source = Language ?? heard.Language;
        var written = count / (double)AiSubsCuts.Rate;
        var lines = 0;
        foreach (var line in heard.Segments)
        {
            var original = AiSubsCuts.Collapse(line.Text.Trim());
            if (original.Length == 0) continue;
            if (IsRepeat(original)) continue;

            var text = source == "ko" ? original : await _servers.TranslateAsync(original, stop);
            // Repeats are judged on the untranslated text.
            _last = original;
            // Times are clamped to the window: a line claiming 17 s in a 16 s window ends 16 s in.
            var from = at + Math.Clamp(line.Start, 0, written);
            var to = Math.Max(at + Math.Clamp(line.End, 0, written),
                from + Math.Min(6.0, 1.2 + text.Length * 0.06));
            Add(new(from, to, text, original));
            lines++;
            _log.Write($"  {from:0.0}~{to:0.0} [{source}] {original} → {text}");
        }
        _log.Write($"조각 {at:0.0}초 · {written:0.0}초 · 인식 {heardMs}ms · 합계 {measure.ElapsedMilliseconds}ms · {lines}줄 · 재생보다 {at - Playhead:0.0}초 앞");
    }

    private void Decide(string language)
    {
        // A fixed language locks at the first window with speech, whatever was heard.
        if (_language != "auto")
        {
            Volatile.Write(ref _locked, _language);
            return;
        }
        if (Language != null || language.Length == 0) return;

        _seen[language] = _seen.GetValueOrDefault(language) + 1;

        // A line Whisper enjoys repeating can answer several windows wrongly — keep voting
        // until three votes are in, instead of letting the first short window decide everything.
        if (_seen.Values.Sum() < 3) return;

        // On a tie, the first entry the dictionary yields wins.
        var winner = _seen.MaxBy(pair => pair.Value).Key;
        Volatile.Write(ref _locked, winner);
        _log.Write("언어 고정: " + winner);
    }

    // A cue that says the same thing as the one before it is only ever Whisper going round in
    // circles — it is never two real lines.
    private bool IsRepeat(string text) => _last == text;

    private void Add(AiCue cue)
    {
        lock (_lock)
        {
            // A new cue goes after any cue with the same Start.
            var at = _cues.FindIndex(c => c.Start > cue.Start);
            if (at < 0) at = _cues.Count;

            // Never overlap the neighbouring lines.
            if (at < _cues.Count && cue.End > _cues[at].Start)
                cue = cue with { End = Math.Max(cue.Start + 0.3, _cues[at].Start) };
            _cues.Insert(at, cue);
            if (at > 0 && _cues[at - 1].End > cue.Start)
                _cues[at - 1] = _cues[at - 1] with { End = Math.Max(_cues[at - 1].Start + 0.3, cue.Start) };
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // The work may still be following a request that takes a while — keep only a reference
        // to the save, so the results are not waited on here, and a caller can wait on it at exit.
        var savedAfter = _work.ContinueWith(_ =>
        {
            // A finished reader has already written its .srt, so no partial is saved.
            if (!Complete) SavePartial();
        }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        lock (Saving)
        {
            // Finished saves are pruned so the list does not grow.
            Saving.RemoveAll(t => t.IsCompleted);
            Saving.Add(savedAfter);
        }
    }

    /// <summary>Whatever readers are still saving.</summary>
    private static readonly List<Task> Saving = [];
    public static void WaitSaved(TimeSpan timeout)
    {
        Task[] pending;
        lock (Saving) pending = Saving.Where(t => !t.IsCompleted).ToArray();
        if (pending.Length == 0) return;
        // A failed save is ignored here, and a timeout just returns.
        try { Task.WaitAll(pending, timeout); } catch (AggregateException) { }
    }
}
