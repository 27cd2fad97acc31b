namespace EVRARO;

/// <summary>충돌·진단 로그(설정 폴더의 텍스트 파일)와, 프로세스가 죽기 직전에 돌릴 비상 저장.</summary>
public static class CrashGuard
{
    static readonly object Gate = new();
    static readonly List<Emergency> Saves = [];

    /// <summary>로그 파일. 설정 폴더 아래에 덧붙여 쓴다.</summary>
    public static string LogPath => Path.Combine(SettingsFolder.Default, "crash.log");

    public static void Log(string area, Exception error) => Write(area, error.ToString());

    public static void Note(string area, string text) => Write(area, text);

    /// <summary>처리되지 않은 예외로 죽기 직전에 부를 저장을 건다. Dispose 하면 풀린다.</summary>
    public static IDisposable OnEmergency(string area, Action<Exception> save)
    {
        var entry = new Emergency(area, save);
        // Saves has its own lock. Gate only keeps log writes in order.
        lock (Saves) Saves.Add(entry);
        return entry;
    }

    /// <summary>죽어 가는 프로세스: 예외를 남기고 걸린 비상 저장을 하나씩(서로 막지 않게) 돌린다.</summary>
    public static void Died(string area, Exception error)
    {
        Log(area, error);
        Emergency[] saves;
        // A copy is taken, so a save that disposes its own entry cannot change the list mid-loop,
        // and no lock is held while saves run.
        lock (Saves) saves = [.. Saves];
        foreach (var entry in saves)
        {
            // A failing save is logged under its own area, and the rest still run.
            try { entry.Save(error); }
            catch (Exception e) { Log(entry.Area, e); }
        }
    }

    static void Write(string area, string text)
    {
        try
        {
            // The lock keeps lines from different threads whole and in order.
            lock (Gate)
            {
                Directory.CreateDirectory(SettingsFolder.Default);
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{area}] {text}{Environment.NewLine}");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // 로그를 못 남겨도 프로그램은 계속 간다
        }
    }

    sealed class Emergency(string area, Action<Exception> save) : IDisposable
    {
        public string Area => area;
        public Action<Exception> Save => save;
        public void Dispose() { lock (Saves) Saves.Remove(this); }
    }
}
