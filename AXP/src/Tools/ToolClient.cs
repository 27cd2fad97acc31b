using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace EVRARO;

/// <summary>도구 파이프의 보내는 쪽: 파이프 이름과 메시지 보내기.</summary>
public static class ToolClient
{
    /// <summary>
    /// The user suffix gives each user a separate pipe, "AX.&lt;id&gt;.&lt;user&gt;".
    /// </summary>
    public static string PipeName(string toolId) => "AX." + toolId + ToolScope.Suffix;

    /// <summary>받는 쪽이 없거나 timeoutMs 안에 붙지 못하면 false.</summary>
    public static bool Send(string pipeName, ToolMessage message, int timeoutMs)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
            pipe.Connect(timeoutMs);
            // The newline ends the single line the listener reads. UTF8Encoding(false) keeps a BOM
            // out of the JSON text.
            pipe.Write(new UTF8Encoding(false).GetBytes(JsonSerializer.Serialize(message) + "\n"));
            pipe.Flush();
            return true;
        }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
