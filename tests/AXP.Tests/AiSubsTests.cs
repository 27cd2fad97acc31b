using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Xunit;

namespace EVRARO;

/// <summary>AI 자막: ffmpeg → 진짜 AiSubsServers (stubs/ 의 대역 서버) → AiSubsReader → .srt, 그리고 모델 묶음 받기.</summary>
[Collection("settings-folder")]
public sealed class AiSubsTests : IDisposable
{
    /// <summary>
    /// 80 s with a tone every 2.5 s gives 80 / 2.5 = 32 tones; Tones must stay equal to this.
    /// </summary>
    const double Length = 80;   // 2.5초마다 1.5초 울리는 소리, 울릴 때마다 100 Hz 씩 높아진다
    const int Tones = 32;

    readonly string _root = Directory.CreateTempSubdirectory("ax-aisubs-").FullName;
    string? _made;

    public AiSubsTests()
    {
        // Every test points the shared static settings folder at its own temp folder. The
        // settings-folder collection keeps xUnit from running these classes in parallel.
        SettingsFolder.Default = Path.Combine(_root, "settings");
        Launcher(AiSubsPack.WhisperServer, "whisper_server.py");
        Launcher(AiSubsPack.LlamaServer, "llama_server.py");
        Directory.CreateDirectory(AiSubsPack.Models);
        // The model files exist but are empty.
        foreach (var model in new[] { AiSubsPack.WhisperModel, AiSubsPack.VadModel, AiSubsPack.TranslateModel })
            File.WriteAllText(Path.Combine(AiSubsPack.Models, model), "");
    }

