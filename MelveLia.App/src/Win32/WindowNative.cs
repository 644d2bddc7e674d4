using System.Runtime.InteropServices;
using MelveLia.App.Vault;
using MelveLia.Crypto;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

namespace MelveLia.App.Win32;

/// <summary>The app's icon file: MelveLia's, or Passwords' while Passwords is on (a blank placeholder in Assets).</summary>
public static class NativeIcon
{
    public static string? IcoPath()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "Assets", PasswordsSwitch.Default.TurnedOn ? "passwords.ico" : "melvelia.ico");
        return File.Exists(path) ? path : null;
    }

    /// <summary>A copy in the vault folder for a desktop shortcut: an update replaces the app's folder, this stays.</summary>
    public static string? StableIcoPath()
    {
        if (IcoPath() is not { } source) return null;
        string stable = Path.Combine(VaultPaths.DirectoryPath, "MelveLia.ico");
        try
        {
            Directory.CreateDirectory(VaultPaths.DirectoryPath);
            if (!File.Exists(stable) || !File.ReadAllBytes(stable).AsSpan().SequenceEqual(File.ReadAllBytes(source)))
                File.Copy(source, stable, overwrite: true);
            return stable;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The icon Alt+Tab and the taskbar button show for <paramref name="window"/>.</summary>
    public static void ApplyToWindow(Window window)
    {
        if (IcoPath() is { } path) window.AppWindow.SetIcon(path);
    }
}

/// <summary>Keeps a window out of screenshots, recordings and screen sharing.</summary>
public static class DisplayAffinity
{
    private const uint WdaMonitor = 0x01, WdaExcludeFromCapture = 0x11;

    public static void Apply(Window window)
    {
        nint hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
        // Before Windows 10 2004 only "black on capture" exists.
        if (!SetWindowDisplayAffinity(hwnd, WdaExcludeFromCapture)) SetWindowDisplayAffinity(hwnd, WdaMonitor);
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);
}

/// <summary>Window sizes in the window's own display scale: an AppWindow works in physical pixels, layouts in DIPs.</summary>
public static class WindowDpi
{
    public static double ScaleOf(Window window)
    {
        uint dpi = GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(window));
        return dpi == 0 ? 1.0 : dpi / 96.0;
    }

    public static void PlaceInPixels(AppWindow appWindow, global::Windows.Graphics.RectInt32 rect) => appWindow.MoveAndResize(rect);

    public static void ResizeInDips(Window window, AppWindow appWindow, double width, double height)
    {
        double scale = ScaleOf(window);
        appWindow.Resize(new global::Windows.Graphics.SizeInt32((int)Math.Round(width * scale), (int)Math.Round(height * scale)));
    }

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);
}

/// <summary>
/// A closed flyout leaves its popup window hidden at full size, and the next one opens from that size first. The popup
/// windows seen while a flyout shows are noted; once closed, <see cref="Shrink"/> takes each hidden one down to nothing.
/// </summary>
public static class ClosedPopupWindows
{
    private const string PopupClass = "Microsoft.UI.Content.PopupWindowSiteBridge";
    private const uint SwpNoMove = 0x0002, SwpNoZOrder = 0x0004, SwpNoActivate = 0x0010;
    private static readonly HashSet<nint> Seen = [];

    public static void NoteShowing()
    {
        foreach (var hwnd in PopupsOfThisThread()) if (IsWindowVisible(hwnd)) Seen.Add(hwnd);
    }

    public static void Shrink()
    {
        var live = PopupsOfThisThread();
        foreach (var hwnd in Seen.ToList())
        {
            if (live.Contains(hwnd) && IsWindowVisible(hwnd)) continue;
            if (live.Contains(hwnd)) SetWindowPos(hwnd, 0, 0, 0, 0, 0, SwpNoMove | SwpNoZOrder | SwpNoActivate);
            Seen.Remove(hwnd);
        }
    }

    private static HashSet<nint> PopupsOfThisThread()
    {
        var found = new HashSet<nint>();
        var name = new char[64];
        EnumThreadWindows(GetCurrentThreadId(), (hwnd, _) =>
        {
            int length = GetClassName(hwnd, name, name.Length);
            if (new string(name, 0, length) == PopupClass) found.Add(hwnd);
            return true;
        }, 0);
        return found;
    }

    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumThreadWindows(uint threadId, EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hwnd, [Out] char[] name, int size);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
}
