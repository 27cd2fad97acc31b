/*
 * Builds per-channel waveform envelopes and a one-line format summary for an audio file. ReadAsync
 * admits at most two reads at once through a named semaphore. It tries WavPeaks first, then falls
 * back to piping ffmpeg's 16 kHz signed 16-bit PCM through ReadWithFfmpeg. That method folds
 * frames into min, max and mean-square buckets and hands them to the caller's callback in batches.
 * DescribeAsync runs ffprobe, keeps the first value of each key, and lets Describe format the
 * codec, depth or bitrate, rate, channels and file size.
 */
using System.Globalization;
using System.Diagnostics;
using System.IO;

namespace EVRARO;

/// <summary>Streams amplitude envelopes from host-supported compressed/uncompressed audio.</summary>
public static class AudioPeakReader
{
    /// <summary>
    /// Named in the Local\ namespace, so the two slots are shared by every process in the same
    /// session that opens this name, not only by this one.
    /// </summary>
    static readonly Semaphore Gate = new(2, 2, @"Local\AX.AXP.Waveform");
    public const int Rate = 16000;

    /// <summary>
    /// Because Rate is 16000, this reduces to ceil(seconds), clamped to 16..32000, which aims at
    /// about 16000 buckets per file. For example, 90 s gives 90 samples per bucket, 5 s is raised
    /// to 16, and a non-finite or non-positive length gives 160.
    /// </summary>
    public static int SamplesPerBucket(double seconds)
        => double.IsFinite(seconds) && seconds > 0
            ? Math.Clamp((int)Math.Ceiling(seconds * Rate / 16000), 16, 2000 * 16) : 160;

    public static async Task<WaveRead> ReadAsync(string path, int channels, int perBucket,
        Action<float[][], float[][], float[][]> chunk, CancellationToken token)
    {
        // WaitAny returns 0 once a slot is taken. Any other index means the token fired, so it
        // throws before the try, and the finally never releases a slot that was not taken.
        await Task.Run(() =>
        { if (WaitHandle.WaitAny([Gate, token.WaitHandle]) != 0) token.ThrowIfCancellationRequested(); }, token);
        try
        {
            // The bucket length is passed in seconds, so 160 samples becomes 0.01 s. A non-null
            // result from WavPeaks ends the read without starting ffmpeg.
            if (await Task.Run(() => WavPeaks.TryRead(path, channels, perBucket / (double)Rate, chunk, token), token) is { } exact) return exact;
            // Sampled is reported only when at least one batch reached the callback.
            return await Task.Run(() => ReadWithFfmpeg(path, channels, perBucket, chunk, token), token) ? WaveRead.Sampled : WaveRead.None;
        }
        finally { Gate.Release(); }
    }

