using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace MelveLia.App.Win32;

/// <summary>A window as Auto-Type saw it; <see cref="Hwnd"/> is zero when there was none.</summary>
public sealed record ForegroundSnapshot(nint Hwnd, int ProcessId, string ProcessName, string Title, string? CommandLine);

/// <summary>The window in front, and the Win32 calls that read it and bring windows forward.</summary>
public static class ForegroundWindow
{
    private const int SwRestore = 9;
    private const uint SwpNoSize = 0x1, SwpNoMove = 0x2, SwpNoActivate = 0x10, SwpShowWindow = 0x40;
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const int ProcessCommandLineInformation = 60;

    // The taskbar and its overflow: clicking the tray puts them in front, but nobody types into them.
    private static readonly string[] ShellClasses =
        ["Shell_TrayWnd", "Shell_SecondaryTrayWnd", "NotifyIconOverflowWindow", "TopLevelWindowForOverflowXamlIsland"];

    // The last window of another program that came to the front (ForegroundWatcher).
    private static nint _lastOther;

    public static nint GetForeground() => GetForegroundWindow();

    public static int ProcessIdOf(nint hwnd)
    {
        if (hwnd == nint.Zero)
            return 0;
        GetWindowThreadProcessId(hwnd, out var pid);
        return (int)pid;
    }

    /// <summary>Whether a window of this process is in front.</summary>
    public static bool OwnsForeground() => ProcessIdOf(GetForegroundWindow()) == Environment.ProcessId;

    public static ForegroundSnapshot Capture() => CaptureOf(GetForegroundWindow());

    /// <summary>The window to type into: the one in front, or, while MelveLia or the taskbar is in
    /// front, the last other window that was.</summary>
    public static ForegroundSnapshot CaptureAutoTypeTarget()
    {
        var front = GetForegroundWindow();
        if (front != nint.Zero && ProcessIdOf(front) != Environment.ProcessId && !IsShell(front))
            return CaptureOf(front);
        var last = _lastOther;
        return CaptureOf(last != nint.Zero && IsWindow(last) && IsWindowVisible(last) ? last : nint.Zero);
    }

    public static ForegroundSnapshot CaptureOf(nint hwnd)
    {
        if (hwnd == nint.Zero || !IsWindow(hwnd))
            return new(nint.Zero, 0, "", "", null);
        var pid = ProcessIdOf(hwnd);
        var title = new StringBuilder(512);
        GetWindowTextW(hwnd, title, title.Capacity);
        string name;
        try
        {
            using var process = Process.GetProcessById(pid);
            name = process.ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            name = "";
        }

        return new(hwnd, pid, name, title.ToString(), CommandLineOf(pid));
    }

    /// <summary>Asks for the foreground; true when the window has it.</summary>
    public static bool TryFocus(nint hwnd)
    {
        if (hwnd == nint.Zero || !IsWindow(hwnd))
            return false;
        if (IsIconic(hwnd))
            ShowWindow(hwnd, SwRestore);
        SetForegroundWindow(hwnd);
        return GetForegroundWindow() == hwnd;
    }

    /// <summary>Puts the window on top of the others without taking the keyboard.</summary>
    public static void BringToFrontWithoutFocus(nint hwnd)
        => SetWindowPos(hwnd, nint.Zero, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate | SwpShowWindow);

    /// <summary>
    /// Brings the window forward when plain activation did not: Windows lets a thread attached to
    /// the foreground thread's input take the foreground.
    /// </summary>
    public static void RestoreIntoForeground(nint hwnd)
    {
        if (IsIconic(hwnd))
            ShowWindow(hwnd, SwRestore);
        var front = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        var self = GetCurrentThreadId();
        var attached = front != 0 && front != self && AttachThreadInput(self, front, true);
        try
        {
            BringWindowToTop(hwnd);
            SetForegroundWindow(hwnd);
        }
        finally
        {
            if (attached)
                AttachThreadInput(self, front, false);
        }
    }

    internal static void NoteForeground(nint hwnd)
    {
        if (hwnd != nint.Zero && ProcessIdOf(hwnd) != Environment.ProcessId && !IsShell(hwnd))
            _lastOther = hwnd;
    }

    private static bool IsShell(nint hwnd)
    {
        var name = new StringBuilder(256);
        return GetClassNameW(hwnd, name, name.Capacity) > 0 && ShellClasses.Contains(name.ToString());
    }

    // The process's command line (Windows 8.1 and later); null when it cannot be read.
    private static string? CommandLineOf(int pid)
    {
        var process = OpenProcess(ProcessQueryLimitedInformation, false, (uint)pid);
        if (process == nint.Zero)
            return null;
        try
        {
            NtQueryInformationProcess(process, ProcessCommandLineInformation, nint.Zero, 0, out var size);
            if (size == 0)
                return null;
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                if (NtQueryInformationProcess(process, ProcessCommandLineInformation, buffer, size, out _) != 0)
                    return null;
                // A UNICODE_STRING: byte length, capacity, then the pointer to the characters.
                var length = Marshal.ReadInt16(buffer);
                var text = Marshal.ReadIntPtr(buffer, nint.Size);
                return Marshal.PtrToStringUni(text, (ushort)length / 2);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            CloseHandle(process);
        }
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextW(nint hwnd, StringBuilder text, int max);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassNameW(nint hwnd, StringBuilder name, int max);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hwnd, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool BringWindowToTop(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint attach, uint to, bool on);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll")]
    private static extern nint OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(nint process, int infoClass, nint info, int size, out int returned);
}
