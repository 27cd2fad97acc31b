using System.Collections.Concurrent;
using Xunit;

namespace EVRARO;

/// <summary>목록 창의 순서와 파일 일 — 재생 순서, 옮기기, .m3u8, 폴더 지켜보기</summary>
public sealed class PlaylistTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("ax-playlist-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    string Made(string relative, int bytes = 16)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    sealed class Inline(Action<PlayListFiles.Step> report) : IProgress<PlayListFiles.Step>
    {
        public void Report(PlayListFiles.Step value) => report(value);
    }

    static readonly IProgress<PlayListFiles.Step> Quiet = new Inline(_ => { });

    [Fact]
    public void QueueFollowsSiblingsThenAMadeListSkippingMissingFiles()
    {
        var (a, b, c, d) = ("/v/a.mp4", "/v/b.mp4", "/v/c.mp4", "/v/d.mp4");
        var queue = new PlayQueue { Siblings = [a, b, c], Playing = "/v/x/../B.MP4" };   // Windows 처럼 같은 파일
        // Playing lands on b in Siblings, so +1 gives c and -1 gives a.
        Assert.Equal(c, queue.Neighbour(1, _ => true));
        Assert.Equal(a, queue.Neighbour(-1, _ => true));

        queue.Items = [d, b, c, a];   // 만든 목록이 폴더 이웃보다 앞선다
        Assert.Equal(d, queue.Neighbour(-1, _ => true));
        // The predicate skips entries: +1 from b passes over c to reach a. When only b passes,
        // there is no neighbour and the result is null.
        Assert.Equal(a, queue.Neighbour(1, p => p != c));
        Assert.Null(queue.Neighbour(1, p => p == b));

        queue.Existing = [b, d];      // 단추는 지금 있는 것만 센다
        // b is at index 1 of Items; nothing after it exists, but d before it does.
        Assert.False(queue.HasNeighbour(1));
        Assert.True(queue.HasNeighbour(-1));
    }

    [Fact]
    public void RepeatAllWrapsToTheFirstOrLastExistingFile()
    {
        var queue = new PlayQueue { Items = ["/v/a.mp4", "/v/b.mp4", "/v/c.mp4"], Playing = "/v/c.mp4" };
        // Neighbour does not wrap past the end. Edge gives the first or last accepted item for
        // repeat-all.
        Assert.Null(queue.Neighbour(1, _ => true));
        // Edge(1) scans from the front, skipping a; Edge(-1) scans from the back, skipping c. Both
        // land on b.
        Assert.Equal("/v/b.mp4", queue.Edge(1, p => p != "/v/a.mp4"));
        Assert.Equal("/v/b.mp4", queue.Edge(-1, p => p != "/v/c.mp4"));
        Assert.Null(queue.Edge(1, _ => false));
    }

    /// <summary>다른 드라이브는 /dev/shm (tmpfs) 에서 가져온다</summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task MovesFilesAndAFolder(bool acrossVolumes)
    {
        // /dev/shm is a tmpfs mount, so the source is on another volume than _root; the finally
        // removes it because Dispose only cleans _root.
        var from = acrossVolumes ? Path.Combine("/dev/shm", $"ax-playlist-{Guid.NewGuid():N}") : Path.Combine(_root, "from");
        Directory.CreateDirectory(Path.Combine(from, "season", "extra"));
        try
        {
            File.WriteAllText(Path.Combine(from, "a.mp4"), "film");
            File.WriteAllText(Path.Combine(from, "season", "extra", "b.mkv"), "episode");
            var to = Directory.CreateDirectory(Path.Combine(_root, "to")).FullName;
            Assert.Equal(!acrossVolumes, PlayListFiles.SameVolume(from, to));

            var outcomes = await PlayListFiles.MoveAsync(
                [new(Path.Combine(from, "a.mp4"), Path.Combine(to, "a.mp4"), false, false),
                 new(Path.Combine(from, "season"), Path.Combine(to, "season"), true, false)], Quiet, default);

            Assert.All(outcomes, o => Assert.True(o.Moved, o.Error));
            Assert.Equal("film", File.ReadAllText(Path.Combine(to, "a.mp4")));
            Assert.Equal("episode", File.ReadAllText(Path.Combine(to, "season", "extra", "b.mkv")));
            // The source folder must end up empty, with the nested season/extra tree gone as well.
            Assert.Empty(Directory.GetFileSystemEntries(from));
            Assert.Equal(["a.mp4", "season"], Directory.GetFileSystemEntries(to).Select(Path.GetFileName).Order());
        }
        finally { PlayListFiles.DeleteQuietly(from); }
    }

    [Fact]
    public async Task ANameClashIsNotOverwritten()
    {
        // Sizes 1 and 2 tell the files apart, so the length check proves the target was not
        // overwritten.
        var source = Made("from/a.mp4", 1);
        var taken = Made("to/a.mp4", 2);
        var outcomes = await PlayListFiles.MoveAsync([new(source, taken, false, false)], Quiet, default);
        Assert.False(outcomes[0].Moved);
        Assert.Contains("같은 이름", outcomes[0].Error);
        Assert.Equal(2, new FileInfo(taken).Length);
        Assert.True(File.Exists(source));
    }

    [Fact]
    public async Task ACancelAcrossVolumesLeavesNoMovingCopy()
    {
        // 8 << 20 = 8 MiB on tmpfs, so the cancel fires on a progress step with Fraction above
        // zero while the copy is under way.
        var source = Path.Combine("/dev/shm", $"ax-playlist-{Guid.NewGuid():N}.mp4");
        File.WriteAllBytes(source, new byte[8 << 20]);
        try
        {
            var to = Directory.CreateDirectory(Path.Combine(_root, "to")).FullName;
            using var stop = new CancellationTokenSource();
            var outcomes = await PlayListFiles.MoveAsync(
                [new(source, Path.Combine(to, "a.mp4"), false, false), new(Made("b.mp4"), Path.Combine(to, "b.mp4"), false, false)],
                new Inline(step => { if (step.Fraction > 0) stop.Cancel(); }), stop.Token);

            // Both entries report the cancel, including b.mp4, which was never started. The target
            // keeps no partial copy, and the source keeps all 8 MiB.
            Assert.Equal(["그만둠", "그만둠"], outcomes.Select(o => o.Error));
            Assert.Empty(Directory.GetFileSystemEntries(to));
            Assert.Equal(8 << 20, new FileInfo(source).Length);
        }
        finally { File.Delete(source); }
    }

    [Fact]
    public void ListsRoundTripWithRelativeEntries()
    {
        var list = Path.Combine(_root, "lists", "재생목록.m3u8");
        var (near, below, outside) = (Made("lists/a.mp4"), Made("lists/sub/b.mp4"), Made("c.mp4"));
        var later = Path.Combine(_root, "lists", "d.mp4");   // 아직 없는 파일

        PlayListFiles.WriteList(list, [near, below]);
        PlayListFiles.AppendList(list, [outside, later]);

        // Entries under the list's folder are written relative to it, while the one outside stays
        // absolute. A file that does not exist yet is still written.
        Assert.Equal(["#EXTM3U", "a.mp4", Path.Combine("sub", "b.mp4"), outside, "d.mp4"], File.ReadAllLines(list));
        Assert.Equal([near, below, outside, later], PlayListFiles.ReadList(list, false));
        // With true, entries whose file is missing are dropped, so d.mp4 goes.
        Assert.Equal([near, below, outside], PlayListFiles.ReadList(list, true));

        var fresh = Path.Combine(_root, "new.m3u8");   // 없는 목록에 더하면 머리부터
        PlayListFiles.AppendList(fresh, [near]);
        // The relative path is taken from the new list's own folder, _root, which gives
        // "lists/a.mp4".
        Assert.Equal(["#EXTM3U", Path.Combine("lists", "a.mp4")], File.ReadAllLines(fresh));
    }

    [Fact]
    public async Task FolderWatchReportsANewFileBelowAWatchedFolder()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, "watched", "inner")).FullName;
        var touched = new BlockingCollection<string>();
        // The new file is created one level below the watched folder, so the watch must cover
        // nested folders.
        using var watch = new FolderWatch(touched.Add, false, null);
        watch.Watch([Path.Combine(_root, "watched")]);

        var arrived = Path.Combine(folder, "new.mp4");
        await File.WriteAllTextAsync(arrived, "");
        Assert.True(touched.TryTake(out var path, TimeSpan.FromSeconds(5)));
        Assert.Equal(arrived, path);
    }
}
