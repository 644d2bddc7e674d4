using System.Runtime.InteropServices;

namespace MelveLia.App.Win32;

/// <summary>
/// Follows the foreground so Auto-Type from the tray or the vault list knows the window the person
/// was in before MelveLia or the taskbar came in front. Start on the UI thread, whose message loop
/// delivers the events.
/// </summary>
public sealed class ForegroundWatcher : IDisposable
{
    private const uint EventSystemForeground = 0x0003;
    private const uint WinEventOutOfContext = 0x0000, WinEventSkipOwnProcess = 0x0002;

    private delegate void WinEventProc(nint hook, uint eventType, nint hwnd, int idObject, int idChild, uint thread, uint time);

    // Held so the collector leaves the callback alone while Windows calls it.
    private readonly WinEventProc _proc;
    private nint _hook;

    private ForegroundWatcher()
    {
        _proc = (_, _, hwnd, _, _, _, _) => ForegroundWindow.NoteForeground(hwnd);
        _hook = SetWinEventHook(EventSystemForeground, EventSystemForeground, nint.Zero, _proc, 0, 0,
            WinEventOutOfContext | WinEventSkipOwnProcess);
    }

    public static ForegroundWatcher Start()
    {
        ForegroundWindow.NoteForeground(ForegroundWindow.GetForeground());
        return new ForegroundWatcher();
    }

    public void Dispose()
    {
        if (_hook != nint.Zero)
            UnhookWinEvent(_hook);
        _hook = nint.Zero;
    }

    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint module, WinEventProc proc,
        uint processId, uint threadId, uint flags);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(nint hook);
}
