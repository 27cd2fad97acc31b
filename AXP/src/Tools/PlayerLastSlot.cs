using System;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace EVRARO;

/// <summary>
/// The one word shared by every AXP process, holding the process id last told to subscribe
/// to the shared pipe. See <see cref="PlayerRouter"/> for what it is for.
/// </summary>
public static class PlayerLastSlot
{
    /// <summary>
    /// The suffix keeps each scope's slot apart.
    /// </summary>
    static readonly string MapName = "Local\\AX.axp.last" + ToolScope.Suffix;
    static MemoryMappedFile? _map;

    /// <summary>A fresh view per call over the one mapping.</summary>
    static MemoryMappedViewAccessor Open()
    {
        // Held for the life of the process: a named mapping with no backing file exists only while
        // some process has it open.
        _map ??= MemoryMappedFile.CreateOrOpen(MapName, 8);
        return _map.CreateViewAccessor(0, 8);
    }

    /// <summary>
    /// 0 when nothing has subscribed, or when the os refuses the file. Failing towards "no
    /// preference" is the right answer: the caller then falls back to the shared pipe.
    /// </summary>
    public static int Read()
    {
        try
        {
            using var view = Open();
            // A new mapping is zero-filled, so this reads 0 until a Write.
            return view.ReadInt32(0);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    public static void Write(int pid)
    {
        try
        {
            using var view = Open();
            view.Write(0, pid);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            //Only breaks preferring one player over another, never anything that loses a send.
        }
    }

    /// <summary>Cleared on exit, so a player that closed does not keep being chosen.</summary>
    public static void Leave()
    {
        // Cleared only if the slot still holds our id, so a player that subscribed later is not
        // erased.
        if (Read() == Environment.ProcessId) Write(0);
    }
}
