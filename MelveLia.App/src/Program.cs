using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace MelveLia.App;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // Runs before anything else so no crypto P/Invoke has bound its native library before the
        // resolver is in place.
        CryptoAssemblyResolver.Install();
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            // The context is set inside the start callback, where this thread already has a
            // dispatcher queue, so awaits in App resume on the UI thread.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }
}

/// <summary>
/// Binds the native libraries the crypto assemblies import to System32, so a DLL planted beside the
/// exe cannot stand in for bcrypt, ncrypt or crypt32. Installed first thing in <c>Main</c>.
/// </summary>
internal static class CryptoAssemblyResolver
{
    private static readonly List<string> Faults = [];

    /// <summary>One line per crypto assembly whose resolver did not install; empty when all did.</summary>
    public static IReadOnlyList<string> RegistrationFaults => Faults;

    public static void Install()
    {
        // The two types only pick out their assemblies; a resolver then applies to every DllImport
        // in that assembly.
        Assembly[] crypto = [typeof(System.Security.Cryptography.Aes).Assembly, typeof(System.Security.Cryptography.ProtectedData).Assembly];
        foreach (var assembly in crypto)
        {
            try
            {
                NativeLibrary.SetDllImportResolver(assembly, FromSystem32);
            }
            catch (InvalidOperationException ex)
            {
                // Someone set this assembly's resolver first; only one is allowed.
                Faults.Add($"{assembly.GetName().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>The library from System32 when it is there; otherwise zero, for the default search.</summary>
    private static nint FromSystem32(string name, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // GetFileName drops any directory in the requested name, so a resolved library always
        // comes from System32; "bcrypt" becomes "bcrypt.dll".
        var file = Path.GetFileName(Path.HasExtension(name) ? name : name + ".dll");
        var system = Path.Combine(Environment.SystemDirectory, file);
        // Zero hands the name back to the runtime's default search, so a library missing from
        // System32 still loads as before.
        return File.Exists(system) && NativeLibrary.TryLoad(system, out var handle) ? handle : nint.Zero;
    }
}

internal sealed class CrashBoxGate
{
    private int _shown;
    /// <summary>
    /// Exchange stores 1 and returns the old value, so across threads only the first caller ever
    /// gets true.
    /// </summary>
    public bool TryTake() => Interlocked.Exchange(ref _shown, 1) == 0;
}
