using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace EVRARO;

/// <summary>
/// 재생 엔진. libmpv 를 P/Invoke 로 부른다 - 영상은 건넨 창(wid)에 그리고,
/// 명령·속성은 이름(문자열)으로 주고받는다.
/// </summary>
public sealed class Mpv : IDisposable
{
    /// <summary>
    /// Lib is the name DllImport asks for and the resolver matches; Dll is the file name looked for
    /// on disk.
    /// </summary>
    private const string Lib = "libmpv-2";
    private const string Dll = "libmpv-2.dll";

    private nint _handle;
    private readonly Thread _events;
    private volatile bool _disposed;
    private int _background;

    #region P/Invoke

    [DllImport(Lib)] private static extern nint mpv_create();
    [DllImport(Lib)] private static extern int mpv_initialize(nint handle);
    [DllImport(Lib)] private static extern void mpv_terminate_destroy(nint handle);
    // mpv 는 문자열을 UTF-8 로 받는다 - Marshal 의 기본(시스템 코드페이지)을 쓰지 않고 손수 바이트로 건넨다
    [DllImport(Lib)] private static extern int mpv_set_option_string(nint handle, byte[] name, byte[] value);
    [DllImport(Lib)] private static extern int mpv_set_property_string(nint handle, byte[] name, byte[] value);
    [DllImport(Lib)] private static extern nint mpv_get_property_string(nint handle, byte[] name);
    [DllImport(Lib)] private static extern int mpv_get_property(nint handle, byte[] name, int format, out double data);
    [DllImport(Lib)] private static extern int mpv_get_property(nint handle, byte[] name, int format, out int data);
    [DllImport(Lib)] private static extern int mpv_observe_property(nint handle, ulong userdata, byte[] name, int format);
    [DllImport(Lib)] private static extern int mpv_unobserve_property(nint handle, ulong userdata);
    [DllImport(Lib)] private static extern int mpv_command(nint handle, nint[] args);
    [DllImport(Lib)] private static extern int mpv_request_log_messages(nint handle, byte[] minLevel);
    [DllImport(Lib)] private static extern nint mpv_wait_event(nint handle, double timeout);
    // 끝낼 때 막힌 mpv_wait_event 를 풀어 이벤트 스레드를 확실히 빠져나오게 한다
    [DllImport(Lib)] private static extern void mpv_wakeup(nint handle);
    [DllImport(Lib)] private static extern void mpv_free(nint data);
    [DllImport(Lib)] private static extern nint mpv_error_string(int error);

    #endregion

    #region 의존성 해석

    /// <summary>
    /// DllImport("libmpv-2") 를 그대로 두고 로드를 직접 묶는다 - 찾는 자리는 LibraryPath 가 정한다.
    /// </summary>
    static Mpv()
    {
        // Other names return Zero and get the runtime's default resolution.
        NativeLibrary.SetDllImportResolver(
            typeof(Mpv).Assembly,
            static (name, assembly, path) => name == Lib ? Load() : nint.Zero);
    }

    /// <summary>
    /// 출력 폴더의 tools/, 출력 폴더, 그다음 상위 폴더들의 vendor/tools/ 에서 찾는다.
    /// OS 기본 경로로의 fallback 은 없다 - 둔 파일을 어기지 않는다.
    /// </summary>
    public static string? LibraryPath
    {
        get
        {
            // First existing file wins: tools/ beside the executable, then the executable's own
            // folder.
            foreach (var own in new[]
            {
                Path.Combine(AppContext.BaseDirectory, "tools", Dll),
                Path.Combine(AppContext.BaseDirectory, Dll),
            })
                if (File.Exists(own)) return own;

            // Visual Studio 가 dotnet 호스트로 직접 실행할 때는 tools/ 가 실행 출력 폴더 안이 아니라 상위 소스 폴더에 있을 수 있다.
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            {
                // Checked at every level up to the root.
                var path = Path.Combine(d.FullName, "vendor", "tools", Dll);
                if (File.Exists(path)) return path;
            }
            return null;
        }
    }

    private static readonly object LoadLock = new();
    private static nint _library;
    private static nint Load()
    {
        // 미리 로드와 첫 호출이 겹쳐도 한 번만 로드한다.
        lock (LoadLock)
        {
            // A loaded library is kept for every later call; when no path is found, Zero is
            // returned and the next call looks again.
            if (_library == nint.Zero &&
                LibraryPath is { } path)
                _library = NativeLibrary.Load(path);
            return _library;
        }
    }

    /// <summary>미리 로드 - 백그라운드 스레드에서.</summary>
    public static void Preload()
    {
        var thread = new Thread(() =>
        {
            try
            {
                if (Load() != nint.Zero) Bench.Mark("mpv-loaded");
            }
            catch (Exception e) when (e is DllNotFoundException or BadImageFormatException or IOException)
            {
                // 미리 로드는 실패해도 된다 - 앱을 막지 않는다
            }
        })
        { IsBackground = true, Name = "mpv preload" };
        thread.Start();
    }

