using System.Globalization;
using System.Windows;

namespace EVRARO;

/// <summary>
/// 문제를 사용자에게 알린다: 시작하지 못한 까닭, 그리고 지난 실행이 로그에 남기고 아직 알리지 않은 충돌.
/// 아무 데도 보내지 않는다 — 로그 파일이 어디 있는지 알려 줄 뿐이다.
/// </summary>
public static class ProblemReporter
{
    /// <summary>로그의 어디까지(글자 수) 알렸는지. 로그 옆에 둔다.</summary>
    static string ToldPath => CrashGuard.LogPath + ".told";

    /// <summary>시작 중 예외를 알린다. log 가 false 면 부른 쪽이 이미 로그에 남긴 것이다.</summary>
    public static void StartupFailed(Exception error, bool log)
    {
        if (log) CrashGuard.Log("startup", error);
        AxMessage.Tell(null, "AXP 를 시작하지 못했습니다", "기록을 보고 다시 켜 주세요.",
            AxMessageIcon.Error, $"{error.Message}\n\n{CrashGuard.LogPath}");
    }

    /// <summary>창이 뜬 뒤 부른다: 로그를 백그라운드에서 읽고, 알리지 않은 충돌이 있으면 창 위에 알린다.</summary>
    public static void CheckInBackground()
    {
        // Taken on the calling thread so the report is shown back on the UI dispatcher, not on the
        // pool thread.
        var dispatcher = Application.Current.Dispatcher;
        Task.Run(() =>
        {
            if (UntoldCrash() is { } crash)
                dispatcher.BeginInvoke(() => AxMessage.Tell(PlayerHost.Window, "지난번에 AXP 가 갑자기 꺼졌습니다",
                    "그때의 기록이 남아 있습니다.", AxMessageIcon.Warning, $"{crash}\n\n{CrashGuard.LogPath}"));
        });
    }

    /// <summary>지난번 알린 데 뒤로 남은 첫 충돌 줄. 읽은 데까지를 알린 것으로 적는다.</summary>
    static string? UntoldCrash()
    {
        try
        {
            if (!File.Exists(CrashGuard.LogPath)) return null;
            var log = File.ReadAllText(CrashGuard.LogPath);
            // Starts over from 0 when the mark file is missing, not a number, or past the end,
            // e.g. a mark of 500 against a 300-character log.
            var told = File.Exists(ToldPath) && int.TryParse(File.ReadAllText(ToldPath), out var n) && n <= log.Length ? n : 0;
            // Marked before searching, so each crash is reported at most once and later crashes in
            // the same span are skipped.
            File.WriteAllText(ToldPath, log.Length.ToString(CultureInfo.InvariantCulture));
            var at = log.IndexOf($" [{CrashGuardUi.Area}] ", told, StringComparison.Ordinal);
            if (at < 0) return null;
            var end = log.IndexOf('\n', at);
            // Returns the whole line holding the match; with no earlier newline it starts at 0,
            // and TrimEnd drops a trailing '\r'.
            return log[(log.LastIndexOf('\n', at) + 1)..(end < 0 ? log.Length : end)].TrimEnd();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
