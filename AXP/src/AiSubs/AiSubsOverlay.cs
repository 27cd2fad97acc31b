/*
 * Builds two ASS subtitle events for the current line and an optional original-language line,
 * placed in a script 1080 units high whose width follows the host's shape: a soft glow layer with
 * transparent fill, then an opaque thin-outlined layer.
 */
using System.Globalization;
using System.Text;

namespace EVRARO;

// AI subs overlay (bilingual)
internal static class AiSubsOverlay
{
    public const int Height = 1080;

    public static string Events(string text, string? original, double hostWidth, double hostHeight, double aspect, double subPos)
    {
        if (hostWidth <= 0 || hostHeight <= 0) return "";
        double w = Height * hostWidth / hostHeight;
        double ar = aspect > 0 ? aspect : hostWidth / hostHeight;
        // Example: a 1920x1080 host with aspect 2.39 gives 1920/2.39/1080 ≈ 0.744, so playH ≈ 803
        // and blackY ≈ 138; hosts wider than the aspect get the full 1080.
        double playH = Height * Math.Min(1, hostWidth / ar / hostHeight);
        double blackY = (Height - playH) / 2;
        double font = SubtitleStyle.FontSize(ar) * playH / 1080;
        double origFont = font * 0.7;
        double y = Height - blackY - 0.058 * playH + 0.1 * font - (100 - subPos) / 100 * playH;

        string style = Line(text, original, w / 2, y, font, "FF", 0.06 * origFont, 0.20, 0.05 * origFont);
        string outline = Line(text, original, w / 2, y, font, "00", 0.03 * origFont, 0.33, 0.01 * origFont);
        return style + "\n" + outline;
    }

    static string Line(string text, string? original, double x, double y, double font, string fill, double border, double opacity, double blur)
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.Append(inv, $"{{\\an2\\pos({x:0.#},{y:0.#})\\fn{"Malgun Gothic"}\\b1\\fs{font:0.##}\\c&HFFFFFF&");
        // ASS alpha is inverted, so opacity 0.20 gives 255*0.8 = 204 (CC), 0.33 gives 170 (AA),
        // and shadow alpha FF hides the shadow.
        sb.Append(inv, $"\\1a&H{fill}&\\3c&H000000&\\3a&H{(int)(255 * (1 - opacity)):X2}&\\4a&HFF&\\bord{border:0.##}\\shad0\\blur{blur:0.##}}}");
        sb.Append(Clean(text));
        if (original is not null)
            sb.Append(inv, $"\\N{{\\fs{font * 0.72:0.##}\\1a&H{(fill == "FF" ? "FF" : "30")}&}}").Append(Clean(original));
        return sb.ToString();
    }

    /// <summary>
    /// Braces and backslashes would open override tags and line breaks would split the event, so
    /// they are swapped out.
    /// </summary>
    static string Clean(string text) => text.Replace('{', '(').Replace('}', ')').Replace('\\', '/').Replace('\n', ' ').Replace('\r', ' ');
}
