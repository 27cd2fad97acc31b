namespace EVRARO;

/// <summary>AX 도구들의 설정 폴더, 그리고 설정에 적는 폴더 경로의 꼴.</summary>
public static class SettingsFolder
{
    const string Home = "%USERPROFILE%";

    /// <summary>axp.json, ai-subs/, axp-waves/, 로그가 놓이는 폴더. 이 파일을 이어 넣은 시험은 임시 폴더로 바꾼다.</summary>
    public static string Default { get; internal set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AX");

    static string Profile => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>사용자 폴더 아래의 경로는 %USERPROFILE% 로 적어, 사용자 폴더가 옮겨 가도 따라가게 한다.</summary>
    public static string ToStored(string path)
        => Profile.Length > 0 && path.StartsWith(Profile, StringComparison.OrdinalIgnoreCase)
           && (path.Length == Profile.Length || path[Profile.Length] is '\\' or '/')
            ? Home + path[Profile.Length..]
            : path;

    /// <summary>
    /// Only a leading %USERPROFILE% is expanded, in any case. Other variables stay literal.
    /// </summary>
    public static string FromStored(string stored)
        => stored.StartsWith(Home, StringComparison.OrdinalIgnoreCase) ? Profile + stored[Home.Length..] : stored;
}
