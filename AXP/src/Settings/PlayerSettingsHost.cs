using System.Windows;

#pragma warning disable IDE0040

namespace EVRARO;

/// <summary>AXP의 공통 설정 화면.</summary>
public sealed class PlayerSettingsHost : CommonSettingsHost
{
  public override SettingsAbout About { get; } = SettingsAbout.For("axp");

  public PlayerSettingsHost()
    : base(PlayerHost.Common, () => PlayerHost.Relay, text => PlayerHost.Window?.Notify(text)) { }

  /// <summary>
  /// 단축키 설정에 보이는 목록.
  /// 플레이어 영역 전부 + 구간 편집 줄 + 창 전환.
  /// </summary>
  public override IReadOnlyList<ShortcutDef> ShortcutRows => Rows;

  /// <summary>
  /// clearSelection is taken out of the player rows and added back after the two edit rows, so it
  /// sits right under them. The edit rows are relabelled into the "플레이어" group, so all of them show
  /// under one heading.
  /// </summary>
  static readonly IReadOnlyList<ShortcutDef> Rows =
  [
    .. Shortcuts.All.Where(s => s.Area == ShortcutArea.Player && s.Id != "player.clearSelection"),
    Shortcuts.Find("edit.selectionStart") with { Group = "플레이어", Label = "구간 시작" },
    Shortcuts.Find("edit.selectionEnd") with { Group = "플레이어", Label = "구간 끝" },
    Shortcuts.Find("player.clearSelection"),
    .. Shortcuts.All.Where(s => s.Group == "창 전환"),
  ];
}
