using System.Diagnostics;
using System.IO;

namespace EVRARO;

/// <summary>A plain text log of the reading — emptied when it is created.</summary>
internal sealed class AiSubsLog
{
    public AiSubsLog(string path)
    {
        _path = path;
        // A failure to empty or append is swallowed, so the log can never stop the reading.
        try { File.WriteAllText(path, ""); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Time and a line.</summary>
    public void Write(string text)
    {
        // The lock keeps lines written from several threads of this process from interleaving.
        lock (_lock)
        {
            // The time is seconds since this log was made, padded to 8 places: 3.5 s is written as
            // "    3.50".
            try { File.AppendAllText(_path, $"{_clock.Elapsed.TotalSeconds,8:0.00} {text}\n"); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    private readonly string _path;
    private readonly object _lock = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
}

/// <summary>What a server heard in one piece of sound — its language and lines, in seconds from the piece's start.</summary>
internal sealed record AiHeard(string Language, IReadOnlyList<AiHeardLine> Segments);

/// <summary>One line heard in a piece of sound, in seconds from the piece's start.</summary>
internal sealed record AiHeardLine(double Start, double End, string Text);
