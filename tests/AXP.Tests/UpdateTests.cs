using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace EVRARO;

/// <summary>업데이트: 피드(시험이 127.0.0.1 에 띄운 것)에서 찾아 받고, 끝날 때 AX Tools 에 넘겨 깔고 다시 연다.</summary>
[Collection("settings-folder")]
public sealed class UpdateTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("ax-update-").FullName;
    readonly HttpListener _feed = new();
    readonly Dictionary<string, byte[]> _files = [];
    readonly BlockingCollection<string> _asked = [];

    public UpdateTests()
    {
        // These folders are process-wide statics, which is why the class sits in the
        // "settings-folder" collection.
        SettingsFolder.Default = Directory.CreateDirectory(Path.Combine(_root, "settings")).FullName;
        ToolTable.Folder = Directory.CreateDirectory(Path.Combine(_root, "tools")).FullName;
        // Port 0 lets the OS pick a free port. It is released and then given to HttpListener,
        // which needs a fixed prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/feed/";
        probe.Stop();
        _feed.Prefixes.Add(address);
        _feed.Start();
        _ = ServeAsync();
        // The app reads its feed address from this file in the settings folder.
        File.WriteAllText(Path.Combine(SettingsFolder.Default, "update-feed.txt"), address);
    }

    public void Dispose()
    {
        _feed.Close();
        Directory.Delete(_root, true);
    }

    async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _feed.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            // Stripping "/feed/" leaves names such as "AXP.json" and "AXP.zip".
            var name = context.Request.Url!.AbsolutePath["/feed/".Length..];
            if (_files.TryGetValue(name, out var body)) await context.Response.OutputStream.WriteAsync(body);
            else context.Response.StatusCode = 404;
            context.Response.Close();
            // The name is recorded only after the response closes, so a taken name means the
            // request was answered.
            _asked.Add(name);
        }
    }

    void Offer(string version, byte[] zip, byte[]? hashed = null)
    {
        // hashed lets the advertised SHA-256 come from a different zip than the one served.
        _files["AXP.json"] = JsonSerializer.SerializeToUtf8Bytes(new { version, url = "AXP.zip", sha256 = Convert.ToHexString(SHA256.HashData(hashed ?? zip)) });
        _files["AXP.zip"] = zip;
    }

    static byte[] Zip(params (string Name, string Text)[] files)
    {
        var stream = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed, and the archive is
        // complete only then, so ToArray comes after.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            foreach (var (name, text) in files)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    writer.Write(text);
        return stream.ToArray();
    }

    /// <summary>띄우면 받은 인자를 한 줄씩 path.args 에 남기는 가짜 실행 파일.</summary>
    static string FakeExe(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The script writes to .tmp and then renames, so ArgsOf never reads a half-written .args
        // file.
        File.WriteAllText(path, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{path}.tmp' && mv '{path}.tmp' '{path}.args'\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    static string[]? ArgsOf(string exe, Action poke)
    {
        // This polls up to 100 × 50 ms = 5 s, calling poke on each round.
        for (var i = 0; i < 100 && !File.Exists(exe + ".args"); i++)
        {
            poke();
            Thread.Sleep(50);
        }
        return File.Exists(exe + ".args") ? File.ReadAllLines(exe + ".args") : null;
    }

    [Fact]
    public void AnUpdateIsFoundDownloadedHandedOffAndInstalled()
    {
        var zip = Zip(("ELRENEX.dll", "new"), ("sub/data.txt", "data"));
        Offer("999.0", zip);
        var axTools = FakeExe(Path.Combine(ToolTable.Folder, "AXTools.exe"));
        var app = FakeExe(Path.Combine(_root, "app", "ELRENEX.exe"));
        File.WriteAllText(Path.Combine(_root, "app", "ELRENEX.dll"), "old");

        AppUpdate.CheckInBackground("AXP", silent: true, adminArgs: () => ["/v/film one.mkv", "--at", "12.5"]);
        var handOff = ArgsOf(axTools, AppUpdate.ApplyOnExit);   // 받기를 마쳐야 ApplyOnExit 가 AX Tools 를 띄운다

        Assert.NotNull(handOff);
        // Arguments that are not in the hand-off form are refused with false.
        Assert.False(UpdateFinish.HandOff(["/v/film one.mkv"]));
        // 넘겨받기 인자는 이 프로세스와 그 실행 파일을 가리킨다: 곧 끝나는 가짜 앱으로 바꿔 넘긴다
        Assert.Equal(Environment.ProcessId.ToString(), handOff[1]);
        Assert.Equal(Environment.ProcessPath, handOff[3]);
        // sleep 0.5 stands in for the running app. HasExited below shows that HandOff waited for
        // it before installing.
        using var running = Process.Start("sleep", "0.5");
        (handOff[1], handOff[3]) = (running.Id.ToString(), app);
        Assert.True(UpdateFinish.HandOff(handOff));

        Assert.True(running.HasExited);
        Assert.Equal("new", File.ReadAllText(Path.Combine(_root, "app", "ELRENEX.dll")));
        Assert.Equal("data", File.ReadAllText(Path.Combine(_root, "app", "sub", "data.txt")));
        // The arguments from adminArgs reach the restarted app unchanged, one per line, with the
        // space in "film one" kept.
        Assert.Equal(["/v/film one.mkv", "--at", "12.5"], ArgsOf(app, () => { })!);
    }

    [Fact]
    public void ACheckThatFindsNothingNewFetchesNothingAndStaysSilent()
    {
        var zip = Zip(("ELRENEX.dll", "old"));
        Offer("0.1", zip);
        var axTools = FakeExe(Path.Combine(ToolTable.Folder, "AXTools.exe"));

        AppUpdate.CheckInBackground("AXP", silent: true, adminArgs: () => []);

        // Only the feed is fetched: 0.1 is not newer, so the zip is never asked for.
        Assert.True(_asked.TryTake(out var asked, TimeSpan.FromSeconds(5)));
        Assert.Equal("AXP.json", asked);
        // The pause gives a wrongly started download time to show up in _asked.
        Thread.Sleep(300);
        AppUpdate.ApplyOnExit();
        Assert.False(_asked.TryTake(out _, TimeSpan.FromMilliseconds(300)));
        Assert.False(File.Exists(axTools + ".args"));
        // A silent check that finds nothing new leaves no crash log.
        Assert.False(File.Exists(CrashGuard.LogPath));
    }

    [Fact]
    public void APackageThatDiffersFromTheFeedsHashIsNotHandedOff()
    {
        // The served zip differs from the one the hash was taken from.
        Offer("999.0", Zip(("ELRENEX.dll", "replaced")), hashed: Zip(("ELRENEX.dll", "new")));
        var axTools = FakeExe(Path.Combine(ToolTable.Folder, "AXTools.exe"));

        AppUpdate.CheckInBackground("AXP", silent: true, adminArgs: () => []);

        Assert.True(_asked.TryTake(out _, TimeSpan.FromSeconds(5)));
        Assert.True(_asked.TryTake(out var package, TimeSpan.FromSeconds(5)));
        Assert.Equal("AXP.zip", package);
        // This waits up to 5 s for the log, where the hash mismatch is reported.
        for (var i = 0; i < 100 && !File.Exists(CrashGuard.LogPath); i++) Thread.Sleep(50);
        AppUpdate.ApplyOnExit();
        Assert.Contains("SHA-256", File.ReadAllText(CrashGuard.LogPath));
        Assert.False(File.Exists(axTools + ".args"));
    }
}
