using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace EVRARO;

// 창이 들고 있는 상태 — 엔진·파일, 창과 뜬 창들, 설정 판, 멈춤 표시, 탐색 막대, 자막, 파형, 배치 값.
public partial class PlayerWindow
{
    // ---- 엔진 · 파일 · 재생 ----

    Mpv? _mpv;
    string? _path;
    bool _opened;
    bool _playing;
    /// <summary>엔진이 뜨기 전에 받은 열 파일 — 영상 칸이 만들어지면 연다.</summary>
    (string path, TimeSpan? start, bool autoPlay)? _pending;
    float _timePos;
    bool _seekPending;
    bool _seekedToEnd;
    bool _playingAtSeekEnd;
    bool _sizePending;
    bool _trimPending;
    bool _watchingTime;
    bool _tsSeek;
    readonly object _tsSeekLock = new();
    double _tsSeekOffset;
    /// <summary>
    /// Starts as NaN, which stands for no target yet.
    /// </summary>
    double _tsSeekTarget = double.NaN;
    /// <summary>정확히 찾아간 자리보다 이만큼(초) 넘게 뒤에 떨어지면 오프셋을 늘려 다시 찾는다.</summary>
    const double TsSeekSlack = 0.5;
    const double TsSeekMax = 30;
    /// <summary>재생 속도 — 보통 속도의 백분율.</summary>
    int _speed = 100;
    const int MaxSpeed = 1000;
    bool _muted;
    /// <summary>
    /// Static, so every player window in the process shares one last volume, seeded once from the
    /// settings.
    /// </summary>
    static double _lastVolume = PlayerHost.Player.PlayerVolume;
    bool _normalize = PlayerHost.Player.PlayerNormalize;
    /// <summary>
    /// mpv's lavfi wrapper around the ffmpeg dynaudnorm filter, which evens out loud and quiet
    /// parts.
    /// </summary>
    const string NormalizeFilter = "lavfi=[dynaudnorm]";

    /// <summary>mpv 의 바탕 옵션 — 끝에서 멈춰 두고(eof-reached), 키와 마우스는 창이 받는다.</summary>
    static readonly KeyValuePair<string, string>[] Options =
    [
        new("vo", "gpu-next"),
        new("keep-open", "yes"),
        new("idle", "yes"),
        new("input-default-bindings", "no"),
        new("input-vo-keyboard", "no"),
        new("input-cursor", "no"),
        new("osc", "no"),
    ];

    /// <summary>재생할 수 있는 형식(점 포함).</summary>
    static readonly string[] Extensions =
    [
        ".mp4", ".m4v", ".mkv", ".webm", ".avi", ".mov", ".wmv", ".flv", ".mpg", ".mpeg",
        ".ts", ".m2ts", ".mts", ".3gp", ".ogv",
        ".mp3", ".flac", ".wav", ".m4a", ".aac", ".ogg", ".opus", ".wma",
    ];

    /// <summary>배터리로 돌 때 가볍게 그리는 mpv 설정.</summary>
    static readonly KeyValuePair<string, string>[] BatteryRender =
    [
        new("scale", "bilinear"),
        new("dscale", "bilinear"),
        new("cscale", "bilinear"),
        new("deband", "no"),
    ];

    Dictionary<string, string>? _renderBeforeBattery;
    bool _powerWatched;
    bool _restartingVideo;
    readonly List<DateTime> _deviceLosses = [];
    static readonly TimeSpan RestartSpan = TimeSpan.FromMinutes(1);
    /// <summary>영상 되살리기 한 번에 100ms 씩 기다리는 횟수.</summary>
    const int RestartPolls = 30;
    const string RestartFailed = "그래픽 장치가 거듭 끊겨 영상을 되살리지 못했습니다 · 파일을 다시 열어 주세요";
    IDisposable? _emergency;
    readonly List<string> _traceWaiting = [];
    bool _keepAwake = PlayerHost.Player.PlayerKeepAwake;
    bool _hideCursor = PlayerHost.Player.PlayerHideCursor;
    bool _allowClose;
    bool _sendingFrame;
    readonly Stopwatch _frameHold = new();
    bool _keyRepeat;

    // ---- 창 · 뜬 창 · 타이머 ----

