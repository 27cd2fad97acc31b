using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace EVRARO;

/// <summary>
/// 이름 있는 파이프 하나를 듣는다: 연결마다 JSON 한 줄의 <see cref="ToolMessage"/> 를 읽어 콜백에 넘긴다(백그라운드 스레드).
/// 이 프로세스만의 파이프에 쓰고, <see cref="ToolHost"/> 도 같은 고리로 듣는다.
/// </summary>
public sealed class PipeListener : IDisposable
{
    readonly string _pipeName;
    readonly Action<ToolMessage> _onMessage;
    readonly CancellationTokenSource _stop = new();
    readonly Task _loop;

    /// <summary>
    /// This instance is created without FirstPipeInstance, so it does not claim a tool slot.
    /// </summary>
    public PipeListener(string pipeName, Action<ToolMessage> onMessage)
        : this(Server(pipeName, PipeOptions.None), pipeName, onMessage) { }

    /// <summary>이미 세운 첫 인스턴스(도구 슬롯)부터 듣는다.</summary>
    internal PipeListener(NamedPipeServerStream first, string pipeName, Action<ToolMessage> onMessage)
    {
        _pipeName = pipeName;
        _onMessage = onMessage;
        // The loop runs on the thread pool, and the constructor returns at once.
        _loop = Task.Run(() => LoopAsync(first));
    }

    /// <summary>파이프 인스턴스 하나. FirstPipeInstance 면 같은 이름의 인스턴스가 이미 있을 때(다른 프로세스라도) 예외.</summary>
    internal static NamedPipeServerStream Server(string pipeName, PipeOptions first) => new(pipeName, PipeDirection.In,
        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, first | PipeOptions.Asynchronous);

    async Task LoopAsync(NamedPipeServerStream server)
    {
        try
        {
            while (true)
            {
                await server.WaitForConnectionAsync(_stop.Token);
                var connected = server;
                // 다음 인스턴스를 먼저 세운다: 이름이 비는 틈이 없어야 슬롯을 남이 가져가지 못한다
                server = Server(_pipeName, PipeOptions.None);
                await ReadAsync(connected);   // 한 연결씩 차례로: 보낸 순서대로 넘긴다
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An I/O error ends the loop for good. Nothing listens on the name after this.
            CrashGuard.Log("pipe", e);
        }
        finally
        {
            // This disposes the instance still waiting. Connected instances are disposed in
            // ReadAsync.
            server.Dispose();
        }
    }

    async Task ReadAsync(NamedPipeServerStream connected)
    {
        using (connected)
            try
            {
                using var reader = new StreamReader(connected, Encoding.UTF8);
                // Only the first line is read. An empty line or JSON null is ignored.
                if (await reader.ReadLineAsync(_stop.Token) is { Length: > 0 } line
                    && JsonSerializer.Deserialize<ToolMessage>(line) is { } message)
                    _onMessage(message);
            }
            catch (Exception e) when (e is IOException or JsonException or OperationCanceledException) { }
    }

    /// <summary>듣기를 멈추고 파이프 이름을 놓는다.</summary>
    public void Dispose()
    {
        _stop.Cancel();
        // This blocks until the loop ends, so it must not be called from the onMessage callback,
        // which runs inside that loop.
        _loop.Wait();
    }
}
