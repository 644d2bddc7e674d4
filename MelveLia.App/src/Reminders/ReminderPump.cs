/*
 * Runs the reminder timers and cross-thread work on a hidden, non-activating popup window, so
 * events and posted actions run on the thread that called Start once that thread pumps messages.
 * Start creates the window, registering the shared window class once per process, and records it
 * in a static handle-to-instance map that the static window procedure uses to route messages.
 * Three Win32 timers with fixed ids raise RefreshDue repeatedly and FireDue or TakeBackDue once
 * per arming. Post queues actions and wakes the window with a private message, and time and
 * settings broadcasts surface as ZoneMayHaveMoved. Arm, cancel and post calls do nothing before
 * Start or after Dispose.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace MelveLia.App.Reminders;

internal sealed class ReminderPump : IDisposable
{
    /// <summary>
    /// Timer ids passed to SetTimer and matched against WM_TIMER's wParam; one timer per id per
    /// window, so re-arming an id replaces its pending timer instead of adding a second one.
    /// </summary>
    private static readonly nuint RefreshId = 1;
    private static readonly nuint FireId = 2;
    private static readonly nuint TakeBackId = 3;

    /// <summary>
    /// Actions waiting for the window thread; locked because Post may run on any thread while
    /// HandleMessage drains the queue.
    /// </summary>
    private readonly Queue<Action> _posted = new();
    /// <summary>
    /// Zero before Start and after Dispose, which is the state the arm, cancel and post methods
    /// test.
    /// </summary>
    private nint _hwnd;
    private bool _disposed;

    public event EventHandler? RefreshDue;
    public event EventHandler? FireDue;
    public event EventHandler? TakeBackDue;

    /// <summary>
    /// The argument names the broadcast that raised it, "WM_TIMECHANGE" or "WM_SETTINGCHANGE".
    /// </summary>
    public event EventHandler<string>? ZoneMayHaveMoved;

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Repeated Start calls reuse the existing window.
        EnsureWindow();
    }

    public void Post(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // Before Start or after Dispose the action is dropped, not queued.
        if (_disposed || _hwnd == nint.Zero)
        {
            return;
        }

        lock (_posted)
        {
            _posted.Enqueue(action);
        }
        // Enqueue comes before the post so the handler cannot wake before the action is visible;
        // since the handler drains the whole queue, later wakeups may find it empty.
        Native.PostMessage(_hwnd, WmDispatch, nint.Zero, nint.Zero);
    }

    public void ArmRefresh(TimeSpan period)
    {
        if (_hwnd == nint.Zero)
        {
            return;
        }

        // SetTimer on a running id restarts it with the new period, so calling this again
        // reschedules rather than stacking timers.
        Native.SetTimer(_hwnd, RefreshId, ClampMs(period), nint.Zero);
    }

    public void ArmFire(TimeSpan delay)
    {
        if (_hwnd == nint.Zero)
        {
            return;
        }

        // One-shot: HandleMessage kills this timer on its first tick before raising FireDue.
        Native.SetTimer(_hwnd, FireId, ClampMs(delay), nint.Zero);
    }

    public void CancelFire()
    {
        if (_hwnd == nint.Zero)
        {
            return;
        }

        Native.KillTimer(_hwnd, FireId);
    }

    public void ArmTakeBack(TimeSpan delay)
    {
        if (_hwnd == nint.Zero)
        {
            return;
        }

        Native.SetTimer(_hwnd, TakeBackId, ClampMs(delay), nint.Zero);
    }

    public void CancelTakeBack()
    {
        if (_hwnd == nint.Zero)
        {
            return;
        }

        Native.KillTimer(_hwnd, TakeBackId);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before teardown so repeated Dispose calls return early and Post stops queueing.
        _disposed = true;
        if (_hwnd != nint.Zero)
        {
            Native.KillTimer(_hwnd, RefreshId);
            Native.KillTimer(_hwnd, FireId);
            Native.KillTimer(_hwnd, TakeBackId);
            // The map entry goes before DestroyWindow, so messages sent during destruction find no
            // instance and fall to DefWindowProc; actions still queued never run.
            lock (Windows)
            {
                Windows.Remove(_hwnd);
            }
            Native.DestroyWindow(_hwnd);
            _hwnd = nint.Zero;
        }
    }

    private static uint ClampMs(TimeSpan value)
    {
        // Sub-millisecond or negative spans become 1 ms, spans above int.MaxValue ms (about 24.8
        // days) are capped, and fractions truncate: 1.9 ms gives 1, 90 s gives 90000.
        var ms = value.TotalMilliseconds;
        if (ms < 1)
        {
            return 1;
        }
        if (ms > int.MaxValue)
        {
            return int.MaxValue;
        }
        return (uint)ms;
    }

    private void EnsureWindow()
    {
        if (_hwnd != nint.Zero)
        {
            return;
        }

        // Null yields the executable's module handle, used as hInstance for both the class and the
        // window so CreateWindowEx finds the class.
        var module = Native.GetModuleHandle(null);

        // Registration and the handle map share this lock, and _classRegistered makes registration
        // happen once per process across all pumps.
        lock (Windows)
        {
            if (!_classRegistered)
            {
                // Keep the delegate alive for the whole process — otherwise the GC frees it.
                _wndProcPtr = Marshal.GetFunctionPointerForDelegate(WndProcKeepAlive);
#pragma warning disable CA1416
                var cls = new Native.WndClassEx
                {
                    cbSize = (uint)Marshal.SizeOf<Native.WndClassEx>(),
                    lpfnWndProc = _wndProcPtr,
                    hInstance = module,
                    lpszClassName = WindowClassName,
                };
                // ERROR_CLASS_ALREADY_EXISTS is accepted, so a class already registered under this
                // name counts as registered.
                if (Native.RegisterClassEx(ref cls) == 0)
                {
                    var err = Marshal.GetLastWin32Error();
                    if (err != ErrorClassAlreadyExists)
                    {
                        throw new Win32Exception(err, "RegisterClassEx failed for the reminder pump.");
                    }
                }
#pragma warning restore CA1416
                _classRegistered = true;
            }
        }

        // Zero size without WS_VISIBLE keeps it hidden, and the no-activate and tool-window styles
        // keep it out of focus and off the taskbar; it is a top-level window, not message-only, so
        // it receives broadcasts such as WM_TIMECHANGE.
        _hwnd = Native.CreateWindowEx(
            WsExNoActivate | WsExToolwindow,
            WindowClassName,
            "MelveLiaReminders",
            WsPopup,
            0, 0, 0, 0,
            nint.Zero, nint.Zero, module, nint.Zero);
        if (_hwnd == nint.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateWindowEx failed for the reminder pump.");
        }

        lock (Windows)
        {
            // Added only after CreateWindowEx returns, so messages sent during creation find no
            // instance and go to DefWindowProc.
            Windows[_hwnd] = this;
        }
    }

    private static nint StaticWndProc(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        // The lookup runs under the map lock, but HandleMessage runs outside it, so handlers can
        // post, arm or dispose freely.
        ReminderPump? self;
        lock (Windows)
        {
            Windows.TryGetValue(hWnd, out self);
        }
        if (self is null)
        {
            return Native.DefWindowProc(hWnd, msg, wParam, lParam);
        }
        return self.HandleMessage(hWnd, msg, wParam, lParam);
    }

    private nint HandleMessage(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        if (msg == WmTimer)
        {
            // wParam carries the id given to SetTimer.
            var id = (nuint)wParam;
            if (id == RefreshId)
            {
                RefreshDue?.Invoke(this, EventArgs.Empty);
            }
            else if (id == FireId)
            {
                // Killed before the event, so a handler that re-arms through ArmFire starts a
                // fresh timer that this kill cannot cancel.
                Native.KillTimer(_hwnd, FireId);
                FireDue?.Invoke(this, EventArgs.Empty);
            }
            else if (id == TakeBackId)
            {
                Native.KillTimer(_hwnd, TakeBackId);
                TakeBackDue?.Invoke(this, EventArgs.Empty);
            }
            return nint.Zero;
        }

        if (msg == WmDispatch)
        {
            Action? next;
            while (true)
            {
                // Each action is dequeued under the lock but run outside it, so an action may Post
                // more work, which this same loop picks up before returning.
                lock (_posted)
                {
                    next = _posted.Count > 0 ? _posted.Dequeue() : null;
                }
                if (next is null)
                {
                    break;
                }

                try
                {
                    next();
                }
                catch (Exception ex)
                {
                    // A failing action is logged and the loop continues, so one exception neither
                    // drops later actions nor propagates out of the window procedure.
                    ReminderLog.Write("pump: " + ex.GetType().Name + " " + ex.Message);
                }
            }
            return nint.Zero;
        }

        if (msg == WmDestroy)
        {
            // A foreign DestroyWindow must not run DefWindowProc's WM_DESTROY
            // cleanup below the managed retirement path.
            return nint.Zero;
        }

        if (msg == WmTimeChange || msg == WmSettingChange)
        {
            // Raised for every time or settings change; the caller rechecks the
            // zone name, so DST flips and ordinary settings changes arm nothing.
            try
            {
                // Handler exceptions are logged here rather than crossing into the native caller,
                // and the message still goes on to DefWindowProc.
                ZoneMayHaveMoved?.Invoke(this, msg == WmTimeChange ? "WM_TIMECHANGE" : "WM_SETTINGCHANGE");
            }
            catch (Exception ex)
            {
                ReminderLog.Write("pump: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        return Native.DefWindowProc(hWnd, msg, wParam, lParam);
    }

    private const string WindowClassName = "MelveLia.App.Reminders.PumpWindow";

    private const uint WmDestroy = 0x0002;
    private const uint WmTimer = 0x0113;
    private const uint WmSettingChange = 0x001A;
    private const uint WmTimeChange = 0x001E;
    private const uint WmApp = 0x8000;
    /// <summary>
    /// A private id from the WM_APP range, used only as the dispatch wakeup.
    /// </summary>
    private const uint WmDispatch = WmApp + 20;

    private const uint WsPopup = 0x80000000U;
    private const uint WsExToolwindow = 0x00000080U;
    private const uint WsExNoActivate = 0x08000000U;

    /// <summary>
    /// ERROR_CLASS_ALREADY_EXISTS.
    /// </summary>
    private const int ErrorClassAlreadyExists = 1410;

    /// <summary>
    /// Shared by every pump because the class, and the procedure pointer inside it, is registered
    /// once per process.
    /// </summary>
    private static readonly Native.WndProc WndProcKeepAlive = StaticWndProc;
    /// <summary>
    /// Handle-to-instance map, locked on itself; it is the only way StaticWndProc finds a pump.
    /// </summary>
    private static readonly Dictionary<nint, ReminderPump> Windows = new();
    private static bool _classRegistered;
    private static nint _wndProcPtr;

    private static class Native
    {
        /// <summary>
        /// Sequential Unicode layout matching WNDCLASSEXW; cbSize is filled from its marshaled
        /// size.
        /// </summary>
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
            public string? lpszMenuName;
            public string lpszClassName;
            public nint hIconSm;
        }

        /// <summary>
        /// Returns the class atom, or zero on failure, and SetLastError lets GetLastWin32Error read
        /// the cause.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern ushort RegisterClassEx(ref WndClassEx lpwcx);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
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

        [DllImport("user32.dll")]
        public static extern bool DestroyWindow(nint hWnd);

        [DllImport("user32.dll")]
        public static extern nint DefWindowProc(nint hWnd, uint msg, nint wParam, nint lParam);

        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern nuint SetTimer(nint hWnd, nuint nIDEvent, uint uElapse, nint lpTimerFunc);

        [DllImport("user32.dll", ExactSpelling = true)]
        public static extern bool KillTimer(nint hWnd, nuint uIDEvent);

        [DllImport("user32.dll")]
        public static extern bool PostMessage(nint hWnd, uint Msg, nint wParam, nint lParam);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern nint GetModuleHandle(string? lpModuleName);

        /// <summary>
        /// Winapi calling convention to match the native window procedure signature.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam);
    }
}
