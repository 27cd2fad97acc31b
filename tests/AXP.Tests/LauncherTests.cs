using System.IO.Pipes;
using System.Reflection;
using System.Text.Json;
using Xunit;

namespace EVRARO;

/// <summary>AX Tools 의 런처 일: 마지막 도구 열기, AXE 로 물러서기, 실패 표식 1, 도구 파이프.</summary>
[Collection("settings-folder")]
public sealed class LauncherTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("ax-launcher-").FullName;
    string Settings => Path.Combine(_root, "settings");
    string Tools => Path.Combine(_root, "tools");

    public LauncherTests()
    {
        SettingsFolder.Default = Settings;
        // This points ToolTable.ExePath into the temp tools folder.
        ToolTable.Folder = Directory.CreateDirectory(Tools).FullName;
    }

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>띄우면 started-파일을 남기는 가짜 도구. runnable 이 아니면 실행 권한이 없어 띄우지 못한다.</summary>
    string FakeTool(string exe, bool runnable = true)
    {
        var path = Path.Combine(Tools, exe);
        // When launched, the script writes its arguments to a .started file next to itself.
        File.WriteAllText(path, $"#!/bin/sh\necho \"$@\" > '{path}.started'\n");
        // Without execute permission the launch fails, which drives the fallback paths.
        if (runnable) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    /// <summary>
    /// Main is private, so it is reached by reflection; Invoke returns the exit code boxed.
    /// </summary>
    static int RunAxTools() => (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;

    static bool Appears(string file)
    {
        // This waits up to 100 × 50 ms = 5 s for the launched script to write its file.
        for (var i = 0; i < 100 && !File.Exists(file); i++) Thread.Sleep(50);
        return File.Exists(file);
    }

    string LogText => File.Exists(CrashGuard.LogPath) ? File.ReadAllText(CrashGuard.LogPath) : "";

    [Fact]
    public void AxToolsStartsTheLastUsedTool()
    {
        var axp = FakeTool("ELRENEX.exe");
        var axe = FakeTool("AXE.exe");
        LastTool.Remember("axp");

        Assert.Equal(0, RunAxTools());
        Assert.True(Appears(axp + ".started"));
        Assert.False(File.Exists(axe + ".started"));
    }

    [Fact]
    public void AxToolsFallsBackToAxeAndNotesTheFailure()
    {
        FakeTool("ELRENEX.exe", runnable: false);
        var axe = FakeTool("AXE.exe");
        LastTool.Remember("axp");

        Assert.Equal(0, RunAxTools());
        Assert.True(Appears(axe + ".started"));
        Assert.Contains("AXP 을 띄우지 못했습니다", LogText);
    }

    [Fact]
    public void AxToolsReturnsOneWhenNoToolOpens()
    {
        // With an empty tools folder, Choose finds nothing, so the exit code is 1 and a note is
        // written.
        Assert.Equal(1, RunAxTools());
        Assert.Contains("띄울 도구가 없습니다", LogText);

        FakeTool("ELRENEX.exe", runnable: false);
        FakeTool("AXE.exe", runnable: false);
        LastTool.Remember("axp");
        // Both tools are present but cannot run, so AXP fails, the AXE fallback fails too, and the
        // result is 1.
        Assert.Equal(1, RunAxTools());
    }

    [Fact]
    public async Task ActivateAndSendReachARunningToolsPipe()
    {
        async Task<ToolMessage?> Receive(Func<Task<bool>> open)
        {
            // The test serves AXE's pipe itself; the tool is reached through the pipe and no
            // process is started.
            using var server = new NamedPipeServerStream(ToolClient.PipeName("axe"), PipeDirection.In);
            var opened = open();
            await server.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(5));
            // Each message arrives as one line of JSON.
            var line = await new StreamReader(server).ReadLineAsync();
            Assert.True(await opened);
            return JsonSerializer.Deserialize<ToolMessage>(line!);
        }

        Assert.Equal("activate", (await Receive(() => ToolLauncher.OpenAsync("axe")))!.Cmd);
        var sent = await Receive(() => ToolLauncher.SendAsync("axe", ["/a/1.mp4", "/b/2.mkv"]));
        Assert.True(sent is { Cmd: "open", IsSend: true });
        Assert.Equal(["/a/1.mp4", "/b/2.mkv"], sent.Paths);
        Assert.False(File.Exists(Path.Combine(Tools, "AXE.exe.started")));
    }

    [Fact]
    public async Task SendStartsAToolThatIsNotRunningWithTheSendArguments()
    {
        var axe = FakeTool("AXE.exe");

        Assert.True(await ToolLauncher.SendAsync("axe", ["/a/1.mp4", "/b/2.mkv"]));
        Assert.True(Appears(axe + ".started"));
        // echo joins the arguments with spaces; the test paths contain none, so Split restores
        // them.
        var args = File.ReadAllText(axe + ".started").Trim().Split(' ').ToList();
        Assert.Equal(["/a/1.mp4", "/b/2.mkv"], ToolArgs.TakeSend(args));
        Assert.Empty(args);
    }

    [Fact]
    public void TakeSendRemovesOnlyTheSendArguments()
    {
        // The send arguments sit among unrelated ones. TakeSend must remove only them, even "--at"
        // inside the sent set.
        List<string> args = ["--frame", "1,2,3,4", .. ToolArgs.ForSend(["a.mp4", "--at"]), "b.mp4"];
        Assert.Equal(["a.mp4", "--at"], ToolArgs.TakeSend(args));
        Assert.Equal(["--frame", "1,2,3,4", "b.mp4"], args);

        List<string> plain = ["b.mp4", "--at", "5"];
        // Without send arguments, TakeSend returns null and leaves the list untouched.
        Assert.Null(ToolArgs.TakeSend(plain));
        Assert.Equal(["b.mp4", "--at", "5"], plain);
    }

    [Fact]
    public void ChooseSkipsToolsWithoutExecutableAndPrefersAxe()
    {
        Assert.Null(LastTool.Choose());

        FakeTool("ELRENEX.exe");
        Assert.Equal("axp", LastTool.Choose()?.Id);   // 기록 없음, AXE 도 없음 → 있는 도구
        FakeTool("AXE.exe");
        Assert.Equal("axe", LastTool.Choose()?.Id);   // 기록 없음 → AXE
        LastTool.Remember("axp");
        Assert.Equal("axp", LastTool.Choose()?.Id);
        File.Delete(Path.Combine(Tools, "ELRENEX.exe"));
        Assert.Equal("axe", LastTool.Choose()?.Id);   // 마지막 도구의 실행 파일이 없어졌다
    }

    [Fact]
    public void DiedLogsAndRunsEverySaveStillRegistered()
    {
        var saved = new List<string>();
        // Handler a throws, yet Died still logs and runs b. Handler c is disposed before Died, so
        // it never runs.
        using var failing = CrashGuard.OnEmergency("a", _ => throw new IOException("disk"));
        using var kept = CrashGuard.OnEmergency("b", e => saved.Add("b:" + e.Message));
        CrashGuard.OnEmergency("c", _ => saved.Add("c")).Dispose();

        CrashGuard.Died("test", new InvalidOperationException("boom"));

        Assert.Equal(["b:boom"], saved);
        Assert.Contains("[test] System.InvalidOperationException: boom", LogText);
        Assert.Contains("[a] System.IO.IOException: disk", LogText);
    }
}
