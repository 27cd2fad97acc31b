namespace EVRARO;

/// <summary>폴더 이름의 규칙 — Windows 가 받지 않는 이름</summary>
public static class MediaFolders
{
    private static readonly string[] Reserved =
        ["CON", "PRN", "AUX", "NUL", ..Enumerable.Range(1, 9).SelectMany(n => new[] { $"COM{n}", $"LPT{n}" })];

    /// <summary>폴더 이름으로 쓸 수 없는 까닭, 쓸 수 있으면 null</summary>
    public static string? WhyNotAName(string name) =>
        name.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) >= 0 || name.Any(char.IsControl)
            ? "이름에 쓸 수 없는 글자가 있습니다 · \\ / : * ? \" < > |"
        : name is "." or ".." || name.EndsWith('.') || name.EndsWith(' ') ? "이름은 점이나 빈칸으로 끝날 수 없습니다"
        : Reserved.Contains(name.Split('.')[0].TrimEnd(), StringComparer.OrdinalIgnoreCase) ? "Windows 가 쓰는 이름이라 쓸 수 없습니다 · " + name
        : name.Length > 255 ? "이름이 너무 깁니다"
        : null;
}
