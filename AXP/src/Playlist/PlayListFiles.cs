using System.Text;

namespace EVRARO;

/// <summary>목록 창의 파일 일 — 옮기기, 폴더 이름 바꾸기, 빈 이름 찾기, .m3u8 읽고 쓰기</summary>
public static class PlayListFiles
{
    /// <summary>옮길 것 하나 — Holds 는 재생 중인 영상이거나 그것을 담은 폴더</summary>
    public sealed record Job(string Source, string Target, bool IsFolder, bool Holds);

    /// <summary>옮긴 결과 — Error "그만둠" 은 그만둔 것, Note 는 옮긴 뒤에 걸린 것</summary>
    public sealed record Outcome(Job Job, bool Moved, string? Error = null, string? Note = null);

    /// <summary>옮기는 중의 보고 — Index 는 1부터, Fraction 은 그 항목 안에서 0..1</summary>
    public sealed record Step(int Index, int Count, string Name, double Fraction);

    private const string Stopped = "그만둠";
    private const string MovingMark = "~옮기는 중~";   // 다른 드라이브로 옮길 때 대상 옆에 두는 사본의 이름 앞머리
    private const string Header = "#EXTM3U";

    /// <summary>이만큼 오래된 옮기는 중의 사본은 끊긴 일의 찌꺼기다</summary>
    public static TimeSpan StaleCopy { get; } = TimeSpan.FromDays(1);

    public static bool IsMovingCopy(string fileName) => fileName.StartsWith(MovingMark, StringComparison.OrdinalIgnoreCase);

    /// <summary>파일이나 폴더를 지운다 — 지우지 못해도 말하지 않는다</summary>
    public static void DeleteQuietly(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
            else File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>차례로 옮긴다. 같은 드라이브면 이름만 옮기고, 다른 드라이브면 대상 옆에 사본을 만든 뒤
    /// 제 이름으로 바꾸고 원본을 지운다. 같은 이름이 있으면 덮어쓰지 않는다.</summary>
    public static Task<List<Outcome>> MoveAsync(IReadOnlyList<Job> jobs, IProgress<Step> progress, CancellationToken token) =>
        Task.Run(() => jobs.Select((job, i) => MoveOne(job, i + 1, jobs.Count, progress, token)).ToList());

    private static Outcome MoveOne(Job job, int index, int count, IProgress<Step> progress, CancellationToken token)
    {
        // Trimming lets a folder path with a trailing separator still yield its name instead of an
        // empty string.
        var name = Path.GetFileName(job.Source.TrimEnd('\\', '/'));
        // Checked per job, so after cancellation every remaining job still gets an Outcome marked
        // Stopped.
        if (token.IsCancellationRequested) return new(job, false, Stopped);
        progress.Report(new(index, count, name, 0));
        // Never overwrites. An existing file or folder of that name ends the job before anything
        // is touched.
        if (File.Exists(job.Target) || Directory.Exists(job.Target)) return new(job, false, "같은 이름이 이미 있습니다 · " + name);

        var dir = Path.GetDirectoryName(job.Target.TrimEnd('\\', '/'))!;
        if (SameVolume(job.Source, dir))
        {
            try { Patiently(() => { if (job.IsFolder) Directory.Move(job.Source, job.Target); else File.Move(job.Source, job.Target); }, job.Holds); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return new(job, false, name + " · " + FileErrors.Describe(e)); }
            return new(job, true);
        }

        // The copy sits in the target's own folder, so the final rename stays on one volume and
        // the target never appears half-written.
        var copy = Path.Combine(dir, MovingMark + Path.GetFileName(job.Target.TrimEnd('\\', '/')));
        DeleteQuietly(copy);   // 끊긴 일이 남긴 사본
        try
        {
            var files = job.IsFolder
                ? Directory.EnumerateFiles(job.Source, "*", SearchOption.AllDirectories).Select(f => new FileInfo(f)).ToList()
                : [new FileInfo(job.Source)];
            // Keeps the divisor at least 1 for empty files or folders, so Fraction stays 0 instead
            // of dividing by zero.
            var total = Math.Max(1, files.Sum(f => f.Length));
            long done = 0;
            if (job.IsFolder)
                foreach (var folder in Directory.EnumerateDirectories(job.Source, "*", SearchOption.AllDirectories).Prepend(job.Source))
                    Directory.CreateDirectory(Path.Combine(copy, Path.GetRelativePath(job.Source, folder)));
            foreach (var file in files)
            {
                var to = job.IsFolder ? Path.Combine(copy, Path.GetRelativePath(job.Source, file.FullName)) : copy;
                CopyFile(file.FullName, to, bytes => progress.Report(new(index, count, name, (double)(done + bytes) / total)), token);
                if (job.IsFolder) File.SetLastWriteTimeUtc(to, file.LastWriteTimeUtc);
                done += file.Length;
            }
            // The copy gets its real name only after every file is written. An interrupted job
            // leaves only a marked copy, never a partial target.
            if (job.IsFolder) Directory.Move(copy, job.Target);
            else
            {
                File.Move(copy, job.Target);
                File.SetLastWriteTimeUtc(job.Target, files[0].LastWriteTimeUtc);
            }
        }
        catch (OperationCanceledException)
        {
            DeleteQuietly(copy);
            return new(job, false, Stopped);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            DeleteQuietly(copy);
            return new(job, false, name + " · " + FileErrors.Describe(e));
        }

        // The source is deleted only after the target is in place. If that delete fails, the job
        // still counts as moved and the failure goes into Note.
        try { Patiently(() => { if (job.IsFolder) Directory.Delete(job.Source, recursive: true); else File.Delete(job.Source); }, job.Holds); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new(job, true, Note: name + " · 원본을 지우지 못했습니다 · " + FileErrors.Describe(e));
        }
        return new(job, true);
    }

    private static void CopyFile(string from, string to, Action<long> copied, CancellationToken token)
    {
        using var source = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read);
        // CreateNew throws if the file exists. That is why the leftover copy is deleted before
        // copying starts.
        using var target = new FileStream(to, FileMode.CreateNew, FileAccess.Write);
        var buffer = new byte[1 << 20];
        long done = 0;
        for (int read; (read = source.Read(buffer)) > 0;)
        {
            // Checked once per 1 MiB chunk, between the read and the write. The partial copy is
            // removed by the caller's catch.
            token.ThrowIfCancellationRequested();
            target.Write(buffer, 0, read);
            copied(done += read);
        }
    }

