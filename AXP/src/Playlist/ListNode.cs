using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace EVRARO;

/// One row of the list pane: a folder, a playlist file or a video.  A folder's
/// children are read lazily, off the UI thread.
public sealed class ListNode : System.ComponentModel.INotifyPropertyChanged
{
    public ObservableCollection<ListNode> Children { get; private set; } = [];

    /// Invoked once a folder's children have been read; children inherit it
    /// from their parent.
    public System.Action<ListNode> ChildrenRead { get; set; }
    /// <summary>
    /// One shared instance sits in every unread folder. Its empty path keeps it out of IsVideo,
    /// Retarget and Apply.
    /// </summary>
    private static readonly ListNode Placeholder = new("", false, 0, null);
    private bool _pinned, _expanded, _playing, _dropTarget, _selected, _editing;
    private System.Windows.Media.Imaging.BitmapSource _thumbnail;  // loaded on demand, released with the node — see LoadThumbnailAsync
    private bool _thumbnailAsked;
    private System.Threading.CancellationTokenSource _thumbnailCancel;
    /// <summary>
    /// This starts completed, so WhenSettled and Load on a file return at once.
    /// </summary>
    private Task _reading = Task.CompletedTask;

    public ListNode(string path, bool isFolder, int depth, ListNode parent)
    {
        Path = path;
        IsFolder = isFolder;
        Depth = depth;
        Parent = parent;
        IsList = !isFolder && IsListFile(path);
        // This is copied at construction, so a later change on the parent reaches only children
        // built after it.
        ChildrenRead = parent?.ChildrenRead;
        // A folder holds the placeholder until its first read replaces the collection.
        if (isFolder)
            Children.Add(Placeholder);
    }

