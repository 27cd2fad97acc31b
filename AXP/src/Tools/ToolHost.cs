using System.IO.Pipes;

namespace EVRARO;

/// <summary>
/// 도구의 슬롯: 도구의 공용 파이프(<see cref="ToolClient.PipeName"/>)의 첫 인스턴스를 쥔 프로세스 하나가
/// 그 도구에 온 메시지를 받는다.
/// </summary>
public sealed class ToolHost : IDisposable
{
    readonly string _pipeName;
    readonly NamedPipeServerStream _first;
    PipeListener? _listener;

    ToolHost(string pipeName, NamedPipeServerStream first) => (_pipeName, _first) = (pipeName, first);

    /// <summary>
    /// 슬롯을 쥔다. 다른 프로세스(또는 이 프로세스의 다른 ToolHost)가 쥐고 있으면 null — activateHolder 면
    /// 그때 쥔 쪽을 앞으로 불러온다(한 번만 뜨는 도구용; 재생기는 곁에 하나 더 뜨므로 false).
    /// </summary>
    public static ToolHost? Claim(string toolId, bool activateHolder)
    {
        var name = ToolClient.PipeName(toolId);
        // FirstPipeInstance fails if any instance of the name exists, which is how the slot is
        // claimed. The held instance keeps the name taken.
        try { return new(name, PipeListener.Server(name, PipeOptions.FirstPipeInstance)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The send result is ignored. The caller may wait up to a second here.
            if (activateHolder) ToolClient.Send(name, new ToolMessage("activate"), 1000);
            return null;
        }
    }

    /// <summary>슬롯에 온 메시지를 onMessage 에 넘기기 시작한다(백그라운드 스레드).</summary>
    public void Listen(Action<ToolMessage> onMessage) => _listener ??= new(_first, _pipeName, onMessage);

    /// <summary>
    /// Once listening starts, the listener owns _first. Otherwise _first is disposed directly to
    /// release the name.
    /// </summary>
    public void Dispose()
    {
        if (_listener is not null) _listener.Dispose();
        else _first.Dispose();
    }
}