    bool _fullscreen;
    bool _loweredInFullscreen;
    bool _keyHintShown;
    bool _escHintShown;
    bool _cloaked;
    DispatcherTimer? _cloakLimit;
    WindowState _stateBeforeFullscreen;
    Rect _boundsBeforeFullscreen;
    WindowPlacement _placementBeforeFullscreen;
    bool _hasPlacementBeforeFullscreen;
    /// <summary>
    /// Static like the volume, so the always-on-top choice is shared by every player window.
    /// </summary>
    static bool _alwaysOnTop = PlayerHost.Player.PlayerTopmost;
    Window? _top;
    Window? _bottom;
    Window? _mark;
    Window? _seekMark;
    Window? _listWindow;
    bool _moving;
    readonly List<nint> _hiddenWhileMoving = [];
    Point _lastMouse;
    /// <summary>위·아래 칸이 보이는지 — 창은 칸을 보인 채 뜬다.</summary>
    bool _controlsShown = true;
    bool _dragging;
    bool _syncing;
    /// <summary>
    /// Starts at -1, meaning no second has been shown yet.
    /// </summary>
    long _shownSecond = -1;
    Point? _pressAt;
    /// <summary>
    /// Ticks four times a second.
    /// </summary>
    readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>움직임이 없으면 칸을 숨기기까지.</summary>
    readonly DispatcherTimer _idleTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>첫 장면 뒤 working set 을 비우기까지.</summary>
    readonly DispatcherTimer _trimTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>커서가 떠난 뒤 음량 판을 닫기까지.</summary>
    readonly DispatcherTimer _volumeClose = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>키·휠로 음량을 바꾼 뒤 판을 보여 두는 동안.</summary>
    readonly DispatcherTimer _volumeFlash = new() { Interval = TimeSpan.FromMilliseconds(1200) };
    readonly SendPanes _send;
    readonly PlayList _list = new();
    bool _lastPlaylistOpen = PlayerHost.Player.PlaylistOpen;
    (string Id, Func<bool> Run)[]? _playerKeys;
    /// <summary>누르고 있어도 되풀이하지 않는 단축키 — 켜고 끄기와 한 번만 할 일.</summary>
    static readonly HashSet<string> NoRepeatKeys =
    [
        "player.play", "player.mute", "player.subtitle", "player.fullscreen", "player.fullscreenAlt",
        "player.leaveFullscreen", "player.playlist", "player.rename", "player.open", "player.frameImage",
        "player.clearSelection", "player.prevFile", "player.nextFile",
    ];

    // ---- 설정 판 · 막대 크기 ----

    Popup? _settingsPopup;
    /// <summary>
    /// null! only silences the nullable warning; the field stays null until the panel is built.
    /// </summary>
    Border _panel = null!;
    StackPanel _panelRows = null!;
    ScrollViewer? _panelScroll;
    readonly ScaleTransform _panelScale = new();
    string _panelPage = "main";
    readonly List<Action> _panelUpdates = [];
    bool _panelQuiet;
    bool _panelRefreshQueued;
    bool _panelStale;
    bool _panelAudioRow;
    const double PanelWidth = 320;
    static readonly Brush PanelDim = FrozenBrush(0xFF, 0x9A, 0x9A, 0x9A);
    static readonly Brush PanelLine = FrozenBrush(0x33, 0xFF, 0xFF, 0xFF);
    double _scaledIcon;
    double _scaledTitle;
    double _timeWidth;
    (string?, double, double) _timeWidthKey;

    // ---- 멈춤 표시 ----

    Button _markButton = null!;
    readonly ScaleTransform _markScale = new();
    int _markTurn;
    bool _markAnimating;
    bool _markResting;
    /// <summary>멈춘 채 이만큼 가만히 있으면 멈춤 표시를 눕혀 둔다.</summary>
    readonly DispatcherTimer _markIdle = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>멈춤 표시 지름 — 영상 높이에 대한 비.</summary>
    const double PauseMarkRatio = 0.15;

    // ---- 탐색 막대 · 구간 · 건너뛰기 표시 · 미리보기 ----

