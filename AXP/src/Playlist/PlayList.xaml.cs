/*
 * A WPF panel that shows video folders as a tree, or a built list as flat rows, and lets the user
 * play, select, drag, move, rename and save them. In folder mode the top rows come from the
 * registered roots plus a temporary root for a video opened outside them; in list mode they come
 * from _queue.Items, filled from an m3u8 file, dropped files or items sent by another window.
 * _queue holds the navigation state shared with the host: the playing path, its sibling videos,
 * the built list and the set of list entries that exist. Disk work runs through Task.Run and
 * resumes on the UI thread, where the counters _siblingsVersion, _existingVersion and
 * _settleVersion drop results that a newer request has overtaken. A FolderWatch reports changed
 * paths through Touch into a debounced RefreshFromDisk. While the panel is hidden, watching is
 * dropped and Reload only marks the view stale, so SetShown(true) catches up.
 */
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace EVRARO;

public partial class PlayList : UserControl
{
    /// <summary>
    /// Clipboard format under which an inside drag also carries the dragged ListNode objects;
    /// IsFileDrop checks for it to tell inside drags from outside files, since both carry a
    /// FileDrop list.
    /// </summary>
    private const string DragFormat = "AX.ListNode";

    /// <summary>
    /// Raised with a path when a video is opened by double click or the menu, when a list is
    /// opened, and when sent or added items start playback.
    /// </summary>
    public event Action<string>? PlayRequested;
    public event Action? CloseRequested;
    /// <summary>
    /// All user-facing status text goes out through Say and this event.
    /// </summary>
    public event Action<string>? Message;
    /// <summary>
    /// Raised at the end of MarkPlaying, after the playing mark, siblings or list count may have
    /// changed.
    /// </summary>
    public event Action? Changed;
    /// <summary>이름을 직접 적는 동안 — 그동안에는 플레이어의 누름 감지를 접는다</summary>
    public event Action<bool>? EditingChanged;
    /// <summary>
    /// Owner for the save-name dialog and the folder picker; when null, the window that contains
    /// this control is used.
    /// </summary>
    public System.Windows.Window? DialogOwner { get; set; }

    /// <summary>폴더를 움직일 때 재생 중인 영상이 그 안에 있으면 — 놓고, 옮긴 뒤 다시 연다.
    /// 영상을 잡은 채로는 Windows 가 폴더를 옮기지 않는다.</summary>
    public Func<Func<Task<string?>>, Task>? MovePlaying { get; set; }

    // 보기 방식: 한 줄씩 보는 목록이나 그림으로 보는 보기
    public static readonly DependencyProperty ThumbModeProperty =
        DependencyProperty.Register(nameof(ThumbMode), typeof(bool), typeof(PlayList));

    /// <summary>
    /// Default width equals ThumbBase, 96 at scale 1; the constructor overwrites it through
    /// ApplyView with the saved scale.
    /// </summary>
    public static readonly DependencyProperty ThumbWidthProperty =
        DependencyProperty.Register(nameof(ThumbWidth), typeof(double), typeof(PlayList), new PropertyMetadata(ThumbBase));

    /// <summary>
    /// Default height is 96 * 9 / 16 = 54, the 16:9 height of the base width.
    /// </summary>
    public static readonly DependencyProperty ThumbHeightProperty =
        DependencyProperty.Register(nameof(ThumbHeight), typeof(double), typeof(PlayList), new PropertyMetadata(ThumbBase * 9 / 16));

    public bool ThumbMode
    {
        get => (bool)GetValue(ThumbModeProperty);
        set => SetValue(ThumbModeProperty, value);
    }

    public double ThumbWidth
    {
        get => (double)GetValue(ThumbWidthProperty);
        set => SetValue(ThumbWidthProperty, value);
    }

    public double ThumbHeight
    {
        get => (double)GetValue(ThumbHeightProperty);
        set => SetValue(ThumbHeightProperty, value);
    }

    // 그림의 폭 96 — 폭을 늘리면 높이는 16:9 로 따라 커진다
    private const double ThumbBase = 96;
    /// <summary>
    /// Range of the size slider; 0.7 gives a width of round(96 * 0.7) = 67 and 1.6 gives
    /// round(153.6) = 154.
    /// </summary>
    private const double MinScale = 0.7, MaxScale = 1.6;

    /// <summary>저장돼 있던 값이 지금의 범위 밖에 있을 수 있다 — 범위 안으로 돌린다</summary>
    public static double CleanScale(double value) =>
        double.IsFinite(value) ? Math.Clamp(value, MinScale, MaxScale) : 1;

    /// <summary>고른 것이 폴더 하나일 때만 이름을 바꾼다</summary>
    public bool CanRename => _queue.Items == null && Selected() is [{ IsFolder: true }];

    /// <summary>
    /// Returns false and changes nothing when CanRename fails; otherwise puts the single selected
    /// folder into edit mode and returns true.
    /// </summary>
    public bool BeginRename()
    {
        if (!CanRename) return false;
        BeginEdit(Selected()[0]);
        return true;
    }

    /// <summary>
    /// Runs once for the type, so the handler covers every TreeView and TreeViewItem in the
    /// process, not just this panel's; items that are not a ListNode fall through the null check.
    /// </summary>
    static PlayList()
    {
        // 가상화로 치운 줄은 그림 읽기를 그친다
        foreach (var type in new[] { typeof(TreeView), typeof(TreeViewItem) })
            EventManager.RegisterClassHandler(type, VirtualizingStackPanel.CleanUpVirtualizedItemEvent,
                new CleanUpVirtualizedItemEventHandler((_, e) => (e.Value as ListNode)?.CancelThumbnail()));
    }

    // 등록한 폴더들 — 설정에서 읽어 둔다
    private readonly ObservableCollection<ListNode> _roots = new();
    /// <summary>
    /// Copy of the registered roots taken from settings at construction; SavePins replaces it with
    /// a fresh copy after each change it writes.
    /// </summary>
    private List<string> _pinned = [..PlayerHost.Player.PlaylistRoots];
    /// <summary>
    /// TakeFolderOf sets or clears it, Pin clears it when a new pin covers it, and RetargetRoots
    /// moves it when a folder above it is moved or renamed.
    /// </summary>
    private string? _rootFolder;        // 등록한 폴더 밖에서 연 영상의 폴더
    /// <summary>
    /// Starts true so the first SetShown(true) reloads with the playing folder revealed; Reload
    /// sets it back to true whenever it is called while hidden.
    /// </summary>
    private bool _stale = true;
    /// <summary>
    /// Shared navigation state. Items is null in folder mode and holds the built list in list mode,
    /// and that null test is how this control tells the two modes apart throughout.
    /// </summary>
    private readonly PlayQueue _queue = new();
    /// <summary>
    /// Delays showing the work row so that moves finishing within 300 ms never flash a progress
    /// bar.
    /// </summary>
    private readonly DispatcherTimer _workReveal = new() { Interval = TimeSpan.FromMilliseconds(300) };

    /// <summary>
    /// Resets text and bar, then restarts the reveal timer; the row itself stays hidden until
    /// RevealWorkRow fires. With 3 jobs the text starts at 0/3.
    /// </summary>
    private void BeginWorkRow(int count)
    {
        WorkText.Text = count > 1 ? $"옮기는 중 · 0/{count}" : "옮기는 중";
        WorkBar.Value = 0;
        _workReveal.Stop();
        _workReveal.Tick -= RevealWorkRow;  // 두 번 달리지 않게 먼저 뗀다
        _workReveal.Tick += RevealWorkRow;
        _workReveal.Start();
    }