    public void Dispose()
    {
        AiSubsReader.WaitSaved(TimeSpan.FromSeconds(5));   // 멈춘 읽기가 부분을 다 적은 뒤에 지운다
        try { Directory.Delete(_root, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }   // 죽인 서버의 마지막 기록 줄이 늦게 올 수 있다
    }

    /// <summary>팩이 풀리는 자리(…\whisper-server.exe)에 대역 서버를 띄우는 실행 파일을 둔다.</summary>
    static void Launcher(string path, string stub, [CallerFilePath] string here = "")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The stubs folder is found relative to this source file: two levels up, then stubs.
        var script = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "stubs", stub));
        // The launcher is a shell script made executable with Unix file modes, so these tests need
        // a Unix host with python3.
        File.WriteAllText(path, $"#!/bin/sh\nexec python3 '{script}' \"$@\"\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>시험마다 새로 만드는 영화(ffmpeg lavfi): 작은 시험 화면과 소리.</summary>
    string Film => _made ??= MakeFilm(Path.Combine(_root, "영화.mkv"));

    static string MakeFilm(string path)
    {
        // Invariant culture keeps the duration written with a dot, whatever the machine's locale.
        var d = Length.ToString(CultureInfo.InvariantCulture);
        using var ffmpeg = Process.Start("ffmpeg", ["-v", "error", "-y",
            "-f", "lavfi", "-i", $"testsrc=size=64x36:rate=5:duration={d}",
            "-f", "lavfi", "-i", $"aevalsrc=0.5*sin(2*PI*(300+100*floor(t/2.5))*t)*lt(mod(t\\,2.5)\\,1.5):s=16000:d={d}",
            "-c:v", "mpeg4", "-c:a", "aac", "-shortest", path]);
        ffmpeg.WaitForExit();
        Assert.Equal(0, ffmpeg.ExitCode);
        return path;
    }

    AiSubsReader Reader(AiSubsServers servers, string log, bool readAll, out Task<bool> finished)
    {
        var reader = new AiSubsReader(Film, 0, "en", Length, 0, servers, new AiSubsLog(Path.Combine(_root, log)), readAll);
        // Continuations run asynchronously so the awaiting test does not run on the thread raising
        // the reader's events.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        reader.Finished += saved => done.TrySetResult(saved);
        reader.Failed += message => done.TrySetException(new IOException(message));
        finished = done.Task.WaitAsync(TimeSpan.FromSeconds(60));
        return reader;
    }

    async Task<AiSubsServers> ServersAsync()
    {
        var servers = new AiSubsServers(new AiSubsLog(Path.Combine(_root, "servers.log")));
        await servers.StartAsync(CancellationToken.None);
        return servers;
    }

    /// <summary>.srt 의 (시작, 끝, 글) — 시간 순서로 겹치지 않고, 울린 소리마다 하나씩, 그 소리의 높이를 번역해 적었어야 한다.</summary>
    void AssertSrtMatchesFilm()
    {
        var cues = Regex.Matches(File.ReadAllText(AiSubsStore.SrtPath(Film)),
                @"(\d\d):(\d\d):(\d\d),(\d{3}) --> (\d\d):(\d\d):(\d\d),(\d{3})\n(.*)\n")
            .Select(m => (Start: Seconds(m, 1), End: Seconds(m, 5), Text: m.Groups[9].Value)).ToList();
        Assert.Equal(Tones, cues.Count);
        for (var i = 0; i < cues.Count; i++)
        {
            // Cue i must start within 0.1 s of 2.5·i.
            Assert.InRange(cues[i].Start, i * 2.5 - 0.1, i * 2.5 + 0.1);
            Assert.True(cues[i].End > cues[i].Start && (i == 0 || cues[i].Start >= cues[i - 1].End), $"{i}번째 줄이 겹친다");
            var hz = int.Parse(Regex.Match(cues[i].Text, @"^\[ko\] tone (\d+) Hz").Groups[1].Value, CultureInfo.InvariantCulture);
            // The tone number in the cue must be within ±15 Hz of 300+100·i.
            Assert.InRange(hz, 300 + 100 * i - 15, 300 + 100 * i + 15);
        }
        // A completed read leaves no partial record behind.
        Assert.Null(AiSubsStore.LoadPartial(Film, 0, "en"));
    }

    /// <summary>
    /// This turns hh:mm:ss,mmm into seconds; for example, 00:01:02,500 gives 62.5.
    /// </summary>
    static double Seconds(Match m, int at) => int.Parse(m.Groups[at].Value) * 3600 + int.Parse(m.Groups[at + 1].Value) * 60
        + int.Parse(m.Groups[at + 2].Value) + int.Parse(m.Groups[at + 3].Value) / 1000.0;

    [Fact]
    public async Task ReadsWholeFilmIntoSrtBesideIt()
    {
        using var servers = await ServersAsync();
        using var reader = Reader(servers, "read.log", readAll: true, out var finished);
        reader.Start();

        Assert.True(await finished);
        Assert.True(reader.Complete);
        AssertSrtMatchesFilm();
    }

    [Fact]
    public async Task StoppedReaderResumesWhereItStopped()
    {
        using var servers = await ServersAsync();
        // 전체를 원하지 않으면 재생 위치(0)에서 1분쯤까지만 읽고 기다린다 — 그때 멈춘다.
        using (var first = Reader(servers, "first.log", readAll: false, out _))
        {
            first.Start();
            // The loop waits at most 300 × 100 ms = 30 s for about 60 s of film to be read.
            // Leaving the using block then disposes the reader mid-read.
            for (var i = 0; i < 300 && first.Progress(Length) * Length < 60; i++) await Task.Delay(100);
        }
        // The stopped reader's partial save has to land before LoadPartial reads it.
        AiSubsReader.WaitSaved(TimeSpan.FromSeconds(10));
        var covered = AiSubsStore.LoadPartial(Film, 0, "en")!.Covered.Max(c => c[1]);
        // The first reader must have covered at least 60 s and stopped before the 80 s end.
        Assert.InRange(covered, 60, Length - 1);

        using var second = Reader(servers, "second.log", readAll: true, out var finished);
        Assert.NotNull(second.CueAt(1));   // 앞에서 들은 것은 처음부터 있다
        second.Start();
        Assert.True(await finished);

        var starts = Regex.Matches(File.ReadAllText(Path.Combine(_root, "second.log")), @"읽기 시작 ([\d.]+)초")
            .Select(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToList();
        Assert.NotEmpty(starts);
        // Every read in the second run must begin at or after the covered point (0.1 s slack), so
        // nothing already covered is read again.
        Assert.All(starts, from => Assert.True(from >= covered - 0.1, $"{from}초부터 다시 읽었다"));
        AssertSrtMatchesFilm();
    }

    [Fact]
    public async Task DecoderEndingEarlyFails()
    {
        // 잘린 파일: ffmpeg 는 10초쯤에서 "File ended prematurely" 를 말하고 0 으로 끝난다.
        var whole = File.ReadAllBytes(Film);
        // Only the first eighth of the file's bytes is kept.
        File.WriteAllBytes(Film, whole[..(whole.Length / 8)]);
        using var servers = await ServersAsync();
        using var reader = Reader(servers, "cut.log", readAll: true, out var finished);
        reader.Start();

        var error = await Assert.ThrowsAsync<IOException>(() => finished);
        Assert.Contains("끝까지 읽지 못했습니다", error.Message);
        // A failed read must not leave an .srt.
        Assert.False(AiSubsStore.HasSrt(Film));
    }

    [Fact]
    public void OnlyOneHolderOfTheRunLock()
    {
        using (var held = AiSubsLock.TryTake("run"))
        {
            Assert.NotNull(held);
            // While the lock is held, a second take returns null. Once it is disposed, the lock
            // can be taken again.
            Assert.Null(AiSubsLock.TryTake("run"));
        }
        using var again = AiSubsLock.TryTake("run");
        Assert.NotNull(again);
    }

    // ------------------------------------------------------------------------
    // 모델 묶음 받기

    static readonly byte[] Model = RandomNumberGenerator.GetBytes(300_000);

    /// <summary>범위 요청을 받는 루프백 서버. stallFirst 면 첫 응답은 반만 보내고 멈춘다.</summary>
    sealed class Server : IDisposable
    {
        readonly HttpListener _listener = new();
        readonly CancellationTokenSource _end = new();
        /// <summary>
        /// Ranges is filled from the accept loop and read by tests, so it is guarded by lock
        /// (Ranges).
        /// </summary>
        public readonly List<string?> Ranges = [];
        public readonly TaskCompletionSource Stalled = new();
        public string Url { get; }

        public Server(bool stallFirst)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    bool stall;
                    lock (Ranges)
                    {
                        Ranges.Add(context.Request.Headers["Range"]);
                        // Only the very first request stalls; every later one is answered in full.
                        stall = stallFirst && Ranges.Count == 1;
                    }
                    _ = Task.Run(() => AnswerAsync(context, stall));
                }
            });
        }

        async Task AnswerAsync(HttpListenerContext context, bool stall)
        {
            var range = context.Request.Headers["Range"];
            // Only the "bytes=N-" form is parsed. No Range header means the request starts at 0.
            var from = range is null ? 0 : int.Parse(range["bytes=".Length..].TrimEnd('-'), CultureInfo.InvariantCulture);
            // A resumed request gets 206 and a Content-Range header; a request from the start
            // keeps the default 200.
            if (from > 0)
            {
                context.Response.StatusCode = 206;
                context.Response.AddHeader("Content-Range", $"bytes {from}-{Model.Length - 1}/{Model.Length}");
            }
            context.Response.ContentLength64 = Model.Length - from;
            var stream = context.Response.OutputStream;
            // A stalled answer sends half of the remaining bytes and then keeps the connection
            // open.
            await stream.WriteAsync(Model.AsMemory(from, stall ? (Model.Length - from) / 2 : Model.Length - from));
            await stream.FlushAsync();
            if (!stall)
            {
                context.Response.Close();
                return;
            }
            Stalled.TrySetResult();
            // ContinueWith swallows the cancellation raised by Dispose, so Abort then drops the
            // stalled connection.
            await Task.Delay(Timeout.Infinite, _end.Token).ContinueWith(_ => { });
            context.Response.Abort();
        }

        public void Dispose()
        {
            _end.Cancel();
            _listener.Close();
        }
    }

    static AiSubsFile Pack(Server server, string sha256) => new("시험 모델", "model.bin", server.Url + "model.bin", Model.Length, sha256);

    static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    static string Part => Path.Combine(AiSubsPack.Models, "model.bin.part");

    [Fact]
    public async Task PausedDownloadResumesWithRange()
    {
        using var server = new Server(stallFirst: true);
        using (var pause = new CancellationTokenSource())
        {
            var paused = AiSubsPack.DownloadAsync([Pack(server, Sha256(Model))], new Progress<AiSubsProgress>(), pause.Token, AiSubsPack.StallLimit);
            await server.Stalled.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // The short delay lets some bytes reach the .part file before cancelling.
            await Task.Delay(300);
            pause.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => paused);
        }
        var kept = new FileInfo(Part).Length;   // 그만둔 자리까지 받은 것은 남는다
        Assert.InRange(kept, 1, Model.Length - 1);

        await AiSubsPack.DownloadAsync([Pack(server, Sha256(Model))], new Progress<AiSubsProgress>(), CancellationToken.None, AiSubsPack.StallLimit);

        // There must be exactly two requests: the first without a Range, the second resuming at
        // the kept length.
        Assert.Equal(new List<string?> { null, $"bytes={kept}-" }, server.Ranges);
        Assert.Equal(Model, File.ReadAllBytes(Path.Combine(AiSubsPack.Models, "model.bin")));
        Assert.False(File.Exists(Part));
    }

    [Fact]
    public async Task HashMismatchDeletesThePart()
    {
        using var server = new Server(stallFirst: false);
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            AiSubsPack.DownloadAsync([Pack(server, new string('0', 64))], new Progress<AiSubsProgress>(), CancellationToken.None, AiSubsPack.StallLimit));
        // A mismatching hash must leave neither the .part file nor the model file.
        Assert.False(File.Exists(Part));
        Assert.False(File.Exists(Path.Combine(AiSubsPack.Models, "model.bin")));
    }

    [Fact]
    public async Task StalledConnectionIsRetried()
    {
        using var server = new Server(stallFirst: true);
        // A 1 s stall limit makes the stalled first connection get dropped and retried, so two
        // requests reach the server.
        await AiSubsPack.DownloadAsync([Pack(server, Sha256(Model))], new Progress<AiSubsProgress>(), CancellationToken.None, TimeSpan.FromSeconds(1));

        Assert.Equal(2, server.Ranges.Count);
        Assert.Equal(Model, File.ReadAllBytes(Path.Combine(AiSubsPack.Models, "model.bin")));
    }
}
