using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;

namespace EVRARO;

/// <summary>The two local servers of the pack, each on a free loopback port: whisper.cpp's server hears
/// a piece of sound, llama.cpp's server turns a heard line into Korean. Their output goes to the log.</summary>
internal sealed class AiSubsServers : IDisposable
{
    private static readonly TimeSpan LoadLimit = TimeSpan.FromMinutes(3);

    private readonly AiSubsLog _log;
    /// <summary>
    /// No client-wide timeout, because a long piece can keep whisper or llama busy for a while.
    /// Each call is limited only by its token, and the health probe sets its own 5 s limit.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private Process? _whisper;
    private Process? _llama;
    private Uri? _whisperAt;
    private Uri? _llamaAt;

    public AiSubsServers(AiSubsLog log) => _log = log;

    /// <summary>Starts both servers with the pack's models and returns once both answer.</summary>
    public async Task StartAsync(CancellationToken token)
    {
        (_whisper, _whisperAt) = Launch("whisper", AiSubsPack.WhisperServer,
            ["-m", Path.Combine(AiSubsPack.Models, AiSubsPack.WhisperModel),
             "--vad", "-vm", Path.Combine(AiSubsPack.Models, AiSubsPack.VadModel)]);
        (_llama, _llamaAt) = Launch("llama", AiSubsPack.LlamaServer,
            ["-m", Path.Combine(AiSubsPack.Models, AiSubsPack.TranslateModel), "-ngl", "99"]);
        // Both models load side by side, so the wait lasts as long as the slower one, not the two
        // added together. A failure in either one fails the start.
        await Task.WhenAll(WaitReadyAsync("whisper", _whisper, _whisperAt, token),
                           WaitReadyAsync("llama", _llama, _llamaAt, token)).ConfigureAwait(false);
        _log.Write($"서버 준비됨 · {_whisperAt} · {_llamaAt}");
    }

    private (Process, Uri) Launch(string name, string exe, List<string> args)
    {
        // Binding port 0 lets the system pick a free port. The probe releases it right away, and
        // the server is then told to bind that number.
        var port = FreePort();
        var start = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(exe)!
        };
        // Host and port are appended after the pack's own arguments, so both servers listen only
        // on loopback.
        foreach (var arg in args.Concat(["--host", "127.0.0.1", "--port", port.ToString(CultureInfo.InvariantCulture)]))
            start.ArgumentList.Add(arg);
        var process = new Process { StartInfo = start };
        // Blank lines are dropped so the log holds only real server output.
        process.OutputDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) _log.Write(name + ": " + e.Data); };
        process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) _log.Write(name + ": " + e.Data); };
        process.Start();
        // Reading starts only after Start. Redirected pipes that nobody reads can fill up and
        // stall the server.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _log.Write($"{name} 서버 시작 · 포트 {port}");
        return (process, new Uri($"http://127.0.0.1:{port}/"));
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try { return ((IPEndPoint)probe.LocalEndpoint).Port; }
        finally { probe.Stop(); }
    }

    /// <summary>Asks /health until the server is past loading its model (503 while loading).</summary>
    private async Task WaitReadyAsync(string name, Process process, Uri at, CancellationToken token)
    {
        var limit = Stopwatch.StartNew();
        while (true)
        {
            // A server that quits while loading ends the wait at once with its exit code, instead
            // of polling until LoadLimit.
            if (process.HasExited)
                throw new InvalidOperationException($"{name} 서버가 끝났습니다 · 코드 {process.ExitCode}");
            if (limit.Elapsed > LoadLimit)
                throw new TimeoutException($"{name} 서버가 {LoadLimit.TotalMinutes:0}분 안에 준비되지 않았습니다");
            // Refused connections while the server is still starting, and 5 s probe timeouts, are
            // swallowed and retried. Cancellation by the caller's token still ends the wait.
            try
            {
                using var ask = CancellationTokenSource.CreateLinkedTokenSource(token);
                ask.CancelAfter(TimeSpan.FromSeconds(5));
                using var answer = await _http.GetAsync(new Uri(at, "health"), ask.Token).ConfigureAwait(false);
                // Any answer other than 503 counts as loaded and ends the wait.
                if (answer.StatusCode != HttpStatusCode.ServiceUnavailable) return;
            }
            catch (Exception e) when (!token.IsCancellationRequested && e is HttpRequestException or OperationCanceledException) { }
            // The pause between probes is 250 ms. The caller's token also cancels here.
            await Task.Delay(250, token).ConfigureAwait(false);
        }
    }

    /// <summary>One piece of sound (WAV) through whisper.cpp's /inference; language is a code or "auto".</summary>
    public async Task<AiHeard> TranscribeAsync(byte[] wav, string language, CancellationToken token)
    {
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(wav);
        file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        form.Add(file, "file", "piece.wav");
        form.Add(new StringContent(language), "language");
        form.Add(new StringContent("verbose_json"), "response_format");
        // _whisperAt is set only by StartAsync, so that must have run first.
        using var answer = await _http.PostAsync(new Uri(_whisperAt!, "inference"), form, token).ConfigureAwait(false);
        answer.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(await answer.Content.ReadAsStringAsync(token).ConfigureAwait(false));
        var root = json.RootElement;
        // With no "segments" the piece has no lines. Each segment must carry start, end and text,
        // or GetProperty throws.
        List<AiHeardLine> lines = root.TryGetProperty("segments", out var segments)
            ? segments.EnumerateArray().Select(s => new AiHeardLine(
                s.GetProperty("start").GetDouble(), s.GetProperty("end").GetDouble(), s.GetProperty("text").GetString() ?? "")).ToList()
            : [];
        return new AiHeard(LanguageCode(root.TryGetProperty("language", out var said) ? said.GetString() : null), lines);
    }

    /// <summary>whisper names the language in full ("korean"); the reader works with codes ("ko").</summary>
    private static string LanguageCode(string? name)
        => name is null or { Length: <= 3 } ? name ?? ""
         : CultureInfo.GetCultures(CultureTypes.NeutralCultures)
               .FirstOrDefault(c => c.EnglishName.Equals(name, StringComparison.OrdinalIgnoreCase))?.TwoLetterISOLanguageName ?? name;

    /// <summary>One heard line into Korean through llama.cpp's /completion.</summary>
    public async Task<string> TranslateAsync(string text, CancellationToken token)
    {
        // Temperature 0 gives the same line the same answer each time. The newline stop keeps the
        // reply to one line, and n_predict caps it at 200 tokens.
        var ask = new
        {
            prompt = $"Translate the following segment into Korean, without additional explanation.\n\n{text}\n\nKorean:",
            n_predict = 200,
            temperature = 0,
            stop = new[] { "\n" },
        };
        using var answer = await _http.PostAsJsonAsync(new Uri(_llamaAt!, "completion"), ask, token).ConfigureAwait(false);
        answer.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(await answer.Content.ReadAsStringAsync(token).ConfigureAwait(false));
        return json.RootElement.GetProperty("content").GetString()?.Trim() ?? "";
    }

    public void Dispose()
    {
        // A server that never started is null and is skipped.
        foreach (var process in new[] { _whisper, _llama })
        {
            if (process == null) continue;
            MediaTools.Kill(process);
            process.Dispose();
        }
        _whisper = _llama = null;
        _http.Dispose();
        _log.Write("서버 멈춤");
    }
}
