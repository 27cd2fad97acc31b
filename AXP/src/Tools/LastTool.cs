namespace EVRARO;

/// <summary>마지막에 쓴 도구(LastToolWatch 가 적는 기록)를 AX Tools 가 다시 열 수 있게 한다.</summary>
public static class LastTool
{
    static string RecordPath => Path.Combine(SettingsFolder.Default, "last-tool.txt");

    /// <summary>실행 파일이 있는 도구 중 마지막에 쓴 것. 기록이 없거나 그 도구가 없으면 AXE, 그다음 표의 순서. 없으면 null.</summary>
    public static Tool? Choose()
    {
        // The recorded id ranks 0, "axe" 1 and the rest 2. OrderBy is stable, so ties keep table
        // order. Only tools whose executable exists are considered.
        var last = Read();
        return ToolTable.All.Where(t => File.Exists(t.ExePath))
            .OrderBy(t => t.Id == last ? 0 : t.Id == "axe" ? 1 : 2)
            .FirstOrDefault();
    }

    /// <summary>toolId 를 마지막에 쓴 도구로 적는다.</summary>
    internal static void Remember(string toolId)
    {
        try
        {
            Directory.CreateDirectory(SettingsFolder.Default);
            // Each call replaces the whole file with just the id.
            File.WriteAllText(RecordPath, toolId);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // 기록을 못 하면 다음에 AX Tools 가 예전 도구를 열 뿐이다
        }
    }

    static string? Read()
    {
        try { return File.ReadAllText(RecordPath).Trim(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
