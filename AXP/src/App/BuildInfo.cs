namespace EVRARO;

/// <summary>빌드에 대한 사실.</summary>
public static class BuildInfo
{
    /// <summary>개발용(Debug) 빌드인지. 추적, 시작 시간 기록, mpv 로그 파일이 켜진다.</summary>
    public static bool IsDev =>
#if DEBUG
        true;
#else
        false;
#endif
}