    #endregion

    /// <param name="window">영상을 그릴 창 핸들(wid).</param>
    /// <param name="options">mpv 옵션 - 초기화 전에 건다.</param>
    public Mpv(nint window, IEnumerable<KeyValuePair<string, string>> options)
        : this([new("wid", window.ToInt64().ToString()), .. options]) { }

    /// <summary>창 없는 엔진 - 옵션은 "이름=값,..." 한 줄(MpvOptions.Decode 등).</summary>
    public Mpv(string options)
        : this(options.Split(',').Select(o => o.Split('=', 2)).Select(p => KeyValuePair.Create(p[0], p[1]))) { }

    private Mpv(IEnumerable<KeyValuePair<string, string>> options)
    {
        _handle = mpv_create();
        if (_handle == nint.Zero) throw new InvalidOperationException("mpv_create 실패");

        // On any failure the handle is destroyed before rethrowing, so no event thread starts.
        try
        {
            foreach (var (name, value) in options)
                SetOption(name, value);
            // Options must all be set before mpv_initialize.
            Check(mpv_initialize(_handle), "mpv_initialize");

            // 오류만 받는다 - verbose 는 매 프레임이라 로그만으로도 부하
            mpv_request_log_messages(_handle, Utf8("error"));
        }
        catch
        {
            mpv_terminate_destroy(_handle);
            _handle = nint.Zero;
            throw;
        }

        _events = new Thread(EventLoop) { IsBackground = true, Name = "mpv events" };
        _events.Start();
    }

    private void SetOption(string name, string value)
        => Check(mpv_set_option_string(_handle, Utf8(name), Utf8(value)), "옵션 " + name + "=" + value);

    #region 속성

    /// <summary>
    /// mpv 속성을 관찰한다 - 바뀌면 PropertyChanged 로 온다.
    /// </summary>
    public void Observe(string name, int format, ulong replyId = 0)
    {
        var h = Handle();
        if (h != nint.Zero) mpv_observe_property(h, replyId, Utf8(name), format);
    }

    public void Unobserve(ulong id)
    {
        var h = Handle();
        if (h != nint.Zero) mpv_unobserve_property(h, id);
    }

    /// <summary>
    /// After Dispose every call sees Zero and becomes a no-op returning null or -1.
    /// </summary>
    private nint Handle() => _disposed ? nint.Zero : _handle;

    public void Set(string name, string value)
    {
        var h = Handle();
        // The mpv result code is dropped.
        if (h != nint.Zero) mpv_set_property_string(h, Utf8(name), Utf8(value));
    }

    public void Set(string name, bool value) => Set(name, value ? "yes" : "no");

    public void Set(string name, double value) => Set(name, value.ToString(CultureInfo.InvariantCulture));

    public string? GetString(string name)
    {
        var h = Handle();
        if (h == nint.Zero) return null;
        var p = mpv_get_property_string(h, Utf8(name));
        if (p == nint.Zero) return null;
        // The caller owns the string mpv returns and must hand it back through mpv_free.
        try { return Marshal.PtrToStringUTF8(p); }
        finally { mpv_free(p); }
    }

    public double? GetDouble(string name)
    {
        var h = Handle();
        return h != nint.Zero && mpv_get_property(h, Utf8(name), FormatDouble, out double v) >= 0 ? v : null;
    }

    public bool? GetFlag(string name)
    {
        var h = Handle();
        return h != nint.Zero && mpv_get_property(h, Utf8(name), FormatFlag, out int v) >= 0 ? v != 0 : null;
    }

    #endregion

    #region 명령

    public int Command(params string[] args)
    {
        var h = Handle();
        return h == nint.Zero ? -1 : Run(h, args);
    }

    /// <summary>
    /// 블로킹 명령을 백그라운드에서. 명령은 mpv 가 끝낼 때까지 돌아오지 않으므로
    /// 이벤트 루프와 UI 와 분리한다.
    /// </summary>
    public Task<int> CommandInBackground(params string[] args)
    {
        // 핸들을 보기 전에 세어 둔다 - 그사이 Dispose 가 와도 이 명령이 끝나기 전에는 핸들을 없애지 않는다
        Interlocked.Increment(ref _background);
        var h = Handle();
        if (h == nint.Zero) { Interlocked.Decrement(ref _background); return Task.FromResult(-1); }
        // Uses the h captured above, which Dispose will not destroy while the count is above zero.
        return Task.Run(() =>
        {
            try { return Run(h, args); }
            finally { Interlocked.Decrement(ref _background); }
        });
    }

