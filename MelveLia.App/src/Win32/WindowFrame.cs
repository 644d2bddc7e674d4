using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using MelveLia.App.Vault;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace MelveLia.App.Win32;

/// <summary>
/// The Win32 window rectangles an overlay such as the auto-type picker uses to land on the
/// window it serves. These are native HWNDs, so there is no WinUI tree to ask —
/// every caller goes through a handle it already holds.
/// </summary>
[SupportedOSPlatform("windows10.0.17763.0")]
internal static class WindowFrame
{
    // DwmGetWindowAttribute's DWMWA_EXTENDED_FRAME_BOUNDS: the rect the window occupies plus its
    // visible chrome and nothing else — no invisible resize margin around it.
    private const int ExtendedFrameBounds = 9;

    /// <summary>
    /// Field order must match the Win32 RECT layout (left, top, right, bottom), because the native
    /// calls fill it by position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Where <paramref name="hwnd"/> actually paints, in desktop coordinates. Prefers the
    /// DWM-reported frame over GetWindowRect because on Windows 10/11 the latter also covers an
    /// invisible resize border that would inflate the "visual center" and shove an overlay off to
    /// one side by a few pixels. When DWM refuses or reports an empty frame, GetWindowRect serves.
    /// </summary>
    public static WindowFit.Rect? VisibleBoundsOf(nint hwnd)
    {
        try
        {
            // A zero, destroyed or minimized window has no on-screen area for an overlay to land
            // on.
            if (hwnd == nint.Zero || !IsWindow(hwnd) || IsIconic(hwnd))
            {
                return null;
            }

            // A nonzero HRESULT, or a frame with no width or height, falls back to GetWindowRect,
            // which overwrites frame.
            if (DwmGetWindowAttribute(hwnd, ExtendedFrameBounds, out var frame, Marshal.SizeOf<NativeRect>()) != 0
                || frame.Right <= frame.Left || frame.Bottom <= frame.Top)
            {
                if (!GetWindowRect(hwnd, out frame) || frame.Right <= frame.Left || frame.Bottom <= frame.Top)
                {
                    return null;
                }
            }

            // Edges become origin plus size, e.g. Left 100, Right 900 gives width 800.
            return new WindowFit.Rect(frame.Left, frame.Top, frame.Right - frame.Left, frame.Bottom - frame.Top);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The invisible resize margin Windows 10/11 wraps around a window: the difference between
    /// GetWindowRect and the DWM frame on each side. Zero when either cannot be read or the
    /// margins are implausible.
    /// </summary>
    public static WindowFit.Frame InvisibleBorderOf(Window window)
    {
        try
        {
            var hwnd = WindowNative.GetWindowHandle(window);
            if (!GetWindowRect(hwnd, out var outer))
            {
                return default;
            }

            if (DwmGetWindowAttribute(hwnd, ExtendedFrameBounds, out var painted, Marshal.SizeOf<NativeRect>()) != 0)
            {
                return default;
            }

            // Each side is the gap between outer and painted edges, e.g. outer Left 93 and painted
            // Left 100 give a left margin of 7.
            var frame = new WindowFit.Frame(
                painted.Left - outer.Left,
                painted.Top - outer.Top,
                outer.Right - painted.Right,
                outer.Bottom - painted.Bottom);
            // Negative margins, an empty painted frame, or margins as wide as the window itself
            // mean the rects disagree, so no border is reported.
            return frame.Left >= 0 && frame.Top >= 0 && frame.Right >= 0 && frame.Bottom >= 0
                && painted.Right > painted.Left && painted.Bottom > painted.Top
                && frame.Left + frame.Right < outer.Right - outer.Left
                && frame.Top + frame.Bottom < outer.Bottom - outer.Top
                ? frame
                : default;
        }
        catch (Exception)
        {
            return default;
        }
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out NativeRect value, int size);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out NativeRect rect);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hwnd);
}
