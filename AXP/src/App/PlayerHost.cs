using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace EVRARO;

/// <summary>
/// The application-wide services a window cannot reasonably own: settings, windows,
/// mpv ownership, the hotkeys, and the single-instance signals. There is exactly one
/// player window, so these are statics rather than a container; the pieces that differ
/// per window live on the window.
/// </summary>
public static class PlayerHost
{
    /// <summary>Redirects settings I/O for tests.</summary>
    public static string? SettingsFolderOverride { get; set; }

    static CommonSettings? _common;
    static PlayerSettings? _player;
    static ShotSettings? _shot;
    static SettingsWindow? _settings;

    /// <summary>The shortcut table and the shot actions read it; shared with the editor's.</summary>
    public static CommonSettings Common => _common ??= new(SettingsFolderOverride);
    public static PlayerSettings Player => _player ??= new(SettingsFolderOverride);
    public static PlayerWindow? Window { get; private set; }
    public static HotkeyRelay? Relay { get; private set; }

    /// <summary>
    /// Builds the relay from the current shortcuts. Idempotent: a second call while
    /// running is a no-op.
    /// </summary>
    public static void StartHotkeys()
    {
        if (Relay is not null) return;
        // The relay gets functions rather than values, so it reads the shortcuts and the force
        // flag as they stand each time.
        Relay = new("axp", () => Common.Shortcuts, OnHotkey, () => Common.ForceHotkeys);
        Relay.Start();
        Bench.Mark("hotkeys");
    }

    public static void StopHotkeys()
    {
        Relay?.Dispose();
        Relay = null;
    }

    /// <summary>
    /// One handler for every shortcut, whatever its id. The case is the id, not the whole
    /// table of shortcuts; see <see cref="HotkeyActions"/>.
    /// </summary>
    static void OnHotkey(string id)
    {
        // Every id takes a shot. Only "shot.lastRegion" reuses the last region, and the task is
        // not awaited.
        _ = ShotAsync(id == "shot.lastRegion");
    }

    static async Task ShotAsync(bool last)
    {
        // Shot settings are first read on the first hotkey, not at start.
        _shot ??= new(SettingsFolderOverride);
        string? failure = await HotkeyActions.ShotAsync(Common, _shot, last, text => Window?.Notify(text));
        // Window can be null by now if the player quit during the shot.
        if (failure is not null) Window?.Notify(failure);
    }

    /// <summary>
    /// Creates the window on first use and shows it. The frame starts cloaked when a file
    /// is coming, for the reasons on <see cref="PlayerWindow.ShowCloaked"/>.
    /// </summary>
    public static PlayerWindow Show(string? file, TimeSpan? at, string? frame)
    {
        if (Window is null)
        {
            Window = new();
            Bench.Mark("window-built");
            // The saved bounds come first, then the frame sent with the message, else the default.
            // Each must be usable on the current screens.
            Rect? bounds = Player.Bounds is { } b && SessionFrame.IsUsable(b)
                ? b
                : SettingsBook<PlayerSettings.State>.ParseFrame(frame) is { } f
                && SessionFrame.IsUsable(new(f.X, f.Y, f.W, f.H))
                    ? new Rect(f.X, f.Y, f.W, f.H)
                    : null;
            if (bounds is { } saved)
                SessionFrame.Apply(Window, Cascade(saved));
            Application.Current.MainWindow = Window;
            //Cloaked until the frame is sized, so a saved size does not flash at the default.
            if (file is not null) Window.ShowCloaked();
            else Window.Show();
            Bench.Mark("player-shown");
        }
        else if (Window.WindowState == WindowState.Minimized)
        {
            // A minimized window is restored first, or bringing it forward would leave it
            // invisible.
            Window.WindowState = WindowState.Normal;
        }
        WindowHelpers.BringToFront(Window);
        // The window takes the source's size only when no start position is given.
        if (file is not null) Window.Open(file, at, sourceSize: at is null);
        else Window.RevealVideo();
        return Window;
    }

