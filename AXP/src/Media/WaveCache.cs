/*
 * Stores computed peaks on disk, one binary file per source, so they need not be recomputed.
 * FileFor names each cache file from a SHA-256 of the version, full path, size, write time,
 * channel count and bucket size. Editing the source therefore yields a new name rather than a
 * stale hit. Save writes the file and then trims the folder. Load reads it back into a finished
 * AudioPeaks and touches its write time, which keeps it among the newest entries.
 */
namespace EVRARO;

/// <summary>Disk peak cache: one small binary per source file under the storage folder, keyed by
/// path + size + mtime, least recently used entries trimmed after each save. A missing or stale
/// file just means the peaks get computed again.</summary>
public static class WaveCache
{
   private const int Version = 1, Keep = 300;

   private static string? FileFor(string folder, string path, int channels, int perBucket)
   {
      try
      {
         var info = new FileInfo(path);
         if (!info.Exists) return null;
         // The path is uppercased so that case variants of the same path share one entry.
         var key = $"{Version}|{Path.GetFullPath(path).ToUpperInvariant()}|{info.Length}|{info.LastWriteTimeUtc.Ticks}|{channels}|{perBucket}";
         // Only the first 32 hex characters of the hash are kept for the file name.
         string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)))[..32];
         return Path.Combine(folder, hash + ".wave");
      }
      catch (Exception) { return null; }
   }

   public static AudioPeaks? Load(string folder, string path, int channels, int perBucket)
   {
      string? file = FileFor(folder, path, channels, perBucket);
      if (file == null || !File.Exists(file)) return null;
      try
      {
         AudioPeaks peaks;
         using (var read = new BinaryReader(File.OpenRead(file)))
         {
            // The layout is version, channels, bucket as a double, sampled flag, and count. Then,
            // per channel, come count floats each of min, max and mean square.
            if (read.ReadInt32() != Version || read.ReadInt32() != channels) return null;
            double bucket = read.ReadDouble();
            bool sampled = read.ReadBoolean();
            int count = read.ReadInt32();
            // Implausible counts are rejected before any column is allocated.
            if (count <= 0 || count > 10_000_000) return null;
            float[] Column() { var c = new float[count]; for (int i = 0; i < count; i++) c[i] = read.ReadSingle(); return c; }
            var min = new float[channels][]; var max = new float[channels][]; var sq = new float[channels][];
            for (int ch = 0; ch < channels; ch++) (min[ch], max[ch], sq[ch]) = (Column(), Column(), Column());
            peaks = new AudioPeaks(channels, bucket) { Sampled = sampled };
            peaks.Append(min, max, sq);
            peaks.Done = true;
         }
         File.SetLastWriteTimeUtc(file, DateTime.UtcNow);          // touch: trim is least-recently-used
         return peaks;
      }
      catch (Exception) { return null; }                          // truncated/corrupt/version → recompute
   }

   public static void Save(string folder, string path, AudioPeaks peaks, int perBucket)
   {
      if (!peaks.Done || peaks.Count == 0) return;
      var file = FileFor(folder, path, peaks.Channels, perBucket);
      if (file == null) return;
      try
      {
         Directory.CreateDirectory(folder);
         // The temporary name includes the process id so that concurrent processes do not write
         // the same file. The move then replaces any existing entry in one step.
         var temp = file + "." + Environment.ProcessId + ".tmp";
         using (var write = new BinaryWriter(File.Create(temp)))
         {
            write.Write(Version); write.Write(peaks.Channels); write.Write(peaks.Bucket);
            write.Write(peaks.Sampled); write.Write(peaks.Count);
            for (int ch = 0; ch < peaks.Channels; ch++)
               foreach (var column in (ReadOnlySpan<List<float>>)[peaks.Min[ch], peaks.Max[ch], peaks.Square[ch]])
                  foreach (float v in column) write.Write(v);
         }
         File.Move(temp, file, overwrite: true);
         var files = new DirectoryInfo(folder).GetFiles("*.wave");
         // Only the 300 entries with the newest write times survive. Because Load touches files,
         // the most recently read entries are the ones kept.
         if (files.Length > Keep)
            foreach (var old in files.OrderByDescending(f => f.LastWriteTimeUtc).Skip(Keep))
               old.Delete();
      }
      catch (Exception) { }                                       // caching is best-effort
   }
}
