using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace EVRARO;

/// <summary>
/// 재생기 앱. 인자를 읽어 창을 열고(또는 넘겨받은 목록을 받고), 도구 슬롯과
/// 이 프로세스만의 파이프로 다른 프로세스의 메시지를 받는다. 끝날 때 슬롯을 놓고
/// 받아 둔 업데이트를 적용한다.
/// </summary>
public partial class PlayerApp : Application
{
    private ToolHost? _host;      // axp 도구 슬롯
    private PipeListener? _own;   // 이 프로세스만의 파이프

    public PlayerApp() => Bench.Mark("app-ctor");

    /// <summary>
    /// 시작 중 예외는 기록·보고한 뒤 종료 코드 1 로 끝낸다.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        CrashGuardUi.Install(this);
        DevTitle.Install();
        try { Start(e.Args); }
        catch (Exception ex)
        {
            CrashGuard.Log("startup", ex);
            ProblemReporter.StartupFailed(ex, false);
            Shutdown(1);
        }
    }

    private void Start(string[] args)
    {
        Bench.Mark("startup");

        var rest = new List<string>(args);
        IReadOnlyList<string>? sendOnly = ToolArgs.TakeSend(rest);
        args = rest.ToArray();

        string? Next(ref int index) => index + 1 < args.Length ? args[++index] : null;

        string? path = null;
        string? frame = null;
        // 숫자가 아니거나 유한하지 않은 --at 값은 자리를 지운다
        TimeSpan? at = null;
        for (var i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "--at":
                    at = double.TryParse(Next(ref i), NumberStyles.Float, CultureInfo.InvariantCulture, out var t)
                        && double.IsFinite(t) ? TimeSpan.FromSeconds(t) : null;
                    break;
                case "--frame": frame = Next(ref i); break;
                case "--tool": Next(ref i); break;   // 도구 ID — 재생기는 쓰지 않고 건너만 뛴다
                default:
                    if (!args[i].StartsWith("--", StringComparison.Ordinal) &&
                        File.Exists(args[i]) && path == null)
                        path = Path.GetFullPath(args[i]);
                    break;
            }

        _host = ToolHost.Claim("axp", false);
        var router = PlayerRouter.ForThisProcess(message =>
            Dispatcher.BeginInvoke(() => PlayerHost.OnToolMessage(message)));
        _host?.Listen(router.OnShared);
        _own = new PipeListener(PlayerRouter.OwnPipe(Environment.ProcessId), router.OnOwn);
        PlayerLastSlot.Write(Environment.ProcessId);
        PlayerHost.ReleaseHost = ReleaseHost;
        ToolSignal.Post(ToolSignalKind.Close);

        Mpv.Preload();
        Dispatcher.BeginInvoke(PlayerHost.StartHotkeys, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        Bench.Mark("host-ready");

        if (sendOnly is { Count: > 0 })
            PlayerHost.Receive(sendOnly, frame);
        else
            PlayerHost.Show(path, at, frame);

        Dispatcher.BeginInvoke(() =>
        {
            AppUpdate.CheckInBackground("AXP", silent: true,
                adminArgs: PlayerHost.ReopenArgs);
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        Dispatcher.BeginInvoke(ProblemReporter.CheckInBackground, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// 이 프로세스의 파이프와 도구 슬롯을 놓고 마지막 슬롯 기록에서 빠진다.
    /// </summary>
    private void ReleaseHost()
    {
        _own?.Dispose();
        _own = null;
        _host?.Dispose();
        _host = null;
        PlayerLastSlot.Leave();
        AppUpdate.ApplyOnExit();   // 창이 아직 있을 때 넘겨야 다시 열 자리(ReopenArgs)가 남는다
    }

    /// <summary>
    /// 끝날 때 단축키를 풀고, 자막 저장을 잠시 기다린 뒤 슬롯을 놓고 신호를 보낸다.
    /// 받아 둔 업데이트는 여기서 적용한다.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        PlayerHost.StopHotkeys();
        AiSubsReader.WaitSaved(TimeSpan.FromSeconds(2));
        ReleaseHost();
        ToolSignal.Post(ToolSignalKind.Close);
        base.OnExit(e);
    }

    /// <summary>
    /// 세션이 끝날 때 창이 남아 있으면 창 상태를 저장한다.
    /// </summary>
    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        if (PlayerHost.Window is not null) PlayerWindow.SavePlayerState();
        base.OnSessionEnding(e);
    }
}
