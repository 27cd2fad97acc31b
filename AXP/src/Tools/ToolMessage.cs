namespace EVRARO;

/// <summary>
/// AX 도구 사이의 메시지. 파이프 연결 하나에 메시지 하나: 보내는 쪽이 JSON 한 줄(+ "\n", BOM 없는 UTF-8)을 쓰고 닫는다.
/// </summary>
public sealed record ToolMessage(string Cmd)
{
    /// <summary>"open" 이 보낸 경로 목록(Paths)을 실어 왔는지.</summary>
    public bool IsSend { get; init; }
    /// <summary>
    /// When a message carries no paths, Paths is an empty list.
    /// </summary>
    public IReadOnlyList<string> Paths { get; init; } = [];
    public string? Path { get; init; }
    /// <summary>Path 를 열 자리(초).</summary>
    public double? At { get; init; }
    /// <summary>창 자리 글(--frame 과 같은 꼴).</summary>
    public string? Frame { get; init; }
}
