using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace MelveLia.App.Reminders;

/// <summary>
/// Catches a Windows notification activation for the classic toast.
/// </summary>
/// <remarks>
/// A classic toast tap reaches the process through the COM activator registered for the
/// toast's AUMID: the shell starts the executable named under the class id's
/// LocalServer32, or calls into a running process that has registered the class object,
/// and hands the button's arguments to the callback.
///
/// Registered under HKCU.
/// </remarks>
[SupportedOSPlatform("windows10.0.17763.0")]
internal static class ToastActivator
{
    /// <summary>The class id placed in the toast header's activation type.</summary>
    public static readonly Guid Clsid = new("2D5F1B84-93C6-4A7E-9B02-6E4C81F3A5D7");

    /// <summary>Called with the toast's launch token — the same string the shell would have handed the process.</summary>
    public static event Action<string>? Activated;

    private static uint _cookie;
    private static bool _registered;

    public static void Register()
    {
        // A failed attempt leaves this false, so a later call tries again and rewrites the
        // registry values.
        if (_registered)
        {
            return;
        }

        try
        {
            var exe = Environment.ProcessPath;
            // With no process path there is nothing for LocalServer32 to start, so nothing is
            // registered.
            if (string.IsNullOrEmpty(exe))
            {
                return;
            }

            // Braced upper-case form; the same string names the key and fills CustomActivator, so
            // both must match.
            var clsid = "{" + Clsid.ToString().ToUpperInvariant() + "}";

            // A per-user registration needs nothing elevated.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\CLSID\" + clsid + @"\LocalServer32"))
            {
                // Quoted so a path containing spaces is read as one executable.
                key?.SetValue(null, "\"" + exe + "\"", RegistryValueKind.String);
            }

            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\MelveLia.App"))
            {
                key?.SetValue("CustomActivator", clsid, RegistryValueKind.String);
            }

            var id = Clsid;
            var hr = Native.CoRegisterClassObject(
                ref id,
                new Factory(),
                Native.ClsctxLocalServer,
                Native.RegclsMultipleuse,
                out _cookie);
            if (hr != 0)
            {
                ReminderLog.Write("activator: CoRegisterClassObject failed 0x" + hr.ToString("X8"));
                return;
            }

            _registered = true;
            ReminderLog.Write("activator registered");
        }
        catch (Exception ex)
        {
            ReminderLog.Write("activator: " + ex.GetType().Name + " " + ex.Message);
        }
    }

    /// <summary>
    /// Creates a new callback for every instance the shell asks to create.
    /// </summary>
    private sealed class Factory : Native.IClassFactory
    {
        public int CreateInstance(nint outer, ref Guid riid, out nint ppv)
        {
            ppv = nint.Zero;
            // Aggregation is not supported; COM expects this error with ppv left null.
            if (outer != nint.Zero)
            {
                return Native.ClassENoAggregation;
            }

            // This reference is released below; QueryInterface takes its own for ppv, which the
            // caller then owns.
            var unknown = Marshal.GetIUnknownForObject(new Callback());
            try
            {
                return Marshal.QueryInterface(unknown, in riid, out ppv);
            }
            finally
            {
                Marshal.Release(unknown);
            }
        }

        /// <summary>
        /// Lock requests are accepted and ignored; no lock count is kept.
        /// </summary>
        public int LockServer(bool fLock) => 0;
    }

    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    private sealed class Callback : Native.INotificationActivationCallback
    {
        public void Activate(string appUserModelId, string invokedArgs, nint data, uint count)
        {
            // Handler exceptions are logged here rather than escaping to the COM caller.
            try
            {
                ReminderLog.Write("activator: tap");
                // A tap with blank arguments is logged but raises no event.
                if (!string.IsNullOrWhiteSpace(invokedArgs))
                {
                    Activated?.Invoke(invokedArgs);
                }
            }
            catch (Exception ex)
            {
                ReminderLog.Write("activator tap failed: " + ex.GetType().Name + " " + ex.Message);
            }
        }
    }

    private static class Native
    {
        // HRESULTs are signed; a hex literal above int.MaxValue will not compile,
        // and CLASS_E_NOAGGREGATION is exactly that.
        public const int ClassENoAggregation = unchecked((int)0x80040110);

        public const uint ClsctxLocalServer = 0x00000004;
        /// <summary>
        /// Multiple-use lets the one registered factory serve every activation instead of only the
        /// first.
        /// </summary>
        public const uint RegclsMultipleuse = 0x00000001;

        [ComImport, Guid("00000001-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IClassFactory
        {
            /// <summary>
            /// PreserveSig returns the HRESULT as an int instead of turning failures into
            /// exceptions.
            /// </summary>
            [PreserveSig]
            int CreateInstance(nint outer, ref Guid riid, out nint ppv);

            [PreserveSig]
            int LockServer(bool fLock);
        }

        [ComImport, Guid("53E31837-6600-4A81-9395-75CFFE746F94"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface INotificationActivationCallback
        {
            void Activate(
                [MarshalAs(UnmanagedType.LPWStr)] string appUserModelId,
                [MarshalAs(UnmanagedType.LPWStr)] string invokedArgs,
                nint data,
                uint count);
        }

        [DllImport("ole32.dll")]
        public static extern int CoRegisterClassObject(
            ref Guid rclsid,
            [MarshalAs(UnmanagedType.IUnknown)] object pUnk,
            uint dwClsContext,
            uint flags,
            out uint lpdwRegister);
    }
}