    private static int Run(nint handle, string[] args)
    {
        // The last slot stays Zero as the terminator, and Zero slots are skipped when freeing.
        var ptrs = new nint[args.Length + 1]; // NUL 종료
        try
        {
            for (var i = 0; i < args.Length; i++)
            {
                // Utf8 appends the NUL, so each copied string ends there.
                var bytes = Utf8(args[i]);
                ptrs[i] = Marshal.AllocHGlobal(bytes.Length);
                Marshal.Copy(bytes, 0, ptrs[i], bytes.Length);
            }
            return mpv_command(handle, ptrs);
        }
        finally
        {
            foreach (var p in ptrs)
                if (p != nint.Zero) Marshal.FreeHGlobal(p);
        }
    }

    #endregion

    #region 이벤트

    public static string ErrorText(int error)
        => Marshal.PtrToStringUTF8(mpv_error_string(error)) ?? $"오류 {error}";

    // 장치 손실을 뜻하는 DXGI 오류 코드
    private static readonly string[] DeviceLostCodes = ["0x887a0005", "0x887a0006", "0x887a0007", "0x887a0020"];

    /// <summary>
    /// Only messages from vo/ modules count; the text marker is case-sensitive, the hex codes are
    /// not.
    /// </summary>
    internal static bool IsVideoDeviceLost(string prefix, string text)
        => prefix.StartsWith("vo/", StringComparison.Ordinal) &&
           (text.Contains("Device lost!", StringComparison.Ordinal) ||
            DeviceLostCodes.Any(code => text.Contains(code, StringComparison.OrdinalIgnoreCase)));

    private bool _voSpelling;

    /// <summary>비디오 출력을 다시 만든다 - 값이 바뀌어야 다시 만들므로 같은 뜻의 두 표기를 번갈아 건다.</summary>
    public Task<int> RestartVideoOutput()
    {
        // e.g. the first call sets "gpu-next,gpu-next", the next "gpu-next", then back again.
        _voSpelling = !_voSpelling;
        return CommandInBackground("set", "vo", _voSpelling ? "gpu-next,gpu-next" : "gpu-next");
    }

    /// <summary>
    /// These numbers must match libmpv's C enums.
    /// </summary>
    private const int EventShutdown = 1;          // mpv_event_id.SHUTDOWN
    private const int EventLogMessage = 2;        // mpv_event_id.LOG_MESSAGE

    // mpv_event_id
    private const int EventStartFile = 6;
    private const int EventEndFile = 7;
    private const int EventFileLoaded = 8;
    private const int EventPlaybackRestart = 21;
    private const int EventPropertyChange = 22;
    public const int FormatString = 1;
    public const int FormatFlag = 3;
    public const int FormatDouble = 5;

    /// <summary>속성 변경과 파일 재생 이벤트. long 은 그 파일의 태그다.</summary>
    public event Action<string, object?>? PropertyChanged;
    public event Action<long>? FileLoaded;
    public event Action<long>? PlaybackRestart;
    public event Action<int, string, long>? EndFile;
    public event Action? VideoDeviceLost;

    public const int EndEof = 0;   // mpv_end_file_reason
    public const int EndStop = 2;
    public const int EndQuit = 3;
    public const int EndError = 4;

    // 어느 파일의 이벤트인지 - 넘기기가 겹치면 옛 파일의 이벤트가 뒤늦게
    // 온다. 끄트머리(LOADFILE)에 로드·시작·종료에 같은 태그를 달아 묶는다.
    private long _requested, _started;
    public long FileTag => Interlocked.Read(ref _requested);
    /// <summary>
    /// True once the last START_FILE has caught up with the last request.
    /// </summary>
    public bool OnCurrentFile => Interlocked.Read(ref _started) == Interlocked.Read(ref _requested);

    /// <summary>태그가 붙은 파일 재생 요청. 반환값이 음수면 호출부가 직접 응답한다.</summary>
    public int LoadFile(string path)
    {
        // Raised before the command so the START_FILE it causes lines up; on failure none follows,
        // e.g. 3 goes back to 2.
        Interlocked.Increment(ref _requested);
        var result = Command("loadfile", path, "replace");
        if (result < 0) Interlocked.Decrement(ref _requested);
        return result;
    }

