namespace EVRARO;

/// <summary>단축키가 속한 곳.</summary>
public enum ShortcutArea { Player, Edit, Shot, Tools }

/// <summary>단축키 표의 한 줄. Key 는 기본 키 글("Ctrl+Shift+S", 없으면 ""), Global 은 시스템 전체 단축키.</summary>
public sealed record ShortcutDef(string Id, ShortcutArea Area, string Group, string Label, string Key, bool Global = false);

/// <summary>AX 도구들의 단축키 표(기본 키). 사용자가 바꾼 키는 CommonSettings 에 있다.</summary>
public static class Shortcuts
{
    /// <summary>
    /// PlayerSettingsHost uses the same text when relabelling the edit rows. If the two differ,
    /// those rows form a separate group.
    /// </summary>
    const string Player = "플레이어";

    /// <summary>
    /// SettingsWindow saves changed keys by Id, so Ids should stay stable and unique. Every default
    /// key text must parse with ShortcutKey.TryParse: "Esc", "Backspace" and the punctuation go
    /// through its table, "0"–"4" become top-row digits, and the rest are Key names. Only the two
    /// capture rows are Global.
    /// </summary>
    public static IReadOnlyList<ShortcutDef> All { get; } =
    [
        new("player.play", ShortcutArea.Player, Player, "재생 / 일시 중지", "Space"),
        new("player.seekBack", ShortcutArea.Player, Player, "5초 뒤로", "Left"),
        new("player.seekForward", ShortcutArea.Player, Player, "5초 앞으로", "Right"),
        new("player.seekBackShort", ShortcutArea.Player, Player, "1초 뒤로", "Shift+Left"),
        new("player.seekForwardShort", ShortcutArea.Player, Player, "1초 앞으로", "Shift+Right"),
        new("player.seekBackLong", ShortcutArea.Player, Player, "30초 뒤로", "Ctrl+Left"),
        new("player.seekForwardLong", ShortcutArea.Player, Player, "30초 앞으로", "Ctrl+Right"),
        new("player.frameBack", ShortcutArea.Player, Player, "한 장면 뒤로", ","),
        new("player.frameForward", ShortcutArea.Player, Player, "한 장면 앞으로", "."),
        new("player.volumeUp", ShortcutArea.Player, Player, "소리 크게", "Up"),
        new("player.volumeDown", ShortcutArea.Player, Player, "소리 작게", "Down"),
        new("player.mute", ShortcutArea.Player, Player, "소리 끄기 / 켜기", "M"),
        new("player.prevFile", ShortcutArea.Player, Player, "이전 파일", "PageUp"),
        new("player.nextFile", ShortcutArea.Player, Player, "다음 파일", "PageDown"),
        new("player.faster", ShortcutArea.Player, Player, "빠르게", "C"),
        new("player.slower", ShortcutArea.Player, Player, "느리게", "X"),
        new("player.normalSpeed", ShortcutArea.Player, Player, "보통 속도", "Z"),
        new("player.subtitle", ShortcutArea.Player, Player, "자막 바꾸기", "S"),
        new("player.fullscreen", ShortcutArea.Player, Player, "전체 화면", "Enter"),
        new("player.fullscreenAlt", ShortcutArea.Player, Player, "전체 화면 (둘째 키)", "F"),
        new("player.leaveFullscreen", ShortcutArea.Player, Player, "전체 화면 · 최대화 풀기", "Esc"),
        new("player.fitVideo", ShortcutArea.Player, Player, "원본 크기", "Ctrl+0"),
        new("player.size50", ShortcutArea.Player, Player, "50% 크기", "1"),
        new("player.size100", ShortcutArea.Player, Player, "100% 크기", "2"),
        new("player.size150", ShortcutArea.Player, Player, "150% 크기", "3"),
        new("player.size200", ShortcutArea.Player, Player, "200% 크기", "4"),
        new("player.sizeDesktop", ShortcutArea.Player, Player, "바탕화면 크기", "0"),
        new("player.playlist", ShortcutArea.Player, Player, "재생 목록", "L"),
        new("player.rename", ShortcutArea.Player, Player, "목록에서 이름 바꾸기", "F2"),
        new("player.open", ShortcutArea.Player, Player, "파일 열기", "Ctrl+O"),
        new("player.frameImage", ShortcutArea.Player, Player, "현재 장면을 그림으로 저장", "Ctrl+S"),
        new("player.clearSelection", ShortcutArea.Player, Player, "구간 지우기", "Backspace"),
        new("edit.selectionStart", ShortcutArea.Edit, "구간 편집", "구간 시작 찍기", "["),
        new("edit.selectionEnd", ShortcutArea.Edit, "구간 편집", "구간 끝 찍기", "]"),
        new("shot.screen", ShortcutArea.Shot, "화면 캡처", "화면 전체 캡처", "Ctrl+PrintScreen", true),
        new("shot.lastRegion", ShortcutArea.Shot, "화면 캡처", "마지막 영역 다시 캡처", "Ctrl+Shift+PrintScreen", true),
        new("tools.next", ShortcutArea.Tools, "창 전환", "다음 도구 창", "Ctrl+Tab"),
        new("tools.previous", ShortcutArea.Tools, "창 전환", "이전 도구 창", "Ctrl+Shift+Tab"),
    ];

    /// <summary>id 의 줄. 표에 없는 id 는 코드의 잘못이라 KeyNotFoundException.</summary>
    public static ShortcutDef Find(string id)
        => All.FirstOrDefault(s => s.Id == id) ?? throw new KeyNotFoundException(id);
}
