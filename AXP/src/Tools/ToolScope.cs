namespace EVRARO;

/// <summary>공유 OS 이름(파이프, 매핑)을 사용자마다 가르는 꼬리.</summary>
public static class ToolScope
{
    /// <summary>
    /// Environment.UserName splits pipe and message names per user, so two signed-in users do not
    /// reach each other's tools.
    /// </summary>
    public static string Suffix { get; } = "." + Environment.UserName;
}