    public string Path { get; private set; }   // re-targeted on rename/move
    /// <summary>
    /// Trailing separators are trimmed first, so "D:\Films\" names as "Films". A drive root such as
    /// "C:\" has no file name and shows its whole path.
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Path.TrimEnd('\\', '/')) is { Length: > 0 } name ? name : Path;
    public bool IsFolder { get; }
    public bool IsList { get; }
    public bool IsVideo => !IsFolder && !IsList && Path.Length > 0;  // the placeholder has no path, so it is no video
    public bool IsRoot => IsFolder && Parent == null;

    public bool IsPinned
    {
        get => _pinned;
        set
        {
            if (_pinned == value) return;
            _pinned = value;
            Changed();
        }
    }

    /// <summary>
    /// The extension compare ignores case, so ".M3U" counts as a playlist.
    /// </summary>
    public static bool IsListFile(string path) => System.IO.Path.GetExtension(path).ToLowerInvariant() is ".m3u8" or ".m3u";
    public int Depth { get; }
    public ListNode Parent { get; }
    /// <summary>
    /// Each level indents 14 more, so depth 3 starts 42 in.
    /// </summary>
    public Thickness Indent => new(Depth * 14, 0, 0, 0);
    public bool Loaded { get; private set; }
    public bool IsExpanded
    {
        get => _expanded;
        set
        {
            if (_expanded == value) return;
            _expanded = value;
            // Expanding only starts the read. Collapsing keeps what was read.
            if (value) _ = Load();
            Changed();
        }
    }

    public bool IsPlaying
    {
        get => _playing;
        set
        {
            if (_playing == value) return;
            _playing = value;
            Changed();
        }
    }

    public bool IsDropTarget
    {
        get => _dropTarget;
        set
        {
            if (_dropTarget == value) return;
            _dropTarget = value;
            Changed();
        }
    }

    public bool IsSelected
    {
        get => _selected;
        set
        {
            if (_selected == value) return;
            _selected = value;
            Changed();
        }
    }

    public bool IsEditing
    {
        get => _editing;
        set
        {
            if (_editing == value) return;
            _editing = value;
            Changed();
        }
    }

    /// Loaded the first time it is asked for, released with the node.
    public System.Windows.Media.Imaging.BitmapSource Thumbnail
    {
        get
        {
            if (!_thumbnailAsked && IsVideo)
            {
                _thumbnailAsked = true;
                // The source is kept so CancelThumbnail can reach it. The local copy lets the
                // load's finally tell whether it is still the current one.
                var cancel = _thumbnailCancel = new();
                _ = LoadThumbnailAsync(cancel);
            }
            return _thumbnail;
        }
    }

    /// The pixel width thumbnails are loaded at.
    public static int ThumbnailPixels { get; set; }

    private async Task LoadThumbnailAsync(System.Threading.CancellationTokenSource cancel)
    {
        var token = cancel.Token;
        try
        {
            var loaded = await Thumbnails.ForAsync(Path, ThumbnailPixels, token);
            // A load cancelled after it finished is discarded, so a dropped node does not get its
            // bitmap back.
            if (loaded == null || token.IsCancellationRequested) return;  // no thumbnail for this file — nothing to say
            _thumbnail = loaded;
            Changed(nameof(Thumbnail));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { CrashGuard.Log("playlist-thumbnail", ex); }
        finally
        {
            // Reset only if we are still the cancellable load: CancelThumbnail
            // clears to null first, and a re-request after that starts a NEW
            // one — whose source must not be nulled.
            if (_thumbnailCancel == cancel) _thumbnailCancel = null;
            cancel.Dispose();
        }
    }

    /// Drops the thumbnail, cancelling a load still in flight.
    public void CancelThumbnail()
    {
        var pending = _thumbnailCancel;
        if (pending != null)
        {
            // The field is cleared before Cancel, so a Thumbnail read right after starts a new
            // load with its own source.
            _thumbnailCancel = null;
            pending.Cancel();
        }
        _thumbnail = null;
        // This is reset so the next Thumbnail read loads it again.
        _thumbnailAsked = false;
    }

    /// Drops every thumbnail the loaded part of a subtree holds, cancelling its loads.
    public void CancelThumbnails()
    {
        CancelThumbnail();
        // An unloaded folder holds only the placeholder, so there is nothing deeper to drop.
        if (Loaded)
            foreach (var child in Children)
                child.CancelThumbnails();
    }

    public System.Windows.Media.Imaging.BitmapSource LoadedThumbnail => _thumbnail;

    /// Takes a thumbnail already loaded elsewhere, unless this node has one.
    public void Adopt(System.Windows.Media.Imaging.BitmapSource thumbnail)
    {
        if (thumbnail == null || _thumbnail != null) return;
        _thumbnail = thumbnail;
        // Marked as asked, so the getter never starts a load over an adopted bitmap.
        _thumbnailAsked = true;
        Changed(nameof(Thumbnail));
    }

    /// The node now names this file.  A folder's loaded children follow it.
    public void Retarget(string path)
    {
        void Follow(ListNode node, string from, string to)
        {
            if (node.Path.Length == 0) return;                // the placeholder has no path to move
            // The slice assumes the path starts with from. For example, from "C:\A" and to "C:\B"
            // turn "C:\A\x.mp4" into "C:\B\x.mp4", and a folder's trailing separator is dropped.
            node.Path = to + node.Path.TrimEnd('\\', '/')[from.Length..];
            node.Changed(nameof(Path));
            node.Changed(nameof(Name));
            if (node.Loaded)
                foreach (var child in node.Children) Follow(child, from, to);
        }
        var old = Path.TrimEnd('\\', '/');
        var renamed = path.TrimEnd('\\', '/');
        // The compare is ordinal, so a case-only rename still retargets.
        if (string.Equals(old, renamed, StringComparison.Ordinal)) return;  // same name, nothing moved
        Follow(this, old, renamed);
    }

    /// Expansion loads once; force re-reads.  The read runs off the UI thread.
    /// Returns when the folder shows its files.
    public Task Load(bool force = false)
    {
        if (!IsFolder || (Loaded && !force)) return _reading;
        // Loaded is set before the read starts, so a second expansion does not start another read.
        // LoadAsync also checks it after the await.
        Loaded = true;
        return _reading = LoadAsync(++_readVersion);
    }

    /// Every read of this folder carries a version, and only the current one
    /// builds: a slow enumeration overtaken by another has nothing to build.
    private int _readVersion;

    private async Task LoadAsync(int version)
    {
        var path = Path;
        List<(string path, bool isFolder)> entries;
        // Unlike SyncCoreAsync, an unreadable folder here shows as empty instead of keeping the
        // old rows.
        try { entries = await Task.Run(() => Entries(path)) ?? new(); }
        catch (Exception ex) { CrashGuard.Log("playlist-folder", ex); return; }
        if (version != _readVersion || !Loaded) return;               // overtaken, or collapsed while off the UI thread
        // The check ignores case, so a case-only retarget does not restart the read.
        if (!string.Equals(path, Path, StringComparison.OrdinalIgnoreCase))  // re-targeted mid-read
        {
            // The restart takes a new version and replaces _reading, so WhenSettled waits for it
            // too.
            await (_reading = LoadAsync(++_readVersion));
            return;
        }
        // Build off to the side and swap the collection once.
        foreach (var child in Children) child.CancelThumbnails();  // the swap strands them
        Children = new ObservableCollection<ListNode>(entries.Select(e => new ListNode(e.path, e.isFolder, Depth + 1, this)));
        Changed(nameof(Children));
        ChildrenRead?.Invoke(this);
    }

    /// Returns once this folder shows its files.  A retarget restarts the
    /// read and the wait follows.
    public async Task WhenSettled()
    {
        var reading = _reading;
        while (!reading.IsCompleted)
        {
            await reading;
            reading = _reading;   // a retarget may have left a newer read in flight
        }
    }

    /// Forget what was read, so the next expansion re-reads.
    public void Unload()
    {
        if (!IsFolder || !Loaded) return;
        _readVersion++;                                   // an in-flight read is overtaken, not applied
        foreach (var child in Children)
            child.CancelThumbnails();                     // the next read builds fresh rows
        Loaded = false;
        Children.Clear();
        // As at construction, an unloaded folder holds exactly the placeholder.
        Children.Add(Placeholder);
    }

    /// Reconcile the loaded rows to what the folder now holds, changing only
    /// the difference, so the rows that stay keep their thumbnails.
    public Task SyncAsync()
    {
        if (!IsFolder || !Loaded) return Task.CompletedTask;  // unloaded: the next expansion reads from scratch anyway
        // A new version overtakes any Load or Sync still in flight, and only the newest one
        // applies.
        return _reading = SyncCoreAsync(++_readVersion);
    }

    private async Task SyncCoreAsync(int version)
    {
        var path = Path;
        List<(string path, bool isFolder)> entries;
        try { entries = await Task.Run(() => Entries(path)); }
        catch (Exception ex) { CrashGuard.Log("playlist-folder", ex); return; }
        if (entries == null) return;                                  // unreadable — keep what is shown
        if (version != _readVersion || !Loaded) return;               // overtaken, or collapsed while off the UI thread
        if (!string.Equals(path, Path, StringComparison.OrdinalIgnoreCase))
        {
            await (_reading = SyncCoreAsync(++_readVersion));
            return;
        }
        Apply(entries);
        ChildrenRead?.Invoke(this);
    }

    private void Apply(List<(string path, bool isFolder)> entries)
    {
        // Existing rows are looked up by path, ignoring case.  A miss becomes a
        // fresh node.
        var existing = new Dictionary<string, ListNode>(StringComparer.OrdinalIgnoreCase);
        foreach (var child in Children)
            if (child.Path.Length > 0) existing.TryAdd(child.Path, child);
        var wanted = new List<ListNode>(entries.Count);
        foreach (var (path, isFolder) in entries)
        {
            // Remove matches each existing node at most once. A file replaced by a folder of the
            // same name gets a fresh node, and the old one drops out of wanted.
            if (existing.Remove(path, out var node) && node.IsFolder == isFolder)
            {
                // A case-only rename keeps the node under its new name.
                if (!string.Equals(node.Path, path, StringComparison.Ordinal)) node.Retarget(path);
                wanted.Add(node);
            }
            else
                wanted.Add(new ListNode(path, isFolder, Depth + 1, this));  // newly arrived
        }
        // Changes counts adds plus removals, never moves. With 200 wanted rows the cut is 100
        // changes, and with 40 rows it stays 64.
        if (Changes(Children, wanted) > BulkThreshold(wanted.Count))
        {
            // Mostly-new contents: swap the collection once instead of
            // patching row by row, like Load.  Reference compare, so only
            // the nodes that really went have their thumbnails dropped.
            var kept = new HashSet<ListNode>(wanted, ReferenceEqualityComparer.Instance);
            foreach (var gone in Children)
                if (!kept.Contains(gone)) gone.CancelThumbnails();
            Children = new ObservableCollection<ListNode>(wanted);
            Changed(nameof(Children));
        }
        else
            Reconcile(Children, wanted);
    }

    /// Above this many changes the patch is turned into one swap of the
    /// collection: half the target size, but never fewer than 64.
    internal static int BulkThreshold(int count) => Math.Max(64, count / 2);
    /// <summary>
    /// For example, items {a,b,c} and wanted {b,c,d,e} give 2 added plus 1 removed, which is 3.
    /// </summary>
    internal static int Changes(IEnumerable<ListNode> items, IReadOnlyCollection<ListNode> wanted)
    {
        var old = new HashSet<ListNode>(items, ReferenceEqualityComparer.Instance);
        var added = 0;
        foreach (var node in wanted)
            if (!old.Remove(node)) added++;
        return added + old.Count;  // the removed ones count too
    }

    /// Patches an ObservableCollection to a wanted order: remove the vanished
    /// (cancelling their bitmaps), then walk — insert the absent, move the
    /// misplaced.  Reference equality throughout.
    public static void Reconcile(ObservableCollection<ListNode> items, IReadOnlyList<ListNode> wanted)
    {
        var kept = new HashSet<ListNode>(wanted, ReferenceEqualityComparer.Instance);
        // Walk backwards so that RemoveAt never shifts an index not yet visited.
        for (var i = items.Count - 1; i >= 0; i--)
            if (!kept.Contains(items[i]))
            {
                items[i].CancelThumbnails();
                items.RemoveAt(i);
            }
        // This is taken after the removals, so it holds only nodes that are also wanted.
        var present = new HashSet<ListNode>(items, ReferenceEqualityComparer.Instance);
        for (var to = 0; to < wanted.Count; to++)
        {
            // Invariant: items[0..to) already equals wanted[0..to), so only this slot is in
            // question.
            if (to < items.Count && ReferenceEquals(items[to], wanted[to])) continue;
            if (!present.Contains(wanted[to])) { items.Insert(to, wanted[to]); continue; }
            var from = -1;
            // The node cannot sit before to, since those slots already match, so the search starts
            // after it.
            for (var i = to + 1; i < items.Count; i++)
                if (ReferenceEquals(items[i], wanted[to])) { from = i; break; }
            if (from >= 0)
                items.Move(from, to);
            else
                items.Insert(to, wanted[to]);
        }
    }

    // StrCmpLogicalW treats digits as numbers, so "9.mp4" sorts before "10.mp4" — the
    // order people expect from anything that calls itself a list.
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int StrCmpLogicalW(string a, string b);
    public static readonly System.Collections.Generic.IComparer<string> Logical =
        Comparer<string>.Create((a, b) => StrCmpLogicalW(a, b));

    /// One folder's contents, folders first, then playlists, then videos: null
    /// when the listing cannot be read.
    private static List<(string path, bool isFolder)> Entries(string folder)
    {
        List<(string path, bool isFolder)> entries = [];
        try
        {
            var info = new DirectoryInfo(folder);
            // Hidden and system folders are not listed.
            entries.AddRange(info.EnumerateDirectories()
                .Where(d => (d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                .Select(d => d.FullName).Order(Logical).Select(d => (d, true)));
            // The cut is taken once per listing. Listing a folder deletes any moving copy last
            // written before it.
            var movingCopyCut = DateTime.UtcNow - PlayListFiles.StaleCopy;
            var files = new List<string>();
            foreach (var file in info.EnumerateFiles())
            {
                if (IsListFile(file.Name) ||
                    (PlayerWindow.IsPlayable(file.Name) && !WorkFiles.IsWorkFile(file.Name)))
                    files.Add(file.FullName);
                // A moving copy older than the cut is stale and removed.
                else if (PlayListFiles.IsMovingCopy(file.Name) && file.LastWriteTimeUtc < movingCopyCut)
                    PlayListFiles.DeleteQuietly(file.FullName);
            }
            // Sorted once. The two Where passes keep that order, so playlists come before videos
            // and each group stays in logical order.
            files.Sort(Logical);
            entries.AddRange(files.Where(IsListFile).Select(f => (f, false)));
            entries.AddRange(files.Where(f => !IsListFile(f)).Select(f => (f, false)));
        }
        // An unreadable folder — renamed, deleted, permission denied — reads as null.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        return entries;
    }

    /// The playable files directly inside a folder.  Always a list: a folder
    /// holding none, or one that cannot be read, gives an empty one.
    public static List<string> Videos(string folder) => VideosOrNull(folder, CancellationToken.None) ?? [];

    /// Null when the read is cancelled or the folder cannot be read, so the
    /// caller tells both from "empty".
    public static List<string> VideosOrNull(string folder, System.Threading.CancellationToken token)
    {
        try
        {
            List<string> files = [];
            foreach (var file in new DirectoryInfo(folder).EnumerateFiles())
            {
                // A cancelled read gives null, never a partial list.
                if (token.IsCancellationRequested) return null;
                if (PlayerWindow.IsPlayable(file.Name) && !WorkFiles.IsWorkFile(file.Name))
                    files.Add(file.FullName);
            }
            files.Sort(Logical);
            return files;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    private void Changed([CallerMemberName] string name = null) =>
        PropertyChanged?.Invoke(this, new(name));
}
