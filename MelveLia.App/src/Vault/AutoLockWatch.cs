using System.ComponentModel;
using System.Runtime.InteropServices;
using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// <summary>
/// Watches for the events that should lock a MelveLia store while it is unlocked, and reports each
/// as a <see cref="LockRequested"/> callback: the session locking, the console or a Remote Desktop
/// client disconnecting, the system suspending, and no input for the configured idle timeout.
/// Session and power events arrive at a hidden window; idleness is polled on a timer of that window.
///
/// Owns the hidden window created on <see cref="Start"/> and destroys it from
/// <see cref="Dispose"/> once.
/// </summary>
internal sealed class AutoLockWatch : IDisposable
{
    /// <summary>Window class shared by every watch in the process; registered once.</summary>
    private const string WindowClassName = "MelveLia.App.Vault.AutoLockWindow";

    // Message IDs from WinUser.h.
    private const uint WmDestroy = 0x0002;
    private const uint WmTimer = 0x0113;
    private const uint WmPowerBroadcast = 0x0218;
    private const uint WmWtsSessionChange = 0x02B1;

    // WS_POPUP: a frameless top-level window, never shown.
    private const uint WsPopup = 0x80000000u;

    // WS_EX_TOOLWINDOW: keeps the window out of the taskbar and Alt+Tab.
    private const uint WsExToolwindow = 0x00000080u;

    // WS_EX_NOACTIVATE: never takes focus or steals activation from foreground apps.
    private const uint WsExNoActivate = 0x08000000u;

    // ERROR_CLASS_ALREADY_EXISTS: the class survives from an earlier registration.
    private const int ErrorClassAlreadyExists = 1410;

    // PBT_APMSUSPEND: the system is about to suspend.
    private const int PbtApmSuspend = 0x0004;

    // NOTIFY_FOR_THIS_SESSION: only this terminal session.
    private const int NotifyForThisSession = 0;

    // WM_WTSSESSION_CHANGE codes: console disconnect, remote disconnect and session lock.
    private const int WtsConsoleDisconnect = 0x02;
    private const int WtsRemoteDisconnect = 0x04;
    private const int WtsSessionLock = 0x07;

    // The idle poll never waits longer than this, whatever the timeout.
    private static readonly TimeSpan MaxIdlePoll = TimeSpan.FromSeconds(30);

    /// <summary>The timer id used for idle polling.</summary>
    private static readonly nuint IdleTimerId = 1;

    // Held in a static field so the function pointer handed to the window class stays valid.
    private static readonly Native.WndProc WndProcKeepAlive = new(StaticWndProc);

    // Live watches by window handle, for the static window procedure to dispatch to.
    private static readonly Dictionary<nint, AutoLockWatch> Windows = new();

    /// <summary>
    /// These are process-wide. They are written only under the lock on Windows.
    /// </summary>
    private static bool _classRegistered;
    private static nint _wndProcPtr;

    private readonly AutoLockSettings _settings;
    private nint _hwnd;
    private bool _sessionRegistered;
    private bool _disposed;

    public AutoLockWatch(AutoLockSettings settings)
    {
        _settings = settings;
    }

    /// <summary>Raised once per lock request, on the thread that pumps the watch's window.</summary>
    public event EventHandler<AutoLockReason>? LockRequested;

