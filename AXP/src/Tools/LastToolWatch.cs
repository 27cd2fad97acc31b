using System.Windows;

namespace EVRARO;

/// <summary>도구의 창이 활성일 때 그 도구를 마지막에 쓴 도구로 적는다.</summary>
public static class LastToolWatch
{
    /// <summary>
    /// Every activation writes the record. The handler stays attached for the life of the window.
    /// </summary>
    public static void Attach(Window window, string toolId) => window.Activated += (_, _) => LastTool.Remember(toolId);
}
