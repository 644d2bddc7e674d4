/*
 * Registers one global hotkey on a hidden message-only window owned by a dedicated background
 * thread. The thread and window are created on first use. Every call from another thread is
 * queued, signalled with a private message, run by the window's loop and waited for, so
 * RegisterHotKey and UnregisterHotKey always run on the window's thread. Dispose releases the
 * hotkey, posts a quit message to end the loop, and joins the thread.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace MelveLia.App.Win32;

/// <summary>
/// Holds the Auto-Type hotkey: RegisterHotKey on a message-only window that lives on a thread of
/// its own, whose message loop raises <see cref="HotkeyPressed"/> (on that thread).
/// </summary>
public sealed class AutoTypeHotkeyHost : IDisposable
{
    /// <summary>
    /// Only one hotkey is held at a time, always under this id.
    /// </summary>
    private const int HotkeyId = 1;
    private const uint WmHotkey = 0x0312, WmCall = 0x8001;
    private const uint ModNoRepeat = 0x4000;
    private const int AlreadyRegistered = 1409;
    private static readonly nint MessageOnly = -3;

    /// <summary>
    /// Calls waiting to run on the loop thread, filled by OnLoop and drained when the loop sees
    /// WmCall.
    /// </summary>
    private readonly ConcurrentQueue<Action> _calls = new();
    private Thread? _thread;
    private nint _hwnd;
    private bool _disposed;

    public event EventHandler? HotkeyPressed;

    public bool IsRegistered { get; private set; }

    /// <summary>Why the last registration failed, or null.</summary>
    public string? LastError { get; private set; }

    /// <summary>Registers <paramref name="hotkey"/> in place of the one held.</summary>
    public bool TryRegister(AutoTypeHotkey hotkey)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return OnLoop(() =>
        {
            // The old hotkey is released first, so after a failed registration none is held.
            Release();
            // ModNoRepeat is added to every registration so holding the keys down does not fire
            // the hotkey repeatedly.
            IsRegistered = RegisterHotKey(_hwnd, HotkeyId, (uint)hotkey.Modifiers | ModNoRepeat, (uint)hotkey.Key);
            // Read right after RegisterHotKey, before another P/Invoke can overwrite the last
            // error.
            var error = Marshal.GetLastPInvokeError();
            LastError = IsRegistered ? null
                : error == AlreadyRegistered ? hotkey.Display + " is taken by another program. Choose other keys."
                : $"Could not register {hotkey.Display} (error {error}).";
            return IsRegistered;
        });
    }

    public void Unregister()
    {
        // Before the thread exists nothing can be registered, so no loop is started just to
        // unregister.
        if (_thread is not null && _hwnd != nint.Zero && !_disposed)
            OnLoop(() => { Release(); return true; });
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        Unregister();
        if (_thread is not null && _hwnd != nint.Zero)
            OnLoop(() => { PostQuitMessage(0); return true; });
        // Set only after the calls above, since Unregister returns early once this is true.
        _disposed = true;
        // Waits for the loop to end and destroy its window.
        _thread?.Join();
    }

    private void Release()
    {
        if (IsRegistered)
            UnregisterHotKey(_hwnd, HotkeyId);
        IsRegistered = false;
    }

    // Hotkeys belong to the window's thread: every call on them runs there.
    private bool OnLoop(Func<bool> call)
    {
        if (_thread is null)
        {
            // The caller blocks until the new thread has tried to create its window, so _hwnd is
            // settled when read below.
            using var ready = new ManualResetEventSlim();
            _thread = new Thread(() => Loop(ready)) { IsBackground = true, Name = "Auto-Type hotkey" };
            _thread.Start();
            ready.Wait();
        }

        // If creation failed the thread has already ended, so every later call throws here.
        if (_hwnd == nint.Zero)
            throw new InvalidOperationException("The Auto-Type hotkey window could not be created.");
        var done = new TaskCompletionSource<bool>();
        _calls.Enqueue(() =>
        {
            try { done.SetResult(call()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        // One posted message may cover several queued calls; the loop runs all it finds.
        PostMessageW(_hwnd, WmCall, 0, 0);
        // Blocks until the loop runs the call, and an exception from the call is rethrown here.
        // Calling this from the loop thread itself, such as from a HotkeyPressed handler, would
        // wait on a loop that cannot run.
        return done.Task.GetAwaiter().GetResult();
    }

    private void Loop(ManualResetEventSlim ready)
    {
        // A message-only STATIC window needs no class registration and is never shown;
        // HotkeyPressed handlers run on this thread.
        _hwnd = CreateWindowExW(0, "STATIC", null, 0, 0, 0, 0, 0, MessageOnly, 0, 0, 0);
        ready.Set();
        if (_hwnd == nint.Zero)
            return;
        // GetMessageW returns 0 on the quit message and -1 on error; both end the loop.
        while (GetMessageW(out var msg, 0, 0, 0) > 0)
        {
            if (msg.Message == WmHotkey && msg.WParam == HotkeyId)
                HotkeyPressed?.Invoke(this, EventArgs.Empty);
            else if (msg.Message == WmCall)
                while (_calls.TryDequeue(out var call)) call();
            else
                DispatchMessageW(in msg);
        }

        // Destroyed on the thread that created it, as Win32 requires.
        DestroyWindow(_hwnd);
    }

    /// <summary>
    /// Mirrors the Win32 MSG layout field by field, so field order and sizes must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public nint Hwnd;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public int X;
        public int Y;
        public uint Private;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hwnd, int id);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowExW(uint exStyle, string className, string? name, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern int GetMessageW(out Msg msg, nint hwnd, uint min, uint max);

    [DllImport("user32.dll")]
    private static extern nint DispatchMessageW(in Msg msg);

    [DllImport("user32.dll")]
    private static extern void PostQuitMessage(int code);

    [DllImport("user32.dll")]
    private static extern bool PostMessageW(nint hwnd, uint message, nint wParam, nint lParam);
}
