using System.ComponentModel;
using System.Diagnostics;

namespace EVRARO;

/// <summary>도구를 id 로 연다: 돌고 있으면 그 파이프로 알리고, 아니면 실행 파일을 띄운다.</summary>
public static class ToolLauncher
{
    /// <summary>
    /// This is how long to wait for a running tool to accept the pipe before launching a new one.
    /// </summary>
    const int ConnectMs = 500;

    /// <summary>돌고 있는 도구는 앞으로 불러오고(activate), 아니면 띄운다. 열었으면 true.</summary>
    public static Task<bool> OpenAsync(string id) => Task.Run(() =>
        ToolClient.Send(ToolClient.PipeName(id), new ToolMessage("activate"), ConnectMs) || Start(id, []));

    /// <summary>경로를 돌고 있는 도구에 보내고(open + IsSend), 아니면 보낼 인자로 도구를 띄운다.</summary>
    public static Task<bool> SendAsync(string id, IReadOnlyList<string> paths) => Task.Run(() =>
        ToolClient.Send(ToolClient.PipeName(id), new ToolMessage("open") { IsSend = true, Paths = paths }, ConnectMs)
        || Start(id, ToolArgs.ForSend(paths)));

    static bool Start(string id, string[] args)
    {
        // An unknown id or a missing executable gives false without trying to start anything.
        if (ToolTable.Find(id) is not { } tool || !File.Exists(tool.ExePath)) return false;
        try
        {
            var start = new ProcessStartInfo(tool.ExePath) { UseShellExecute = false };
            // ArgumentList passes each path as one argument, so paths with spaces stay whole.
            foreach (var arg in args) start.ArgumentList.Add(arg);
            // Only the process handle is disposed here. The started tool keeps running.
            using var process = Process.Start(start);
            return process != null;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            CrashGuard.Log("tools", e);
            return false;
        }
    }
}
