using System.ComponentModel;
using System.Diagnostics;

namespace EVRARO;

/// <summary>외부 도구(ffmpeg)를 띄울 때의 우선순위.</summary>
public enum ToolPriority { Normal, Background }

/// <summary>ffmpeg·ffprobe 를 띄운다 - 실행 폴더의 tools/ 에 있으면 그것을, 없으면 PATH 의 것을.</summary>
public static class MediaTools
{
    /// <summary>출력을 돌려받는 창 없는 프로세스로 띄운다.</summary>
    public static Process Start(string tool, IReadOnlyList<string> args, ToolPriority priority = ToolPriority.Normal)
    {
        var start = new ProcessStartInfo(Locate(tool))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // With UseShellExecute off, Start returns a process or throws, e.g. Win32Exception when
        // the tool is not found.
        var process = Process.Start(start)!;
        if (priority == ToolPriority.Background)
        {
            // 이미 끝났거나 OS 가 받지 않으면 보통 우선순위로 둔다
            try { process.PriorityClass = ProcessPriorityClass.BelowNormal; }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException or PlatformNotSupportedException) { }
        }
        return process;
    }

    /// <summary>끝까지 돌려 표준 출력을 글로 받는다 - 시간 안에 끝나지 않으면 죽이고 TimeoutException.</summary>
    public static async Task<string> RunAsync(string tool, TimeSpan timeout, params string[] args)
    {
        using var process = Start(tool, args);
        // Both pipes are read at once so neither fills and stalls the tool; stderr is discarded.
        var output = process.StandardOutput.ReadToEndAsync();
        _ = process.StandardError.ReadToEndAsync();
        using var limit = new CancellationTokenSource(timeout);
        // The timeout cancels only the wait, so the tool is killed here before throwing.
        try { await process.WaitForExitAsync(limit.Token); }
        catch (OperationCanceledException)
        {
            Kill(process);
            throw new TimeoutException(tool + " 시간 초과");
        }
        return await output;
    }

    /// <summary>조용히 죽인다 - 이미 끝났어도 된다.</summary>
    public static void Kill(Process p)
    {
        try { if (!p.HasExited) p.Kill(); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }
    }

    /// <summary>토큰이 취소되면 프로세스를 죽인다 - Dispose 로 풀린다.</summary>
    public static IDisposable KillOnCancel(Process p, CancellationToken token) => token.Register(() => Kill(p));

    public static void DebugLog(string text) => Debug.WriteLine(text, "AXP");

    private static string Locate(string tool)
    {
        // On Windows the bundled file carries ".exe"; otherwise the bare name is resolved through
        // PATH.
        var own = Path.Combine(AppContext.BaseDirectory, "tools", OperatingSystem.IsWindows() ? tool + ".exe" : tool);
        return File.Exists(own) ? own : tool;
    }
}
