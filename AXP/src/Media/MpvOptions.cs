namespace EVRARO;

/// <summary>창 없는 mpv 엔진에 거는 옵션 묶음("이름=값,...").</summary>
public static class MpvOptions
{
    /// <summary>영상·소리를 내보내지 않고 풀기만 한다.</summary>
    public const string Decode = "vo=null,ao=null";
}
