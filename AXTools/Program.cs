using System;
using System.Linq;

namespace EVRARO;

/// <summary>AX Tools — 도구 표의 도구 중 마지막에 쓴 것을 곧장 엽니다(그것을 못 띄우면 AXE).</summary>
internal static class Program
{
    // 더블클릭 하나 = 바로 해당 도구.
    private static int Main()
    {
        try
        {
            if (UpdateFinish.HandOff(Environment.GetCommandLineArgs().Skip(1).ToArray())) return 0;  // 갱신 넘겨받기를 마쳤으면 여기서 끝

            var last = LastTool.Choose();  // 마지막 도구
            if (last == null) { CrashGuard.Note("ax-tools", "띄울 도구가 없습니다(도구 표 · 실행 파일)"); return 1; }
            // Main is synchronous, so the launch is waited on with GetResult.
            if (ToolLauncher.OpenAsync(last.Id).GetAwaiter().GetResult()) return 0;
            CrashGuard.Note("ax-tools", last.Name + " 을 띄우지 못했습니다");
            // AXE is tried only when the failed tool was not AXE and AXE is in the table, so the
            // same tool is never retried.
            if (last.Id != "axe" && ToolTable.Find("axe") != null && ToolLauncher.OpenAsync("axe").GetAwaiter().GetResult()) return 0;  // 마지막 도구조차 못 띄우면 AXE
            return 1;  // 도구를 못 띄운 실패 표식
        }
        catch (Exception ex)
        {
            CrashGuard.Log("ax-tools", ex);  // 그 밖의 실패는 로그에 남긴다
            return 1;  // 도구를 띄우지 못한 실패
        }
    }
}
