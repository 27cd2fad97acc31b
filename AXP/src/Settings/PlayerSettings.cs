/*
 * Keeps the media player's preferences as an immutable State record in a SettingsBook file named
 * axp.json, placed in the given folder or in SettingsFolder.Default. Read turns the saved string
 * dictionary into State, and Write turns State back into strings. Setters build a changed copy
 * with `with` and pass it to Commit. Volume, scale, repeat mode and folder lists are cleaned by
 * the same helpers whether they come from disk or from a setter. The root-list edits pass Commit a
 * function of the state rather than a copy already built from Current.
 */
using System.IO;
using System.Text.Json;
using System.Windows;

namespace EVRARO;

public static class PlayerRepeats
{
  public const string Off = "off";
  public const string Sequential = "sequential";
  public const string All = "all";
  public const string One = "one";

  /// <summary>
  /// Read and SetPlayerRepeat accept only these four strings. The match is exact and
  /// case-sensitive, so "Off" or "ALL" is ignored.
  /// </summary>
  public static readonly string[] Modes = [Off, Sequential, All, One];
}

public sealed class PlayerSettings(string? folder = null)
  : SettingsBook<PlayerSettings.State>(
      Path.Combine(folder ?? SettingsFolder.Default, FileName),
      new State())
{
  public const string FileName = "axp.json";
  public const double DefaultPlayerVolume = 0.8;

  public bool PlaylistThumbs => Current.PlaylistThumbs;
  public double PlaylistScale => Current.PlaylistScale;
  public bool PlaylistOpen => Current.PlaylistOpen;
  public double PlayerVolume => Current.PlayerVolume;
  public bool PlayerTopmost => Current.PlayerTopmost;
  public string PlayerRepeat => Current.PlayerRepeat;
  public bool PlayerHideCursor => Current.PlayerHideCursor;
  public bool PlayerKeepAwake => Current.PlayerKeepAwake;
  public bool PlayerNormalize => Current.PlayerNormalize;
  public bool AiSubsAutoSave => Current.AiSubsAutoSave;
  public IReadOnlyList<string> PlaylistRoots => Current.PlaylistRoots ?? Array.Empty<string>();
  public Rect? Bounds => Current.Bounds;

  /// <summary>
  /// Each key replaces the default only when it is present and parses or validates, so one damaged
  /// entry leaves the rest intact. bool.TryParse accepts the "True"/"False" text that Write
  /// produces with ToString.
  /// </summary>
  protected override void Read(Dictionary<string, string> saved, ref State state)
  {
    if (bool.TryParse(saved.GetValueOrDefault("playlistThumbs"), out var thumbs))
      state = state with { PlaylistThumbs = thumbs };
    if (Number(saved, "playlistScale") is { } scale)
      state = state with { PlaylistScale = PlayList.CleanScale(scale) };
    if (Number(saved, "playerVolume") is { } volume)
      state = state with { PlayerVolume = CleanVolume(volume) };
    if (bool.TryParse(saved.GetValueOrDefault("playerTopmost"), out var topmost))
      state = state with { PlayerTopmost = topmost };
    if (saved.TryGetValue("playerRepeat", out var repeat) && PlayerRepeats.Modes.Contains(repeat))
      state = state with { PlayerRepeat = repeat };
    if (bool.TryParse(saved.GetValueOrDefault("playerHideCursor"), out var hideCursor))
      state = state with { PlayerHideCursor = hideCursor };
    if (bool.TryParse(saved.GetValueOrDefault("playerKeepAwake"), out var keepAwake))
      state = state with { PlayerKeepAwake = keepAwake };
    if (bool.TryParse(saved.GetValueOrDefault("playerNormalize"), out var normalize))
      state = state with { PlayerNormalize = normalize };
    if (bool.TryParse(saved.GetValueOrDefault("playlistOpen"), out var open))
      state = state with { PlaylistOpen = open };
    if (bool.TryParse(saved.GetValueOrDefault("aiSubsAutoSave"), out var autoSave))
      state = state with { AiSubsAutoSave = autoSave };
    // Bounds is the only field always replaced, with whatever ShotSettings.ToRect makes of the
    // stored frame. No present-or-valid check guards it.
    state = state with { Bounds = ShotSettings.ToRect(ParseFrame(saved.GetValueOrDefault("playerBounds"))) };
    // Stored roots pass through SettingsFolder.FromStored first, then CleanRoots. A hand-edited
    // relative or duplicate entry therefore never reaches State.
    if (Json<string[]>(saved, "playlistRoots") is { } folders)
      state = state with { PlaylistRoots = CleanRoots(folders.Select(SettingsFolder.FromStored)) };
  }

  /// <summary>
  /// playerBounds is the one key Write can leave out.
  /// </summary>
  protected override IReadOnlyCollection<string> Dropped => ["playerBounds"];

  protected override Dictionary<string, string> Write(State state)
  {
    var values = new Dictionary<string, string>
    {
      ["playlistThumbs"] = state.PlaylistThumbs.ToString(),
      ["playlistScale"] = Text(state.PlaylistScale),
      ["playerVolume"] = Text(state.PlayerVolume),
      ["playerTopmost"] = state.PlayerTopmost.ToString(),
      ["playerRepeat"] = state.PlayerRepeat,
      ["playerHideCursor"] = state.PlayerHideCursor.ToString(),
      ["playerKeepAwake"] = state.PlayerKeepAwake.ToString(),
      ["playerNormalize"] = state.PlayerNormalize.ToString(),
      ["playlistOpen"] = state.PlaylistOpen.ToString(),
      ["aiSubsAutoSave"] = state.AiSubsAutoSave.ToString(),
      ["playlistRoots"] = JsonSerializer.Serialize((state.PlaylistRoots ?? Array.Empty<string>()).Select(SettingsFolder.ToStored).ToArray())
    };
    // The frame is written only when Bounds has a value. Otherwise the key is absent from the
    // result.
    if (state.Bounds is { } bounds)
      values["playerBounds"] = FormatFrame(bounds.X, bounds.Y, bounds.Width, bounds.Height);
    return values;
  }

  /// <summary>
  /// Keeps non-blank, fully qualified paths. It strips trailing separators, then drops
  /// case-insensitive duplicates and keeps the first. For example, "C:\Music\" becomes "C:\Music",
  /// a later "c:\music" is dropped, and "Music" is removed. "C:\" has length 3, so it keeps its
  /// separator.
  /// </summary>
  static string[] CleanRoots(IEnumerable<string> folders) => folders
    .Where(f => !string.IsNullOrWhiteSpace(f) && Path.IsPathFullyQualified(f))
    .Select(f => f.Length > 3 ? f.TrimEnd('\\', '/') : f)
    .Distinct(StringComparer.OrdinalIgnoreCase)
    .ToArray();

  /// <summary>
  /// NaN or infinity falls back to 0.8. Finite values are clamped, so 1.5 becomes 1 and -0.2
  /// becomes 0.
  /// </summary>
  public static double CleanVolume(double value)
    => double.IsFinite(value) ? Math.Clamp(value, 0, 1) : DefaultPlayerVolume;

  public void SetPlaylistView(bool thumbs, double scale)
    => Commit(Current with { PlaylistThumbs = thumbs, PlaylistScale = PlayList.CleanScale(scale) });

  public void SetPlayer(double volume, bool topmost)
    => Commit(Current with { PlayerVolume = CleanVolume(volume), PlayerTopmost = topmost });

  public void SetPlayerRepeat(string mode)
  {
    if (PlayerRepeats.Modes.Contains(mode))
      Commit(Current with { PlayerRepeat = mode });
  }

  public void SetPlayerHideCursor(bool on) => Commit(Current with { PlayerHideCursor = on });

  public void SetPlayerKeepAwake(bool on) => Commit(Current with { PlayerKeepAwake = on });

  public void SetPlayerNormalize(bool on) => Commit(Current with { PlayerNormalize = on });

  public void SetAiSubsAutoSave(bool on) => Commit(Current with { AiSubsAutoSave = on });

  public void SetPlaylistOpen(bool open)
  {
    // Commits only when the value actually changes.
    if (open != PlaylistOpen) Commit(Current with { PlaylistOpen = open });
  }

  public void SetBounds(Rect bounds)
  {
    // A zero or negative width or height is ignored, and so is a rectangle equal to the stored
    // one. Neither one commits.
    if (bounds.Width <= 0 || bounds.Height <= 0 || bounds == Current.Bounds) return;
    Commit(Current with { Bounds = bounds });
  }

  public void SetPlaylistRoots(IEnumerable<string> folders)
    => Commit(Current with { PlaylistRoots = CleanRoots(folders) });

  /// <summary>
  /// The appended folder goes through CleanRoots. A relative path or one already listed, ignoring
  /// case and trailing separators, leaves the list unchanged.
  /// </summary>
  public void AddPlaylistRoot(string folder)
    => Commit(latest => latest with
    {
      PlaylistRoots = CleanRoots((latest.PlaylistRoots ?? Array.Empty<string>()).Append(folder)),
    });

  /// <summary>
  /// SameFolder ignores case and trailing separators, so "D:\Clips/" removes a stored "d:\clips".
  /// </summary>
  public void RemovePlaylistRoot(string folder)
    => Commit(latest => latest with
    {
      PlaylistRoots = CleanRoots((latest.PlaylistRoots ?? Array.Empty<string>()).Where(f => !SameFolder(f, folder))),
    });

  /// <summary>
  /// Every root is mapped through follow and then recleaned. A root mapped to a relative path
  /// disappears, and two roots mapped to the same folder collapse into one.
  /// </summary>
  public void RetargetPlaylistRoots(Func<string, string> follow)
    => Commit(latest => latest with
    {
      PlaylistRoots = CleanRoots((latest.PlaylistRoots ?? Array.Empty<string>()).Select(follow)),
    });

  static bool SameFolder(string a, string b) => string.Equals(
    a.TrimEnd('\\', '/'), b.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// These defaults apply to any key Read cannot use. A null PlaylistRoots is read as an empty list
  /// by the property, by Write and by the root edits.
  /// </summary>
  public sealed record State(
    bool PlaylistThumbs = false,
    double PlaylistScale = 1.0,
    double PlayerVolume = DefaultPlayerVolume,
    bool PlayerTopmost = false,
    IReadOnlyList<string>? PlaylistRoots = null,
    string PlayerRepeat = PlayerRepeats.Off,
    bool PlayerHideCursor = true,
    bool PlayerKeepAwake = true,
    bool PlayerNormalize = false,
    Rect? Bounds = null,
    bool PlaylistOpen = false,
    bool AiSubsAutoSave = true);
}
