/*
 * Turns DWM window transition animations on or off for a native window handle, ignoring a zero
 * handle and swallowing any failure of the call.
 */
using System;
using System.Runtime.InteropServices;

namespace MelveLia.App.Win32;

internal static class WindowTransitions
{
    private const int DwmwaTransitionsForceDisabled = 3;

    public static void Set(IntPtr hwnd, bool enabled)
    {
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        // DWM takes this attribute as an int flag where 1 forces transitions off, so enabled maps
        // to its inverse.
        var disabled = enabled ? 0 : 1;
        try
        {
            Native.DwmSetWindowAttribute(hwnd, DwmwaTransitionsForceDisabled, ref disabled, sizeof(int));
        }
        catch (Exception)
        {
        }
    }

    private static class Native
    {
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        public static extern int DwmSetWindowAttribute(nint hWnd, int attr, ref int value, int size);
    }
}
