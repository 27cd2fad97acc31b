namespace EVRARO;

/// <summary>도구들이 함께 쓰는 명령줄 꼴: 보낸 경로는 하나마다 "--send 경로".</summary>
public static class ToolArgs
{
    const string Send = "--send";

    /// <summary>돌고 있지 않은 도구에 경로를 보낼 때 그 도구를 띄우는 인자.</summary>
    public static string[] ForSend(IEnumerable<string> paths) => [.. paths.SelectMany(p => new[] { Send, p })];

    /// <summary>args 에서 보낸 경로 인자를 빼내 돌려준다. 없으면 null.</summary>
    public static IReadOnlyList<string>? TakeSend(List<string> args)
    {
        List<string>? paths = null;
        // The search restarts at i, because removals shift the next items down. For example, ["x",
        // "--send", "a.mp4"] leaves ["x"] and returns ["a.mp4"]. A trailing "--send" with no path
        // is removed and ignored.
        for (var i = args.IndexOf(Send); i >= 0; i = args.IndexOf(Send, i))
        {
            args.RemoveAt(i);
            if (i >= args.Count) break;
            (paths ??= []).Add(args[i]);
            args.RemoveAt(i);
        }
        return paths;
    }
}
