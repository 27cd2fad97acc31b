namespace EVRARO;

/// <summary>도구 표의 도구 하나.</summary>
public sealed record Tool(string Id, string Name, string Exe)
{
    /// <summary>실행 파일은 AX Tools 곁에 놓인다.</summary>
    public string ExePath => Path.Combine(ToolTable.Folder, Exe);
}

/// <summary>AX 도구 표.</summary>
public static class ToolTable
{
    /// <summary>도구 실행 파일이 놓인 폴더. 시험은 임시 폴더로 바꾼다.</summary>
    internal static string Folder { get; set; } = AppContext.BaseDirectory;

    /// <summary>
    /// The order of this list is the tab order and the cycle order that next and previous switching
    /// in the toolbar walk.
    /// </summary>
    public static IReadOnlyList<Tool> All { get; } = [new("axp", "AXP", "ELRENEX.exe"), new("axe", "AXE", "AXE.exe")];

    /// <summary>
    /// Ids are compared exactly, so case matters. An unknown id gives null rather than throwing.
    /// </summary>
    public static Tool? Find(string id) => All.FirstOrDefault(t => t.Id == id);
}
