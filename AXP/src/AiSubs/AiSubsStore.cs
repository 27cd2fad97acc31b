using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EVRARO;

/// <summary>Files of the AI subtitles: the .srt written beside the film, and the partial reading
/// kept under settings (one per film, audio track and language) so the work can go on later.</summary>
internal static class AiSubsStore
{
    public const string KoreanCode = "ko";

    private static string PartialFolder => Path.Combine(AiSubsPack.Folder, "partial");

    /// <summary>The Korean subtitles beside the film: "film.ko.srt".</summary>
    public static string SrtPath(string filmPath) => Path.ChangeExtension(filmPath, KoreanCode + ".srt");

    public static bool HasSrt(string filmPath) => File.Exists(SrtPath(filmPath));

    /// <summary>The partial's file: named by a hash of the film's full path, the track and the language.</summary>
    private static string PartialPath(string filmPath, int audio, string language)
    {
        // The full path is lower-cased, so two spellings of one film find the same partial.
        // Example: C:\A.mkv, track 1, "ja" gives the key "c:\a.mkv|1|ja". Each track and language
        // gets its own file.
        var key = Path.GetFullPath(filmPath).ToLowerInvariant() + "|" + audio.ToString(CultureInfo.InvariantCulture) + "|" + language;
        // Only the first 20 hex characters (80 bits) of the hash are kept in the file name.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..20].ToLowerInvariant();
        return Path.Combine(PartialFolder, hash + ".json");
    }

    public static AiPartial? LoadPartial(string filmPath, int audio, string language)
    {
        // A missing, unreadable or malformed partial reads as none, and the reading starts over.
        try { return JsonSerializer.Deserialize<AiPartial>(File.ReadAllText(PartialPath(filmPath, audio, language))); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>Written whole beside and then moved over the old one, so a stop halfway never leaves half a file.</summary>
    public static void SavePartial(string filmPath, int audio, string language, AiPartial partial)
    {
        var path = PartialPath(filmPath, audio, language);
        // A failed save is silent. The work goes on, and only the resume point is lost.
        try
        {
            Directory.CreateDirectory(PartialFolder);
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(partial));
            // The move replaces the old file in one step, so a reader sees either the old partial
            // or the new one.
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public static void DeletePartial(string filmPath, int audio, string language)
    {
        try { File.Delete(PartialPath(filmPath, audio, language)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The cues as SubRip beside the film; false when it can't be written there.</summary>
    public static bool WriteSrt(string filmPath, List<AiCue> cues)
    {
        var srt = new StringBuilder();
        // Cues are numbered from 1, as SubRip expects, with a blank line after each cue.
        for (var i = 0; i < cues.Count; i++)
            srt.Append(CultureInfo.InvariantCulture, $"{i + 1}\n{Time(cues[i].Start)} --> {Time(cues[i].End)}\n{cues[i].Text}\n\n");
        try
        {
            File.WriteAllText(SrtPath(filmPath), srt.ToString());
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Rounded to whole milliseconds. For example, 83.4567 s becomes 83457 ms, written
    /// "00:01:23,457".
    /// </summary>
    private static string Time(double seconds) => TimeSpan.FromMilliseconds(Math.Round(seconds * 1000))
        .ToString(@"hh\:mm\:ss\,fff", CultureInfo.InvariantCulture);
}

/// <summary>A reading saved halfway: the decided language, where the sound ends (if known), the cues
/// so far and the stretches already read as [from, to] pairs.</summary>
internal sealed record AiPartial(string? Language, double? End, List<AiCue> Cues, List<double[]> Covered);
