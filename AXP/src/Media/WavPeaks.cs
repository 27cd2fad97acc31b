/*
 * Turns a PCM or 32-bit float WAV file into per-bucket minimum, maximum and mean-square values for
 * each requested channel, reading straight from the file without decoding it. TryRead first calls
 * ReadHeader to find the format and where the data chunk sits. It then reads one window of frames
 * at the start of each bucket, converts each sample with Sample, and collects the results in
 * per-channel lists. The local Flush hands those lists to the caller's chunk callback about every
 * 60 ms and once more at the end. A null return means the caller should fall back to its decode
 * path.
 */
using Microsoft.Win32.SafeHandles;
using System.Diagnostics;

namespace EVRARO;

/// <summary>WAV file → per-bucket min/max/mean-square, read window by window and handed out in chunks.</summary>
public static class WavPeaks
{
   public const int Window = 1024;

   /// <summary>
   /// Rejects anything not ending in .wav before opening it. The file is opened with read, write
   /// and delete sharing, so a file that is still being written can be read.
   /// </summary>
   public static WaveRead? TryRead(string path, int channels, double bucketSeconds,
      Action<float[][], float[][], float[][]> chunk, CancellationToken token)
   {
      if (!string.Equals(Path.GetExtension(path), ".wav", StringComparison.OrdinalIgnoreCase)) return null;
      try
      {
         using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, FileOptions.RandomAccess, preallocationSize: 0);
         var wav = ReadHeader(handle);
         if (wav == null) return null;                            // doesn't parse → decode path
         long total = wav.DataSize / wav.BlockAlign;
         if (total <= 0) return null;                             // no audio at all → decode path
         // perBucket can be fractional. For example, 0.01 s at 44100 Hz gives 441 frames, so
         // bucket count = ceil(total / 441).
         double perBucket = bucketSeconds * wav.Rate;             // frames per bucket, exact
         long buckets = (long)Math.Ceiling(total / perBucket);
         // > 1024 frames per bucket: the first 1024-frame window of each bucket stands in for the whole.
         int window = (int)Math.Min(Math.Ceiling(perBucket) + 1, Window);
         bool sampled = perBucket > Window;
         var scratch = new byte[window * wav.BlockAlign];
         var min = new List<float>[channels];
         var max = new List<float>[channels];
         var sq = new List<float>[channels];
         for (int ch = 0; ch < channels; ch++) { min[ch] = []; max[ch] = []; sq[ch] = []; }
         var clock = Stopwatch.StartNew();
         // The three lists are copied to arrays before they are cleared, so the callback never
         // sees them change. An empty batch is skipped.
         void Flush()
         {
            if (min[0].Count == 0) return;
            chunk([.. min.Select(x => x.ToArray())], [.. max.Select(x => x.ToArray())], [.. sq.Select(x => x.ToArray())]);
            foreach (var l in min.Concat(max).Concat(sq)) l.Clear();
            clock.Restart();
         }
         var lowest = new float[channels];
         var peak = new float[channels];
         var energy = new double[channels];
         for (long k = 0; k < buckets; k++)
         {
            token.ThrowIfCancellationRequested();
            // Bucket bounds come from floor(k × perBucket), so fractional sizes do not drift. With
            // 441 frames, bucket 1 spans frames 441 to 882, and the last bucket is cut at total.
            long lo = (long)Math.Floor(k * perBucket);
            long hi = Math.Min(total, (long)Math.Floor((k + 1) * perBucket));
            // At least one frame is requested even if the floored bounds coincide. No more than
            // the scratch window is ever read.
            int want = (int)Math.Min(Math.Max(1, hi - lo), window);
            int got = RandomAccess.Read(handle, scratch.AsSpan(0, want * wav.BlockAlign), wav.DataOffset + lo * wav.BlockAlign) / wav.BlockAlign;
            // The accumulators restart at zero, so a bucket's min is never above 0 and its max
            // never below 0.
            Array.Clear(lowest); Array.Clear(peak); Array.Clear(energy);
            for (int f = 0; f < got; f++)
            {
               int at = f * wav.BlockAlign;
               for (int ch = 0; ch < channels; ch++)
               {
                  // A requested channel beyond the file's own count reuses the file's last
                  // channel. A mono file read as two channels therefore gives identical columns.
                  float y = Sample(scratch, at + Math.Min(ch, wav.Channels - 1) * wav.Bytes, wav);
                  if (y < lowest[ch]) lowest[ch] = y;
                  if (y > peak[ch]) peak[ch] = y;
                  energy[ch] += y * y;
               }
            }
            for (int ch = 0; ch < channels; ch++)
            {
               min[ch].Add(lowest[ch]); max[ch].Add(peak[ch]);
               // The mean square is taken over the frames actually read. In a sampled bucket that
               // is only the first window, not the whole bucket.
               sq[ch].Add(got > 0 ? (float)(energy[ch] / got) : 0);
            }
            // Time-based flushing makes the callback receive partial results progressively rather
            // than all at the end.
            if (clock.ElapsedMilliseconds >= 60) Flush();
            if (got < want) break;                                 // EOF (truncated/mid-copy): keep what parsed
         }
         // Sends whatever is left after the loop or after an early stop.
         Flush();
         return sampled ? WaveRead.PeakWindow : WaveRead.Sample;
      }
      catch (OperationCanceledException) { throw; }
      catch (Exception) { return null; }                          // unreadable/busy/short read → decode path
   }

   // RIFF/RF64, WAVE only; other magics return null. uint in RIFF, 64-bit in RF64.
   private static Header? ReadHeader(SafeFileHandle handle)
   {
      long size = RandomAccess.GetLength(handle);
      var head = new byte[12];
      if (RandomAccess.Read(handle, head, 0) < 12) return null;
      string magic = System.Text.Encoding.ASCII.GetString(head, 0, 4);
      if (magic is not ("RIFF" or "RF64") || System.Text.Encoding.ASCII.GetString(head, 8, 4) != "WAVE") return null;
      long at = 12, data = -1, dataSize64 = -1;
      int format = 0, channels = 0, rate = 0, blockAlign = 0, bits = 0;
      var id = new byte[8];
      // Walks the chunks in file order, so a ds64 chunk is only used if it appears before data.
      while (at + 8 <= size)
      {
         if (RandomAccess.Read(handle, id, at) < 8) return null;
         string name = System.Text.Encoding.ASCII.GetString(id, 0, 4);
         long length = BitConverter.ToUInt32(id, 4);
         long body = at + 8;
         if (name == "ds64")
         {
            var chunk = new byte[16];
            if (RandomAccess.Read(handle, chunk, body) < 16) return null;
            // Takes the second 64-bit field of ds64, the data size that RF64 stores outside the
            // 32-bit chunk header.
            dataSize64 = BitConverter.ToInt64(chunk, 8);
         }
         else if (name == "fmt ")
         {
            var f = new byte[Math.Min(length, 40)];
            if (RandomAccess.Read(handle, f, body) < 16) return null;
            format = BitConverter.ToUInt16(f, 0);
            channels = BitConverter.ToUInt16(f, 2);
            rate = BitConverter.ToInt32(f, 4);
            blockAlign = BitConverter.ToUInt16(f, 12);
            bits = BitConverter.ToUInt16(f, 14);
            // For the extensible format tag, the real format code comes from the subformat field.
            if (format == 0xFFFE && f.Length >= 26) format = BitConverter.ToUInt16(f, 24);  // subtype
         }
         else if (name == "data")
         {
            // In RF64, a data length of 0xFFFFFFFF is replaced by the ds64 size.
            if (magic == "RF64" && length == 0xFFFFFFFF && dataSize64 >= 0) length = dataSize64;
            // The length is clamped to the bytes that exist, so truncated or still-growing files
            // still parse.
            length = Math.Min(length, size - body);
            int bytes = bits / 8;
            bool floatSub = format == 3;
            // blockAlign must hold every channel's sample. Only integer PCM of 8/16/24/32 bits or
            // 32-bit float is accepted.
            if (channels <= 0 || rate <= 0 || bytes <= 0 || blockAlign < channels * bytes) return null;
            bool pcm = format == 1 && bits is 8 or 16 or 24 or 32;
            if (!pcm && !(floatSub && bits == 32)) return null;
            return new Header(channels, rate, blockAlign, bytes, floatSub, body, length);
         }
         // Odd-length chunks are followed by one pad byte.
         at = body + length + (length & 1);                        // chunks pad to even
      }
      return null;
   }

   /// <summary>
   /// Each sample is little-endian and scaled to about ±1. 8-bit data is unsigned around 128.
   /// 24-bit data is sign-extended by shifting left then right by 8. Float values are clamped.
   /// </summary>
   private static float Sample(byte[] b, int at, Header wav) => wav.Bytes switch
   {
      1 => (b[at] - 128) / 128f,
      2 => (short)(b[at] | b[at + 1] << 8) / 32768f,
      3 => ((b[at] | b[at + 1] << 8 | b[at + 2] << 16) << 8 >> 8) / 8388608f,
      _ => wav.Float ? Math.Clamp(BitConverter.ToSingle(b, at), -1f, 1f) : BitConverter.ToInt32(b, at) / 2147483648f,
   };

   private sealed record Header(int Channels, int Rate, int BlockAlign, int Bytes, bool Float, long DataOffset, long DataSize);
}
