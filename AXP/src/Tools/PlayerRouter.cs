using System;
using System.ComponentModel;
using System.Diagnostics;

namespace EVRARO;

/// <summary>
/// Where a <c>send</c> for the player goes when more than one player is open. Without this
/// a second player would take clips that were meant for another.
///
/// Built from the process id and the last-player word (<see cref="PlayerLastSlot"/>) so it
/// can be exercised without spawning processes.
/// </summary>
public sealed class PlayerRouter(int self, Func<int> readLast, Func<int, bool> alive,
    Func<int, ToolMessage, bool> forward, Action<ToolMessage> local)
{
    public void OnShared(ToolMessage message)
    {
        int last = readLast();
        // Forward only to another live player. A 0, our own id, a dead pid or a failed forward all
        // fall through to local, so the message is always handled somewhere.
        if (last != 0 && last != self && alive(last) && forward(last, message)) return;
        local(message);
    }

    /// <summary>
    /// A message addressed to this process's own window. Never forwarded.
    /// </summary>
    public void OnOwn(ToolMessage message) => local(message);

    /// <summary>
    /// For example, pid 4120 gives the shared pipe name followed by ".4120".
    /// </summary>
    public static string OwnPipe(int pid) => $"{ToolClient.PipeName("axp")}.{pid}";

    public static PlayerRouter ForThisProcess(Action<ToolMessage> local) => new(
        Environment.ProcessId,
        PlayerLastSlot.Read,
        IsPlayer,
        (pid, message) => ToolClient.Send(OwnPipe(pid), message, 1000),
        local);

    static bool IsPlayer(int pid)
    {
        try
        {
            using var candidate = Process.GetProcessById(pid);
            using var own = Process.GetCurrentProcess();
            // A pid can be reused by an unrelated program, so the process name must also match
            // ours.
            return !candidate.HasExited
                && string.Equals(candidate.ProcessName, own.ProcessName, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return false;
        }
    }
}