    /// <summary>이벤트는 우리가 띄운 스레드에서 나온다 - 그 스레드가 반환하지 않으면 닫히지 않는다.</summary>
    private void EventLoop()
    {
        // Kept locally because Dispose zeroes _handle while this loop may still be waiting on it.
        var handle = _handle;
        while (!_disposed)
        {
            // -1 waits without limit; mpv_wakeup in Dispose returns an empty event so _disposed is
            // checked again.
            var ev = mpv_wait_event(handle, -1);
            if (_disposed || ev == nint.Zero) break;

            // mpv_event layout: id at 0, data at 16 after the error code and the 64-bit
            // reply_userdata.
            var id = Marshal.ReadInt32(ev);
            var data = Marshal.ReadIntPtr(ev, 16);

            try
            {
                switch (id)
                {
                    case EventShutdown:
                        return;

                    case EventLogMessage:
                        // mpv_event_log_message: prefix at 0, level at one pointer, text at two
                        // pointers.
                        var prefix = Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(data)) ?? "";
                        var text = Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(data, 2 * nint.Size)) ?? "";
                        if (IsVideoDeviceLost(prefix, text))
                            VideoDeviceLost?.Invoke();
                        break;

                    // e.g. requested 5 and started 5: a late start would make 6, which is pulled
                    // back to 5.
                    case EventStartFile:
                        // 시작 태그가 요청 태그를 넘지 않게 한다
                        if (Interlocked.Increment(ref _started) > Interlocked.Read(ref _requested))
                            Interlocked.Exchange(ref _started, Interlocked.Read(ref _requested));
                        break;

                    case EventEndFile:
                        // mpv_event_end_file: reason at 0, error at 4; the text is looked up even
                        // when the reason is not an error.
                        EndFile?.Invoke(Marshal.ReadInt32(data), ErrorText(Marshal.ReadInt32(data, 4)),
                            Interlocked.Read(ref _started));
                        break;

                    case EventFileLoaded:
                        FileLoaded?.Invoke(Interlocked.Read(ref _started));
                        break;

                    case EventPlaybackRestart:
                        PlaybackRestart?.Invoke(Interlocked.Read(ref _started));
                        break;

                    case EventPropertyChange:
                        var name = Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(data)) ?? "";
                        // mpv_event_property: name at 0, format at 8, data pointer at 16.
                        var format = Marshal.ReadInt32(data, 8);
                        var valuePtr = Marshal.ReadIntPtr(data, 16);
                        // A string value is a pointer to a char*, hence the second read; a null
                        // data pointer gives null.
                        object? value = valuePtr == nint.Zero ? null : format switch
                        {
                            FormatDouble => BitConverter.Int64BitsToDouble(Marshal.ReadInt64(valuePtr)),
                            FormatFlag => Marshal.ReadInt32(valuePtr) != 0,
                            FormatString => Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(valuePtr)),
                            _ => null,
                        };
                        PropertyChanged?.Invoke(name, value);
                        break;
                }
            }
            catch (Exception e)
            {
                // Handlers run on this thread; their exceptions are logged so the loop keeps
                // running.
                CrashGuard.Log("mpv-event", e);
            }
        }
    }

    #endregion

    internal static readonly TimeSpan StopWait = TimeSpan.FromMilliseconds(300);

    public void Dispose()
    {
        if (_disposed) return;

        // stop 을 보낸 뒤 idle-active 가 될 때까지 StopWait 만큼만 기다린다.
        Command("stop");

        var sw = Stopwatch.StartNew();
        // Waits up to StopWait; a failed read gives null and ends the wait at once.
        while (GetFlag("idle-active") == false && sw.Elapsed < StopWait)
            Thread.Sleep(10);

        // Set before zeroing the handle so Handle() stops giving it out.
        _disposed = true;
        var handle = _handle;
        _handle = nint.Zero;
        // Wakes the event thread if it is blocked in mpv_wait_event.
        mpv_wakeup(handle);

        var events = _events;
        // Destruction waits on another thread so Dispose does not block on the event thread or
        // background commands.
        var thread = new Thread(() =>
        {
            events.Join();

            // 백그라운드 명령이 모두 끝난 뒤에만 핸들을 없앤다
            while (Volatile.Read(ref _background) > 0) Thread.Sleep(10);
            mpv_terminate_destroy(handle);
        })
        { IsBackground = true, Name = "mpv release" };
        // Kept so WaitReleased can wait for it at exit.
        lock (Releasing) Releasing.Add(thread);
        thread.Start();
    }

    /// <summary>핸들을 없애는 스레드들이 끝나기를 timeout 까지 기다린다.</summary>
    private static readonly List<Thread> Releasing = [];
    public static void WaitReleased(TimeSpan timeout)
    {
        Thread[] threads;
        lock (Releasing) threads = Releasing.ToArray();
        // One deadline for all threads; it stops at the first thread not done in time.
        var until = DateTime.UtcNow + timeout;
        foreach (var t in threads)
        {
            var left = until - DateTime.UtcNow;
            if (left <= TimeSpan.Zero || !t.Join(left)) return;
        }
    }

    private static void Check(int result, string what)
    {
        // mpv reports errors as negative codes.
        if (result < 0) throw new InvalidOperationException(what + ": " + ErrorText(result));
    }

    /// <summary>
    /// The byte arrays are passed as C strings, so each carries a NUL at the end.
    /// </summary>
    private static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text + "\0");
}
