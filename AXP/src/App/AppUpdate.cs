using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace EVRARO;

/// <summary>
/// 앱 쪽 업데이트: 백그라운드에서 피드에 더 새 빌드가 있는지 묻고 받아 두었다가, 끝날 때 AX Tools 에 넘긴다
/// (설치와 다시 열기는 <see cref="UpdateFinish"/>). 피드 주소는 설정 폴더의 update-feed.txt 한 줄이고,
/// 없으면 묻지 않는다. 피드는 https(이 컴퓨터 안이면 http 도)로, 주소/제품.json 에 {"version", "url", "sha256"} 을 내놓는다
/// (url 은 zip, 피드에 대한 상대 주소여도 된다). 받은 zip 의 SHA-256 이 피드와 다르면 깔지 않는다.
/// </summary>
public static class AppUpdate
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
    static volatile string? _staged;
    static Func<string[]>? _adminArgs;

    static string FeedFile => Path.Combine(SettingsFolder.Default, "update-feed.txt");

    sealed record Offer(string Version, string Url, string? Sha256);

    /// <summary>
    /// 더 새 빌드가 있으면 받아 둔다. silent 면 새 것이 없거나 묻지 못했을 때 아무 말도 하지 않는다.
    /// adminArgs 는 끝날 때 앱을 다시 여는 인자(지금 파일과 자리)를 준다.
    /// </summary>
    public static void CheckInBackground(string product, bool silent, Func<string[]> adminArgs) => Task.Run(async () =>
    {
        try
        {
            if (!File.Exists(FeedFile)) return;
            // The trailing slash is trimmed, so "…/feed/" and "…/feed" both lead to
            // "…/feed/product.json".
            var feed = new Uri(File.ReadAllText(FeedFile).Trim().TrimEnd('/') + "/" + product + ".json");
            // Plain http is accepted only for an address on this computer.
            if (feed.Scheme != Uri.UriSchemeHttps && !feed.IsLoopback)
                throw new InvalidDataException("업데이트 피드는 https 주소여야 합니다: " + feed);
            var offer = JsonSerializer.Deserialize<Offer>(await Http.GetStringAsync(feed), JsonSerializerOptions.Web);
            // A version that cannot be parsed, or one no newer than the running build, counts as
            // nothing new.
            if (offer is null || !Version.TryParse(offer.Version, out var version)
                || version <= Assembly.GetEntryAssembly()?.GetName().Version)
            {
                if (!silent) Tell("새 버전이 없습니다.");
                return;
            }
            // A relative url is resolved against the feed's own address.
            var package = await Http.GetByteArrayAsync(new Uri(feed, offer.Url));
            // A feed entry without sha256 never matches, so nothing is installed from it.
            if (!Convert.ToHexString(SHA256.HashData(package)).Equals(offer.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"받은 {product} {version} 의 SHA-256 이 피드와 다릅니다");
            var folder = Path.Combine(SettingsFolder.Default, "update", product);
            // An earlier download is removed first, so its files cannot mix with this one.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            ZipFile.ExtractToDirectory(new MemoryStream(package), folder);
            // _adminArgs is set before the volatile _staged. ApplyOnExit reads _staged first, so
            // it finds the arguments already in place.
            _adminArgs = adminArgs;
            _staged = folder;
            if (!silent) Tell($"{product} {version} 을 받았습니다. 끝낼 때 설치합니다.");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or UriFormatException
                                      or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            CrashGuard.Log("update", e);
            if (!silent) Tell("업데이트를 확인하지 못했습니다.");
        }
    });

    /// <summary>받아 둔 업데이트가 있으면 AX Tools 를 넘겨받기 인자로 띄운다. AX Tools 는 이 프로세스가 끝나기를 기다려 설치한다.</summary>
    public static void ApplyOnExit()
    {
        if (_staged is not { } staged) return;
        // Cleared before launching, so a second call starts nothing.
        _staged = null;
        try
        {
            var start = new ProcessStartInfo(Path.Combine(ToolTable.Folder, "AXTools.exe")) { UseShellExecute = false };
            // Order of the arguments: flag, this process id to wait on, staged folder, this
            // executable, then the reopen arguments.
            string[] args = [UpdateFinish.Flag, Environment.ProcessId.ToString(), staged, Environment.ProcessPath!, .. _adminArgs?.Invoke() ?? []];
            foreach (var arg in args) start.ArgumentList.Add(arg);
            // Not waited on. AX Tools waits for this process to end, not the other way round.
            Process.Start(start)?.Dispose();
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            CrashGuard.Log("update", e);
        }
    }

    /// <summary>silent 가 아닐 때의 한마디. WPF 없이 알리는 가장 작은 길: Windows 메시지 상자.</summary>
    static void Tell(string text)
    {
        if (OperatingSystem.IsWindows()) MessageBox(0, text, "AX 업데이트", 0x40);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int MessageBox(nint owner, string text, string caption, uint type);
}