    /// <summary>
    /// A message from a peer tool, or from the pipe relay. <c>activate</c> brings this
    /// process forward. <c>open</c> either receives sent paths or opens a named file.
    /// </summary>
    public static void OnToolMessage(ToolMessage message)
    {
        switch (message.Cmd)
        {
            case "activate":
                Show(null, null, message.Frame);
                break;
            // The send case must stay before the path case, so an "open" that is a send never
            // reaches it. A path that is missing on disk is ignored.
            case "open" when message.IsSend:
                Receive(message.Paths, message.Frame);
                break;
            case "open" when message.Path is { } path && File.Exists(path):
                Show(path, message.At is { } s ? TimeSpan.FromSeconds(s) : null, message.Frame);
                break;
        }
    }

    /// <summary>
    /// A send for this window. Brought forward as well as queued: a player idle on its
    /// black screen is exactly when the user expects the copied clip to appear.
    /// </summary>
    public static void Receive(IReadOnlyList<string> paths, string? frame)
    {
        Show(null, null, frame).ReceiveSent(paths);
    }

    /// <summary>
    /// The frame each window after the first should take. The first keeps the saved one
    /// exactly.
    /// </summary>
    static Rect Cascade(Rect frame)
    {
        int open;
        using (var self = Process.GetCurrentProcess())
            open = Process.GetProcessesByName(self.ProcessName).Length - 1;
        if (open <= 0) return frame;
        const int step = 32;
        // Example: three players running gives open = 2, so the frame moves 64 px. At open = 8 the
        // offset wraps back to 0.
        int offset = step * (open % 8);
        var moved = new Rect(frame.X + offset, frame.Y + offset, frame.Width, frame.Height);
        // If the shifted frame is off screen, the unshifted one is used.
        return SessionFrame.IsUsable(moved) ? moved : frame;
    }

    /// <summary>
    /// Remembered for the next session. Quiet on failure: the player working matters more
    /// than the geometry sticking.
    /// </summary>
    public static void SaveFrame(Rect bounds)
    {
        try { Player.SetBounds(bounds); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public static void OpenSettings(Window owner, SettingsPage page = SettingsPage.General)
    {
        //One settings window, owned by whichever player window is asking, so shutting that
        //player does not close it out from under you.
        if (_settings is { IsLoaded: true } open)
        {
            // The window moves to the asking player, so closing the first owner no longer takes it
            // along.
            if (!ReferenceEquals(open.Owner, owner)) open.Owner = owner;
            if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
            open.ShowPage(page);
            open.Activate();
            return;
        }
        var settings = new SettingsWindow(new PlayerSettingsHost()) { Owner = owner };
        _settings = settings;
        // Only the current window clears the field, so a stale Closed event cannot drop a newer
        // one.
        settings.Closed += (_, _) => { if (ReferenceEquals(_settings, settings)) _settings = null; };
        settings.Show();
        settings.ShowPage(page);
    }

    /// <summary>
    /// The argument vector that reopens this window as the user has it now. Empty when
    /// there is no window.
    /// </summary>
    public static string[] ReopenArgs() => Window?.ReopenArgs() ?? [];

    /// <summary>Invoked first at quit.</summary>
    public static Action? ReleaseHost { get; set; }

    public static Task QuitAsync()
    {
        ReleaseHost?.Invoke();
        // Window is cleared before closing, so anything reached during the close finds no window.
        var window = Window;
        Window = null;
        window?.CloseQuietly();
        // Gives mpv up to 2 s to let go before the application shuts down.
        Mpv.WaitReleased(TimeSpan.FromSeconds(2));
        Application.Current.Shutdown();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The foreign-instance signal enters here from WM_COPYDATA. Message value 3 is the
    /// settings-changed line from a peer instance; this reloads the common settings and
    /// the hotkeys.
    /// </summary>
    public static void AttachSignals(Window window)
    {
        var source = System.Windows.Interop.HwndSource.FromHwnd(
            new System.Windows.Interop.WindowInteropHelper(window).EnsureHandle());
        source?.AddHook((IntPtr _, int msg, IntPtr wParam, IntPtr lParam, ref bool _) =>
        {
            // lParam carries the sender's process id, so this process ignores its own broadcast.
            // The reload runs after the hook returns, not inside it.
            if (msg == ToolSignal.Message && wParam.ToInt32() == (int)ToolSignalKind.SettingsChanged && lParam.ToInt32() != Environment.ProcessId)
                window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Common.Reload();
                    Relay?.Reload();
                }));
            // The message is not marked handled, so other hooks and the window still see it.
            return IntPtr.Zero;
        });
    }
}
