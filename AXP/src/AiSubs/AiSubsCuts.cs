using System.IO;
using System.Numerics;

namespace EVRARO;

/// <summary>Sample-level helpers for the transcribing pass: where to cut a window, what to skip,
/// and how to wrap samples as audio.</summary>
internal static class AiSubsCuts
{
    public const int Rate = 16000;
    /// <summary>
    /// 320 samples at 16000 Hz is one 20 ms frame.
    /// </summary>
    private const int Frame = 320;

    /// <summary>The quietest 20ms frame inside [min, max], as a sample index — the cut point when a
    /// window holds a long passage instead of stopping at a gap the speaker kept.</summary>
    public static int Quietest(short[] pcm, int count, int min, int max)
    {
        var end = Math.Min(count, max);
        // A range that starts at or past the samples held leaves nothing to search, so the end
        // itself is the cut.
        if (end <= min) return end;
        var cut = end;                // no whole frame to measure: cut where the window ends
        var best = double.MaxValue;
        // Only whole frames are measured, so a partial frame at the end is never chosen.
        for (var at = min; at + Frame <= end; at += Frame)
        {
            double energy = 0;
            // The sum is kept in double because 320 full-scale squares would overflow an int.
            for (var i = at; i < at + Frame; i++) energy += pcm[i] * (double)pcm[i];
            // The cut goes mid-frame: a quietest frame at 8000 gives a cut at 8160.
            if (energy < best) { best = energy; cut = at + Frame / 2; }
        }
        return cut;
    }

    /// <summary>Quiet enough to skip rather than transcribe — whisper invents text from a bed of
    /// noise, so a window whose average level stays under room level says nothing.</summary>
    public static bool IsSilent(short[] pcm, int count)
    {
        double energy = 0;
        for (var i = 0; i < count; i++) energy += pcm[i] * (double)pcm[i];
        // Zero samples count as silent; without that check, 0/0 would give NaN, and NaN never
        // compares below 60.
        return count == 0 || Math.Sqrt(energy / count) < 60;
    }

    /// <summary>Whisper can loop on a quiet stretch, repeating the same piece of text at the end
    /// of a line; a tail repeated five or more times is cut back to a single copy.</summary>
    public static string Collapse(string text)
    {
        // The shortest repeating piece is tried first, up to 60 characters, and only when five
        // copies can fit.
        for (var size = 1; size <= 60 && size * 5 <= text.Length; size++)
        {
            var runs = 1;
            for (var start = text.Length - size * 2;
                 start >= 0 && string.CompareOrdinal(text, start, text, text.Length - size, size) == 0;
                 start -= size)
            {
                runs++;
            }
            // One copy is kept: "ok" plus "ha" six times gives runs 6, so 10 characters go and
            // "okha" remains.
            if (runs >= 5) return text[..(text.Length - size * (runs - 1))];
        }
        return text;
    }

    /// <summary>Samples in a transcribing window of the given seconds, never past the room left
    /// and never under 50 ms.</summary>
    public static int WindowSize(double seconds, double room)
        => (int)(Rate * Math.Max(0.05, Math.Min(seconds, room)));

    /// <summary>Whether decoding ended before the audio did — the engine failed, or it printed a
    /// complaint and stopped more than 30 seconds short of the end.</summary>
    public static bool EndedEarly(int exitCode, string complaints, double at, double duration)
        => exitCode != 0
           || (!string.IsNullOrWhiteSpace(complaints) && duration > 0 && at < duration - 30);

    /// <summary>Whether anything was said: any heard line that holds words.</summary>
    public static bool HasSpeech(AiHeard heard)
        => heard.Segments.Any(line => !string.IsNullOrWhiteSpace(line.Text));

    /// <summary>Headerless 16-bit mono samples wrapped as WAV, for hearing one sentence again.</summary>
    public static byte[] Wav(short[] pcm, int count)
    {
        var data = count * 2;
        var wav = new byte[44 + data];
        using (var stream = new MemoryStream(wav))
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write("RIFF"u8);
            // The RIFF size excludes the 8 bytes of "RIFF" and the size field itself, leaving 36
            // header bytes plus data.
            writer.Write(36 + data);
            writer.Write("WAVEfmt "u8);
            // The fmt chunk holds size 16, PCM format 1, one channel, the rate, bytes per second
            // (rate × 2), block align 2 and 16 bits. All of it must match the ffmpeg output.
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(Rate);
            writer.Write(Rate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write("data"u8);
            writer.Write(data);
        }
        // Samples are copied raw in the machine's byte order, which is little-endian on Windows,
        // as WAV expects.
        Buffer.BlockCopy(pcm, 0, wav, 44, data);
        return wav;
    }
}
