using System.Text.Json;

namespace EVRARO;

/// <summary>AX 도구들이 함께 쓰는 설정(ax.json): 단축키, 단축키 빼앗기, 캡처 폴더.</summary>
public sealed class CommonSettings(string? folder = null)
    : SettingsBook<CommonSettings.State>(Path.Combine(folder ?? SettingsFolder.Default, FileName), new State())
{
    public const string FileName = "ax.json";

    /// <summary>id 마다 지금 키: 기본 표 위에 사용자가 바꾼 키.</summary>
    public IReadOnlyDictionary<string, string> Shortcuts
        => EVRARO.Shortcuts.All.ToDictionary(s => s.Id, s => ShortcutFor(s.Id));

    /// <summary>다른 AX 도구가 쥔 시스템 단축키도 가져온다.</summary>
    public bool ForceHotkeys => Current.ForceHotkeys;

    /// <summary>캡처와 장면 그림이 놓이는 폴더(그 아래 날짜 폴더).</summary>
    public string ShotCaptureDirectory => Current.ShotCaptureDirectory ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.DoNotVerify), "AX");

    /// <summary>메뉴와 풍선 도움말에 보이는 키 글. 키가 없으면 "".</summary>
    public string ShortcutFor(string id)
        => Current.Keys?.GetValueOrDefault(id) ?? EVRARO.Shortcuts.All.FirstOrDefault(s => s.Id == id)?.Key ?? "";

    /// <summary>바꾼 키들을 파일의 최신 키 위에 적는다(다른 도구가 바꾼 키는 그대로).</summary>
    public void SetShortcuts(IReadOnlyDictionary<string, string> keys) => Commit(latest => latest with
    {
        Keys = (latest.Keys ?? new Dictionary<string, string>()).Where(k => !keys.ContainsKey(k.Key))
            .Concat(keys.Where(k => EVRARO.Shortcuts.Find(k.Key).Key != k.Value))
            .ToDictionary(k => k.Key, k => k.Value),
    });

    public void SetGeneral(string? captureDirectory, bool forceHotkeys) => Commit(latest => latest with
    {
        ShotCaptureDirectory = string.IsNullOrWhiteSpace(captureDirectory) ? null : captureDirectory,
        ForceHotkeys = forceHotkeys,
    });

    protected override void Read(Dictionary<string, string> saved, ref State state)
    {
        if (Json<Dictionary<string, string>>(saved, "shortcuts") is { } keys)
            state = state with { Keys = keys };
        if (bool.TryParse(saved.GetValueOrDefault("forceHotkeys"), out var force))
            state = state with { ForceHotkeys = force };
        if (saved.GetValueOrDefault("shotCaptureDirectory") is { Length: > 0 } capture)
            state = state with { ShotCaptureDirectory = SettingsFolder.FromStored(capture) };
    }

    protected override IReadOnlyCollection<string> Dropped => ["shotCaptureDirectory"];

    protected override Dictionary<string, string> Write(State state)
    {
        var values = new Dictionary<string, string>
        {
            ["shortcuts"] = JsonSerializer.Serialize(state.Keys ?? new Dictionary<string, string>()),
            ["forceHotkeys"] = state.ForceHotkeys.ToString(),
        };
        if (state.ShotCaptureDirectory is { } capture)
            values["shotCaptureDirectory"] = SettingsFolder.ToStored(capture);
        return values;
    }

    /// <summary>Keys 는 기본 키와 다른 것만(id → 키 글).</summary>
    public sealed record State(
        IReadOnlyDictionary<string, string>? Keys = null,
        bool ForceHotkeys = false,
        string? ShotCaptureDirectory = null);
}
