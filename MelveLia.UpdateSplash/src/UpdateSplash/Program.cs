using System.Diagnostics;
using System.Runtime.InteropServices;

using MelveLia.Crypto;

namespace MelveLia.UpdateSplash;

/// <summary>
/// A window that closes. It renders the script's phases; it cannot change them, and its
/// death is invisible to everything except the log line that gets written instead.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        UpdateSplashOptions? options = UpdateSplashContract.Parse(args);
        // Exit code 2 means the arguments were unusable, 1 means a logged failure, and 0 means the
        // window ran.
        if (options == null)
        {
            // Unusable arguments: there is nothing to show.
            return 2;
        }

        try
        {
            return new Splash(options).Run();
        }
        catch (Exception ex)
        {
            Splash.Log(options.LogPath, "failed: " + ex.GetType().Name + " " + ex.Message);
            return 1;
        }
    }
}

internal sealed class Splash
{
    private const int WinW = 460;
    private const int WinH = 300;
    private const int BadgeSize = 64;
    private const int BadgeY = 48;
    private const int TitleY = 126;
    private const int TitleH = 28;
    private const int BarW = 280;
    private const int BarY = 172;
    private const int BarH = 4;
    private const int TextH = 18;
    private const int PctW = 48;
    private const int TickMs = 15;
    private const int TimerId = 1;

    private static readonly uint Ground = Rgb(0x0B, 0x12, 0x0E);
    private static readonly uint TitleInk = Rgb(0xEE, 0xF3, 0xF0);
    private static readonly uint QuietInk = Rgb(0x8A, 0x94, 0x8E);
    private static readonly uint Track = Rgb(0x35, 0x42, 0x3A);
    private static readonly uint Fill = Rgb(0x52, 0xB7, 0x8A);

    private static readonly TimeSpan HoldUpdated = TimeSpan.FromMilliseconds(1200);
    private static readonly TimeSpan HoldNotUpdated = TimeSpan.FromMilliseconds(3500);

    // WndProc is reached through a delegate the CLR built, with no `this` in sight - the
    // instance is recovered here once. One window per process, so nothing to be clever
    // about.
    private static Native.WndProc? s_proc;
    private static Splash? s_current;

    private readonly UpdateSplashOptions _options;
    private nint _hwnd;
    private nint _done;
    private nint _old;

    /// <summary>
    /// The default value is Closing, the first member, so the first phase needs no SetPhase call.
    /// </summary>
    private UpdateSplashPhase _phase;
    /// <summary>
    /// Zero matches the clock's start, so Closing is timed from construction.
    /// </summary>
    private TimeSpan _phaseStart;
    private TimeSpan? _finishedAt;
    private double _shown;
    /// <summary>
    /// Set by Close so that timer messages already queued do nothing after the fade-out starts.
    /// </summary>
    private bool _closing;

    private int _dpi = 96;
    private nint _titleFont;
    private nint _quietFont;
    private nint _badge;

    private readonly Stopwatch _clock = Stopwatch.StartNew();

    public Splash(UpdateSplashOptions options) => _options = options;