    /// <summary>
    /// Creates the hidden window, registers for WTS session notifications and arms the idle
    /// polling timer.
    /// </summary>
    /// <remarks>
    /// Must be called on a thread that pumps messages, typically the app's UI thread. Throws if
    /// the window or the timer cannot be created.
    /// </remarks>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        EnsureWindow();
        // If arming fails, the window stays up. Dispose still tears it down.
        if (!ArmIdlePoll())
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "SetTimer failed for the auto-lock watch.");
        }
    }

    private bool ArmIdlePoll() =>
        Native.SetTimer(_hwnd, IdleTimerId, (uint)PollFor(_settings.IdleTimeout).TotalMilliseconds, 0) != 0;

    // A quarter of the timeout, so a lock lands at most a quarter late, capped at MaxIdlePoll.
    private static TimeSpan PollFor(TimeSpan? window)
    {
        if (window is not { } timeout)
        {
            return MaxIdlePoll;
        }

        // For example, 10 minutes gives 2.5 minutes, which is capped to 30 s. 1 minute gives 15 s.
        var quarter = TimeSpan.FromMilliseconds(timeout.TotalMilliseconds / 4);
        return quarter < MaxIdlePoll ? quarter : MaxIdlePoll;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Never started means there is no window, timer or session registration to release.
        if (_hwnd == 0)
        {
            return;
        }

        // The timer and session notifications are released while the handle is still valid. The
        // table entry goes before DestroyWindow, so messages sent during destruction get default
        // handling.
        Native.KillTimer(_hwnd, IdleTimerId);
        if (_sessionRegistered)
        {
            Native.WTSUnRegisterSessionNotification(_hwnd);
            _sessionRegistered = false;
        }

        lock (Windows)
        {
            Windows.Remove(_hwnd);
        }

        Native.DestroyWindow(_hwnd);
        _hwnd = 0;
    }

    /// <summary>Milliseconds since the last input in this session, or null when it cannot be read.
    /// Unsigned arithmetic keeps the value right across the tick count's rollover.</summary>
    private static uint? IdleMs()
    {
        // GetLastInputInfo fails unless cbSize holds the struct's size.
        var info = new Native.LastInputInfo { cbSize = (uint)Marshal.SizeOf<Native.LastInputInfo>() };
        if (!Native.GetLastInputInfo(ref info))
        {
            return null;
        }

        // For example, after the tick count wraps to 5 with dwTime 4294967290, the unsigned
        // difference is 11 ms.
        return (uint)Environment.TickCount - info.dwTime;
    }

    private void EnsureWindow()
    {
        if (_hwnd != 0)
        {
            return;
        }

        // The same module handle is used for the class and the window. CreateWindowEx finds the
        // class by name and instance together.
        var hInstance = Native.GetModuleHandle(null);

        lock (Windows)
        {
            if (!_classRegistered)
            {
                // The pointer comes from the static delegate, so the function it points at is
                // never collected.
                _wndProcPtr = Marshal.GetFunctionPointerForDelegate(WndProcKeepAlive);
                var wndClass = new Native.WndClassEx
                {
                    cbSize = (uint)Marshal.SizeOf<Native.WndClassEx>(),
                    lpfnWndProc = _wndProcPtr,
                    hInstance = hInstance,
                    lpszClassName = WindowClassName,
                };

                if (Native.RegisterClassEx(ref wndClass) == 0)
                {
                    var error = Marshal.GetLastWin32Error();
                    // An existing class under this name is taken as registered.
                    if (error != ErrorClassAlreadyExists)
                    {
                        throw new Win32Exception(error, "RegisterClassEx failed for the auto-lock watch.");
                    }
                }

                _classRegistered = true;
            }
        }

        // A top-level popup rather than a message-only window: message-only windows get no
        // broadcasts such as WM_POWERBROADCAST.
        _hwnd = Native.CreateWindowEx(
            WsExToolwindow | WsExNoActivate,
            WindowClassName,
            "MelveLiaAutoLock",
            WsPopup,
            0, 0, 0, 0,
            0,
            0,
            hInstance,
            0);

        if (_hwnd == 0)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateWindowEx failed for the auto-lock watch.");
        }

        lock (Windows)
        {
            Windows[_hwnd] = this;
        }

        // Failure is not thrown. Session lock and disconnect then go unreported, and Dispose
        // unregisters only when this succeeded.
        _sessionRegistered = Native.WTSRegisterSessionNotification(_hwnd, NotifyForThisSession);
    }

    // Messages that arrive before the window is in the table, during creation, get default handling.
    private static nint StaticWndProc(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        AutoLockWatch? watch;
        // The table is shared by every watch. The lookup is locked because Dispose removes
        // entries.
        lock (Windows)
        {
            Windows.TryGetValue(hWnd, out watch);
        }

        if (watch is null)
        {
            return Native.DefWindowProc(hWnd, msg, wParam, lParam);
        }

        return watch.HandleMessage(hWnd, msg, wParam, lParam);
    }

    private nint HandleMessage(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        // Other timer ids fall through to default handling.
        if (msg == WmTimer && wParam == (nint)IdleTimerId)
        {
            // Re-arm on every tick so a changed timeout takes effect on the next poll.
            CheckIdle();
            // SetTimer with an existing id on this window replaces that timer, so re-arming never
            // stacks timers.
            ArmIdlePoll();
            return 0;
        }

        if (msg == WmWtsSessionChange)
        {
            // Other session changes, such as unlock or logon, are ignored.
            var change = (int)wParam;
            if (change == WtsSessionLock)
            {
                Raise(AutoLockReason.SessionLocked);
            }
            else if (change is WtsConsoleDisconnect or WtsRemoteDisconnect)
            {
                Raise(AutoLockReason.Disconnected);
            }

            return 0;
        }

        if (msg == WmPowerBroadcast)
        {
            if ((int)wParam == PbtApmSuspend)
            {
                Raise(AutoLockReason.Suspending);
            }

            // TRUE is returned for every power broadcast. Handlers have already run by the time
            // the message returns.
            return 1;
        }

        if (msg == WmDestroy)
        {
            // No quit message is posted: this window does not own the thread's message loop.
            return 0;
        }

        return Native.DefWindowProc(hWnd, msg, wParam, lParam);
    }

    private void CheckIdle()
    {
        if (_settings.IdleTimeout is not { } timeout)
        {
            return;
        }

        // While input stays absent, every poll past the timeout raises again, so handlers must
        // tolerate repeats.
        if (IdleMs() is { } idle && idle >= timeout.TotalMilliseconds)
        {
            Raise(AutoLockReason.Idle);
        }
    }

    // A failing handler must not escape into the window procedure.
    private void Raise(AutoLockReason reason)
    {
        try
        {
            LockRequested?.Invoke(this, reason);
        }
        catch (Exception)
        {
        }
    }

    private static class Native
    {
        [DllImport("user32.dll", EntryPoint = "RegisterClassEx", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern ushort RegisterClassEx(ref WndClassEx lpwcx);

        [DllImport("user32.dll", EntryPoint = "CreateWindowEx", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern nint CreateWindowEx(
            uint dwExStyle,
            string lpClassName,
            string lpWindowName,
            uint dwStyle,
            int x,
            int y,
            int nWidth,
            int nHeight,
            nint hWndParent,
            nint hMenu,
            nint hInstance,
            nint lpParam);

        [DllImport("user32.dll", EntryPoint = "DestroyWindow")]
        public static extern bool DestroyWindow(nint hWnd);

        [DllImport("user32.dll", EntryPoint = "DefWindowProc")]
        public static extern nint DefWindowProc(nint hWnd, uint uMsg, nint wParam, nint lParam);

        [DllImport("user32.dll", EntryPoint = "SetTimer", ExactSpelling = true)]
        public static extern nuint SetTimer(nint hWnd, nuint nIDEvent, uint uElapse, nint lpTimerFunc);

        [DllImport("user32.dll", EntryPoint = "KillTimer", ExactSpelling = true)]
        public static extern bool KillTimer(nint hWnd, nuint uIDEvent);

        [DllImport("user32.dll", EntryPoint = "GetLastInputInfo")]
        public static extern bool GetLastInputInfo(ref LastInputInfo plii);

        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandle", CharSet = CharSet.Unicode)]
        public static extern nint GetModuleHandle(string? lpModuleName);

        [DllImport("wtsapi32.dll", EntryPoint = "WTSRegisterSessionNotification", SetLastError = true)]
        public static extern bool WTSRegisterSessionNotification(nint hWnd, int dwFlags);

        [DllImport("wtsapi32.dll", EntryPoint = "WTSUnRegisterSessionNotification", SetLastError = true)]
        public static extern bool WTSUnRegisterSessionNotification(nint hWnd);

        /// <summary>
        /// Matches LASTINPUTINFO: two 32-bit fields, 8 bytes.
        /// </summary>
        public struct LastInputInfo
        {
            public uint cbSize;
            public uint dwTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WndClassEx
        {
            public uint cbSize;
            public uint style;
            public nint lpfnWndProc;
            public int cbClsExtra;
            public int cbWndExtra;
            public nint hInstance;
            public nint hIcon;
            public nint hCursor;
            public nint hbrBackground;
            public string lpszMenuName;
            public string lpszClassName;
            public nint hIconSm;
        }

        /// <summary>
        /// The signature must match WNDPROC. The delegate is kept alive by WndProcKeepAlive.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam);
    }
}
