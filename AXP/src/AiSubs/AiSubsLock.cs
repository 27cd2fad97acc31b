using System.IO;

namespace EVRARO;

/// <summary>A lock shared by every player process: a file under settings held open with no sharing,
/// so only one window downloads ("download") or runs ("run") the AI pack at a time.
/// The system lets it go when the process ends, however it ends.</summary>
internal sealed class AiSubsLock : IDisposable
{
    private readonly FileStream _file;

    private AiSubsLock(FileStream file) => _file = file;

    /// <summary>The lock, or null while another window holds it.</summary>
    public static AiSubsLock? TryTake(string name)
    {
        try
        {
            Directory.CreateDirectory(AiSubsPack.Folder);
            // FileShare.None makes any second open, from any process, fail with IOException.
            // OpenOrCreate reuses the file an earlier run left behind.
            return new(new FileStream(Path.Combine(AiSubsPack.Folder, name + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A folder that cannot be written also reads as held, so the caller backs off.
            return null;
        }
    }

    public void Dispose() => _file.Dispose();
}
