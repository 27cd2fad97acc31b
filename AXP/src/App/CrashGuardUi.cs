using System.Windows;

namespace EVRARO;

/// <summary>WPF 쪽 충돌 고리: 처리되지 않은 예외를 <see cref="CrashGuard.Died"/> 로 남기고 비상 저장을 돌린다.</summary>
public static class CrashGuardUi
{
    /// <summary>이 영역 이름으로 남은 기록을 다음 실행의 <see cref="ProblemReporter.CheckInBackground"/> 가 알린다.</summary>
    internal const string Area = "crash";

    public static void Install(Application app)
    {
        // These handlers only log and run the saves. Nothing is marked handled, so the process
        // still ends.
        app.DispatcherUnhandledException += (_, e) => CrashGuard.Died(Area, e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => CrashGuard.Died(Area, (Exception)e.ExceptionObject);
        // Unobserved task faults go under "task", apart from the "crash" records.
        TaskScheduler.UnobservedTaskException += (_, e) => CrashGuard.Died("task", e.Exception);
    }
}
