using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;

namespace EVRARO;

/// <summary>영상의 그림 — ffmpeg 로 뽑은 한 장을 설정 폴더의 axp-thumbs 에 둔다. 그림으로 읽는 것은 Thumbnails.Image.cs</summary>
public static partial class Thumbnails
{
    private static readonly SemaphoreSlim Gate = new(2);   // ffmpeg 는 둘까지만 — 그림 보기가 한꺼번에 청한다
    private static string Folder => Path.Combine(SettingsFolder.Default, "axp-thumbs");

    private static string Key(string video) =>
        Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(video).ToUpperInvariant())));

    /// <summary>저장해 둔 그림 파일 — 없거나 영상보다 오래됐으면 만든다. 뽑을 수 없으면 null</summary>
    internal static async Task<string?> FileAsync(string video, int pixels, CancellationToken token)
    {
        var file = Path.Combine(Folder, $"{Key(video)}-{pixels}.jpg");
        if (!File.Exists(video)) return null;
        if (File.Exists(file) && File.GetLastWriteTimeUtc(file) >= File.GetLastWriteTimeUtc(video)) return file;

        var temp = Path.Combine(Folder, $"{Key(video)}-{pixels}.{Guid.NewGuid():N}.jpg");
        await Gate.WaitAsync(token);
        try
        {
            Directory.CreateDirectory(Folder);
            // 들머리의 검은 화면을 피해 몇 초 뒤에서 — 그보다 짧은 영상이면 처음에서
            foreach (var at in new[] { "5", "0" })
            {
                using var process = MediaTools.Start("ffmpeg",
                    ["-hide_banner", "-loglevel", "error", "-nostdin", "-ss", at, "-i", video,
                     "-frames:v", "1", "-vf", $"scale={pixels}:-2", "-q:v", "4", "-y", temp], ToolPriority.Background);
                using var kill = MediaTools.KillOnCancel(process, token);
                _ = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
                _ = process.StandardError.ReadToEndAsync(CancellationToken.None);
                await process.WaitForExitAsync(CancellationToken.None);
                token.ThrowIfCancellationRequested();
                if (File.Exists(temp) && new FileInfo(temp).Length > 0)
                {
                    File.Move(temp, file, overwrite: true);
                    return file;
                }
            }
            return null;
        }
        catch (Win32Exception) { return null; }   // ffmpeg 가 없다 — 그림 없이 보인다
        finally
        {
            PlayListFiles.DeleteQuietly(temp);     // 그만뒀거나 뽑지 못한 것
            Gate.Release();
        }
    }

    /// <summary>영상이 옮겨 갔다 — 만들어 둔 그림도 새 경로의 것으로</summary>
    public static void Carry(string from, string to)
    {
        try
        {
            if (!Directory.Exists(Folder)) return;
            var old = Key(from);
            foreach (var file in Directory.EnumerateFiles(Folder, old + "-*.jpg").ToList())
                File.Move(file, Path.Combine(Folder, Key(to) + Path.GetFileName(file)[old.Length..]), overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
