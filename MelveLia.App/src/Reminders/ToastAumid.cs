using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace MelveLia.App.Reminders;

/// <summary>
/// The identity this unpackaged app sends toasts under, <c>MelveLia.App</c>: registered per user
/// with its name and icon, and taken by this process, so its toasts show as MelveLia's.
/// </summary>
[SupportedOSPlatform("windows10.0.17763.0")]
internal static class ToastAumid
{
    public const string Id = "MelveLia.App";

    private static int _done;

    /// <summary>Registers the identity and takes it for this process, once per run.</summary>
    public static void Ensure()
    {
        // Only the first caller does the work. A concurrent caller returns at once, even while the
        // first is still registering.
        if (Interlocked.Exchange(ref _done, 1) == 1) return;
        try
        {
            // For an unpackaged app, this per-user key supplies the name and icon the shell shows
            // on its toasts.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\" + Id))
            {
                key.SetValue("DisplayName", "MelveLia", RegistryValueKind.String);
                key.SetValue("IconUri", Path.Combine(AppContext.BaseDirectory, "Assets", "melvelia-icon-64.png"), RegistryValueKind.String);
            }
            // A failing HRESULT is turned into an exception.
            Marshal.ThrowExceptionForHR(SetCurrentProcessExplicitAppUserModelID(Id));
        }
        catch (Exception)
        {
            // Cleared again so a later Ensure retries after a failure.
            Interlocked.Exchange(ref _done, 0);
            throw;
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
}
