using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace EVRARO;

/// <summary>The model pack 'AI 자막 만들기' fetches once: a whisper.cpp build that hears the speech,
/// a llama.cpp build that turns it into Korean, and the GGML models. Each is checked against a
/// fixed SHA-256; archives are unpacked under settings, models are kept beside them.</summary>
internal static class AiSubsPack
{
    public const string WhisperModel = "ggml-large-v3-turbo.bin";
    public const string VadModel     = "ggml-silero-v5.1.2.bin";
    public const string TranslateModel = "Hy-MT2-7B-Q4_K_M.gguf";

    private const string WhisperFolder = "whisper";
    private const string LlamaFolder   = "llama";
    private const string DoneMark      = ".done";
    private const int    Retries       = 3;

    /// <summary>
    /// Models no longer in Files are deleted on every download, together with their partial pieces,
    /// to give back disk space.
    /// </summary>
    private static readonly string[] Obsolete = ["Hy-MT2-1.8B-Q4_K_M.gguf"];

    /// <summary>
    /// This is the download order. Size only feeds progress and the memory checks; the SHA-256 is
    /// what accepts a file.
    /// </summary>
    public static readonly AiSubsFile[] Files =
    [
        new("음성 인식 엔진", "whisper-bin-win-cuda-12.4.0-x64.zip",
            "https://github.com/ggml-org/whisper.cpp/releases/download/b5454/whisper-bin-win-cuda-12.4.0-x64.zip",
            684_913_404L, "afef0b881c500958921c3f5523b50e59ee2ec9b6f5cbd25b324c51ed308a957a", WhisperFolder),
        new("번역 엔진", "llama-b12014-bin-win-vulkan-x64.zip",
            "https://github.com/ggml-org/llama.cpp/releases/download/b12014/llama-b12014-bin-win-vulkan-x64.zip",
            37_500_000L, "e3712df80ab21c81051f43ac6edd9f4c8faefb8f7f760d971a578a78d6bbbdac", LlamaFolder),
        new("음성 구간 모델", VadModel,
            "https://huggingface.co/ggml-org/whisper-vad/resolve/main/" + VadModel,
            885_098L, "29940d98d42b91fbd05ce489f3ecf7c72f0a42f027e4875919a28fb4c04ea2cf"),
        new("번역 모델", TranslateModel,
            "https://huggingface.co/tencent/Hy-MT2-7B-GGUF/resolve/main/" + TranslateModel,
            4_624_648_896L, "9f96256500f3fc1ab4d64336b58f52a949a95ad7516b0c229476eef782f9f77b"),
        new("음성 인식 모델", WhisperModel,
            "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/" + WhisperModel,
            1_624_555_275L, "1fc70f774d38eb169993ac391eea357ef47c88757ef72ee5943879b7e8e2bc69"),
    ];

    /// <summary>Whether an NVIDIA driver is installed — ask nothing about the card itself, just
    /// whether its driver library is present.</summary>
    public static bool HasNvidia
        => File.Exists(Path.Combine(Environment.SystemDirectory, "nvcuda.dll"));

    /// <summary>Room needed to run graphics translation: the translation and speech models on
    /// the card plus compute buffers.</summary>
    public static long GraphicsNeed => Files
        .Where(f => f.Name is TranslateModel or WhisperModel)
        .Sum(f => f.Size) + 1_000_000_000L;

    /// <summary>
    /// An unknown amount of memory counts as enough, so a failed probe never blocks.
    /// </summary>
    public static bool GraphicsEnough(long? memory) => !memory.HasValue || memory >= GraphicsNeed;

    /// <summary>Room the card needs free for the two models plus compute buffers.</summary>
    public static long ServerNeed => Files
        .Where(f => f.Name is TranslateModel or WhisperModel)
        .Sum(f => f.Size) + 500_000_000L;

    /// <summary>Whether the card has enough free for the model to live there rather than be
    /// streamed over the bus — checked against what the driver still shows as free now.</summary>
    public static bool GraphicsFreeEnough(long? free) => !free.HasValue || free >= ServerNeed;

