/*
 * Runs the player window's automatic (AI) subtitles: switching them on and off, fetching the model
 * pack after checking the graphics card, graphics memory and disk space, starting local servers,
 * and handing the open file and its audio track to a reader that produces subtitles. SetAiSubs is
 * the entry point. It raises a running download window, calls StartAiSubs, or goes through
 * AskAiDownload, whose finish handler also calls StartAiSubs. OpenAiReader either shows a saved
 * SRT or starts the servers under a cross-window lock and then calls itself again to build the
 * reader. Callbacks compare against _aiReader so events from a replaced reader are ignored, and
 * _aiSaveAll is cleared on every refusal, failure or finish.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.IO;
using System.Media;
using System.Net.Http;
using System.Windows;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using ControlsPrimitives = System.Windows.Controls.Primitives;

namespace EVRARO
{
    /// <summary>
    /// mpv 로 영상을 재생하는 플레이어 창.
    /// </summary>
    public partial class PlayerWindow : Window
    {
        // ---------- 자동 자막 ----------

        const string AiOverlayId = "41";

        AiSubsServers? _aiServers;
        AiSubsReader? _aiReader;
        AiSubsLog? _aiLog;
        AiSubsDownloadWindow? _aiDownload;
        System.Windows.Threading.DispatcherTimer? _aiTimer;
        CancellationTokenSource? _aiStarting;
        /// <summary>
        /// Static, so every window in the process shares one auto-save choice; it starts from the
        /// stored player setting.
        /// </summary>
        static bool _aiAutoSave = PlayerHost.Player.AiSubsAutoSave;
        bool _aiOn;
        bool _aiOriginal;
        bool _aiClosedHooked;
        /// <summary>
        /// Set by SaveAiSubsNow to make the reader cover the whole file; cleared whenever a
        /// download is refused or fails and when a reader finishes.
        /// </summary>
        bool _aiSaveAll;
        /// <summary>
        /// True while OpenAiReader has switched mpv's subtitle track off; ShowSavedSrt clears it
        /// once a saved track is selected.
        /// </summary>
        bool _aiMutedSid;
        bool _aiSavedShown;
        /// <summary>
        /// Both locks come from AiSubsLock.TryTake by name; a null result means another player
        /// window already holds that name.
        /// </summary>
        AiSubsLock? _aiDownloadLock;
        AiSubsLock? _aiRunLock;
        long _aiProgressAt;

        long _aiSaveStartedAt;

        double _aiSaveStartedFrom;

        /// <summary>
        /// AiLanguageName uses First, so _aiLanguage must equal one of these codes or the lookup
        /// throws.
        /// </summary>
        static readonly (string Code, string Name)[] AiLanguages =
        {
            (AiSubsStore.KoreanCode, "한국어"),
            ("en", "English"),
            ("ja", "日本語"),
            ("auto", "자동")
        };

        string AiLanguageName =>
            AiLanguages.First(l => l.Code == _aiLanguage).Name;

        /// <summary>
        /// Turning off also hides a saved SRT that was shown for the AI feature; turning on reuses
        /// an open download window, starts at once if the pack is ready, or asks to download it.
        /// </summary>
        void SetAiSubs(bool on)
        {
            if (!on)
            {
                // 저장된 자막으로 보여 준 것도 끈다.
                if (_aiSavedShown)
                {
                    // Only a saved track shown non-quietly sets _aiSavedShown; a track picked up
                    // quietly on open stays visible.
                    _mpv?.Set("sid", "no");
                }

                StopAiSubs();
                Osd("AI 자막 끔", 1200);
                return;
            }

            // 자동 자막을 다시 켜면 예전의 '자막 끔' 은 잊힌다.
            _subsOff = false;
            // A download is already running, so its window is raised instead of starting a second
            // one.
            if (_aiDownload != null)
            {
                _aiDownload.Activate();
                return;
            }

            if (AiSubsPack.IsReady)
            {
                StartAiSubs();
                return;
            }

            AskAiDownload();
        }

        /// <summary>
        /// Checks run in order: NVIDIA card, total graphics memory, disk space, user consent, then
        /// the download lock. Each refusal clears _aiSaveAll so an earlier save request is not
        /// carried into a later start.
        /// </summary>
        void AskAiDownload()
        {
            // NVIDIA 가 아닌 컴퓨터는 아직 쓰지 못한다 — 내려받기 전에 말한다.
            if (!AiSubsPack.HasNvidia)
            {
                _aiSaveAll = false;
                AxMessage.Tell(
                    this,
                    "NVIDIA 그래픽 카드가 필요합니다",
                    "AI 자막은 아직 NVIDIA 그래픽 카드에서만 됩니다 · 내려받지 않았습니다.");
                return;
            }

            if (!AiSubsPack.GraphicsEnough(AiSubsPack.GraphicsMemory()))
            {
                _aiSaveAll = false;
                AxMessage.Tell(
                    this,
                    "그래픽 메모리가 모자랍니다",
                    $"AI 자막에 그래픽 메모리 {AiSubsPack.GraphicsNeed / 1e9:0} GB 쯤이 필요합니다 · 내려받지 않았습니다.");
                return;
            }

            var root = AiSubsPack.Folder;
            var total = AiSubsPack.TotalSize;
            // Free space is read from the drive that holds the pack folder, resolved to a full
            // path first.
            var free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!).AvailableFreeSpace;
            var details = string.Join(
                "\n",
                AiSubsPack.Files.Select(f => $"{f.Label} · {f.Size / 1e6:N0} MB · {f.Name}"));
            // Needs twice the pack size free; for example, a 3 GB pack needs at least 6 GB, and 5
            // GB free is refused.
            if (free < total * 2)
            {
                _aiSaveAll = false;
                AxMessage.Tell(
                    this,
                    "디스크 공간이 모자랍니다",
                    $"AI 자막에 {total * 2 / 1e9:0.0} GB 가 필요합니다 · 남은 공간 {free / 1e9:0.0} GB",
                    AxMessageIcon.Error,
                    root);
                return;
            }

            if (!AxMessage.Confirm(
                this,
                "AI 자막을 내려받을까요?",
                $"처음 한 번만 받습니다 · 약 {total / 1e9:0.0} GB · 받는 동안에도 영상을 볼 수 있습니다.",
                "내려받기",
                "취소",
                default,
                false,
                "저장 자리: " + root + "\n\n" + details))
            {
                _aiSaveAll = false;
                return;
            }

            // The "download" lock keeps two windows from fetching the pack at once; it is released
            // in the Finished handler.
            _aiDownloadLock = AiSubsLock.TryTake("download");
            if (_aiDownloadLock == null)
            {
                _aiSaveAll = false;
                AxMessage.Tell(
                    this,
                    "다른 플레이어 창에서 받는 중입니다",
                    "다 받은 뒤 다시 켜 주세요.");
                return;
            }

            _aiDownload = new AiSubsDownloadWindow(this);
            // Finished releases the lock in every case. A null failure means success and starts
            // the subtitles, while a cancellation ends quietly without a message.
            _aiDownload.Finished += failure =>
            {
                _aiDownload = null;
                _aiDownloadLock?.Dispose();
                _aiDownloadLock = null;
                if (failure == null)
                {
                    StartAiSubs();
                    return;
                }

                _aiSaveAll = false;
                if (failure is not OperationCanceledException)
                {
                    AxMessage.Tell(
                        this,
                        "내려받지 못했습니다",
                        "다시 켜면 받은 곳부터 이어받습니다.",
                        AxMessageIcon.Error,
                        failure.Message);
                }
            };
            _aiDownload.Show();
        }

        /// <summary>
        /// _aiOn makes repeat calls do nothing. The Closed handler is attached once per window, so
        /// on and off cycles do not stack handlers.
        /// </summary>
        void StartAiSubs()
        {
            if (_aiOn)
            {
                return;
            }

            _aiOn = true;
            // 창이 닫힐 때 AI 자막을 끈다.
            if (!_aiClosedHooked)
            {
                _aiClosedHooked = true;
                Closed += (_, _) => StopAiSubs();
            }
            RefreshSettingsPanel();

            // 서버를 띄우기 전에 기록을 갖춘다 — 멈추면 이유가 남아야 한다.
            _aiLog = new AiSubsLog(AiSubsPack.LogFile);
            // The timer is built once and reused on later starts.
            _aiTimer ??= MakeAiTimer();
            _aiTimer.Start();
            OpenAiReader();
        }

        /// <summary>
        /// Returns true only when the servers are running and the start was not cancelled. If
        /// _aiStarting is cancelled while awaiting, it returns false without reporting anything.
        /// Servers started after a cancellation are disposed rather than kept.
        /// </summary>
        async Task<bool> StartAiServersAsync()
        {
            var log = _aiLog!;
            Osd("AI 자막 준비 중 · 모델을 불러옵니다", 15000);
            var starting = _aiStarting = new CancellationTokenSource();
            // Free graphics memory is measured on a worker thread so the UI stays responsive.
            var free = await Task.Run(AiSubsPack.GraphicsFree);
            if (starting.IsCancellationRequested)
            {
                return false;
            }

            // Too little free memory stops the feature and explains that other programs are using
            // the card.
            if (!AiSubsPack.GraphicsFreeEnough(free))
            {
                _aiStarting = null;
                log.Write($"그래픽 메모리 모자람 · 남은 {free} · 필요 {AiSubsPack.ServerNeed}");
                StopAiSubs();
                AxMessage.Tell(
                    this,
                    "그래픽 메모리가 모자랍니다",
                    $"지금 남은 그래픽 메모리 {free / 1e9:0.0} GB · AI 자막에 {AiSubsPack.ServerNeed / 1e9:0.0} GB 쯤이 필요합니다 · 게임 같은 프로그램을 닫고 다시 켜 주세요.");
                return false;
            }

            var servers = new AiSubsServers(log);
            try
            {
                await servers.StartAsync(starting.Token);
            }
            catch (Exception ex) when (
                ex is IOException or InvalidOperationException or TimeoutException or
                OperationCanceledException or HttpRequestException or System.ComponentModel.Win32Exception)
            {
                // The half-started servers are disposed on any of the listed failures before
                // deciding whether to report.
                servers.Dispose();
                if (starting.IsCancellationRequested)
                {
                    return false;
                }

                _aiStarting = null;
                log.Write("서버 시작 실패: " + ex);
                FailAiSubs(ex.Message);
                return false;
            }

            if (starting.IsCancellationRequested)
            {
                servers.Dispose();
                return false;
            }

            _aiStarting = null;
            _aiServers = servers;
            Osd("AI 자막 켜짐 · 첫 문장까지 몇 초 걸립니다", 3000);
            return true;
        }

        System.Windows.Threading.DispatcherTimer MakeAiTimer()
        {
            // A 100 ms interval calls TickAiSubs about ten times a second while AI subtitles are
            // on.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            timer.Tick += (_, _) => TickAiSubs();
            return timer;
        }

        /// <summary>
        /// Always closes the previous reader first. It needs AI on, a log, a file path and an
        /// opened video before doing anything else.
        /// </summary>
        async void OpenAiReader()
        {
            CloseAiReader();
            if (!_aiOn || _aiLog == null || _path is not { } file || !_opened)
            {
                return;
            }

            // 파일에 저장한 자막이 있으면 서버를 돌릴 필요가 없다.
            if (AiSubsStore.HasSrt(file))
            {
                ShowSavedSrt(file);
                return;
            }

            var tracks = AudioTracks();
            if (tracks.Count == 0)
            {
                Osd("소리가 없어 AI 자막을 만들 수 없습니다", 1200);
                return;
            }

            // mpv's own subtitle track is hidden while AI subtitles are produced, and the flag
            // records that.
            _mpv?.Set("sid", "no");
            _aiMutedSid = true;

            if (_aiServers == null)
            {
                // Servers are already starting from an earlier call, whose continuation reopens
                // the reader, so this call stops here.
                if (_aiStarting != null)
                {
                    return;
                }

                // The "run" lock is taken once and kept across readers, so only one window runs
                // the servers.
                _aiRunLock ??= AiSubsLock.TryTake("run");
                if (_aiRunLock == null)
                {
                    StopAiSubs();
                    AxMessage.Tell(
                        this,
                        "다른 플레이어 창이 AI 자막을 쓰는 중입니다",
                        "그 창에서 끈 뒤 다시 켜 주세요.");
                    return;
                }

                // After a successful start it calls itself again; that second pass finds
                // _aiServers set and builds the reader.
                if (await StartAiServersAsync())
                {
                    OpenAiReader();
                }
                return;
            }

            // Position of the current audio id in the audio track list. If the id is not found,
            // FindIndex gives -1, which is clamped to 0, the first track.
            var audioIndex = Math.Max(0, tracks.FindIndex(t => t.Id == CurrentAudio()));
            var reader = _aiReader = new AiSubsReader(
                file,
                audioIndex,
                _aiLanguage,
                _mpv?.GetDouble("duration") ?? 0,
                Position(),
                _aiServers,
                _aiLog,
                _aiAutoSave || _aiSaveAll)
            {
                Hold = AiHold
            };
            // Reader events are moved to the UI thread. A reader that has since been replaced in
            // _aiReader is ignored.
            reader.Failed += message => Ui(() =>
            {
                if (ReferenceEquals(_aiReader, reader))
                {
                    FailAiSubs(message);
                }
            });
            reader.Finished += saved => Ui(() => OnAiFinished(reader, file, saved));
            reader.Start();
        }

        // AI 자막을 만드는 중에 음성을 바꾸면 새 음성으로 다시 받는다.
        void ReopenAiForAudio()
        {
            if (_aiReader != null)
            {
                OpenAiReader();
            }
        }

        /// <summary>
        /// Quietly shows a stored SRT when a file opens, unless subtitles were turned off, AI is
        /// on, or another subtitle is already chosen.
        /// </summary>
        void ShowSavedSrtOnOpen()
        {
            if (_subsOff || _aiOn || LogicalSub() != null || _path is not { } file ||
                !AiSubsStore.HasSrt(file))
            {
                return;
            }

            ShowSavedSrt(file, quiet: true);
        }

        /// <summary>
        /// Reuses an external track whose full path matches the SRT, compared case-insensitively.
        /// An Id of 0 or below means no match, since FirstOrDefault returns a default entry.
        /// </summary>
        void ShowSavedSrt(string file, bool quiet = false)
        {
            if (_mpv == null)
            {
                return;
            }

            var path = AiSubsStore.SrtPath(file);
            var already = SubTracks().FirstOrDefault(
                t => t.ExternalFile != null && Path.GetFullPath(t.ExternalFile).Equals(Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));
            if (already.Id <= 0)
            {
                // A negative result from sub-add means mpv could not load the file.
                if (_mpv.Command("sub-add", path, "auto") < 0)
                {
                    return;
                }
                // The cached track list is dropped so the re-query sees the newly added track.
                ForgetTracks();
                already = SubTracks().FirstOrDefault(
                    t => t.ExternalFile != null && Path.GetFullPath(t.ExternalFile).Equals(Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));
                UpdateSubtitleButton();
            }

            if (already.Id <= 0)
            {
                return;
            }

            // If a styled copy of the track exists in _styledSubs, its id is selected instead of
            // the raw one.
            _mpv.Set("sid", (_styledSubs.TryGetValue(already.Id, out var prepared) ? prepared : already.Id).ToString(CultureInfo.InvariantCulture));
            _aiMutedSid = false;
            if (!quiet)
            {
                _aiSavedShown = true;
                Osd("저장된 자막을 씁니다 · " + Path.GetFileName(path), 3000);
            }
        }

        /// <summary>
        /// Finishing ends this run: the servers are disposed and the save request is cleared. The
        /// OSD reports whether the SRT was written.
        /// </summary>
        void OnAiFinished(AiSubsReader reader, string file, bool saved)
        {
            if (!ReferenceEquals(_aiReader, reader))
            {
                return;
            }

            _aiSaveAll = false;
            _aiServers?.Dispose();
            _aiServers = null;
            Osd(saved
                ? "AI 자막을 저장했습니다 · " + Path.GetFileName(AiSubsStore.SrtPath(file))
                : "자막 파일을 저장하지 못했습니다 · 폴더 권한을 확인해 주세요", 4000);
        }

        /// <summary>
        /// The choice applies in memory even when persisting it fails with an IO or permission
        /// error.
        /// </summary>
        void SetAiAutoSave(bool on)
        {
            _aiAutoSave = on;
            try
            {
                PlayerHost.Player.SetAiSubsAutoSave(on);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
            // 이미 듣는 중이면 곧바로 더 읽는 일에 반영한다 — 다음 영상부터가 아니라.
            if (_aiReader is { } reader)
            {
                // ReadAll also stays on while a save-all request is pending.
                reader.ReadAll = on || _aiSaveAll;
            }
        }

        /// <summary>
        /// Saves in three ways: an existing SRT is reported, a reader that has already read
        /// everything writes again, otherwise a whole-file read is requested.
        /// </summary>
        void SaveAiSubsNow()
        {
            if (_path is not { } file || !_opened)
            {
                Osd("영상을 먼저 열어 주세요", 2500);
                return;
            }

            if (AiSubsStore.HasSrt(file))
            {
                Osd("이미 저장된 자막이 있습니다 · " + Path.GetFileName(AiSubsStore.SrtPath(file)), 3000);
                return;
            }

            var reader = _aiReader;
            // 이미 다 읽은 말은 그것으로 저장한다 — 처음부터 다시 읽지 않는다.
            if (reader != null && reader.Complete)
            {
                Osd(reader.SaveAgain()
                    ? "AI 자막을 저장했습니다 · " + Path.GetFileName(AiSubsStore.SrtPath(file))
                    : "자막 파일을 저장하지 못했습니다 · 폴더 권한을 확인해 주세요", 4000);
                return;
            }

            // The flag is read when a reader is created, so it must be set before SetAiSubs below.
            _aiSaveAll = true;
            _aiSaveStartedAt = 0;
            Osd("전체 자막 저장 중 · 준비하는 중", 3000);
            if (_aiReader is { } started)
            {
                started.ReadAll = true;
            }
            else
            {
                // With AI off, this goes through the normal start, including a possible download;
                // the new reader then reads everything because _aiSaveAll is set.
                SetAiSubs(true);
            }
        }

    }
}
