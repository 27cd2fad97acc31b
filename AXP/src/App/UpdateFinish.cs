using System.ComponentModel;
using System.Diagnostics;

namespace EVRARO;

/// <summary>
/// 업데이트 넘겨받기의 AX Tools 쪽: 앱이 끝나기를 기다려 받아 둔 파일을 앱 폴더에 깔고 앱을 다시 연다.
/// 앱 쪽(넘겨주기)은 <see cref="AppUpdate"/>.
/// </summary>
public static class UpdateFinish
{
    /// <summary>넘겨받기 인자의 첫 낱말. 그 뒤로 앱 프로세스 id, 받아 둔 폴더, 앱 실행 파일, 다시 열 때의 인자.</summary>
    internal const string Flag = "--update-finish";

    /// <summary>넘겨받기 인자가 아니면 false. 맞으면 설치하고 앱을 다시 연 뒤(실패는 로그에 남기고) true.</summary>
    public static bool HandOff(string[] args)
    {
        // Needs at least four arguments; everything after the app path is passed back when
        // reopening.
        if (args is not [Flag, var pid, var staged, var app, .. var reopen]) return false;
        try
        {
            WaitForExit(int.Parse(pid));
            Install(staged, Path.GetDirectoryName(app)!);
            // Removed only after every file is copied; on failure the staged folder stays.
            Directory.Delete(staged, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException)
        {
            CrashGuard.Log("update", e);
        }
        // Runs even when installing failed, so the app still reopens with whatever files it has.
        try
        {
            var start = new ProcessStartInfo(app) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(app)! };
            foreach (var arg in reopen) start.ArgumentList.Add(arg);
            Process.Start(start)?.Dispose();
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            CrashGuard.Log("update", e);
        }
        return true;
    }

    /// <summary>앱이 끝나야 그 파일을 덮어쓸 수 있다. 이미 끝났으면 곧장 돌아온다.</summary>
    static void WaitForExit(int pid)
    {
        try
        {
            // An id with no running process throws ArgumentException, which counts as already
            // exited.
            using var app = Process.GetProcessById(pid);
            app.WaitForExit();
        }
        catch (ArgumentException) { }
    }

    static void Install(string staged, string folder)
    {
        foreach (var file in Directory.EnumerateFiles(staged, "*", SearchOption.AllDirectories))
        {
            // Keeps the staged subfolder layout and overwrites existing files; files absent from
            // staging are left alone.
            var target = Path.Combine(folder, Path.GetRelativePath(staged, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }
}