    /// <summary>Memory the card still shows free right now, if its driver reports it — asked
    /// rather than trusting the spec, as another program may already hold some of the card.</summary>
    public static long? GraphicsFree()
    {
        var tool = Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe");
        if (!File.Exists(tool)) return null;
        try
        {
            var start = new ProcessStartInfo(tool)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            start.ArgumentList.Add("--query-gpu=memory.free");
            start.ArgumentList.Add("--format=csv,noheader,nounits");
            using var process = Process.Start(start);
            if (process == null) return null;
            // Output is read before waiting, so the tool cannot stall on a full pipe while this
            // waits on it.
            var output = process.StandardOutput.ReadToEndAsync();
            // After 5 seconds the tool is killed and the amount counts as unknown.
            if (!process.WaitForExit(5_000)) { MediaTools.Kill(process); return null; }
            return ParseFree(output.GetAwaiter().GetResult());
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only the first line is read (the first card), in MiB: "8192" gives 8,589,934,592 bytes. Text
    /// that is negative or does not parse gives null.
    /// </summary>
    internal static long? ParseFree(string output)
        => long.TryParse(output
               .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
               .FirstOrDefault(), System.Globalization.NumberStyles.Integer,
               System.Globalization.CultureInfo.InvariantCulture, out var mb) && mb >= 0
        ? mb * 1024L * 1024L
        : null;

    /// <summary>The card's memory in bytes, read from the GPU driver's registry entry — the
    /// driver's 64-bit record holds the full figure. Non-NVIDIA adapters and non-adapter
    /// entries are counted out; null when the record can't be read.</summary>
    public static long? GraphicsMemory()
    {
        try
        {
            using var adapters = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (adapters == null) return null;
            long best = 0;
            // Adapter entries have all-digit names such as "0000"; other subkeys are skipped.
            foreach (var sub in adapters.GetSubKeyNames().Where(n => n.All(char.IsDigit)))
            {
                using var key = adapters.OpenSubKey(sub);
                if (key?.GetValue("ProviderName") is not string provider
                    || !provider.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
                    continue;
                // The value counts only when it is stored as a 64-bit number. With several NVIDIA
                // adapters, the largest wins.
                if (key.GetValue("HardwareInformation.qwMemorySize") is long size)
                    best = Math.Max(best, size);
            }
            return best > 0 ? best : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    public static string Folder => Path.Combine(SettingsFolder.Default, "ai-subs");
    public static string Models => Path.Combine(Folder, "models");
    public static string LogFile => Path.Combine(Folder, "last-run.log");
    public static string WhisperServer => Path.Combine(Folder, WhisperFolder, "Release", "whisper-server.exe");
    public static string LlamaServer => Path.Combine(Folder, LlamaFolder, "llama-server.exe");
    public static long TotalSize => Files.Sum(f => f.Size);

    /// <summary>
    /// For an archive, the target is the marker inside its folder; for a model, it is the file
    /// itself.
    /// </summary>
    private static string Target(AiSubsFile file)
        => file.Folder is { } folder ? Path.Combine(Folder, folder, DoneMark) : Path.Combine(Models, file.Name);

    /// <summary>
    /// Ready depends on the markers, so an unpack cut short before its marker counts as not ready.
    /// </summary>
    public static bool IsReady => Files.All(f => File.Exists(Target(f)));

    /// <summary>Stops a download after 30 seconds with no bytes: slow links trickle but keep going,
    /// so only a connection that has stopped entirely fires.</summary>
    public static Task DownloadAsync(IProgress<AiSubsProgress> progress, CancellationToken token)
        => DownloadAsync(Files, progress, token, StallLimit);

    internal static async Task DownloadAsync(IReadOnlyList<AiSubsFile> files, IProgress<AiSubsProgress> progress, CancellationToken token, TimeSpan stall)
    {
        // Every piece, archives included, is written as a .part file under Models, so that folder
        // must exist first.
        Directory.CreateDirectory(Models);
        foreach (var name in Obsolete)
        {
            File.Delete(Path.Combine(Models, name));
            File.Delete(Path.Combine(Models, name + ".part"));
        }
        var total = files.Sum(f => f.Size);
        // Files already done count from the start, so progress continues at the right point.
        var finished = files.Where(f => File.Exists(Target(f))).Sum(f => f.Size);
        // There is no whole-request timeout: a file of several GB can outlast any fixed limit. The
        // stall watchdog bounds it instead.
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("AX-ELRENEX");
        foreach (var file in files)
        {
            if (File.Exists(Target(file))) continue;
            var part = Path.Combine(Models, file.Name + ".part");
            await FetchAsync(http, file, part, finished, total, progress, stall, token).ConfigureAwait(false);
            // While hashing, the bar shows this file as fully received.
            progress.Report(new AiSubsProgress(file.Label + " 확인", finished + file.Size, total));
            var got = await HashAsync(part, token).ConfigureAwait(false);
            if (!string.Equals(got, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // A mismatched piece is deleted so the next try starts from zero instead of
                // resuming bad bytes.
                File.Delete(part);
                throw new InvalidDataException(file.Name + " 의 해시가 다릅니다 · 받은 " + got);
            }
            // An archive is unpacked into its own folder and replaces itself with a marker.
            if (file.Folder is { } folder)
                await Task.Run(() => Unpack(part, Path.Combine(Folder, folder)), token).ConfigureAwait(false);
            else
                File.Move(part, Target(file), overwrite: true);
            finished += file.Size;
        }
    }

    private static async Task FetchAsync(HttpClient http, AiSubsFile file, string part, long finished, long total, IProgress<AiSubsProgress> progress, TimeSpan stall, CancellationToken token)
    {
        // There are three attempts, with waits of 2 s and then 4 s; the third failure propagates.
        // A stop by the caller is never retried, but a watchdog cancel is.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await FetchOnceAsync(http, file, part, finished, total, progress, stall, token).ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (attempt < Retries && ex is HttpRequestException or IOException or TimeoutException or InvalidOperationException or OperationCanceledException && !token.IsCancellationRequested)
            {
                MediaTools.DebugLog("ai-subs " + file.Name + " attempt " + attempt + "/" + Retries + ": " + ex.Message);
                // The wait takes the caller's token, so a stop during the pause ends it at once.
                await Task.Delay(TimeSpan.FromSeconds(attempt * 2), token).ConfigureAwait(false);
            }
        }
    }

    private static long PartLength(string part) => File.Exists(part) ? new FileInfo(part).Length : 0;

    private static async Task FetchOnceAsync(HttpClient http, AiSubsFile file, string part, long finished, long total, IProgress<AiSubsProgress> progress, TimeSpan stall, CancellationToken token)
    {
        using var watch = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The watchdog covers sending the request and reading the headers too.
        watch.CancelAfter(stall);
        // A leftover piece from a dropped connection continues from where it stopped, answered
        // with 206 — so a drop costs only what had not yet reached the disk.
        var have = PartLength(part);
        using var request = new HttpRequestMessage(HttpMethod.Get, file.Url);
        if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, watch.Token).ConfigureAwait(false);
        // A 416 answer ends the attempt; the hash check then decides whether the piece is whole.
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) return; // the piece is already all there
        response.EnsureSuccessStatusCode();
        var resumed = response.StatusCode == HttpStatusCode.PartialContent;
        // A 200 answer truncates the piece through FileMode.Create below.
        if (!resumed) have = 0; // a server that ignored the range sends the whole thing again
        // For example, having 1,000 bytes with a Content-Length of 9,000 means 10,000 are
        // expected. Without a Content-Length, a short body cannot be detected.
        var expected = response.Content.Headers.ContentLength is { } length ? have + length : (long?)null;
        await using var source = await response.Content.ReadAsStreamAsync(watch.Token).ConfigureAwait(false);
        await using var target = new FileStream(part, resumed ? FileMode.Append : FileMode.Create,
                                               FileAccess.Write, FileShare.Read, 1 << 20, useAsync: true);
        var buffer = new byte[1 << 20];
        var shown = Environment.TickCount64;
        while (true)
        {
            // Each read gets the full window to make progress in, so a slow link that still moves
            // is never cut short — only one that has actually stopped.
            watch.CancelAfter(stall);
            var read = await source.ReadAsync(buffer, watch.Token).ConfigureAwait(false);
            if (read == 0) break;
            // The caller's token, not the watchdog's: a pause must stop here with the piece on
            // disk, so resuming continues instead of starting over.
            await target.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
            have += read;
            // Progress is reported at most every 200 ms.
            if (Environment.TickCount64 - shown < 200) continue;
            shown = Environment.TickCount64;
            progress.Report(new AiSubsProgress(file.Label, finished + have, total));
        }
        // A silently short body would otherwise be hashed and thrown away, with the whole
        // download restarting from zero — so the missing tail fails as retryable instead.
        if (expected.HasValue && have < expected.Value)
            throw new IOException(file.Label + " 연결이 중간에 끊겼습니다");
    }

    private static async Task<string> HashAsync(string path, CancellationToken token)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true);
        var bytes = await SHA256.HashDataAsync(stream, token).ConfigureAwait(false);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>Replaces the folder with the archive's contents; the marker written after the
    /// extract is what tells a finished unpack from an interrupted one.</summary>
    private static void Unpack(string zip, string folder)
    {
        // Any earlier contents are removed first, because ExtractToDirectory fails on a file that
        // is already there.
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        ZipFile.ExtractToDirectory(zip, folder);
        // The marker is written only after a full extract, and the zip is deleted last.
        File.WriteAllText(Path.Combine(folder, DoneMark), "");
        File.Delete(zip);
    }

    internal static readonly TimeSpan StallLimit = TimeSpan.FromSeconds(30);
}

/// <summary>One download of the pack: what it is, its file name, where it comes from, its size and
/// SHA-256, and the folder an archive unpacks into (null for a model kept as it is).</summary>
internal sealed record AiSubsFile(string Label, string Name, string Url, long Size, string Sha256, string? Folder = null);

/// <summary>How far the pack download is: what is being fetched, and bytes done of all.</summary>
internal sealed record AiSubsProgress(string Label, long Done, long Total);