    public int Run()
    {
        // Manual-reset and named. Once the script signals the event it stays signaled, so a
        // zero-timeout poll on any later tick still sees it. If creation fails the handle is zero,
        // the done check is skipped, and only the give-up limit ends the window.
        _done = Native.CreateEventW(nint.Zero, true, false, UpdateSplashContract.DoneEventName);
        // SYNCHRONIZE is the only right that WaitForSingleObject needs.
        _old = Native.OpenProcess(Native.SYNCHRONIZE, false, unchecked((uint)_options.OldPid));

        // Any failure to open the process counts as gone. Because of that, Tick never waits on a
        // zero handle: the phase has already left Closing.
        if (_old == nint.Zero)
        {
            // The old app is already gone: there is nothing to wait for.
            SetPhase(AfterClosing());
        }

        Log(_options.LogPath, "up for pid=" + _options.OldPid + (_old == nint.Zero ? " (already gone)" : ""));

        // Both are set before CreateWindowExW, because WndProc receives messages during creation.
        // The delegate lives in a static field so the collector cannot reclaim it while Windows
        // holds its function pointer.
        s_current = this;
        s_proc = WndProc;

        nint instance = Native.GetModuleHandleW(null);
        nint className = Marshal.StringToHGlobalUni("MelveLiaUpdateSplash");

        try
        {
            var wc = new Native.WNDCLASSEXW
            {
                cbSize = (uint)Marshal.SizeOf<Native.WNDCLASSEXW>(),
                style = Native.CS_HREDRAW | Native.CS_VREDRAW,
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(s_proc),
                hInstance = instance,
                hCursor = Native.LoadCursorW(nint.Zero, Native.IdcArrow),
                lpszClassName = className
            };

            // Failures throw to Main, which logs them and returns 1.
            if (Native.RegisterClassExW(ref wc) == 0)
            {
                throw new InvalidOperationException("RegisterClassEx failed " + Marshal.GetLastWin32Error());
            }

            (int x, int y, int dpi) = Placement();
            // _dpi must be set before LoadDpiResources and Scale, since both read it.
            _dpi = dpi;
            LoadDpiResources();

            // WS_EX_TOOLWINDOW keeps the window off the taskbar and out of the alt-tab ring.
            _hwnd = Native.CreateWindowExW(
                Native.WS_EX_TOPMOST | Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE,
                className,
                "Updating MelveLia",
                Native.WS_POPUP,
                x, y,
                Scale(WinW), Scale(WinH),
                nint.Zero, nint.Zero, instance, nint.Zero);

            if (_hwnd == nint.Zero)
            {
                throw new InvalidOperationException("CreateWindowEx failed " + Marshal.GetLastWin32Error());
            }

            // Rounded corners and a border in the track's color.
            int round = Native.DWMWCP_ROUND;
            // Return values are ignored: a failure here costs only the look.
            Native.DwmSetWindowAttribute(_hwnd, Native.DWMWA_WINDOW_CORNER_PREFERENCE, ref round, sizeof(int));
            // The COLORREF bits are passed unchanged as an int.
            int border = unchecked((int)Track);
            Native.DwmSetWindowAttribute(_hwnd, Native.DWMWA_BORDER_COLOR, ref border, sizeof(int));

            // If the fade-in fails the window still goes up - a splash that failed to
            // animate in is still a splash.
            if (!Native.AnimateWindow(_hwnd, 150, Native.AW_BLEND))
            {
                // NOACTIVATE, as with the window styles, so the splash never takes focus.
                Native.ShowWindow(_hwnd, Native.SW_SHOWNOACTIVATE);
            }

            // 15 ms is roughly 66 ticks a second. Every poll, animation step and close decision
            // runs off this timer.
            Native.SetTimer(_hwnd, TimerId, TickMs, nint.Zero);

            // GetMessageW returns 0 on WM_QUIT and −1 on error, and either one ends the loop.
            while (Native.GetMessageW(out Native.MSG msg, nint.Zero, 0, 0) > 0)
            {
                Native.TranslateMessage(ref msg);
                Native.DispatchMessageW(ref msg);
            }
        }
        finally
        {
            FreeDpiResources();
            if (_old != nint.Zero) Native.CloseHandle(_old);
            if (_done != nint.Zero) Native.CloseHandle(_done);
            Marshal.FreeHGlobal(className);
        }

        // A give-up also returns 0, because the window closed normally.
        return 0;
    }

    private static nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        Splash? splash = s_current;

        switch (msg)
        {
            case Native.WM_TIMER:
                splash?.Tick();
                return nint.Zero;

            case Native.WM_PAINT:
                if (splash != null)
                {
                    nint dc = Native.BeginPaint(hwnd, out Native.PAINTSTRUCT ps);
                    splash.Paint(dc);
                    Native.EndPaint(hwnd, ref ps);
                }
                return nint.Zero;

            // Something else asked for pixels - WM_PRINT on a capture is the known
            // caller, and painting into the handed DC is the whole contract.
            case Native.WM_PRINTCLIENT:
                splash?.Paint(wParam);
                return nint.Zero;

            // No erase: the double buffer in Paint is what kills flicker.
            case Native.WM_ERASEBKGND:
                // Nonzero tells Windows the background is handled, so nothing is erased before
                // Paint's single blit.
                return 1;

            case Native.WM_MOUSEACTIVATE:
                return Native.MA_NOACTIVATE;

            case Native.WM_DPICHANGED:
                if (splash != null)
                {
                    // The new DPI is in the low word of wParam.
                    splash._dpi = unchecked((int)(wParam.ToInt64() & 0xFFFF));
                    splash.FreeDpiResources();
                    splash.LoadDpiResources();

                    // lParam points at the rectangle Windows suggests for the new DPI.
                    Native.RECT r = Marshal.PtrToStructure<Native.RECT>(lParam);
                    Native.SetWindowPos(hwnd, nint.Zero, r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top,
                        Native.SWP_NOZORDER | Native.SWP_NOACTIVATE);
                    Native.InvalidateRect(hwnd, nint.Zero, false);
                }
                return nint.Zero;

            case Native.WM_DESTROY:
                // This ends the GetMessageW loop, so Run reaches its finally block.
                Native.PostQuitMessage(0);
                return nint.Zero;
        }

