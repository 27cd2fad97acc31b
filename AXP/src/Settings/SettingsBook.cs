using System.Globalization;
using System.Text.Json;

namespace EVRARO;

/// <summary>창 자리 하나(왼쪽, 위, 너비, 높이): 저장한 자리와 --frame 인자가 같은 글 꼴로 적힌다.</summary>
public readonly record struct StoredFrame(double X, double Y, double W, double H);

/// <summary>
/// 설정 파일 하나(JSON 의 이름→글 값). 지금 상태를 들고 있다가 바뀌면 파일에 통째로 적는다.
/// 이 책이 모르는 키는 파일에 그대로 남는다(다른 도구와 함께 쓰는 책).
/// </summary>
public abstract class SettingsBook<TState>
{
    readonly string _path;
    readonly TState _initial;

    protected SettingsBook(string path, TState initial)
    {
        _path = path;
        _initial = initial;
        // This runs in the base constructor, before any derived constructor body, so Read must not
        // depend on state that the derived class sets up.
        Current = Load(ReadFile());
    }

    /// <summary>
    /// Current is set before Save runs, so if a Commit throws, Current still holds the state that
    /// was not written.
    /// </summary>
    public TState Current { get; private set; }

    /// <summary>저장된 값을 상태에 옮긴다. 읽지 못할 값은 건너뛴다.</summary>
    protected abstract void Read(Dictionary<string, string> saved, ref TState state);

    /// <summary>상태를 저장할 값으로.</summary>
    protected abstract Dictionary<string, string> Write(TState state);

    /// <summary>Write 가 빼먹으면 파일에서도 지울 키.</summary>
    protected virtual IReadOnlyCollection<string> Dropped => [];

    /// <summary>다른 프로세스가 적은 것까지 파일에서 다시 읽는다.</summary>
    public void Reload() => Current = Load(ReadFile());

    /// <summary>상태 전체를 바꾸고 적는다.</summary>
    public void Commit(TState next)
    {
        Current = next;
        // The file is read again so that keys this book does not know survive. This book's own
        // keys are overwritten from next.
        Save(ReadFile(), next);
    }

    /// <summary>파일의 최신 상태에 change 를 입혀 적는다: 다른 프로세스가 그 사이 적은 것을 잃지 않는다.</summary>
    public void Commit(Func<TState, TState> change)
    {
        // change receives the state just loaded from the file, not Current.
        var saved = ReadFile();
        Current = change(Load(saved));
        Save(saved, Current);
    }

    TState Load(Dictionary<string, string> saved)
    {
        // Every load starts from _initial, so a key missing from the file gets its initial value,
        // not the one from the previous Current.
        var state = _initial;
        Read(saved, ref state);
        return state;
    }

    // 없거나 읽지 못할 파일은 빈 책이다.
    Dictionary<string, string> ReadFile()
    {
        var saved = new Dictionary<string, string>();
        try
        {
            using var json = JsonDocument.Parse(File.ReadAllBytes(_path));
            // A root that is not an object counts as an empty book. Strings are stored unescaped.
            // Other kinds are kept as raw JSON text for Json<T>. On save they are written back as
            // JSON strings, so a number 5 comes back as "5".
            if (json.RootElement.ValueKind == JsonValueKind.Object)
                foreach (var p in json.RootElement.EnumerateObject())
                    saved[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()! : p.Value.GetRawText();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        return saved;
    }

    // 임시 파일에 적고 바꿔 끼운다: 읽는 쪽이 반쯤 적힌 파일을 보지 않게.
    // 적지 못하면 임시 파일을 지우고 부른 쪽에 그대로 알린다.
    void Save(Dictionary<string, string> saved, TState state)
    {
        // Dropped keys are removed first. A key that Write still returns is put back, and one it
        // leaves out is gone from the file.
        foreach (var key in Dropped) saved.Remove(key);
        foreach (var (key, value) in Write(state)) saved[key] = value;
        // The temp name is "<path>.<32 hex digits>.tmp", in the same folder as the target, so two
        // writers never share one temp file.
        string temp = $"{_path}.{Guid.NewGuid():N}.tmp";
        try
        {
            // GetFullPath gives a bare file name a directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(temp, JsonSerializer.Serialize(saved, Indented));
            File.Move(temp, _path, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(temp); }
            catch (Exception again) when (again is IOException or UnauthorizedAccessException) { }
            // The error is rethrown so the caller can report it. SettingsWindow.OnSave catches
            // these two types.
            throw;
        }
    }

    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>
    /// Missing, unparseable, NaN and infinite values all give null. Parsing uses the invariant
    /// culture, so "1.5" and "1e3" are read the same everywhere.
    /// </summary>
    protected static double? Number(Dictionary<string, string> saved, string key)
        => saved.TryGetValue(key, out var text)
           && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
           && double.IsFinite(value) ? value : null;

    /// <summary>
    /// A missing key or malformed JSON gives default(T).
    /// </summary>
    protected static T? Json<T>(Dictionary<string, string> saved, string key)
    {
        if (!saved.TryGetValue(key, out var text)) return default;
        try { return JsonSerializer.Deserialize<T>(text); }
        catch (JsonException) { return default; }
    }

    /// <summary>
    /// Invariant culture keeps "," out of numbers. Frames join their numbers with ",".
    /// </summary>
    protected static string Text(double value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>"왼쪽,위,너비,높이". 네 수가 아니거나 크기가 없으면 null.</summary>
    public static StoredFrame? ParseFrame(string? text)
    {
        // For example, "10,20,800,600" gives (10, 20, 800, 600), while "10,20,0,600" and null give
        // null. Negative positions are allowed, for screens left of or above the primary.
        var parts = text?.Split(',');
        if (parts is not { Length: 4 }) return null;
        var n = new double[4];
        for (int i = 0; i < 4; i++)
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out n[i]) || !double.IsFinite(n[i]))
                return null;
        return n[2] > 0 && n[3] > 0 ? new StoredFrame(n[0], n[1], n[2], n[3]) : null;
    }

    /// <summary>
    /// For example, (-8, 0, 1280.5, 720) gives "-8,0,1280.5,720", which ParseFrame reads back.
    /// </summary>
    public static string FormatFrame(double x, double y, double width, double height)
        => string.Join(",", new[] { x, y, width, height }.Select(Text));
}