    static bool ReadWithFfmpeg(string path, int channels, int perBucket, Action<float[][], float[][], float[][]> chunk, CancellationToken token)
    {
        Process? p = null;
        try
        {
            // Decodes only the first audio stream, mixed to the requested channel count and
            // resampled to Rate, as raw interleaved little-endian 16-bit samples on stdout.
            p = MediaTools.Start("ffmpeg", ["-v", "error", "-nostdin", "-i", path, "-map", "0:a:0",
                "-vn", "-sn", "-dn", "-ac", channels.ToString(CultureInfo.InvariantCulture),
                "-ar", Rate.ToString(CultureInfo.InvariantCulture), "-f", "s16le", "-"]);
            using var registration = MediaTools.KillOnCancel(p, token);
            // Stderr is drained in the background, so ffmpeg cannot block on a full error pipe
            // while stdout is being read.
            var errors = p.StandardError.ReadToEndAsync(CancellationToken.None);
            int frame = channels * 2, pending = 0;
            // Holds 8192 whole frames. Bytes of a split frame stay at the front as pending until
            // the next read completes them.
            var buf = new byte[frame * 8192];
            // lo and hi restart at 0, so every bucket's min is at most 0 and its max is at least
            // 0.
            var lo = new float[channels]; var hi = new float[channels]; var sum = new double[channels];
            int counted = 0;
            var min = Enumerable.Range(0, channels).Select(_ => new List<float>()).ToArray();
            var max = Enumerable.Range(0, channels).Select(_ => new List<float>()).ToArray();
            var sq = Enumerable.Range(0, channels).Select(_ => new List<float>()).ToArray();
            var clock = Stopwatch.StartNew();
            bool any = false;
            // Stores the mean of squares, not its root. It is only called with counted above zero,
            // so the division is safe.
            void Close()
            {
                for (int c = 0; c < channels; c++) { min[c].Add(lo[c]); max[c].Add(hi[c]); sq[c].Add((float)(sum[c] / counted)); lo[c] = 0; hi[c] = 0; sum[c] = 0; }
                counted = 0;
            }
            void Flush()
            {
                // Checking channel 0 is enough, because Close appends to every channel together.
                if (min[0].Count == 0) return;
                chunk([.. min.Select(v => v.ToArray())], [.. max.Select(v => v.ToArray())], [.. sq.Select(v => v.ToArray())]);
                foreach (var v in min) v.Clear(); foreach (var v in max) v.Clear(); foreach (var v in sq) v.Clear();
                any = true;
                clock.Restart();
            }
            var stdout = p.StandardOutput.BaseStream;
            while (true)
            {
                int n = stdout.Read(buf, pending, buf.Length - pending);
                if (n <= 0) break;
                int filled = pending + n, frames = filled / frame;
                for (int f = 0; f < frames; f++)
                {
                    int o = f * frame;
                    for (int c = 0; c < channels; c++)
                    {
                        // Combines the low and high bytes into a signed short and scales it to
                        // [-1, 1). For example, bytes 00 80 give -32768, which becomes -1.0.
                        float v = (short)(buf[o + c * 2] | buf[o + c * 2 + 1] << 8) / 32_768f;
                        if (v < lo[c]) lo[c] = v;
                        if (v > hi[c]) hi[c] = v;
                        sum[c] += v * v;
                    }
                    if (++counted >= perBucket) Close();
                }
                // Moves the trailing partial frame to the start of the buffer, so the next Read
                // appends right after it.
                pending = filled - frames * frame;
                if (pending > 0) Buffer.BlockCopy(buf, frames * frame, buf, 0, pending);
                // Batches are sent at most about every 60 ms of wall time, not per bucket, which
                // keeps callback traffic bounded.
                if (clock.ElapsedMilliseconds >= 60) Flush();
            }
            // Cancellation kills the process, which ends stdout. This check turns that end of
            // stream into a cancellation instead of a short success.
            token.ThrowIfCancellationRequested();
            // A final partial bucket is averaged over its own count.
            if (counted > 0) Close();
            Flush();
            p.WaitForExit();
            errors.Wait(TimeSpan.FromSeconds(2));
            return any;
        }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
        finally
        {
            // Kills ffmpeg on every exit path, including errors and cancellation, before disposing
            // it.
            if (p is not null)
            {
                try { if (!p.HasExited) p.Kill(); } catch { }
                p.Dispose();
            }
        }
    }
    public static async Task<string> DescribeAsync(string path)
    {
        try
        {
            string text = await MediaTools.RunAsync("ffprobe", TimeSpan.FromSeconds(15),
                "-v", "error", "-select_streams", "a:0",
                "-show_entries", "stream=codec_name,sample_rate,channels,bits_per_raw_sample,bits_per_sample,sample_fmt,bit_rate:format=bit_rate",
                "-of", "default=noprint_wrappers=1", path);
            var values = new Dictionary<string, string>();
            foreach (string line in text.Split('\n'))
            {
                var pair = line.Trim().Split('=', 2);
                // The first occurrence of a key wins, so a later duplicate such as a second
                // bit_rate is ignored.
                if (pair.Length == 2 && !values.ContainsKey(pair[0])) values[pair[0]] = pair[1];
            }
            // Any ffprobe or file failure yields an empty description.
            return Describe(values, Path.GetExtension(path), new FileInfo(path).Length);
        }
        catch { return ""; }
    }

    internal static string Describe(IReadOnlyDictionary<string, string?> values, string extension, long bytes)
    {
        // Empty, "N/A" and "0" all count as missing, so a zero bitrate or depth is never shown.
        string? Field(string key) { return values.TryGetValue(key, out var value) && value is not "" and not "N/A" and not "0" ? value : null; }
        var parts = new List<string>();
        string format = extension.TrimStart('.').ToUpperInvariant();
        if (format.Length > 0) parts.Add(format);
        string codec = Field("codec_name") ?? "";
        string? bits = Field("bits_per_raw_sample") ?? Field("bits_per_sample");
        // Integer division shows 320000 as "320 kbps".
        long bitrate = long.TryParse(Field("bit_rate") ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) ? value : 0;
        if (codec.StartsWith("pcm_", StringComparison.Ordinal))
        {
            // A "_f" in the codec name, as in pcm_f32le, marks float samples.
            bool floating = codec.Contains("_f", StringComparison.Ordinal);
            parts.Add(bits is null ? "PCM" : floating ? $"PCM {bits}-bit float" : $"PCM {bits}-bit");
        }
        else if (codec.Length > 0)
        {
            string text = codec switch { "mp3" => "MP3", "aac" => "AAC", "flac" => "FLAC", "alac" => "ALAC", "opus" => "Opus", "vorbis" => "Vorbis", "wmav2" => "WMA", _ => codec.ToUpperInvariant() };
            // FLAC and ALAC show bit depth instead of bitrate when a depth is known.
            if (codec is "flac" or "alac" && bits is not null) text += $" {bits}-bit";
            else if (bitrate > 0) text += $" {bitrate / 1000} kbps";
            parts.Add(text);
        }
        if (int.TryParse(Field("sample_rate"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int rate))
            parts.Add(rate % 1000 == 0 ? $"{rate / 1000} kHz" : $"{rate / 1000.0:0.0##} kHz");
        if (int.TryParse(Field("channels"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int channels))
            parts.Add(channels switch { 1 => "모노", 2 => "스테레오", var n => $"{n}채널" });
        // Uses binary units with one decimal for GB and MB. KB is floored and never below 1, so
        // 5242880 bytes gives "5.0 MB".
        if (bytes > 0)
            parts.Add(bytes >= 1_073_741_824 ? $"{bytes / 1_073_741_824.0:0.0} GB" : bytes >= 1_048_576 ? $"{bytes / 1_048_576.0:0.0} MB" : $"{Math.Max(1, bytes / 1024)} KB");
        return string.Join("  ·  ", parts);
    }
}
