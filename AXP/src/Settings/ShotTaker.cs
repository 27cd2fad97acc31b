namespace EVRARO.Shot;

/// <summary>AX 캡처가 그림을 놓는 자리의 규칙.</summary>
public static class ShotTaker
{
    /// <summary>캡처 폴더 아래 그날의 폴더 이름("2024-05-31").</summary>
    public static string DayFolder(DateTime now) => now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}
