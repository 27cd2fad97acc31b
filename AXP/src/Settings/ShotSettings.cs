namespace EVRARO;

/// <summary>캡처 도구의 설정(shot.json). 플레이어는 마지막으로 찍은 영역(화면 픽셀)만 읽는다.</summary>
public sealed partial class ShotSettings(string? folder = null)
    : SettingsBook<ShotSettings.State>(Path.Combine(folder ?? SettingsFolder.Default, FileName), new State())
{
    public const string FileName = "shot.json";

    public StoredFrame? LastRegion => Current.LastRegion;

    /// <summary>
    /// A missing or malformed lastRegion gives null and overwrites the initial value.
    /// </summary>
    protected override void Read(Dictionary<string, string> saved, ref State state)
        => state = state with { LastRegion = ParseFrame(saved.GetValueOrDefault("lastRegion")) };

    /// <summary>
    /// When LastRegion is null, Write returns nothing. Listing the key here makes the save delete
    /// the old region from shot.json instead of keeping it.
    /// </summary>
    protected override IReadOnlyCollection<string> Dropped => ["lastRegion"];

    protected override Dictionary<string, string> Write(State state)
        => state.LastRegion is { } r ? new() { ["lastRegion"] = FormatFrame(r.X, r.Y, r.W, r.H) } : new();

    public sealed record State(StoredFrame? LastRegion = null);
}
