using System.Windows;

namespace EVRARO;

/// <summary>모양의 수치를 자원(이름)에서 찾고, 없으면 기본값을 씁니다.</summary>
public static class Theme
{
    /// <summary>앱 자원의 key 가 수이면 그 값, 아니면 fallback.</summary>
    public static double Role(string key, double fallback) =>
        Application.Current?.TryFindResource(key) switch
        {
            double value => value,
            int value => value,
            _ => fallback,
        };
}
