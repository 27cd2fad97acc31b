using System.Diagnostics;

namespace EVRARO;

/// <summary>
/// 시작 시간 표시: 개발용 빌드에서만, 프로세스가 뜬 뒤 몇 ms 에 어디까지 왔는지 로그 폴더의 bench.log 에 적는다.
/// 시작 표시는 allow 로 들어온 첫 표시(파일이 열림)에서 끝나고, 그 뒤로는 allow 인 표시만 적는다.
/// </summary>
public static class Bench
{
    static readonly object Gate = new();
    static bool _started;

    static string LogPath => Path.Combine(Path.GetDirectoryName(CrashGuard.LogPath)!, "bench.log");

    public static void Mark(string name, bool allow = false)
    {
        if (!BuildInfo.IsDev) return;
        lock (Gate)
        {
            // After the first mark with allow, only allow marks are written.
            if (_started && !allow) return;
            _started |= allow;
            try
            {
                using var self = Process.GetCurrentProcess();
                // Wall-clock time since the process started.
                var ms = (DateTime.Now - self.StartTime).TotalMilliseconds;
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, $"{DateTime.Now:HH:mm:ss.fff} [{self.Id}] {ms,7:0} ms {name}{Environment.NewLine}");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
