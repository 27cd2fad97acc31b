using System.Reflection;

namespace EVRARO;

/// <summary>설정 창의 "정보" 칸: 도구 이름, 판, 설정 폴더.</summary>
public sealed record SettingsAbout(string Name, string Version, string Folder)
{
    /// <summary>
    /// An id missing from the tool table shows in upper case. An entry assembly without a version
    /// gives "", which hides the version line. ToString(3) gives three parts, such as "1.4.2".
    /// </summary>
    public static SettingsAbout For(string toolId) => new(
        ToolTable.Find(toolId)?.Name ?? toolId.ToUpperInvariant(),
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "",
        SettingsFolder.Default);
}