    /// <summary>
    /// One-shot: the timer is stopped first, so it fires at most once per BeginWorkRow.
    /// </summary>
    private void RevealWorkRow(object? sender, EventArgs e)
    {
        _workReveal.Stop();
        // 그새 끝났으면 줄을 켜지 않는다
        if (_work != null) WorkRow.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Bar value is overall progress from 0 to 1: finished items plus the current item's fraction,
    /// divided by the count. Example: step 2 of 4 at half done gives (2 - 1 + 0.5) / 4 = 0.375. The
    /// percentage text appears only strictly between 0 and 1, and Math.Max stops a count of 0 from
    /// dividing by zero.
    /// </summary>
    private void ShowWork(PlayListFiles.Step step)
    {
        if (_work == null) return;  // 끝난 뒤에 온 보고는 무시한다
        WorkText.Text = $"{(step.Count > 1 ? $"옮기는 중 · {step.Index}/{step.Count} · " : "옮기는 중 · ")}{step.Name}"
            + (step.Fraction is > 0 and < 1 ? $" · {step.Fraction:P0}" : "");
        WorkBar.Value = (step.Index - 1 + Math.Clamp(step.Fraction, 0, 1)) / Math.Max(1, step.Count);
    }

    private void EndWorkRow()
    {
        // Also stops a pending reveal, so a move that ended before 300 ms leaves the row hidden.
        _workReveal.Stop();
        WorkRow.Visibility = Visibility.Collapsed;
    }

    private void OnCancelWork(object sender, RoutedEventArgs e)
    {
        // Only signals the token; MoveIntoAsync's finally block clears _work and hides the row
        // once the move actually returns.
        _work?.Cancel();
        WorkText.Text = "그만두는 중…";
    }

    // 재생 중인 영상의 폴더가 바뀌었으면 이웃을 다시 읽어야 한다
    private bool TouchesPlayingFolder(IEnumerable<string> folders)
    {
        if (_queue.Playing is not { } here) return false;
        var dir = Path.GetDirectoryName(here);
        // Each changed folder is compared with the playing video's own folder, not with its
        // ancestors.
        return dir != null && folders.Any(f => Same(f, dir));
    }

    /// <summary>
    /// After a folder move or rename, rewrites every stored root path at or under from so that it
    /// points under to: the temporary root, the root rows and the saved pins.
    /// </summary>
    private void RetargetRoots(string from, string to)
    {
        // Swaps the from prefix for to. Example: path D:\A\B\C, from D:\A\B and to E:\X give
        // E:\X\C; a path not under from comes back unchanged.
        static string Map(string path, string from, string to) =>
            !IsUnder(path, from) ? path : to.TrimEnd('\\', '/') + path.TrimEnd('\\', '/')[from.TrimEnd('\\', '/').Length..];

        if (_rootFolder != null) _rootFolder = Map(_rootFolder, from, to);
        foreach (var r in _roots.Where(r => r.IsRoot && IsUnder(r.Path, from)).ToList())
            r.Retarget(Map(r.Path, from, to));
        if (_pinned.Any(p => IsUnder(p, from)))
            // 등록한 폴더도 새 자리로 옮겨 적는다
            SavePins(m => m.RetargetPlaylistRoots(p => Map(p, from, to)));
    }

    /// <summary>
    /// Wires up timers and events; ApplyView runs with save false so that restoring the saved view
    /// does not write the same values straight back.
    /// </summary>
    public PlayList()
    {
        InitializeComponent();
        Tree.ItemsSource = _roots;
        // A preview handler sees the release on its way down, before the tree's own bubbling
        // handlers.
        Tree.PreviewMouseLeftButtonUp += OnTreeRelease;
        RootRow.MouseLeftButtonUp += (_, _) => BackToFolder();

        ApplyView(PlayerHost.Player.PlaylistThumbs, PlayerHost.Player.PlaylistScale, save: false);

        _refresh.Tick += (_, _) => RefreshFromDisk();

        // Deferred reload after repeated watcher overflows; when it fires it does nothing unless
        // the panel is visible and in folder mode.
        _overflowRetry.Tick += (_, _) =>
        {
            _overflowRetry.Stop();
            if (_shown && _queue.Items == null) Reload(resync: true);
        };

        // Thumbnail decode size is set for the largest scale at the current DPI. Example: at 150%
        // scaling, 96 * 1.6 * 1.5 = 230.4, rounded up to 231 pixels.
        Loaded += (_, _) => ListNode.ThumbnailPixels =
            (int)Math.Ceiling(ThumbBase * MaxScale * VisualTreeHelper.GetDpi(this).DpiScaleX);

        _viewSave.Tick += (_, _) => SaveView();

        Unloaded += (_, _) => { if (_viewSave.IsEnabled) SaveView(); };  // 닫혀도 저장한 것으로 한다
    }

    public void SetShown(bool shown)
    {
        // Does nothing if the state is unchanged. Hiding stops the refresh debounce, lets
        // SyncWatchers release the watched roots (it wants none once _shown is false) and cancels
        // thumbnail loads.
        if (_shown == shown) return;
        _shown = shown;
        if (!shown) { _refresh.Stop(); SyncWatchers(); CancelThumbnails(); return; }
        Reload(reveal: _stale, resync: true);  // 닫혀 있던 동안의 바뀜은 이때 받아들인다
    }

    /// <summary>닫을 때 — 돌던 일을 그치고 지켜보기를 걷는다</summary>
    public void CancelWork()
    {
        _work?.Cancel();
        _siblingsRead?.Cancel();
        CancelThumbnails();
        // Waits up to 5 seconds, blocking the caller, for a cancelled move to wind down. A fault
        // surfaces as AggregateException and is ignored here, because MoveIntoAsync logs and
        // reports its own failures.
        try { _moving?.Wait(TimeSpan.FromSeconds(5)); }
        catch (AggregateException) { }
        _overflowRetry.Stop();
        // The watcher is disposed on the same background chain as its Watch calls, after any calls
        // still queued; the field is cleared at once so nothing new is queued for it.
        if (_watch is { } watch) _watchQueue = _watchQueue.ContinueWith(_ => watch.Dispose(), TaskScheduler.Default);
        _watch = null;
    }

    private void CancelThumbnails()
    {
        foreach (var node in _roots) node.CancelThumbnails();
    }

    public void SetOverlay(bool overlay, bool onLeft)
    {
        // Overlay mode uses a partly transparent background; the 1-pixel border goes on the right
        // edge when the panel sits on the left, and on the left edge otherwise.
        Chrome.Background = new SolidColorBrush(overlay
            ? Color.FromArgb(0xCC, 0x12, 0x12, 0x12) : Color.FromArgb(0xFF, 0x1B, 0x1B, 0x1B));
        Chrome.BorderThickness = onLeft ? new Thickness(0, 0, 1, 0) : new Thickness(1, 0, 0, 0);
    }

    /// <summary>
    /// 영상을 열었다. 폴더 열거는 뒤에서 하고, 닫혀 있으면 다시 그리기를 미룬다.
    /// </summary>
    public void Show(string path)
    {
        // Cached navigation is invalidated on every open, whichever branch follows.
        _queue.Playing = path;
        InvalidateNav();
        // Staying in list mode requires the opened path to be one of the list entries, compared
        // through PlayQueue.Same.
        if (_queue.Items != null && _queue.Items.Any(i => Same(i, path)))
        {
            // 내가 만든 목록: 거기에만 있는 파일도 열 수 있으므로 나란한 이웃은 목록을 따른다
            MarkPlaying();
            return;
        }
        _queue.Items = null;            // 열린 영상이 앞으로는 순서의 기준 — 만든 목록을 나온 것
        _queue.ListFile = null;
        // The existing set belonged to the old list; bumping the version makes any
        // CheckExistingAsync still running discard its result.
        ForgetExisting();
        TakeFolderOf(path);
        ReadSiblings();
        // When hidden, only the count and Changed are refreshed now; the tree is rebuilt on the
        // next SetShown(true).
        if (_shown) Reload(reveal: true);
        else { _stale = true; MarkPlaying(); }
    }

    private void TakeFolderOf(string path)
    {
        // Example: with pin D:\Videos and no temporary root, opening E:\Clips\a.mp4 makes E:\Clips
        // the temporary root, opening E:\Clips\Sub\b.mp4 next keeps it, and opening
        // D:\Videos\x.mp4 clears it.
        var folder = Path.GetDirectoryName(path)!;
        if (_pinned.Any(p => IsUnder(folder, p))) { _rootFolder = null; return; }   // 등록한 폴더 안이면 뿌리가 저절로 선다
        // 지금 뿌리 안이면 그대로 두고, 밖이면 그 폴더를 뿌리로 삼는다
        if (_rootFolder == null || !IsUnder(folder, _rootFolder)) _rootFolder = folder;
    }

    /// <summary>
    /// Starts a background read of the playing video's folder. Each call bumps _siblingsVersion and
    /// cancels the previous read, so only the latest call can publish its result; with nothing
    /// playing the siblings are cleared at once.
    /// </summary>
    private void ReadSiblings()
    {
        var version = ++_siblingsVersion;
        InvalidateNav();
        if (_queue.Playing == null)
        {
            _queue.Siblings = [];
            _siblingsFolder = null;
            return;
        }
        var folder = Path.GetDirectoryName(_queue.Playing)!;
        // 같은 폴더로 영상만 바꿔 여는 일이 잦다 — 그때는 읽어 두었던 목록을 깔아 두어
        // 이전/다음을 읽기 전에도 누를 수 있게 하고, 빈 값으로 잠시 누르지 못하게 만들지 않는다
        if (_siblingsFolder == null || !Same(folder, _siblingsFolder)) { _queue.Siblings = []; _siblingsFolder = folder; }
        _siblingsRead?.Cancel();
        var read = _siblingsRead = new CancellationTokenSource();
        // Fire-and-forget: ReadSiblingsAsync catches and logs its own failures.
        _ = ReadSiblingsAsync(folder, version, read);
    }

    /// <summary>
    /// Enumerates on the thread pool and publishes back on the calling UI thread, after checking it
    /// is still the newest request.
    /// </summary>
    private async Task ReadSiblingsAsync(string folder, int version, CancellationTokenSource read)
    {
        List<string>? items;
        try
        {
            // 취소하면 열거가 일찍 끝난다
            items = await Task.Run(() => ListNode.VideosOrNull(folder, read.Token));
        }
        catch (Exception ex) { CrashGuard.Log("playlist-siblings", ex); return; }
        finally
        {
            // Clears the field only if no newer read has replaced it; the token source is disposed
            // in every case.
            if (ReferenceEquals(_siblingsRead, read)) _siblingsRead = null;
            read.Dispose();
        }
        if (version != _siblingsVersion) return;
        if (items == null) return;  // 읽지 못한 것을 비운 것으로 하지 않는다
        _queue.Siblings = items;
        InvalidateNav();
        MarkPlaying();
    }

    /// <summary>앞뒤의 영상 — 없는 파일은 건너뛴다</summary>
    public string? Neighbour(int step) => _queue.Neighbour(step, File.Exists);

    public bool HasNeighbour(int step) => _queue.HasNeighbour(step);

    public string? Edge(int step) => _queue.Edge(step, File.Exists);

    /// <summary>
    /// Filter that ShowList applies to list entries before building rows.
    /// </summary>
    private bool Exists(string path) => _queue.Exists(path);

    private void InvalidateNav() => _queue.Invalidate();

    /// <summary>
    /// Clearing Existing and bumping the version go together: the bump is what makes an in-flight
    /// CheckExistingAsync drop its result.
    /// </summary>
    private void ForgetExisting()
    {
        _queue.Existing = null;
        _existingVersion++;
    }

    /// <summary>만든 목록에서 지금 열 수 있는 파일을 다시 헤아린다</summary>
    private async Task CheckExistingAsync()
    {
        if (_queue.Items is not { } items) { _queue.Existing = null; return; }
        var version = ++_existingVersion;
        // The copy is taken on the UI thread so that the background filter never enumerates a list
        // that Add may append to in the meantime.
        var copy = items.ToList();
        HashSet<string> existing;
        try  // 목록이 두꺼우면 파일마다 기다린다 — 화면 스레드에서 돌리면 열던 창을 붙잡아 둔다
        { existing = await Task.Run(() => copy.Where(File.Exists).ToHashSet(StringComparer.OrdinalIgnoreCase)); }
        catch (Exception ex) { CrashGuard.Log("playlist-exists", ex); return; }
        // Discarded if anything reset Existing after this check started or replaced the list. An
        // in-place Add keeps the same list object and passes this test.
        if (version != _existingVersion || !ReferenceEquals(items, _queue.Items)) return;
        _queue.Existing = existing;
        // If visible, the rows are rebuilt with the new filter; if hidden, only the count and
        // Changed are refreshed.
        if (_shown) ShowList(); else MarkPlaying();
    }

    /// <summary>뿌리들 위에서부터 — 등록한 것과 지금 보이는 폴더</summary>
    private IEnumerable<string> TopFolders() => _rootFolder == null ? _pinned : _pinned.Prepend(_rootFolder);

    /// <summary>
    /// Picks the longest top folder that contains the folder. With pins D:\V and D:\V\Kids,
    /// D:\V\Kids\A resolves to D:\V\Kids; a folder under none of them gives null.
    /// </summary>
    private string? RootOf(string folder) =>
        TopFolders().Where(r => IsUnder(folder, r)).OrderByDescending(r => r.Length).FirstOrDefault();

    /// <summary>맨 처음 보일 폴더 — 재생 중인 영상이 있는 뿌리, 없으면 첫 뿌리</summary>
    private string? DefaultFolder()
    {
        var folder = _queue.Playing != null ? RootOf(Path.GetDirectoryName(_queue.Playing)!) : null;
        return folder ?? TopFolders().FirstOrDefault();
    }

    /// <summary>
    /// Rebuilds rows from the current state. In list mode the rows come from ShowList. In folder
    /// mode the root rows are rebuilt from TopFolders, reusing existing ListNode objects by path so
    /// that their expansion and loaded children survive; resync and expansion continue in
    /// SettleAsync.
    /// </summary>
    private void Reload(bool reveal = false, string? alsoOpen = null,
        IEnumerable<string>? select = null, bool resync = false)
    {
        if (!_shown) { _stale = true; return; }   // 닫혀 있는 동안 — 화면을 볼 때 다시 그린다
        _stale = false;
        if (_editing != null) FinishEdit(keep: false);  // 파일이 옮겨진 뒤 이름 칸이 남아 있으면 안 된다

        // In list mode the existence check reruns on resync or when no set is known yet;
        // SyncWatchers then wants nothing, since only folder mode is watched.
        if (_queue.Items != null) { ShowList(); if (select != null) Reselect(select); SyncWatchers(); if (resync || _queue.Existing == null) _ = CheckExistingAsync(); return; }

        var firstLoad = _roots.Count == 0;
        var kept = new Dictionary<string, ListNode>(StringComparer.OrdinalIgnoreCase);
        // Only root rows are keyed; TryAdd keeps the first if two roots share a path.
        foreach (var root in _roots) if (root.IsRoot) kept.TryAdd(root.Path, root);

        var rows = new List<ListNode>();
        foreach (var folder in TopFolders())
        {
            // A root already shown is reused as it is. A new one gets the ChildrenRead callback
            // and calls SyncWatchers whenever it is expanded or collapsed, because only expanded
            // roots are watched.
            if (!kept.Remove(folder, out var row))
            {
                row = new ListNode(folder, isFolder: true, depth: 0, parent: null)
                {
                    ChildrenRead = OnChildrenRead,
                };
                row.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ListNode.IsExpanded)) SyncWatchers(); };
            }
            // The flag picks the menu entry; the temporary root is the one top folder not found in
            // _pinned.
            row.IsPinned = _pinned.Any(p => Same(p, folder));
            rows.Add(row);
        }
        ListNode.Reconcile(_roots, rows);
        if (firstLoad && _roots.Count == 1) _roots[0].IsExpanded = true;   // 처음 한 번만 펼쳐 보인다

        TitleText.Text = "재생 목록";
        RootRow.Visibility = Visibility.Collapsed;
        NewFolderButton.IsEnabled = _roots.Count > 0;      // 뿌리가 없으면 만들 곳이 없다
        EmptyHint.Visibility = _roots.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (select != null) Reselect(select);
        MarkPlaying();
        SyncWatchers();

        var open = new List<string>();
        // reveal opens the path down to the playing video's folder, and alsoOpen adds one more
        // folder, which Pin uses for a new root.
        if (reveal && _queue.Playing is { } playing) open.Add(Path.GetDirectoryName(playing)!);
        if (alsoOpen != null) open.Add(alsoOpen);
        // 다시 맞추거나 펼칠 것이 있을 때만 뒤에서 한다
        if (resync || open.Count > 0) _ = SettleAsync(resync, open, select);
    }

    private async Task SettleAsync(bool resync, IReadOnlyList<string> open, IEnumerable<string>? select)
    {
        // Each call takes a new version; resync and expansion always run to completion, but only
        // the newest call reapplies the selection and the playing mark.
        var version = ++_settleVersion;
        try
        {
            // Resync runs before expansion, so ExpandToAsync walks children that already match the
            // disk.
            if (resync) await ResyncAsync(_roots);
            foreach (var folder in open) await ExpandToAsync(folder);
            if (version != _settleVersion) return;
            // 다시 읽는 동안 없어진 것을 다시 고르지 않는다
            if (select != null) Reselect(select);
            MarkPlaying();
        }
        catch (Exception ex) { CrashGuard.Log("playlist-reload", ex); }
    }

    /// <summary>
    /// Re-reads, in parallel, only those named folders that are loaded rows in the tree, then
    /// optionally expands to one folder and reselects paths. It shares _settleVersion with
    /// SettleAsync, so a newer settle or sync cancels the older one's reselect; while hidden it
    /// only marks the view stale.
    /// </summary>
    private async Task SyncFoldersAsync(IEnumerable<string> folders, string? open = null, IEnumerable<string>? select = null)
    {
        if (!_shown) { _stale = true; return; }
        var version = ++_settleVersion;
        try
        {
            // 한 폴더가 기다리는 동안 같은 폴더를 또 기다리지 않는다 — 한 번에 움직인 만큼만 읽는다
            await Task.WhenAll(folders.Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(FindNode).OfType<ListNode>().Where(n => n is { IsFolder: true, Loaded: true })
                .Select(n => n.SyncAsync()).ToList());
            if (open != null) await ExpandToAsync(open);
            if (version == _settleVersion && select != null) Reselect(select);
            InvalidateNav();
            MarkPlaying();
            SyncWatchers();
        }
        catch (Exception ex) { CrashGuard.Log("playlist-sync", ex); }
    }

    /// <summary>펼쳐진 각 단계는 지금 디스크에 있는 것으로 맞춘다. 닫힌 단계는 맨 나중에 다시 세울 내용으로 둔다.</summary>
    private static async Task ResyncAsync(IEnumerable<ListNode> nodes)
    {
        foreach (var node in nodes.ToList())
        {
            // Files and folders not loaded are skipped; recursion goes one level down after each
            // folder's own sync, depth first.
            if (!node.IsFolder || !node.Loaded) continue;
            if (!node.IsExpanded) { node.Unload(); continue; }
            await node.SyncAsync();
            await ResyncAsync(node.Children);
        }
    }

    /// <summary>
    /// Example: top D:\V and folder D:\V\A\B give the chain [D:\V\A\B, D:\V\A]. The loop walks it
    /// backwards, expanding D:\V, then A, then B, and waits for each to settle before looking for
    /// the next child. It stops quietly at the first level it cannot find.
    /// </summary>
    private async Task ExpandToAsync(string folder)
    {
        var top = RootOf(folder);
        if (top == null) return;
        if (_roots.FirstOrDefault(r => r.IsRoot && Same(r.Path, top)) is not { } node) return;

        // 뿌리 아래 단계들
        var chain = new List<string>();
        for (var dir = folder; dir != null && !Same(dir, top); dir = Path.GetDirectoryName(dir)) chain.Add(dir);

        node.IsExpanded = true;
        await node.WhenSettled();
        for (var i = chain.Count - 1; i >= 0; i--)
        {
            var dir = chain[i];
            if (node.Children.FirstOrDefault(c => c.IsFolder && Same(c.Path, dir)) is not { } next) return;
            node = next;
            node.IsExpanded = true;
            await node.WhenSettled();
        }
    }

    /// <summary>폴더를 읽은 뒤 — 그 안에서 재생 중인 영상을 표시한다</summary>
    private void OnChildrenRead(ListNode folder)
    {
        // Skipped while hidden; MarkPlaying covers the whole tree after the next reload.
        if (!_shown || _queue.Playing == null) return;
        foreach (var child in folder.Children)
            child.IsPlaying = child.IsVideo && Same(child.Path, _queue.Playing);
    }

    private void Reselect(IEnumerable<string> paths)
    {
        // Trailing separators are stripped on both sides so that D:\V\ and D:\V match; every
        // loaded row is set, so rows outside the set lose their selection.
        var set = paths.Select(p => p.TrimEnd('\\', '/')).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var node in Walk(_roots)) node.IsSelected = set.Contains(node.Path.TrimEnd('\\', '/'));
    }

    private void MarkPlaying()
    {
        // Row flags are touched only while shown; the count and Changed are updated either way.
        if (_shown)
            foreach (var node in Walk(_roots))
                node.IsPlaying = _queue.Playing != null && node.IsVideo && Same(node.Path, _queue.Playing);
        var items = _queue.Items ?? _queue.Siblings;   // 나란한 이웃도 '큐'다 — 열려 있는 동안은 모두 큐
        CountText.Text = $"{items.Count}개";
        Changed?.Invoke();
    }

    // ── 만든 목록에서 폴더로 돌아가기 ───────────────────

    private void BackToFolder()
    {
        // Needs list mode and a playing video; it repeats the folder branch of Show for the
        // current video but reveals it whether or not the panel is hidden.
        if (_queue.Items == null || _queue.Playing == null) return;
        _queue.Items = null;            // 열려 있는 영상으로 돌아가 모든 것을 다시 세운다
        _queue.ListFile = null;
        ForgetExisting();
        TakeFolderOf(_queue.Playing);
        ReadSiblings();
        Reload(reveal: true);
    }

    // ── 마우스 — 선택은 누름에서, 열기는 뗌에서 ─────

    // 누를 때는 선택하지 않는다 — 놓을 곳이 있는 정상 끌기로 뽑을 수 있어야 한다.
    // 뗄 때 그 자리에서 누를 때와 같은 항목이면 선택한다.
    private ListNode? _pressed;
    /// <summary>
    /// Row currently highlighted as the drop target; SetDropTarget keeps at most one row
    /// highlighted.
    /// </summary>
    private ListNode? _dropTarget;
    /// <summary>
    /// Press position in Tree coordinates, used for the drag threshold.
    /// </summary>
    private Point _pressAt;
    /// <summary>
    /// Set once a drag starts, so the matching release changes no selection.
    /// </summary>
    private bool _dragged;
    /// <summary>
    /// False when the press was on a scrollbar or its release was already handled.
    /// </summary>
    private bool _pressTracked;
    private string? _anchor;            // shift 범위의 기준
    /// <summary>
    /// Row being renamed; set before its TextBox appears, while _renameBox is filled by
    /// OnRenameBoxShown once the box becomes visible.
    /// </summary>
    private ListNode? _editing;
    private TextBox? _renameBox;
    private int _siblingsVersion;       // 읽는 동안 바뀌면 이전 결과를 버린다
    private string? _siblingsFolder;    // 같은 폴더로 여는 동안은 목록을 비우지 않는다
    private CancellationTokenSource? _siblingsRead;  // 이웃 읽기를 그칠 때 쓴다
    private int _existingVersion;       // 닿는 것을 거르는 일이 도는 동안 바뀌면 버린다
    private int _settleVersion;         // 옮김/변경 뒤 다시 읽기 — 도는 동안 또 생기면 앞의 것은 흘려보낸다
    private bool _draggingRows;         // 끄는 동안 — 디스크 변경 처리를 뒤로 민다
    private ScrollViewer? _treeScroll;
    private FolderWatch? _watch;        // 지금 보이는 폴더를 지켜본다 — 닫혀 있으면 만들지 않는다
    private CancellationTokenSource? _work;         // 옮기기 — 하나만 돌린다
    private Task? _moving;              // 옮기는 일 — 이 창을 닫을 때 기다린다
    private bool _applyingView;         // 보기 라디오를 정할 때 이벤트가 불리는 것을 막는다
    private int _incoming = -1;         // 놓으려는 것이 영상을 담을 수 있는가 — 같은 항목이 오가는 동안 다시 헤아리지 않는다
    private int _signalled;             // 0/1 — 흐름의 여럿이 '새로 고칠 것이 있다'를 한 번만 전한다
    private bool _shown;                // 닫혀 있는 동안 바뀜을 받지 않는다
    private readonly ConcurrentQueue<string> _touched = new();   // 지켜보기가 알려 온 경로
    /// <summary>
    /// Debounce timer: each batch from Touch restarts it, and RefreshFromDisk drains _touched when
    /// it fires.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _refresh = new()
    {
        Interval = TimeSpan.FromMilliseconds(400),
    };
    private readonly DispatcherTimer _viewSave = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private Task _watchQueue = Task.CompletedTask;   // 지켜보기의 시작·해제를 차례로 화면 밖에서 한다

    // 지켜보기가 넘쳤다는 표시 — 잦으면 다시 읽기를 점점 늦춘다
    private const string Overflow = "*";
    /// <summary>
    /// Overflows closer together than 10 s double the retry delay from 800 ms up to 30 s.
    /// _lastOverflow starts far in the past so the first overflow resyncs at once, and halving
    /// long.MinValue keeps now minus it from overflowing.
    /// </summary>
    private const int OverflowWindow = 10000;
    private const int MaxOverflowDelay = 30000;
    private readonly DispatcherTimer _overflowRetry = new();
    private long _lastOverflow = long.MinValue / 2;
    private int _overflowDelay;

    /// <summary>
    /// Records the press only; selection waits for the release. A press on a scrollbar is not
    /// tracked, so dragging the scroll thumb never selects or drags rows.
    /// </summary>
    private void OnTreePress(object sender, MouseButtonEventArgs e)
    {
        if (IsOnScrollBar(e.OriginalSource as DependencyObject)) { _pressTracked = false; return; }
        _pressed = NodeAt(e.OriginalSource as DependencyObject);
        _pressAt = e.GetPosition(Tree);
        _dragged = false;
        _pressTracked = true;
    }

    private void OnTreeRelease(object sender, MouseButtonEventArgs e)
    {
        var pressed = _pressed;
        _pressed = null;
        // _pressed is cleared on every release; a release after a drag changes no selection.
        if (!_pressTracked || _dragged) return;
        _pressTracked = false;
        if (_editing != null) return;

        var node = NodeAt(e.OriginalSource as DependencyObject);
        // Two nulls compare equal, so pressing and releasing on empty space clears the selection
        // when no modifier is held.
        if (node?.Path != pressed?.Path) return;   // 누른 곳과 뗀 곳이 다르다

        var keys = Keyboard.Modifiers;
        if (node == null)
        {
            if (keys == ModifierKeys.None) SelectOnly(null);
            return;
        }
        // Shift extends from the anchor, with Ctrl also held keeping other selected rows; Ctrl
        // alone toggles the row; a plain click selects only this row and opens or closes a folder.
        if (keys.HasFlag(ModifierKeys.Shift)) SelectRange(node, keys.HasFlag(ModifierKeys.Control));
        else if (keys.HasFlag(ModifierKeys.Control)) ToggleSelected(node);
        else
        {
            SelectOnly(node);
            if (node.IsFolder) node.IsExpanded = !node.IsExpanded;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Only visible rows count, so selections left inside collapsed folders are ignored.
    /// </summary>
    private List<ListNode> Selected() => Visible(_roots).Where(n => n.IsSelected).ToList();

    private void SelectOnly(ListNode? node)
    {
        // Walks loaded rows, those in collapsed folders included, so hidden selections are cleared
        // too; null clears everything along with the anchor.
        foreach (var each in Walk(_roots)) each.IsSelected = ReferenceEquals(each, node);
        _anchor = node?.Path;
    }

    private void ToggleSelected(ListNode node)
    {
        node.IsSelected = !node.IsSelected;
        _anchor = node.Path;
    }

    /// <summary>
    /// Example: visible rows a, b, c, d with anchor b; shift-clicking d selects b to d and clears
    /// a, while with Ctrl a keeps its state. The anchor is not moved, so further shift-clicks
    /// extend from the same row. An anchor that is no longer visible falls back to selecting only
    /// the clicked row.
    /// </summary>
    private void SelectRange(ListNode node, bool add)
    {
        var rows = Visible(_roots).ToList();
        var from = _anchor == null ? -1 : rows.FindIndex(n => Same(n.Path, _anchor));
        var to = rows.IndexOf(node);
        if (from < 0 || to < 0) { SelectOnly(node); return; }

        var (low, high) = from < to ? (from, to) : (to, from);
        for (var i = 0; i < rows.Count; i++)
        {
            if (i >= low && i <= high) rows[i].IsSelected = true;
            else if (!add) rows[i].IsSelected = false;
        }
        // 닫힌 폴더 안에 남은 선택도 걷는다
        if (!add)
            foreach (var hidden in Walk(_roots).Except(rows)) hidden.IsSelected = false;
    }

    private static bool IsOnScrollBar(DependencyObject? source)
    {
        // Walks up the visual tree, switching to the logical parent for elements that are not
        // visuals, such as text content, which VisualTreeHelper.GetParent would reject.
        for (var at = source; at != null;
             at = at is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(at) : LogicalTreeHelper.GetParent(at))
            if (at is ScrollBar) return true;
        return false;
    }

    private void OnTreeDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // List files open in list mode and videos play. A folder in folder mode enters rename
        // unless it is already being renamed.
        var node = NodeAt(e.OriginalSource as DependencyObject);
        if (node == null) return;
        if (node.IsList) { OpenList(node.Path); return; }
        if (!node.IsFolder) { PlayRequested?.Invoke(node.Path); return; }
        if (_queue.Items != null || _editing == node) return;
        node.IsExpanded = !node.IsExpanded;   // 첫 누름에서 뒤집힌 펼침을 되돌린다
        BeginEdit(node);
    }

    /// <summary>
    /// Starts an inside drag once the pointer moves past the system drag distance on either axis;
    /// drags are off in list mode. A pressed row not yet selected becomes the only selection, so
    /// dragging it does not carry the old selection along.
    /// </summary>
    private void OnTreeDrag(object sender, MouseEventArgs e)
    {
        var pressed = _pressed;
        if (pressed == null || e.LeftButton != MouseButtonState.Pressed || _queue.Items != null) return;
        var at = e.GetPosition(Tree);
        if (Math.Abs(at.X - _pressAt.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(at.Y - _pressAt.Y) < SystemParameters.MinimumVerticalDragDistance) return;

        _dragged = true;
        _pressed = null;
        if (!pressed.IsSelected) SelectOnly(pressed);
        // RefreshFromDisk postpones itself while this flag is set, and the finally block resets it
        // even if starting the drag throws.
        _draggingRows = true;
        var selected = Selected();
        try
        {
            // The data carries file paths for other programs and the node list under DragFormat
            // for drops back into this tree.
            FileDrag.Start(Tree, FileDrag.Data(selected.Select(n => n.Path), data => data.SetData(DragFormat, selected)));
        }
        finally { _draggingRows = false; }
        ClearDropTarget();
    }

    private static List<ListNode>? DraggedNodes(DragEventArgs e) => e.Data.GetData(DragFormat) as List<ListNode>;

    /// <summary>안에서 끈 줄을 놓을 폴더 — 파일 위면 그 파일의 폴더, 빈 곳이면 하나뿐인 뿌리</summary>
    private (string Folder, ListNode Node)? DropTargetAt(DependencyObject? source)
    {
        // Refused in list mode. Example: over the file D:\V\A\x.mp4 the target is its parent row
        // D:\V\A; over empty space it is the root, provided exactly one root exists and it is a
        // folder.
        if (_queue.Items != null) return null;
        var node = NodeAt(source);
        if (node == null) return _roots is [{ IsFolder: true } only] ? (only.Path, only) : null;
        if (node.IsFolder) return (node.Path, node);
        return node.Parent is { } parent ? (parent.Path, parent) : null;
    }

    private void OnTreeDragOver(object sender, DragEventArgs e)
    {
        // Outside files react only over a folder row; anywhere else they fall through to the
        // panel-wide file handlers.
        if (IsFileDrop(e))
        {
            // 밖에서 온 파일을 폴더 위에 놓으면 그 폴더로 옮기거나 복사한다
            if (OutsideTargetAt(e.OriginalSource as DependencyObject) is { } outside)
            {
                SetDropTarget(outside.Node);
                e.Effects = FileDrag.FromOutside(e);
                e.Handled = true;
                return;
            }
            ClearDropTarget();
            return;
        }

        // Inside drags scroll near the edges and are allowed when at least one dragged row can
        // move into the target folder.
        AutoScrollWhileDragging(e);
        var dragged = DraggedNodes(e);
        var target = dragged != null ? DropTargetAt(e.OriginalSource as DependencyObject) : null;
        var ok = dragged != null && target is { } t && dragged.Any(n => CanMove(n, t.Folder));
        SetDropTarget(ok ? target!.Value.Node : null);
        e.Effects = ok ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnTreeDragLeave(object sender, DragEventArgs e) => ClearDropTarget();

    /// <summary>
    /// Outside files may be dropped on any folder row that has a path, roots included, but not in
    /// list mode.
    /// </summary>
    private (string Folder, ListNode Node)? OutsideTargetAt(DependencyObject? source) =>
        _queue.Items == null && NodeAt(source) is { IsFolder: true } node && node.Path.Length > 0 ? (node.Path, node) : null;

    /// <summary>
    /// Refused while a move runs. Placing runs on the thread pool, problems are reported one per
    /// message, and the tree is refreshed only if something landed.
    /// </summary>
    private async Task PlaceOutsideAsync(string[] items, string folder, bool move)
    {
        if (_work != null) { Say("옮기는 중입니다 · 끝난 뒤에 다시 하세요"); return; }
        var (placed, problems) = await Task.Run(() => PlaceFiles(items, folder, move));
        foreach (var problem in problems) Say(problem);
        if (placed.Count > 0)
        {
            // Drains the watcher queue now instead of waiting for the debounce.
            RefreshFromDisk();
            Say($"{Path.GetFileName(folder)} 에 {placed.Count}개를 {(move ? "옮겼습니다" : "복사했습니다")}");
        }
    }

    /// <summary>파일을 폴더로 옮기거나 복사한다 — 같은 이름이 있으면 번호를 붙인다. 폴더는 놓지 않는다.</summary>
    internal static (List<string> Placed, List<string> Problems) PlaceFiles(IEnumerable<string> items, string folder, bool move)
    {
        // Example: if clip.mp4 is taken, it tries clip (2).mp4, then clip (3).mp4, and so on; a
        // folder with the same name also counts as taken.
        static string FreeFile(string dir, string name)
        {
            var path = Path.Combine(dir, name);
            for (var n = 2; File.Exists(path) || Directory.Exists(path); n++)
                path = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}");
            return path;
        }

        var placed = new List<string>();
        var problems = new List<string>();
        foreach (var item in items)
        {
            // Missing paths are skipped without a message; only folders get one.
            if (!File.Exists(item))
            {
                if (Directory.Exists(item)) problems.Add("폴더는 놓지 않습니다 · " + Path.GetFileName(item));
                continue;
            }
            // 이미 그 폴더에 있는 파일은 건드리지 않는다
            if (string.Equals(Path.GetDirectoryName(Path.GetFullPath(item))?.TrimEnd('\\'),
                    Path.GetFullPath(folder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) continue;

            var target = FreeFile(folder, Path.GetFileName(item));
            try
            {
                // FreeFile picked an unused name just before, so the move or copy aims at a free
                // path; a failure on one file is recorded and the loop goes on.
                if (move) File.Move(item, target);
                else File.Copy(item, target);
                placed.Add(target);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                problems.Add(Path.GetFileName(item) + " · " + FileErrors.Describe(ex));
            }
        }
        return (placed, problems);
    }

    private void OnTreeDrop(object sender, DragEventArgs e)
    {
        // Outside files dropped on a folder row are placed there and marked handled; dropped
        // elsewhere they bubble on to the panel.
        if (IsFileDrop(e))
        {
            if (OutsideTargetAt(e.OriginalSource as DependencyObject) is { } outside
                && e.Data.GetData(DataFormats.FileDrop) is string[] items)
            {
                ClearDropTarget();
                DropFrame.Visibility = Visibility.Collapsed;   // 여기서 처리하면 Chrome 의 OnFilesDrop 이 불리지 않는다
                _incoming = -1;
                _ = PlaceOutsideAsync(items, outside.Folder, FileDrag.FromOutside(e) == DragDropEffects.Move);
                e.Handled = true;
            }
            return;
        }

        // Inside drops go to MoveIntoAsync, and the event is marked handled even when there is no
        // target.
        var target = DropTargetAt(e.OriginalSource as DependencyObject);
        ClearDropTarget();
        if (DraggedNodes(e) is { } dragged && target is { } t) _ = MoveIntoAsync(dragged, t.Folder);
        e.Handled = true;
    }

    private void AutoScrollWhileDragging(DragEventArgs e)
    {
        // Within 28 pixels of the top or bottom edge each DragOver scrolls two lines, so holding
        // the pointer there keeps scrolling.
        if (TreeScroll() is not { } scroll) return;
        var y = e.GetPosition(Tree).Y;
        if (y < 28)
        {
            scroll.LineUp();
            scroll.LineUp();
            return;
        }
        if (y > Tree.ActualHeight - 28)
        {
            scroll.LineDown();
            scroll.LineDown();
        }
    }

    /// <summary>
    /// Found once and cached; a null result is looked up again on the next call.
    /// </summary>
    private ScrollViewer? TreeScroll() => _treeScroll ??= VisualFind.Child<ScrollViewer>(Tree);

    private void SetDropTarget(ListNode? node)
    {
        if (ReferenceEquals(_dropTarget, node)) return;
        if (_dropTarget != null) _dropTarget.IsDropTarget = false;
        _dropTarget = node;
        if (node != null) node.IsDropTarget = true;
    }

    private void ClearDropTarget() => SetDropTarget(null);

    private bool CanMove(ListNode node, string folder)
    {
        // Refused in list mode, during another move, for rows with an empty path, for roots and
        // for list files; also when the row already sits in the target, when a folder would go
        // into itself or below itself, and when it holds the playing video but no MovePlaying
        // handler is set.
        if (_queue.Items != null || _work != null || node.Path.Length == 0 || node.IsRoot || node.IsList) return false;
        if (InFolder(node, folder)) return false;
        if (node.IsFolder && IsUnder(folder, node.Path)) return false;   // 제 안으로는 옮기지 않는다
        if (HoldsPlaying(node) && MovePlaying == null) return false;
        return true;
    }

    /// <summary>
    /// Compares the row's parent folder, taken after trimming a trailing backslash, with the
    /// target.
    /// </summary>
    private static bool InFolder(ListNode node, string folder) =>
        Same(Path.GetDirectoryName(node.Path.TrimEnd('\\')) ?? "", folder);

    /// <summary>
    /// True for the playing file itself or for any folder above it.
    /// </summary>
    private bool HoldsPlaying(ListNode node) =>
        _queue.Playing != null && (Same(node.Path, _queue.Playing) || node.IsFolder && IsUnder(_queue.Playing, node.Path));

    /// <summary>
    /// Moves rows into a folder as one cancellable set of jobs, then reports, retargets roots and
    /// the playing path, re-reads the affected folders and hands over loaded thumbnails. Only one
    /// move runs at a time, and _work marks it.
    /// </summary>
    private async Task MoveIntoAsync(IReadOnlyList<ListNode> nodes, string folder)
    {
        if (_work != null) { Say("옮기는 중입니다 · 끝난 뒤에 다시 하세요"); return; }

        // 고른 폴더 안에 든 것은 폴더와 함께 간다 — 따로 옮기지 않는다
        var folders = new HashSet<ListNode>(nodes.Where(n => n.IsFolder), ReferenceEqualityComparer.Instance);
        // Example: dragging folder A together with A\x.mp4 moves only A; x.mp4 travels inside it.
        bool InsideChosen(ListNode node)
        {
            for (var up = node.Parent; up != null; up = up.Parent)
                if (folders.Contains(up)) return true;
            return false;
        }
        var picked = nodes.Where(n => n.Path.Length > 0 && !InsideChosen(n)).ToList();
        var movable = picked.Where(n => CanMove(n, folder)).ToList();
        if (movable.Count == 0)
        {
            Say(picked.Count > 0 && picked.All(n => InFolder(n, folder)) ? "이미 그 폴더에 있습니다" : "그 폴더로는 옮길 수 없습니다");
            return;
        }

        // Each job carries the source, the target path in the destination, whether it is a folder
        // and whether it holds the playing video.
        var jobs = movable
            .Select(n => new PlayListFiles.Job(n.Path, Path.Combine(folder, n.Name), n.IsFolder, HoldsPlaying(n)))
            .ToList();
        // 읽어 둔 그림은 옮긴 자리로 넘긴다
        var thumbnails = movable.Where(n => !n.IsFolder && n.LoadedThumbnail != null)
            .Select(n => (Target: Path.Combine(folder, n.Name), Image: n.LoadedThumbnail!))
            .ToList();
        // Example: moving D:\V\A into E:\B maps D:\V\A\S\x.mp4 to E:\B\A\S\x.mp4. Only loaded rows
        // are found, and only folders that stay on one volume take part.
        IEnumerable<(string From, string To)> CarriedVideos(ListNode moved)
        {
            var from = moved.Path.TrimEnd('\\', '/');
            var to = Path.Combine(folder, moved.Name);
            return Walk(moved.Children).Where(c => c.IsVideo).Select(c => (c.Path, to + c.Path[from.Length..]));
        }
        var carried = movable.Where(n => n.IsFolder && PlayListFiles.SameVolume(n.Path, folder))
            .SelectMany(CarriedVideos).ToList();
        // Parent folders of the moved rows; these and the destination are re-read after the move.
        var sources = movable.Select(n => Path.GetDirectoryName(n.Path.TrimEnd('\\', '/'))).OfType<string>().ToList();
        var playing = _queue.Playing;
        var outcomes = new List<PlayListFiles.Outcome>();
        using var work = new CancellationTokenSource();

        _work = work;
        BeginWorkRow(jobs.Count);
        // Progress<T> posts ShowWork back to the synchronization context it was created on, here
        // the UI thread.
        var progress = new Progress<PlayListFiles.Step>(ShowWork);

        // 옮긴 뒤 재생 중이던 영상의 새 경로 — 옮기지 않았으면 null
        async Task<string?> Move()
        {
            var moving = PlayListFiles.MoveAsync(jobs, progress, work.Token);
            _moving = moving;
            outcomes = await moving;
            string? playingAfter = null;
            foreach (var outcome in outcomes.Where(o => o.Moved))
            {
                if (outcome.Job.IsFolder) RetargetRoots(outcome.Job.Source, outcome.Job.Target);
                // Example: folder D:\V\A moved to E:\B\A while D:\V\A\S\x.mp4 plays gives
                // E:\B\A\S\x.mp4; when the job is the playing file itself, its target is used
                // directly.
                if (outcome.Job.Holds && playing != null)
                    playingAfter = Same(outcome.Job.Source, playing)
                        ? outcome.Job.Target
                        : Path.Combine(outcome.Job.Target, Path.GetRelativePath(outcome.Job.Source, playing));
            }
            return playingAfter;
        }

        try
        {
            // MovePlaying is used only when some job holds the playing video.
            if (jobs.Any(j => j.Holds) && MovePlaying is { } movePlaying) await movePlaying(Move);
            else await Move();
        }
        catch (Exception ex)
        {
            CrashGuard.Log("playlist-move", ex);
            Say("옮기지 못했습니다 · " + ex.Message);
        }
        finally
        {
            // Cleared in finally, so moves, renames and disk refreshes are allowed again even
            // after a failure.
            _work = null;
            _moving = null;
            EndWorkRow();
        }

        var moved = outcomes.Where(o => o.Moved).Select(o => o.Job.Target).ToList();
        // Outcomes whose Error is the stop marker count as cancelled rather than as problems;
        // notes from any outcome are appended to the problems.
        var stopped = outcomes.Count(o => o.Error == "그만둠");
        var problems = outcomes.Where(o => !o.Moved && o.Error != "그만둠").Select(o => o.Error!)
            .Concat(outcomes.Select(o => o.Note).OfType<string>())
            .ToList();
        var name = Path.GetFileName(folder.TrimEnd('\\'));
        // Example: 5 jobs with 3 moved and 2 failed, none cancelled, give the partial message
        // naming the first problem.
        if (outcomes.Count > 0)
            Say(stopped > 0 ? $"옮기기를 그만뒀습니다 · {moved.Count}개는 옮김" + (problems.Count > 0 ? " — " + problems[0] : "")
                : problems.Count == 0 ? "옮겼습니다 → " + name + (moved.Count > 1 ? $" · {moved.Count}개" : "")
                : moved.Count == 0 ? "옮기지 못했습니다 · " + problems[0]
                : $"{moved.Count}개를 {name} 로 옮겼습니다 · {problems.Count}개는 걸림 — {problems[0]}");

        if (carried.Count > 0)
            _ = Task.Run(() => { foreach (var (from, to) in carried) Thumbnails.Carry(from, to); });

        // Siblings are re-read when the playing folder was one of the sources or the destination.
        if (TouchesPlayingFolder(sources.Append(folder))) ReadSiblings();
        await SyncFoldersAsync(sources.Append(folder), folder, moved);

        // After the sync, rows at the new paths get the images that were loaded before the move,
        // matched by path with trailing separators trimmed.
        if (thumbnails.Count == 0) return;
        var byPath = new Dictionary<string, ListNode>(StringComparer.OrdinalIgnoreCase);
        foreach (var each in Walk(_roots)) byPath.TryAdd(each.Path.TrimEnd('\\', '/'), each);
        foreach (var (target, image) in thumbnails)
            if (byPath.TryGetValue(target.TrimEnd('\\', '/'), out var arrived)) arrived.Adopt(image);
    }

    private void OnNewFolder(object sender, RoutedEventArgs e) => _ = NewFolderAsync();

    /// <summary>새 폴더를 만든다 — 고른 것이 있으면 그 자리에 만들어 고른 것을 담는다</summary>
    private async Task NewFolderAsync()
    {
        if (_queue.Items != null) return;
        if (_work != null) { Say("옮기는 중입니다 · 끝난 뒤에 다시 하세요"); return; }
        // A pending rename is committed first so that its row is not left in edit mode while the
        // tree changes.
        FinishEdit(keep: true);

        var chosen = Selected();
        // Parent choice: inside the first selected item when it is a root, beside the first
        // selected item otherwise, and the default folder when nothing is selected. Example:
        // selecting D:\V\A\x.mp4 creates the folder in D:\V\A.
        var parent = chosen is [{ IsRoot: true } root, ..] ? root.Path
            : chosen.Count > 0 ? Path.GetDirectoryName(chosen[0].Path.TrimEnd('\\'))
            : DefaultFolder();
        if (parent == null) { Say("먼저 폴더를 등록하세요"); return; }
        // Roots are never moved into the new folder.
        chosen = chosen.Where(n => !n.IsRoot).ToList();

        string created;
        try
        {
            created = await Task.Run(() =>
            {
                // FreeName picks a name not yet used in parent, starting from the default
                // new-folder name.
                var path = Path.Combine(parent, PlayListFiles.FreeName(parent, "새 폴더"));
                Directory.CreateDirectory(path);
                return path;
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Say("폴더를 만들지 못했습니다 · " + ex.Message);
            return;
        }

        try
        {
            // When items are to be moved, MoveIntoAsync later selects the moved rows; otherwise
            // the new folder itself is selected.
            await SyncFoldersAsync([parent], parent, chosen.Count > 0 ? null : [created]);
            if (chosen.Count > 0) await MoveIntoAsync(chosen, created);
            BeginEditSoon(created);
        }
        catch (Exception ex) { CrashGuard.Log("playlist-new-folder", ex); }
    }

    private void BeginEditSoon(string folder)
    {
        // ContextIdle lets pending layout and binding work finish first, so the new row is likely
        // to exist by the time FindNode looks for it.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (FindNode(folder) is { IsFolder: true } node) BeginEdit(node);
        }), DispatcherPriority.ContextIdle);
    }

    private void OnTreeMenu(object sender, MouseButtonEventArgs e)
    {
        // Right click during a rename only commits it. Otherwise clicking an unselected row
        // selects just that row, a click on a selected row keeps the multi-selection, and the menu
        // is built from the result.
        e.Handled = true;
        if (_editing != null) { FinishEdit(keep: true); return; }

        var hit = NodeAt(e.OriginalSource as DependencyObject);
        if (hit == null) SelectOnly(null);
        else if (!hit.IsSelected) SelectOnly(hit);

        var targets = Selected();
        var files = targets.Where(n => n.IsVideo).ToList();
        var menu = new ContextMenu { PlacementTarget = Tree, Placement = PlacementMode.MousePoint };

        if (targets is [{ IsList: true } list])
            menu.Items.Add(MenuEntry("목록 열기", () => OpenList(list.Path)));
        else
            menu.Items.Add(MenuEntry("재생", () => PlayRequested?.Invoke(files[0].Path), targets.Count == 1 && files.Count == 1));

        var loose = targets.Count(n => !n.IsRoot);
        menu.Items.Add(MenuEntry(loose > 0 ? $"새 폴더 · 고른 {loose}개 담기" : "새 폴더",
            () => _ = NewFolderAsync(), _queue.Items == null && _roots.Count > 0));
        menu.Items.Add(MenuEntry("이름 바꾸기", () => BeginEditSoon(targets[0].Path),
            _queue.Items == null && targets is [{ IsFolder: true }], "F2"));

        if (_queue.Items == null)
        {
            menu.Items.Add(new Separator());
            if (targets is [{ IsPinned: true } pinned])
                menu.Items.Add(MenuEntry("등록 해제 · 폴더는 그대로", () => Unpin(pinned.Path)));
            else if (targets is [{ IsFolder: true } folder])
                menu.Items.Add(MenuEntry("뿌리로 등록", () => Pin(folder.Path)));
            menu.Items.Add(MenuEntry("폴더 등록…", PickRoot));
        }

        menu.Items.Add(new Separator());
        // Show in file explorer falls back to the default folder when nothing is selected, and is
        // disabled when there is none.
        List<string> reveal = targets.Count > 0 ? targets.Select(n => n.Path).ToList()
            : DefaultFolder() is { } fallback ? [fallback] : [];
        menu.Items.Add(MenuEntry("탐색기에서 보기", () =>
        {
            if (ShellReveal.Reveal(reveal) is { } problem) Say(problem);
        }, reveal.Count > 0));

        // SendMenu may return null, in which case neither the separator nor an entry is added.
        if (targets.Count > 0 && SendMenu?.Invoke(targets.Select(n => n.Path).ToList()) is { } send)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(send);
        }
        menu.IsOpen = true;
    }

    private void BeginEdit(ListNode node)
    {
        // Only folders with a path, in folder mode, can be renamed; a different row already in
        // edit is committed first. Parents are expanded and the row realized so its TextBox
        // exists, then OnRenameBoxShown fills and focuses it.
        if (_queue.Items != null || !node.IsFolder || node.Path.Length == 0 || _editing == node) return;
        if (_editing != null) FinishEdit(keep: true);
        SelectOnly(node);
        for (var up = node.Parent; up != null; up = up.Parent) up.IsExpanded = true;
        Realize(Tree, node);   // 가상화로 아직 없는 줄이면 이름 칸이 뜨지 않는다
        _editing = node;
        node.IsEditing = true;
        EditingChanged?.Invoke(true);
    }

    /// <summary>뿌리부터 차례로 줄을 만들어 보이게 한다 — 만들지 못하면 null</summary>
    private static TreeViewItem? Realize(TreeView tree, ListNode node)
    {
        // Example: node C under B under root A gives the chain [A, B, C]. Each level looks up its
        // container in the parent's generator and forces it into view when virtualization has not
        // created it.
        var chain = new List<ListNode>();
        for (var step = node; step != null; step = step.Parent) chain.Insert(0, step);

        ItemsControl host = tree;
        TreeViewItem? item = null;
        foreach (var step in chain)
        {
            var index = host.Items.IndexOf(step);
            if (index < 0) return null;
            item = host.ItemContainerGenerator.ContainerFromIndex(index) as TreeViewItem;
            if (item == null && ItemsHost(host) is VirtualizingStackPanel panel)
            {
                // Generates the container for an index scrolled out of view, so the second lookup
                // can succeed.
                panel.BringIndexIntoViewPublic(index);
                item = host.ItemContainerGenerator.ContainerFromIndex(index) as TreeViewItem;
            }
            if (item == null) return null;
            host = item;
        }
        item?.BringIntoView();
        return item;
    }

    /// <summary>
    /// Returns the panel hosting an ItemsControl's children, applying templates and forcing a
    /// layout pass when they have not been built yet. For tree rows it uses the template part named
    /// Items, otherwise a visual search.
    /// </summary>
    private static Panel? ItemsHost(ItemsControl host)
    {
        host.ApplyTemplate();
        var presenter = host is TreeViewItem item
            ? item.Template.FindName("Items", item) as ItemsPresenter
            : VisualFind.Child<ItemsPresenter>(host);
        if (presenter == null)
        {
            host.UpdateLayout();
            presenter = VisualFind.Child<ItemsPresenter>(host);
        }
        if (presenter == null) return null;
        presenter.ApplyTemplate();
        if (VisualTreeHelper.GetChildrenCount(presenter) == 0) host.UpdateLayout();
        return VisualTreeHelper.GetChildrenCount(presenter) > 0 ? VisualTreeHelper.GetChild(presenter, 0) as Panel : null;
    }

    private void FinishEdit(bool keep)
    {
        // State is cleared before ApplyRenameAsync runs, so a LostFocus or press caused by hiding
        // the box finds _editing null and returns. With keep false the typed text is dropped.
        if (_editing is not { } node) return;
        // If the box never appeared, the current name is used, which ApplyRenameAsync treats as no
        // change.
        var name = _renameBox?.Text ?? node.Name;
        _editing = null;
        _renameBox = null;
        node.IsEditing = false;
        EditingChanged?.Invoke(false);
        if (keep) _ = ApplyRenameAsync(node, name.Trim());
    }

    private void OnRenameBoxShown(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not TextBox { IsVisible: true } box || box.Tag is not ListNode node) return;
        _renameBox = box;
        box.Text = node.Name;
        // Input priority defers focus and select-all until the box has been laid out and can take
        // focus.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            box.BringIntoView();
            box.Focus();
            box.SelectAll();
        }), DispatcherPriority.Input);
    }

    private void OnRenameBoxKey(object sender, KeyEventArgs e)
    {
        // Enter commits and Escape cancels; other keys pass through to the box.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            FinishEdit(keep: true);
            return;
        }
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            FinishEdit(keep: false);
        }
    }

    private void OnRenameBoxLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Only the current, visible box commits when it loses focus; a box already hidden by
        // FinishEdit is ignored.
        if (sender is TextBox { IsVisible: true } box && box == _renameBox) FinishEdit(keep: true);
    }

    // 이름 칸 밖을 누르면 적은 이름으로 끝낸다
    private void OnChromePress(object sender, MouseButtonEventArgs e)
    {
        if (_editing == null || IsInsideRenameBox(e.OriginalSource as DependencyObject)) return;
        FinishEdit(keep: true);
        e.Handled = true;
    }

    private bool IsInsideRenameBox(DependencyObject? source)
    {
        for (var at = source; at != null;
             at = at is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(at) : LogicalTreeHelper.GetParent(at))
            if (at == _renameBox) return true;
        return false;
    }

    /// <summary>
    /// Validates the name, checks that it is free, renames through PlayListFiles, then retargets
    /// the roots and the row, carries thumbnails and re-reads the parent. Refused while a move
    /// runs.
    /// </summary>
    private async Task ApplyRenameAsync(ListNode node, string name)
    {
        if (_work != null) { Say("옮기는 중입니다 · 끝난 뒤에 다시 하세요"); return; }
        var old = node.Path.TrimEnd('\\', '/');
        // An empty name, or one identical to the current name including case, does nothing.
        if (name.Length == 0 || string.Equals(name, node.Name, StringComparison.Ordinal)) return;
        if (MediaFolders.WhyNotAName(name) is { } why) { Say(why); return; }

        var parent = Path.GetDirectoryName(old);
        // A drive root such as D:\ has no parent and cannot be renamed.
        if (string.IsNullOrEmpty(parent)) { Say("드라이브 뿌리 폴더는 이름을 바꿀 수 없습니다"); return; }

        var target = Path.Combine(parent, name);
        // 대소문자만 바꾸는 것은 같은 이름으로 치지 않는다
        var taken = !string.Equals(target, old, StringComparison.OrdinalIgnoreCase);
        // Example: renaming movies to Movies targets the same path ignoring case, so the existence
        // check is skipped and the case-only rename goes ahead.
        if (taken) taken = await Task.Run(() => Directory.Exists(target) || File.Exists(target));
        if (taken) { Say("같은 이름이 이미 있습니다 · " + name); return; }

        var holds = HoldsPlaying(node);
        if (holds && MovePlaying == null) { Say("재생 중인 영상이 든 폴더는 이름을 바꿀 수 없습니다"); return; }

        // Example: old D:\V\Old, playing D:\V\Old\S\x.mp4 and target D:\V\New give
        // D:\V\New\S\x.mp4.
        var playingAfter = holds ? target + _queue.Playing![old.Length..] : null;
        string? error = null;
        var carried = Walk(node.Children).Where(n => n.IsVideo)
            .Select(n => (n.Path, target + n.Path[old.Length..]))
            .ToList();

        async Task<string?> Rename()
        {
            // Only IO and access errors become a message for the user; other exceptions reach the
            // outer catch, which logs them.
            try { await Task.Run(() => PlayListFiles.RenameFolderAsync(old, target, holds)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                error = ex.Message;
                return null;
            }
            RetargetRoots(old, target);
            node.Retarget(target);
            return playingAfter;
        }

        try
        {
            if (holds) await MovePlaying!(Rename);
            else await Rename();
        }
        catch (Exception ex)
        {
            CrashGuard.Log("playlist-rename", ex);
            error ??= ex.Message;
        }

        if (error != null) { Say("이름을 바꾸지 못했습니다 · " + error); return; }
        Say("이름을 바꿨습니다 · " + name);
        if (carried.Count > 0)
            _ = Task.Run(() => { foreach (var (from, to) in carried) Thumbnails.Carry(from, to); });
        // Siblings are re-read when the playing video now lies under the renamed folder.
        if (_queue.Playing != null && IsUnder(_queue.Playing, target)) ReadSiblings();
        _ = SyncFoldersAsync([parent], select: [target]);
    }

    private void ApplyView(bool thumbs, double scale, bool save = true)
    {
        // Example: scale 1.25 gives width round(120) = 120 and height round(67.5) = 68, since
        // Math.Round rounds halves to even. Switching from thumbnails to the list cancels
        // thumbnail loads.
        scale = CleanScale(scale);
        if (ThumbMode && !thumbs) CancelThumbnails();
        ThumbMode = thumbs;
        ThumbWidth = Math.Round(ThumbBase * scale);
        ThumbHeight = Math.Round(ThumbBase * scale * 9 / 16);

        // Stops the radio and slider handlers from calling ApplyView again while their values are
        // set here.
        _applyingView = true;
        ViewList.IsChecked = !thumbs;
        ViewThumbs.IsChecked = thumbs;
        ThumbScaleBar.Value = scale;
        ThumbScaleBar.IsEnabled = thumbs;
        _applyingView = false;

        if (!save) return;
        // 막대를 끄는 동안은 모아 두었다가 한 번에 적는다
        _viewSave.Stop();
        _viewSave.Start();
    }

    private void SaveView()
    {
        // Called by the debounce timer and on unload; writes the mode and the slider value to
        // settings.
        _viewSave.Stop();
        try { PlayerHost.Player.SetPlaylistView(ThumbMode, ThumbScaleBar.Value); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }   // 적지 못해도 보기는 그대로 둔다
    }

    private void OnViewOptionsClick(object sender, RoutedEventArgs e) => ViewOptionsPopup.IsOpen = !ViewOptionsPopup.IsOpen;

    private void OnViewModeChanged(object sender, RoutedEventArgs e)
    {
        // The IsInitialized check ignores events raised while the XAML is still loading.
        if (_applyingView || !IsInitialized) return;
        ApplyView(ViewThumbs.IsChecked == true, ThumbScaleBar.Value);
    }

    private void OnThumbScaleChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_applyingView || !IsInitialized) return;
        ApplyView(ThumbMode, e.NewValue);
    }

    private void OnSaveList(object sender, RoutedEventArgs e) => _ = SaveListAsync();

    /// <summary>만든 목록이나 보이는 영상들을 .m3u8 로 적는다</summary>
    private async Task SaveListAsync()
    {
        // In list mode the built list is saved, otherwise the visible videos in tree order. The
        // folder is the open list's folder, then the default folder, then the first video's
        // folder.
        var videos = _queue.Items != null
            ? _queue.Items.ToList()
            : Visible(_roots).Where(n => n.IsVideo).Select(n => n.Path).ToList();
        if (videos.Count == 0) { Say("저장할 영상이 없습니다"); return; }

        var folder = _queue.ListFile != null
            ? Path.GetDirectoryName(_queue.ListFile)
            : DefaultFolder() ?? Path.GetDirectoryName(videos[0]);
        if (folder == null) return;

        var owner = DialogOwner ?? Window.GetWindow(this);
        var dialog = new NameInputDialog(owner, "목록 저장", $"{folder} 에 .m3u8 로 저장합니다 · 영상 {videos.Count}개",
            _queue.ListFile != null ? Path.GetFileNameWithoutExtension(_queue.ListFile) : "재생목록", null);
        if (dialog.ShowDialog() != true) return;

        var file = Path.Combine(folder, dialog.Result + ".m3u8");
        try
        {
            // The existence check runs off the UI thread, and the overwrite question is asked back
            // on it.
            if (await Task.Run(() => File.Exists(file))
                && !AxMessage.Confirm(owner, "\"" + Path.GetFileName(file) + "\" 이(가) 이미 있습니다",
                    "덮어쓰면 있던 목록은 사라집니다.", "덮어쓰기", "취소", AxMessageIcon.Warning, true, file))
                return;
            await Task.Run(() => PlayListFiles.WriteList(file, videos));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Say("목록을 적지 못했습니다 · " + ex.Message);
            return;
        }
        catch (Exception ex)
        {
            CrashGuard.Log("playlist-save", ex);
            return;
        }

        Say("목록을 저장했습니다 · " + Path.GetFileName(file));
        // In list mode the new file becomes the list file, so later Add calls append to it.
        if (_queue.Items != null)
        {
            _queue.ListFile = file;
            Reload();
        }
        else _ = SyncFoldersAsync([folder]);
    }

    private async Task AppendListAsync(string file, IReadOnlyList<string> videos)
    {
        // Background append; IO and access failures are shown, anything else is logged.
        try { await Task.Run(() => PlayListFiles.AppendList(file, videos)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Say("목록을 적지 못했습니다 · " + ex.Message);
        }
        catch (Exception ex) { CrashGuard.Log("playlist-append", ex); }
    }

    private void OpenList(string file) => _ = OpenListAsync(file);

    public void OpenListFile(string file) => OpenList(file);

    /// <summary>
    /// Reads the list and works out which entries exist in one background step. A list with no
    /// existing entries leaves the current view unchanged; otherwise list mode begins with a known
    /// Existing set, so Reload needs no recheck.
    /// </summary>
    private async Task OpenListAsync(string file)
    {
        List<string> items;
        HashSet<string> existing;
        try
        {
            (items, existing) = await Task.Run(() =>
            {
                var read = PlayListFiles.ReadList(file, false);
                return (read, read.Where(File.Exists).ToHashSet(StringComparer.OrdinalIgnoreCase));
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Say("목록을 읽지 못했습니다 · " + ex.Message);
            return;
        }
        catch (Exception ex)
        {
            CrashGuard.Log("playlist-open-list", ex);
            return;
        }

        if (existing.Count == 0) { Say("목록에 열 수 있는 영상이 없습니다"); return; }
        _queue.ListFile = file;
        _queue.Items = items;
        _queue.Existing = existing;
        // The bump drops any older existence check still running.
        _existingVersion++;
        InvalidateNav();
        // Reload rebuilds the rows through ShowList; if the playing video is not in the list, the
        // list's first existing entry is requested to play.
        Reload();
        // 재생 중인 영상이 목록에 없으면 목록의 첫 영상을 연다
        if (_queue.Playing == null || !_queue.Items.Any(i => Same(i, _queue.Playing!)))
            PlayRequested?.Invoke(_queue.Items.First(existing.Contains));
    }

    /// <summary>
    /// Rows are reused by path so thumbnails and state survive, with a queue per path for repeated
    /// entries. Example: list [a, b, a] with current rows a and a reuses both a rows and creates b.
    /// Only entries that Exists accepts get a row.
    /// </summary>
    private void ShowList()
    {
        // 같은 파일이 여러 번 들 수 있다 — 있던 줄을 차례로 다시 쓴다
        var kept = new Dictionary<string, Queue<ListNode>>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in _roots.Where(r => !r.IsFolder))
        {
            if (!kept.TryGetValue(row.Path, out var same)) kept[row.Path] = same = new Queue<ListNode>();
            same.Enqueue(row);
        }
        var rows = _queue.Items!.Where(Exists)
            .Select(path => kept.TryGetValue(path, out var waiting) && waiting.TryDequeue(out var reused)
                ? reused
                : new ListNode(path, isFolder: false, depth: 0, parent: null))
            .ToList();
        ListNode.Reconcile(_roots, rows);

        // The title is the list file's name without extension, or a new-list label while unsaved.
        TitleText.Text = _queue.ListFile != null ? Path.GetFileNameWithoutExtension(_queue.ListFile) : "새 목록";
        RootText.Text = (_queue.ListFile != null ? "목록 · " + Path.GetFileName(_queue.ListFile) : "목록 · 끌어 놓은 영상") + " — 누르면 폴더로";
        RootRow.Visibility = Visibility.Visible;
        EmptyHint.Visibility = Visibility.Collapsed;
        NewFolderButton.IsEnabled = false;
        MarkPlaying();
    }

    private void OnPickRoot(object sender, RoutedEventArgs e) => PickRoot();

    private void PickRoot()
    {
        // Starts in the default folder, or in the user's Videos folder when there is none.
        var dialog = new OpenFolderDialog
        {
            Title = "재생 목록에 걸어 둘 폴더",
            InitialDirectory = DefaultFolder() ?? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
        };
        if (dialog.ShowDialog(DialogOwner ?? Window.GetWindow(this)) == true) Pin(dialog.FolderName);
    }

    private void Pin(string folder)
    {
        // Example: D:\V\ becomes D:\V, but D:\ keeps its backslash, since trimming would leave a
        // drive-relative D:.
        folder = folder.Length > 3 ? folder.TrimEnd('\\', '/') : folder;   // 드라이브 뿌리는 그대로
        if (_pinned.Any(p => Same(p, folder))) { Say("이미 등록한 폴더입니다"); return; }
        if (!SavePins(settings => settings.AddPlaylistRoot(folder))) return;
        // A temporary root inside the newly pinned folder is no longer needed.
        if (_rootFolder != null && IsUnder(_rootFolder, folder)) _rootFolder = null;
        var name = Path.GetFileName(folder.TrimEnd('\\'));
        Say("뿌리로 등록했습니다 · " + (name.Length > 0 ? name : folder));
        Reload(alsoOpen: folder);
    }

    private void Unpin(string folder)
    {
        // After removal the playing video's folder may need to become the temporary root again, so
        // TakeFolderOf runs before the reload.
        if (!_pinned.Any(p => Same(p, folder))) return;
        if (!SavePins(settings => settings.RemovePlaylistRoot(folder))) return;
        if (_queue.Playing != null) TakeFolderOf(_queue.Playing);
        Reload(reveal: true);
    }

    /// <summary>
    /// Applies the change to settings and refreshes _pinned on success; an IO or access error is
    /// shown and returns false, leaving _pinned as it was.
    /// </summary>
    private bool SavePins(Action<PlayerSettings> change)
    {
        try { change(PlayerHost.Player); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Say("등록을 적지 못했습니다 · " + ex.Message);
            return false;
        }
        _pinned = [..PlayerHost.Player.PlaylistRoots];
        return true;
    }

    /// <summary>펼친 뿌리만 지켜본다 — 닫혀 있거나 만든 목록을 보는 동안은 모두 놓는다</summary>
    private void SyncWatchers()
    {
        // Wants the paths of expanded roots while shown in folder mode, and nothing otherwise. The
        // watcher is created on first need, and each Watch call is chained after the previous one
        // on the thread pool, keeping calls in order and off the UI thread; an empty set is still
        // sent to an existing watcher.
        var want = _shown && _queue.Items == null
            ? _roots.Where(n => n.IsRoot && n.IsExpanded).Select(n => n.Path).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>();
        if (want.Count == 0 && _watch == null) return;
        var watch = _watch ??= new FolderWatch(Touch, false, null);
        _watchQueue = _watchQueue.ContinueWith(_ =>
        {
            try { watch.Watch(want); }
            catch (Exception ex) { CrashGuard.Log("playlist-watch", ex); }
        }, TaskScheduler.Default);
    }

    // 지켜보기 스레드에서 불린다
    private void Touch(string path)
    {
        // Queues the path, then posts at most one dispatcher call until the UI thread resets the
        // flag. That call restarts the 400 ms debounce, so a burst of changes yields one refresh.
        _touched.Enqueue(path);
        if (Interlocked.Exchange(ref _signalled, 1) == 0)
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The flag is reset before the timer restarts, so a Touch arriving now posts a new
                // call instead of being lost.
                Volatile.Write(ref _signalled, 0);
                _refresh.Stop();
                _refresh.Start();
            }));
    }

    private void RefreshFromDisk()
    {
        // While hidden the queue is thrown away, since showing resyncs anyway. During a rename, an
        // inside drag or a move it re-arms the timer and leaves the queue for later.
        _refresh.Stop();
        if (!_shown) { _touched.Clear(); return; }
        if (_editing != null || _draggingRows || _work != null) { _refresh.Start(); return; }   // 끝난 뒤에 다시 본다

        var loaded = Walk(_roots).Where(n => n.IsFolder && n.Loaded).Select(n => n.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var playingFolder = _queue.Playing == null ? null : Path.GetDirectoryName(_queue.Playing);
        var overflow = false;
        var siblings = false;
        var changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each path counts for its parent folder: loaded folders are re-synced, and a change in
        // the playing folder re-reads siblings. The overflow marker sets both flags because the
        // actual changes are unknown.
        while (_touched.TryDequeue(out var path))
        {
            if (path == Overflow) { overflow = siblings = true; continue; }
            var dir = Path.GetDirectoryName(path);
            if (dir == null) continue;
            if (loaded.Contains(dir)) changed.Add(dir);
            if (playingFolder != null && Same(dir, playingFolder)) siblings = true;
        }

        if (siblings) ReadSiblings();
        // In list mode, disk changes only affect siblings and the count.
        if (_queue.Items == null & overflow) { ResyncAfterOverflow(); return; }
        if (_queue.Items == null && changed.Count > 0) { _ = SyncFoldersAsync(changed); return; }
        if (siblings) MarkPlaying();
    }

    private void ResyncAfterOverflow()
    {
        // Example: the first overflow resyncs at once; a second within 10 s waits 800 ms, then
        // 1600, 3200 and so on up to 30 s; after 10 quiet seconds it is immediate again. A retry
        // already scheduled is not rescheduled.
        var now = Environment.TickCount64;
        _overflowDelay = now - _lastOverflow < OverflowWindow ? Math.Clamp(_overflowDelay * 2, 800, MaxOverflowDelay) : 0;
        _lastOverflow = now;
        if (_overflowDelay == 0) { Reload(resync: true); return; }
        if (_overflowRetry.IsEnabled) return;
        _overflowRetry.Interval = TimeSpan.FromMilliseconds(_overflowDelay);
        _overflowRetry.Start();
    }

    private void OnClose(object sender, RoutedEventArgs e) => CloseRequested?.Invoke();

    private void OnFilesDragEnter(object sender, DragEventArgs e)
    {
        if (!IsFileDrop(e)) return;
        // Decides once per drag whether the payload may hold videos, caching the answer in
        // _incoming until leave or drop.
        if (_incoming < 0) _incoming = MayHoldVideos(e) ? 1 : 0;
        OnFilesDragOver(sender, e);
    }

    private void OnFilesDragOver(object sender, DragEventArgs e)
    {
        if (!IsFileDrop(e)) return;
        if (_incoming < 0) _incoming = MayHoldVideos(e) ? 1 : 0;
        var accept = _incoming > 0;
        DropFrame.Visibility = accept ? Visibility.Visible : Visibility.Collapsed;
        // Copy is offered for the panel as a whole; folder rows take their own outside drops in
        // OnTreeDragOver.
        e.Effects = accept ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnFilesDragLeave(object sender, DragEventArgs e)
    {
        // 안쪽 요소 사이를 오갈 때도 불린다 — 창 안이면 그대로 둔다
        var at = e.GetPosition(Chrome);
        // A position inside the panel bounds means the pointer only moved between child elements.
        if (at.X > 0 && at.Y > 0 && at.X < Chrome.ActualWidth && at.Y < Chrome.ActualHeight) return;
        DropFrame.Visibility = Visibility.Collapsed;
        _incoming = -1;
    }

    private void OnFilesDrop(object sender, DragEventArgs e)
    {
        DropFrame.Visibility = Visibility.Collapsed;
        _incoming = -1;
        if (!IsFileDrop(e)) return;
        // Reached only when the tree has not already handled the drop on a folder row.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] items) _ = DropAsync(items);
        e.Handled = true;
    }

    /// <summary>
    /// Expands dropped items to video paths off the UI thread and adds them; read problems are
    /// shown one per message.
    /// </summary>
    private async Task DropAsync(string[] items)
    {
        var problems = new List<string>();
        List<string> paths;
        try { paths = await Task.Run(() => Dropped(items, problems)); }
        catch (Exception ex) { CrashGuard.Log("playlist-drop", ex); return; }
        foreach (var p in problems) Say(p);
        Add(paths);
    }

    /// <summary>놓을 것을 훑어만 본다 — 폴더 안을 열거하지 않는다</summary>
    private static bool MayHoldVideos(DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] items) return false;
        // Playable files, list files and names without an extension pass without touching the
        // disk; only if none match is each item checked as a folder.
        return items.Any(item => PlayerWindow.IsPlayable(item) || ListNode.IsListFile(item) || !Path.HasExtension(item))
            || items.Any(Directory.Exists);
    }

    /// <summary>다른 창이 보낸 것을 목록에 더하고 그 첫 영상을 연다</summary>
    public async Task AddSentAsync(IReadOnlyList<string> items)
    {
        var problems = new List<string>();
        List<string> files;
        try { files = await Task.Run(() => Dropped(items.ToArray(), problems)); }
        catch (Exception ex) { CrashGuard.Log("playlist-send", ex); return; }
        foreach (var p in problems) Say(p);

        // 보낸 순서를 지킨다 — 폴더에서 나온 영상은 그 폴더의 자리에 든다
        var order = items.Select((p, i) => (p: Path.GetFullPath(p).TrimEnd('\\', '/'), i))
            .GroupBy(x => x.p, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().i, StringComparer.OrdinalIgnoreCase);
        // Example: sent [D:\A, D:\x.mp4] gives D:\A order 0 and the file order 1. Videos read from
        // D:\A find their parent folder and take 0, and i keeps their read order. A file whose own
        // path and parent are both unknown sorts last.
        var unified = files              // 파일은 보낸 순서, 같은 자리 안에서는 읽은 순서
            .Select((f, i) => (f, o: order.TryGetValue(f, out var o) ? o : order.GetValueOrDefault(Path.GetDirectoryName(f) ?? "", int.MaxValue), i))
            .OrderBy(x => x.o).ThenBy(x => x.i).Select(x => x.f).ToList();

        // autoPlay is off because the first sent video is played just below, whether or not
        // something was already playing.
        Add(unified, autoPlay: false);
        if (unified.Count > 0) PlayRequested?.Invoke(unified[0]);   // 보내면 보던 자리와 상관없이 고른 첫 것을
    }

    /// <summary>지금 고른 것들의 경로</summary>
    public IReadOnlyList<string> SelectedPaths() => Selected().Select(n => n.Path).ToList();

    /// <summary>고른 것을 다른 창으로 보낼 메뉴 — 밖에서 만들어 준다</summary>
    public Func<IReadOnlyList<string>, MenuItem?>? SendMenu { get; set; }

    /// <summary>목록에 더한다 — 폴더를 보던 중이면 보이는 영상들로 새 목록을 시작한다</summary>
    public void Add(IReadOnlyList<string> paths, bool autoPlay = true)
    {
        // Entering list mode snapshots the visible videos as the list and counts them all as
        // existing. New paths are added once each, compared case-insensitively without trailing
        // separators, so repeats inside paths are skipped too.
        if (paths.Count == 0) { Say("목록에 더할 영상이 없습니다"); return; }
        if (_queue.Items == null)
        {
            _queue.Items = Visible(_roots).Where(n => n.IsVideo).Select(n => n.Path).ToList();
            _queue.ListFile = null;
            _queue.Existing = _queue.Items.ToHashSet(StringComparer.OrdinalIgnoreCase);
            _existingVersion++;
        }

        var present = new HashSet<string>(_queue.Items.Select(i => i.TrimEnd('\\', '/')), StringComparer.OrdinalIgnoreCase);
        var added = paths.Where(p => present.Add(p.TrimEnd('\\', '/'))).ToList();
        _queue.Items.AddRange(added);
        // Added paths join the existing set without a disk check.
        _queue.Existing?.UnionWith(added);
        InvalidateNav();
        // A saved list gets only the new entries appended.
        if (added.Count > 0 && _queue.ListFile is { } file) _ = AppendListAsync(file, added);
        Reload();

        var skipped = paths.Count - added.Count;
        Say(added.Count == 0 ? "이미 목록에 있는 영상입니다"
            : $"목록에 {added.Count}개를 더했습니다" + (skipped > 0 ? $" · 이미 있는 {skipped}개는 건너뜀" : ""));
        // Plays the first added video only when autoPlay is on and nothing is playing.
        if (autoPlay && _queue.Playing == null && added.Count > 0) PlayRequested?.Invoke(added[0]);
    }

    // 안에서 끈 줄도 파일 목록을 싣는다 — 그것은 밖에서 온 파일로 치지 않는다
    private static bool IsFileDrop(DragEventArgs e) =>
        e.Data.GetDataPresent(DataFormats.FileDrop) && !e.Data.GetDataPresent(DragFormat);

    /// <summary>놓은 것을 영상 경로로 푼다 — 폴더는 그 안의 영상, 목록 파일은 그 안의 항목</summary>
    private static List<string> Dropped(string[] items, List<string> problems)
    {
        // Items are handled in ListNode.Logical order, not the order given. Folders yield their
        // videos and list files their entries; any other item counts only if it exists, is
        // playable and is not a work file. Problems go into the caller's list.
        var found = new List<string>();
        foreach (var item in items.Order(ListNode.Logical))
        {
            if (Directory.Exists(item))
            {
                found.AddRange(ListNode.Videos(item));
                continue;
            }
            if (ListNode.IsListFile(item))
            {
                try
                {
                    found.AddRange(PlayListFiles.ReadList(item, true));
                    continue;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    problems.Add("목록을 읽지 못했습니다 · " + ex.Message);
                    continue;
                }
            }
            if (File.Exists(item) && PlayerWindow.IsPlayable(item) && !WorkFiles.IsWorkFile(Path.GetFileName(item)))
                found.Add(Path.GetFullPath(item));
        }
        return found;
    }

    private void Say(string text) => Message?.Invoke(text);

    /// <summary>읽어 둔 모든 줄 — 닫힌 폴더 안도 포함한다</summary>
    private static IEnumerable<ListNode> Walk(IEnumerable<ListNode> nodes)
    {
        foreach (var node in nodes)
        {
            // Rows with an empty path are skipped along with their children; loaded children are
            // walked even when their folder is collapsed.
            if (node.Path.Length == 0) continue;
            yield return node;
            if (!node.Loaded) continue;
            foreach (var child in Walk(node.Children)) yield return child;
        }
    }

    /// <summary>화면에 보이는 차례대로의 줄 — 펼친 폴더 안만</summary>
    private static IEnumerable<ListNode> Visible(IEnumerable<ListNode> nodes)
    {
        foreach (var node in nodes)
        {
            if (node.Path.Length == 0) continue;
            yield return node;
            // Only expanded folders are entered.
            if (!node.IsFolder || !node.IsExpanded) continue;
            foreach (var child in Visible(node.Children)) yield return child;
        }
    }

    /// <summary>
    /// Linear search over all loaded rows.
    /// </summary>
    private ListNode? FindNode(string path) => Walk(_roots).FirstOrDefault(n => Same(n.Path, path));

    /// <summary>
    /// Returns the ListNode of the nearest enclosing tree row, or null for empty space and for rows
    /// with an empty path.
    /// </summary>
    private static ListNode? NodeAt(DependencyObject? source)
    {
        for (var at = source; at != null;
             at = at is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(at) : LogicalTreeHelper.GetParent(at))
            if (at is TreeViewItem { DataContext: ListNode node })
                return node.Path.Length > 0 ? node : null;
        return null;
    }

    private static bool Same(string a, string b) => PlayQueue.Same(a, b);

    /// <summary>
    /// Appends a backslash to both sides so that D:\Movies2 is not under D:\Movies, while a folder
    /// counts as under itself.
    /// </summary>
    private static bool IsUnder(string path, string folder) =>
        (path.TrimEnd('\\', '/') + "\\").StartsWith(folder.TrimEnd('\\', '/') + "\\", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The gesture text is for display only; no key binding is created here.
    /// </summary>
    internal static MenuItem MenuEntry(string header, Action act, bool enabled = true, string? gesture = null)
    {
        var item = new MenuItem
        {
            Header = header,
            IsEnabled = enabled,
            InputGestureText = gesture ?? "",
        };
        item.Click += (_, _) => act();
        return item;
    }
}