    /// <summary>재생을 막 놓은 파일은 Windows 가 잠시 더 잡고 있다 — 그동안은 몇 번 다시 해 본다</summary>
    private static void Patiently(Action act, bool holds)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                act();
                return;
            }
            catch (Exception e) when (holds && attempt < 10 && e is IOException or UnauthorizedAccessException)
            {
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>폴더 이름을 바꾼다 — 재생 중인 영상을 담았으면 놓일 때까지 몇 번 다시 해 본다</summary>
    public static Task RenameFolderAsync(string from, string to, bool holdsPlaying) =>
        Task.Run(() => Patiently(() => Directory.Move(from, to), holdsPlaying));

    /// <summary>두 경로가 한 드라이브(마운트)에 있는가 — 그러면 옮기기가 이름 바꾸기로 끝난다</summary>
    public static bool SameVolume(string a, string b) =>
        string.Equals(Volume(a), Volume(b), StringComparison.OrdinalIgnoreCase);

    private static string Volume(string path)
    {
        var full = Path.GetFullPath(path);
        return DriveInfo.GetDrives().Select(d => d.Name)
            .Where(root => (full.TrimEnd('\\', '/') + Path.DirectorySeparatorChar).StartsWith(
                root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            .MaxBy(root => root.Length) ?? Path.GetPathRoot(full) ?? full;
    }

    /// <summary>폴더 안에서 아직 없는 이름 — "새 폴더", "새 폴더 (2)" …</summary>
    public static string FreeName(string folder, string baseName)
    {
        var name = baseName;
        // Tries baseName first, then " (2)", " (3)" … and treats an existing file or folder as
        // taken.
        for (var n = 2; File.Exists(Path.Combine(folder, name)) || Directory.Exists(Path.Combine(folder, name)); n++)
            name = $"{baseName} ({n})";
        return name;
    }

    /// <summary>.m3u8 의 항목을 온전한 경로로 — 목록 폴더 기준의 상대 경로와 온전한 경로를 모두 읽는다.
    /// existingOnly 면 지금 있는 파일만 (끌어 놓은 목록)</summary>
    public static List<string> ReadList(string file, bool existingOnly)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(file))!;
        return File.ReadLines(file)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith('#'))
            .Select(line => Path.GetFullPath(line, folder))
            .Where(path => !existingOnly || File.Exists(path))
            .ToList();
    }

    /// <summary>.m3u8 로 적는다 (UTF-8) — 목록 폴더 아래의 영상은 상대 경로로</summary>
    public static void WriteList(string file, IReadOnlyList<string> videos) =>
        File.WriteAllLines(file, videos.Select(v => Entry(file, v)).Prepend(Header));

    /// <summary>있는 목록 끝에 더한다 — 없거나 비었으면 머리부터 적는다</summary>
    public static void AppendList(string file, IReadOnlyList<string> videos)
    {
        var text = File.Exists(file) ? File.ReadAllText(file) : "";
        // An empty or missing file gets the header first. Text without a final newline gets one,
        // so the first new entry does not join the last line.
        var start = text.Length == 0 ? Header + Environment.NewLine : text.EndsWith('\n') ? "" : Environment.NewLine;
        File.AppendAllText(file, start + string.Concat(videos.Select(v => Entry(file, v) + Environment.NewLine)), new UTF8Encoding(false));
    }

    private static string Entry(string file, string video)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(file))!;
        var full = Path.GetFullPath(video);
        // The trailing separator stops a list in "C:\Music" from treating "C:\Music2\a.mp4" as one
        // of its own files. Only files under the list folder become relative.
        return (full + Path.DirectorySeparatorChar).StartsWith(folder.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            ? Path.GetRelativePath(folder, full) : full;
    }
}
