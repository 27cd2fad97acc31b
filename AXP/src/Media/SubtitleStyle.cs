namespace EVRARO;

/// <summary>자막 크기 규칙 하나 - AI 자막 오버레이와 mpv 가 그리는 파일 자막이 같아 보이게.</summary>
public static class SubtitleStyle
{
    // 16:9 영상 1080 줄에 57 - mpv 기본(720 줄에 38)과 같은 크기
    const double Base = 57, Wide = 16.0 / 9;

    /// <summary>글자 크기에 대한 테두리·흐림의 비 - AI 자막 오버레이의 바깥 테두리와 같다.</summary>
    internal const double Border = 0.042, Blur = 0.035;

    /// <summary>영상 높이를 1080 으로 본 글자 크기 - 16:9 보다 넓은 영상은 낮아진 만큼 키워, 같은 폭에서 같은 크기로.</summary>
    public static double FontSize(double aspect) => Base * Math.Max(1, aspect / Wide);

    /// <summary>mpv 자체 자막(sub-font-size 등, 720 줄 기준)의 글자·테두리·흐림.</summary>
    public static (double font, double border, double blur) MpvSizes(double aspect)
    {
        // Converts the 1080-line size to mpv's 720-line scale: 57 becomes 38.
        double font = FontSize(aspect) * 720 / 1080;
        // Border and blur keep the same ratios to the font as in the .ass style.
        return (font, font * Border, font * Blur);
    }
}