    readonly List<Rectangle> _seekShapes = [];
    readonly List<LinearGradientBrush?> _seekGradients = [];
    static readonly Brush SeekRed = FrozenBrush(0xFF, 0xFF, 0x00, 0x33);
    static readonly Color SeekPink = Color.FromRgb(0xFF, 0x6E, 0x9A);
    /// <summary>막대 손잡이 폭 — 양쪽 9px 씩 시간 자리에서 빠진다.</summary>
    const double SeekKnob = 18;
    double? _seekHoverX;
    (double time, string title)[] _chapters = [];
    TextBlock _seekMarkText = null!;
    Border? _seekMarkPill;
    int _seekMarkSide;
    double _seekMarkTotal;
    /// <summary>건너뛰기 표시를 보여 두는 동안.</summary>
    readonly DispatcherTimer _seekMarkHold = new() { Interval = TimeSpan.FromMilliseconds(800) };
    Popup? _preview;
    Image _previewImage = null!;
    Border _previewFrame = null!;
    TextBlock _previewTime = null!;
    readonly Dictionary<long, byte[]> _previewCache = [];
    string? _previewFile;
    /// <summary>
    /// -1 means no preview frame is wanted.
    /// </summary>
    long _previewWant = -1;
    double _previewHoverX = double.NaN;
    bool _previewBusy;
    const int PreviewPixels = 320;
    /// <summary>미리보기 한 장을 기다리는 시간(ms).</summary>
    const int PreviewTimeout = 3000;
    /// <summary>
    /// Upper bound on the number of frames in _previewCache.
    /// </summary>
    const int PreviewCacheLimit = 200;
    /// <summary>
    /// NaN means the point is not set. DrawSelection hides a grip whose time is not finite.
    /// </summary>
    double _markIn = double.NaN;
    double _markOut = double.NaN;
    bool? _markDragIn;
    long _markDragOsdAt;
    readonly Border _bandIn = MarkGrip();
    readonly Border _bandOut = MarkGrip();
    const double MarkGripWidth = 14;
    const double MarkHeight = 14;
    static readonly Brush MarkYellow = FrozenBrush(0xFF, 0xF2, 0xC9, 0x4C);
    /// <summary>구간의 가장 짧은 길이(초).</summary>
    const double MinMarkSpan = 0.5;
    /// <summary>한곡 반복에서 mpv 가 되감지 않았을 때 창이 대신 되감기까지 끝을 넘는 시간(초).</summary>
    const double PastEnd = 0.5;
    bool _loopSelection;
    /// <summary>
    /// NaN turns range checks off. CheckRange returns early, and ApplySelection sets it to NaN
    /// whenever the selection is inactive.
    /// </summary>
    float _rangeEnd = float.NaN;
    bool _rangeHit;
    static string _repeat = PlayerHost.Player.PlayerRepeat;
    /// <summary>
    /// Never holds One. If the saved mode is One, the mode to go back to becomes Off.
    /// </summary>
    string _repeatBeforeOne = _repeat == PlayerRepeats.One ? PlayerRepeats.Off : _repeat;

    // ---- 자막 ----

    bool _subsOff;
    /// <summary>
    /// Maps a logical subtitle id to the id of its styled copy. LogicalSub walks it in reverse.
    /// </summary>
    readonly Dictionary<long, long> _styledSubs = [];
    CancellationTokenSource? _subWork;
    Task? _subTask;
    bool _subsAtFirstFrame;
    bool _staleSubsSwept;
    List<Track>? _tracks;
    double _videoAspect;
    /// <summary>
    /// PrepareSubtitles resets this to -1 for every file.
    /// </summary>
    double _subPos = -1;
    (double W, double H)? _displaySize;
    bool _displaySizeKnown;
    /// <summary>모양을 입힌 자막 사본이 들어가는 폴더 이름 — 그 경로의 자막은 사본으로 본다.</summary>
    const string SubFolderName = "axp-subs";
    /// <summary>프로세스마다 PID 이름의 하위 폴더를 두는 곳.</summary>
    static readonly string SubRoot = Path.Combine(Path.GetTempPath(), SubFolderName);
    /// <summary>
    /// One folder per process id, so instances running together do not clash. SweepStaleSubFolders
    /// removes the folders of ids that are no longer running.
    /// </summary>
    static readonly string SubFolder = Path.Combine(SubRoot, Environment.ProcessId.ToString(CultureInfo.InvariantCulture));

    // ---- 소리만 있는 파일(파형) ----

    bool _audioMode;
    readonly DispatcherTimer _waveClock = new();
    readonly DispatcherTimer _waveGrow = new() { Interval = TimeSpan.FromMilliseconds(250) };
    long _lastGrow;
    CancellationTokenSource? _waveLoad;

    // ---- 배치 값 ----

    /// <summary>작은 글자 크기 — 메뉴 아이콘 칸, 둥근 모서리, 제목·시간 글자의 하한, 막대의 틈에 같이 쓴다.</summary>
    const double TitleGap = 12;
    const double TitleMin = 120;
    const double TitleMax = 20;
    const double IconRatio = 0.03;
    const double IconMin = 16;
    /// <summary>기준 아이콘 크기 — 스위치 폭과 판 배율이 이것에 대해 잰다. 모서리 크기이기도 하다.</summary>
    const double CornerDip = 20;
    const double ToolbarGrow = 1.1;
}
