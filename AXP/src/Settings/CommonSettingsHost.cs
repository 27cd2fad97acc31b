namespace EVRARO;

/// <summary>설정 페이지.</summary>
public enum SettingsPage { General, Help }

/// <summary>공통 설정 창에 도구마다 건네는 것: 공통 설정, 정보, 보일 단축키 줄, 단축키 중계, 알림.</summary>
public abstract class CommonSettingsHost(CommonSettings common, Func<HotkeyRelay?> relay, Action<string> notify)
{
    public CommonSettings Common => common;

    /// <summary>이 도구가 지금 돌리는 단축키 중계(없으면 null).</summary>
    public HotkeyRelay? Relay => relay();

    public void Notify(string text) => notify(text);

    public abstract SettingsAbout About { get; }

    /// <summary>단축키 페이지에 보일 줄.</summary>
    public virtual IReadOnlyList<ShortcutDef> ShortcutRows => Shortcuts.All;
}
