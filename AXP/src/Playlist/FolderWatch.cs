using System.ComponentModel;

namespace EVRARO;

/// <summary>폴더들을 지켜보다가 생기고 지워지고 이름이 바뀐 경로를 알린다 — 놓친 것이 있으면 "*"</summary>
public sealed class FolderWatch(Action<string> touched, bool topOnly, ISynchronizeInvoke? invoker) : IDisposable
{
    private const string Overflow = "*";
    private readonly Dictionary<string, FileSystemWatcher> _watchers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>지켜볼 폴더를 이것들로 바꾼다 — 없는 폴더는 건너뛴다</summary>
    public void Watch(IEnumerable<string> folders)
    {
        var want = folders.Where(Directory.Exists).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var gone in _watchers.Keys.Where(f => !want.Contains(f)).ToList())
        {
            _watchers[gone].Dispose();
            _watchers.Remove(gone);
        }
        foreach (var folder in want.Where(f => !_watchers.ContainsKey(f)))
        {
            var watcher = new FileSystemWatcher(folder)
            {
                IncludeSubdirectories = !topOnly,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName,
                SynchronizingObject = invoker,
            };
            watcher.Created += (_, e) => touched(e.FullPath);
            watcher.Deleted += (_, e) => touched(e.FullPath);
            watcher.Renamed += (_, e) => { touched(e.OldFullPath); touched(e.FullPath); };
            watcher.Error += (_, _) => touched(Overflow);   // 넘쳤거나 지켜보던 폴더를 잃었다 — 다시 읽게 한다
            watcher.EnableRaisingEvents = true;
            _watchers[folder] = watcher;
        }
    }

    public void Dispose()
    {
        foreach (var watcher in _watchers.Values) watcher.Dispose();
        _watchers.Clear();
    }
}
