using System.ComponentModel;
using System.Globalization;
using System.Text;

namespace EVRARO;

/// <summary>글자 자막 한 트랙을 ffmpeg 로 ASS 대사로 풀어, SubtitleStyle 크기의 스타일을 입힌 .ass 파일로 쓴다.</summary>
public static class SubtitleMuxer
{
    /// <summary>풀지도 쓰지도 못했다.</summary>
    public sealed class Failed(string message) : Exception(message);

    /// <param name="stream">source 안의 스트림 번호(ffmpeg 의 0:N).</param>
    public static void Write(string source, int stream, string target, double aspect, CancellationToken token)
    {
        // Every number written below uses invariant formatting, so decimals always come out with a
        // '.' whatever the user's locale.
        var inv = CultureInfo.InvariantCulture;
        List<string> lines;
        try
        {
            using var process = MediaTools.Start("ffmpeg",
                ["-v", "error", "-nostdin", "-i", source, "-map", "0:" + stream.ToString(inv), "-c:s", "ass", "-f", "ass", "-"],
                ToolPriority.Background);
            using var kill = MediaTools.KillOnCancel(process, token);
            // Stderr is drained in the background so ffmpeg cannot stall on a full error pipe
            // while stdout is read to the end.
            _ = process.StandardError.ReadToEndAsync();
            // Stdout is decoded as UTF-8 regardless of the encoding the process reader was set up
            // with.
            string text = new StreamReader(process.StandardOutput.BaseStream, Encoding.UTF8).ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new Failed("ffmpeg 종료 코드 " + process.ExitCode);
            // Only the Dialogue lines are kept; ffmpeg's own script info and styles are replaced
            // by the header written below.
            lines = [.. text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.StartsWith("Dialogue:", StringComparison.Ordinal))];
        }
        catch (Exception e) when (e is Win32Exception or IOException or InvalidOperationException) { throw new Failed(e.Message); }
        // A track with no dialogue fails instead of producing an .ass file with no events.
        if (lines.Count == 0) throw new Failed("대사 없음");

        // The bottom margin shrinks as the font grows. At 16:9 the font is 57 and the margin is
        // 62.64 - 5.7 = 56.94, written as 57.
        double font = SubtitleStyle.FontSize(aspect), margin = 0.058 * 1080 - 0.1 * font;
        var ass = new StringBuilder();
        // PlayResY is fixed at 1080 so sizes are in 1080-line units. PlayResX follows the aspect,
        // giving 1920 at 16:9.
        ass.Append(inv, $"[Script Info]\nScriptType: v4.00+\nPlayResX: {1080 * aspect:0}\nPlayResY: 1080\nScaledBorderAndShadow: yes\n\n");
        ass.Append("[V4+ Styles]\nFormat: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, OutlineColour, BackColour, Bold, Italic, Underline, StrikeOut, ScaleX, ScaleY, Spacing, Angle, BorderStyle, Outline, Shadow, Alignment, MarginL, MarginR, MarginV, Encoding\n");
        // The values must stay in the order of the Format line above. The outline is the font size
        // times SubtitleStyle.Border.
        ass.Append(inv, $"Style: Default,Malgun Gothic,{font:0.##},&H00FFFFFF,&H00FFFFFF,&H00000000,&H00000000,-1,0,0,0,100,100,0,0,1,{font * SubtitleStyle.Border:0.##},0,2,40,40,{margin:0},1\n\n");
        ass.Append("[Events]\nFormat: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text\n");
        foreach (var line in lines)
        {
            // 대사 글 앞에 오버레이와 같은 흐림을 건다 - 스타일 줄에는 흐림 칸이 없다
            var field = line.Split(',', 10);
            // Splitting at most 10 ways keeps commas inside the text in field 9. At font 57 the
            // blur is 57 × 0.035, close to 2.
            field[9] = string.Create(inv, $"{{\\blur{font * SubtitleStyle.Blur:0.##}}}") + field[9];
            ass.Append(string.Join(',', field)).Append('\n');
        }
        try
        {
            // Creates the target's folder first, so a fresh output path works.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllText(target, ass.ToString());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new Failed(e.Message); }
    }
}
