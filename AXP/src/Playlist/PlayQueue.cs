namespace EVRARO;

/// <summary>재생 순서 — 만든 목록(.m3u8·끌어 놓은 것)이 있으면 그것, 없으면 재생 중인 영상의 폴더 이웃</summary>
public sealed class PlayQueue
{
    private readonly Dictionary<int, bool> _has = [];   // 단추를 켤지 — 바뀔 때까지 다시 헤아리지 않는다

    /// <summary>만든 목록 — null 이면 폴더를 보는 중이다</summary>
    public List<string>? Items { get; set { field = value; Invalidate(); } }

    public string? Playing { get; set { field = value; Invalidate(); } }

    /// <summary>Items 를 읽어 온 .m3u8</summary>
    public string? ListFile { get; set; }

    /// <summary>재생 중인 영상과 같은 폴더의 영상들</summary>
    public List<string> Siblings { get; set { field = value; Invalidate(); } } = [];

    /// <summary>만든 목록 가운데 지금 있는 파일 — null 이면 아직 헤아리지 않았다</summary>
    public HashSet<string>? Existing { get; set { field = value; Invalidate(); } }

    private List<string> Order => Items ?? Siblings;

    /// <summary>재생 중인 것에서 step 만큼 — 없는 파일은 건너뛴다. 끝을 넘으면 null</summary>
    public string? Neighbour(int step, Func<string, bool> exists)
    {
        var order = Order;
        if (Playing is not { } playing || step == 0) return null;
        var at = order.FindIndex(p => Same(p, playing));
        if (at < 0) return null;
        for (var i = at + Math.Sign(step); i >= 0 && i < order.Count; i += Math.Sign(step))
            if (!Same(order[i], playing) && exists(order[i])) return order[i];
        return null;
    }

    /// <summary>모두 반복 — 끝에서 되돌아갈 곳: 앞으로면 첫 영상, 뒤로면 마지막 영상</summary>
    public string? Edge(int step, Func<string, bool> exists)
    {
        var order = step > 0 ? Order : Enumerable.Reverse(Order);
        return order.FirstOrDefault(exists);
    }

    public bool HasNeighbour(int step) =>
        _has.TryGetValue(step, out var has) ? has : _has[step] = Neighbour(step, Exists) != null;

    /// <summary>만든 목록에서 열 수 있는 파일인가 — 헤아리기 전에는 있다고 본다</summary>
    public bool Exists(string path) => Items == null || Existing?.Contains(path) != false;

    /// <summary>목록을 제자리에서 바꾼 뒤 부른다</summary>
    public void Invalidate() => _has.Clear();

    /// <summary>Windows 처럼 — 대소문자를 가리지 않고 온전한 경로로 견준다</summary>
    public static bool Same(string a, string b) =>
        string.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase);

    private static string Full(string path) => path.Length == 0 ? path : Path.GetFullPath(path).TrimEnd('\\', '/');
}