        return Native.DefWindowProcW(hwnd, msg, wParam, lParam);
    }

    private void Tick()
    {
        if (_closing) return;

        TimeSpan now = _clock.Elapsed;

        // Closing lasts as long as the real wait, whatever the expected time said - the
        // bar parks at its band's top until the process is actually gone, and words only
        // advance on facts.
        if (_phase == UpdateSplashPhase.Closing && Native.WaitForSingleObject(_old, 0) == Native.WAIT_OBJECT_0)
        {
            // Phases can cascade within a single tick: Closing, then Installing, then Starting,
            // then a finish. Each SetPhase restarts the elapsed time for its band.
            SetPhase(AfterClosing());
        }

        // The new tree vanishing means it has been put in place.
        if (_phase == UpdateSplashPhase.Installing && !Directory.Exists(_options.NewTree))
        {
            // This is only reached with a non-null NewTree, because AfterClosing picks Starting
            // when NewTree is null.
            SetPhase(UpdateSplashPhase.Starting);
        }

        // The script's own word: once it is done, a new tree still lying there means
        // nothing was installed.
        if (!Finished && _done != nint.Zero
            && Native.WaitForSingleObject(_done, 0) == Native.WAIT_OBJECT_0)
        {
            // A null NewTree means there was nothing to install, so that case counts as Updated.
            bool stillThere = _options.NewTree != null && Directory.Exists(_options.NewTree);
            SetPhase(stillThere ? UpdateSplashPhase.NotUpdated : UpdateSplashPhase.Updated);
        }

        // Belief-limited: past this the window stops claiming, nothing else changes.
        if (!Finished && now > UpdateSplashContract.GiveUpAfter)
        {
            // The limit is measured from construction, not from the phase start. A finished window
            // never gives up; it closes through the hold instead.
            Log(_options.LogPath, "gave up after " + Ms(now) + " ms in " + _phase);
            Close();
            return;
        }

        _shown = UpdateSplashProgress.Step(_shown,
            UpdateSplashProgress.Target(_phase, now - _phaseStart));

        // Finished bands target exactly 1.0, and Step snaps onto that value. The hold therefore
        // counts from the moment the bar is visibly full. From 0.95 that takes about 21 ticks
        // (0.05 × 0.8²¹ < 0.0005). NotUpdated hides the bar but still waits for this.
        if (Finished && _shown >= 1.0) _finishedAt ??= now;

        // Hold times are 1.2 s after Updated and 3.5 s after NotUpdated.
        if (_finishedAt is { } at && (now - at) > (_phase == UpdateSplashPhase.NotUpdated ? HoldNotUpdated : HoldUpdated))
        {
            Close();
            return;
        }

        Native.InvalidateRect(_hwnd, nint.Zero, false);
    }

    private bool Finished => _phase is UpdateSplashPhase.Updated or UpdateSplashPhase.NotUpdated;

    private UpdateSplashPhase AfterClosing()
        => _options.NewTree != null ? UpdateSplashPhase.Installing : UpdateSplashPhase.Starting;

    private void SetPhase(UpdateSplashPhase phase)
    {
        // Repeating the current phase neither restarts its timing nor logs again.
        if (phase == _phase) return;

        _phase = phase;
        _phaseStart = _clock.Elapsed;
        Log(_options.LogPath, phase + " at " + Ms(_phaseStart) + " ms");
    }

    private void Close()
    {
        // Set before AnimateWindow, which blocks for the 200 ms fade.
        _closing = true;
        Native.KillTimer(_hwnd, TimerId);
        Native.AnimateWindow(_hwnd, 200, Native.AW_HIDE | Native.AW_BLEND);
        // This leads to WM_DESTROY, then PostQuitMessage, and the loop ends.
        Native.DestroyWindow(_hwnd);
    }

    private (string Title, string Text) Words() => _phase switch
    {
        // The window's reason to exist, named plainly - nobody should have to infer that
        // a window with a progress bar is the thing that was promised.
        UpdateSplashPhase.Closing => ("Updating MelveLia", "Closing MelveLia…"),
        UpdateSplashPhase.Installing => ("Updating MelveLia", string.IsNullOrEmpty(_options.Version)
            ? "Installing the update…"
            : "Installing " + _options.Version + "…"),
        UpdateSplashPhase.Starting => ("Updating MelveLia", "Starting MelveLia…"),
        UpdateSplashPhase.Updated => ("MelveLia is up to date", string.IsNullOrEmpty(_options.Version)
            ? ""
            : "Version " + _options.Version),
        _ => ("MelveLia wasn't updated", "It will offer the update again.")
    };

    private void Paint(nint target)
    {
        Native.GetClientRect(_hwnd, out Native.RECT cr);
        int cw = cr.Right - cr.Left;
        int ch = cr.Bottom - cr.Top;

        // Everything composites into one bitmap and lands in a single blit - the bar
        // repaints at ~60 Hz, and a partial paint of a filling bar would be the
        // flicker the window exists to avoid.
        nint mem = Native.CreateCompatibleDC(target);
        // The bitmap must be compatible with the target, not with mem: a fresh memory DC holds a
        // 1×1 monochrome bitmap.
        nint bmp = Native.CreateCompatibleBitmap(target, cw, ch);
        // The old bitmap is kept so it can be selected back first. A bitmap still selected into a
        // DC cannot be deleted.
        nint old = Native.SelectObject(mem, bmp);

        try
        {
            FillRect(mem, 0, 0, cw, ch, Ground);

            if (_badge != nint.Zero)
            {
                int size = Scale(BadgeSize);
                Native.DrawIconEx(mem, (cw - size) / 2, Scale(BadgeY), _badge, size, size, 0, nint.Zero,
                    Native.DI_NORMAL);
            }

            (string titleText, string text) = Words();
            // Without TRANSPARENT, text would paint its own background box over the ground color.
            Native.SetBkMode(mem, Native.TRANSPARENT);

            DrawText(mem, _titleFont, TitleInk, titleText, 0, Scale(TitleY), cw, Scale(TitleH), Native.DT_CENTER);

            int barX = (cw - Scale(BarW)) / 2;
            int barY = Scale(BarY);
            int barW = Scale(BarW);
            bool noBar = _phase == UpdateSplashPhase.NotUpdated;

            // Pills, filled as rounded-rectangle regions.
            FillPill(mem, barX, barY, barW, Math.Max(1, Scale(BarH)), Track);
            if (!noBar)
            {
                // At zero width FillPill draws nothing, so an empty bar shows only the track.
                FillPill(mem, barX, barY, (int)Math.Round(barW * _shown), Math.Max(1, Scale(BarH)), Fill);
            }

            int textY = barY + Scale(12);
            DrawText(mem, _quietFont, QuietInk, text, barX, textY, barW - Scale(PctW), Scale(TextH),
                Native.DT_LEFT | Native.DT_END_ELLIPSIS);
            if (!noBar)
            {
                // The cast truncates, so 0.999 reads 99%. Finished forces 100% even while the bar
                // is still climbing from 0.95.
                int pct = Finished ? 100 : (int)(_shown * 100);
                DrawText(mem, _quietFont, QuietInk, pct + "%", barX + barW - Scale(PctW), textY, Scale(PctW), Scale(TextH),
                    Native.DT_RIGHT);
            }

            Native.BitBlt(target, 0, 0, cw, ch, mem, 0, 0, Native.SRCCOPY);
        }
        finally
        {
            Native.SelectObject(mem, old);
            Native.DeleteObject(bmp);
            Native.DeleteDC(mem);
        }
    }

    private static void FillPill(nint dc, int x, int y, int w, int h, uint color)
    {
        if (w <= 0 || h <= 0) return;
        // The region excludes its right and bottom edges, hence the +1. A corner ellipse of size h
        // gives round ends.
        nint clip = Native.CreateRoundRectRgn(x, y, x + w + 1, y + h + 1, h, h);
        nint brush = Native.CreateSolidBrush(color);
        Native.FillRgn(dc, clip, brush);
        // Paint runs about 60 times a second, so every GDI object must be freed on each call.
        Native.DeleteObject(brush);
        Native.DeleteObject(clip);
    }

    private static void FillRect(nint dc, int x, int y, int w, int h, uint color)
    {
        if (w <= 0 || h <= 0) return;
        nint brush = Native.CreateSolidBrush(color);
        var rc = new Native.RECT { Left = x, Top = y, Right = x + w, Bottom = y + h };
        Native.FillRect(dc, ref rc, brush);
        Native.DeleteObject(brush);
    }

    private static void DrawText(nint dc, nint font, uint color, string text, int x, int y, int w, int h, uint align)
    {
        nint prev = Native.SelectObject(dc, font);
        Native.SetTextColor(dc, color);
        var rc = new Native.RECT { Left = x, Top = y, Right = x + w, Bottom = y + h };
        Native.DrawTextW(dc, text, text.Length, ref rc,
            align | Native.DT_SINGLELINE | Native.DT_VCENTER | Native.DT_NOPREFIX);
        // Restoring the previous font leaves no font handle selected when FreeDpiResources deletes
        // it.
        Native.SelectObject(dc, prev);
    }

    private void LoadDpiResources()
    {
        _titleFont = Font(14, 700);
        _quietFont = Font(9, 400);

        // This exe's own icon. A failure here leaves the title and the bar standing
        // alone, which is still a window.
        int size = Scale(BadgeSize);
        string exe = Environment.ProcessPath ?? "";
        if (!string.IsNullOrEmpty(exe)
            && Native.PrivateExtractIconsW(exe, 0, size, size, out nint icon, out _, 1, 0) == 1)
        {
            _badge = icon;
        }
    }

    private void FreeDpiResources()
    {
        if (_titleFont != nint.Zero) Native.DeleteObject(_titleFont);
        if (_quietFont != nint.Zero) Native.DeleteObject(_quietFont);
        if (_badge != nint.Zero) Native.DestroyIcon(_badge);
        // Zeroing the handles makes a second call harmless, since a DPI change and the finally
        // block both free.
        _titleFont = _quietFont = _badge = nint.Zero;
    }

    private nint Font(int points, int weight)
        => Native.CreateFontW(-Native.MulDiv(points, _dpi, 72), 0, 0, 0, weight, 0, 0, 0, Native.DEFAULT_CHARSET,
            0, 0, Native.CLEARTYPE_QUALITY, 0, "Segoe UI");

    /// <summary>
    /// Example: 460 px at 144 DPI scales to 690.
    /// </summary>
    private int Scale(int px) => Native.MulDiv(px, _dpi, 96);

    private static (int X, int Y, int Dpi) Placement()
    {
        Native.GetCursorPos(out Native.POINT pt);
        nint monitor = Native.MonitorFromPoint(pt, Native.MONITOR_DEFAULTTOPRIMARY);

        var info = new Native.MONITORINFO { cbSize = (uint)Marshal.SizeOf<Native.MONITORINFO>() };
        Native.GetMonitorInfoW(monitor, ref info);

        // The per-monitor DPI, not the process's, so the window is sized for the
        // monitor it is placed on.
        uint dpiX = 96, dpiY = 96;
        // Falls back to 96, where Scale returns its input unchanged.
        int dpi = Native.GetDpiForMonitor(monitor, 0, out dpiX, out dpiY) == 0 && dpiX > 0 ? (int)dpiX : 96;

        int w = Native.MulDiv(WinW, dpi, 96);
        int h = Native.MulDiv(WinH, dpi, 96);

        Native.RECT work = info.rcWork;
        // Centered in the work area, so the taskbar is excluded. Example: at 96 DPI in a 1920×1040
        // work area at the origin, the window lands at (730, 370).
        return (work.Left + ((work.Right - work.Left - w) / 2),
            work.Top + ((work.Bottom - work.Top - h) / 2), dpi);
    }

    private static long Ms(TimeSpan t) => (long)t.TotalMilliseconds;

    // COLORREF is 0x00BBGGRR; every color in this window is one literal instead of a
    // System.Drawing.Color this exe has no business loading.
    private static uint Rgb(byte r, byte g, byte b) => (uint)(r | (g << 8) | (b << 16));

    /// <summary>Append-only, best-effort, and silent about its own failures: this process
    /// has no console and no user standing behind it, and a log line must never be the
    /// thing that kills a window.</summary>
    public static void Log(string? path, string message)
    {
        if (string.IsNullOrWhiteSpace(path)) return;

        string line = DateTimeOffset.Now.ToString("o") + " splash: " + message + Environment.NewLine;
        // Up to three tries. Only an IOException is retried, after 20 ms; anything else ends the
        // attempt.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                File.AppendAllText(path, line);
                return;
            }
            catch (IOException)
            {
                Thread.Sleep(20);
            }
            catch (Exception)
            {
                return;
            }
        }
    }
}
