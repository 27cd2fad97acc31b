using System.Globalization;
using System.Text.Json;
using Xunit;

namespace EVRARO;

public sealed class SettingsTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("ax-settings-").FullName;
    string BookPath => Path.Combine(_folder, CommonSettings.FileName);

    public void Dispose() => Directory.Delete(_folder, true);

    Dictionary<string, JsonElement> Saved()
        => JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(BookPath))!;

    [Fact]
    public void BookWrittenByOneIsReadByAnotherAndDroppedKeysLeaveTheFile()
    {
        var writer = new CommonSettings(_folder);
        // An explicit empty string unbinds the key. It must read back as "" and not fall back to
        // the default.
        writer.SetShortcuts(new Dictionary<string, string> { ["player.play"] = "K", ["player.mute"] = "" });
        writer.SetGeneral(Path.Combine(_folder, "shots"), true);

        // A second instance on the same folder sees the first one's changes through the file.
        var reader = new CommonSettings(_folder);
        Assert.Equal("K", reader.ShortcutFor("player.play"));
        Assert.Equal("", reader.ShortcutFor("player.mute"));
        Assert.True(reader.ForceHotkeys);
        Assert.Equal(Path.Combine(_folder, "shots"), reader.ShotCaptureDirectory);

        writer.SetGeneral(null, false);
        // A null directory removes the key from the file rather than writing null.
        Assert.False(Saved().ContainsKey("shotCaptureDirectory"));
        reader.Reload();
        Assert.NotEqual(Path.Combine(_folder, "shots"), reader.ShotCaptureDirectory);
        Assert.False(reader.ForceHotkeys);
    }

    [Fact]
    public void BadValuesAreIgnoredAndForeignKeysKept()
    {
        // Wrong-typed or unparsable values fall back to defaults. An unknown key such as axe.zoom
        // must survive a save by this book.
        File.WriteAllText(BookPath, """{"forceHotkeys":"maybe","shortcuts":"{not json","axe.zoom":"3"}""");
        var book = new CommonSettings(_folder);
        Assert.False(book.ForceHotkeys);
        Assert.Equal(Shortcuts.Find("player.play").Key, book.ShortcutFor("player.play"));

        book.SetGeneral(null, true);
        Assert.Equal("3", Saved()["axe.zoom"].GetString());

        // A file that is not JSON at all reads like an empty book on Reload, without throwing.
        File.WriteAllText(BookPath, "not json at all");
        book.Reload();
        Assert.False(book.ForceHotkeys);
    }

    [Fact]
    public void CommitOfAChangeKeepsAConcurrentSave()
    {
        var one = new CommonSettings(_folder);
        var two = new CommonSettings(_folder);
        one.SetShortcuts(new Dictionary<string, string> { ["player.play"] = "K" });
        // two was created before one saved, so its save must merge rather than overwrite, keeping
        // player.play = K.
        two.SetShortcuts(new Dictionary<string, string> { ["player.mute"] = "N" });

        Assert.Equal("K", two.ShortcutFor("player.play"));
        var later = new CommonSettings(_folder);
        Assert.Equal("K", later.ShortcutFor("player.play"));
        Assert.Equal("N", later.ShortcutFor("player.mute"));
    }

    [Fact]
    public void AFailedWriteReachesTheCallerAndLeavesNothingHalfWritten()
    {
        var book = new CommonSettings(_folder);
        // A directory at the book's path makes the write fail. Afterwards only that directory may
        // remain in the folder, with no temp file beside it.
        Directory.CreateDirectory(BookPath);
        File.WriteAllText(Path.Combine(BookPath, "kept"), "x");

        Assert.ThrowsAny<IOException>(() => book.SetGeneral(null, true));
        Assert.Equal([BookPath], Directory.GetFileSystemEntries(_folder));
        Assert.Equal("x", File.ReadAllText(Path.Combine(BookPath, "kept")));
    }

    [Fact]
    public void FrameTextRoundTripsInAnyCultureAndJunkIsNull()
    {
        var culture = CultureInfo.CurrentCulture;
        // de-DE writes a comma as the decimal separator, which would clash with the comma between
        // fields if formatting followed the culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            string text = SettingsBook<CommonSettings.State>.FormatFrame(-1920.5, 12, 1280.25, 720);
            Assert.Equal(new StoredFrame(-1920.5, 12, 1280.25, 720), SettingsBook<CommonSettings.State>.ParseFrame(text));
        }
        finally { CultureInfo.CurrentCulture = culture; }

        // Rejected: missing text, too few or too many fields, non-numbers, a zero or negative
        // size, and NaN. Position may be negative, as -1920.5 above shows.
        foreach (var junk in new[] { null, "", "1,2,3", "a,b,c,d", "1,2,0,5", "1,2,3,-4", "1,2,NaN,5", "1,2,3,4,5" })
            Assert.Null(SettingsBook<CommonSettings.State>.ParseFrame(junk));
    }

    // PlayerKeys, 메뉴·풍선 도움말, 구간 편집, 전역 캡처 단축키가 묻는 id.
    static readonly string[] PlayerIds =
    [
        "player.play", "player.seekBack", "player.seekForward", "player.seekBackShort", "player.seekForwardShort",
        "player.seekBackLong", "player.seekForwardLong", "player.frameBack", "player.frameForward", "player.volumeUp",
        "player.volumeDown", "player.mute", "player.prevFile", "player.nextFile", "player.faster", "player.slower",
        "player.normalSpeed", "player.subtitle", "player.fullscreen", "player.fullscreenAlt", "player.leaveFullscreen",
        "player.fitVideo", "player.size50", "player.size100", "player.size150", "player.size200", "player.sizeDesktop",
        "player.playlist", "player.rename", "player.open", "player.frameImage", "player.clearSelection",
        "edit.selectionStart", "edit.selectionEnd", "shot.lastRegion",
    ];

    [Fact]
    public void EveryIdThePlayerAsksForHasItsOwnKey()
    {
        var common = new CommonSettings(_folder);
        foreach (var id in PlayerIds)
        {
            Assert.Equal(id, Shortcuts.Find(id).Id);
            Assert.NotEqual("", common.ShortcutFor(id));
        }
        Assert.Contains(Shortcuts.All, s => s.Group == "창 전환");
        Assert.Equal("", common.ShortcutFor("no.such"));
        // Keys are compared after lowercasing, so no two shortcuts may share a key that differs
        // only in case, defaults included.
        var keys = Shortcuts.All.Select(s => common.ShortcutFor(s.Id).ToLowerInvariant()).ToList();
        Assert.Equal(keys.Count, keys.Distinct().Count());
    }
}
