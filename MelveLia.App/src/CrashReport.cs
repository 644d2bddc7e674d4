using System.Runtime.InteropServices;
using MelveLia.App.Vault;
using MelveLia.App.Win32;
using MelveLia.Crypto;

namespace MelveLia.App;

/// <summary>
/// Records a crash to a log and shows it once, somewhere the user will actually look.
/// </summary>
internal static class CrashReport
{
    /// <summary>
    /// One static gate for the whole process, so every thread that crashes shares it.
    /// </summary>
    private static readonly CrashBoxGate Box = new();

    /// <summary>Where the report always goes, whether or not the box could be shown.</summary>
    public static string LogPath => Path.Combine(VaultPaths.DirectoryPath, "crash.log");

    /// <summary>
    /// Record the exception, then show it somewhere the user will actually look.
    ///
    /// Failures to log or to show are swallowed: this runs inside a crash handler, and a second
    /// crash here would only hide the first.
    /// </summary>
    public static void Show(string where, System.Exception? ex)
    {
        // Round-trip timestamp. A null exception leaves only the timestamp and where.
        var report = $"{System.DateTimeOffset.Now:o} {where}{Environment.NewLine}{ex}";

        // If the resolver did not install, that is its own finding and it belongs in the report.
        try
        {
            // Appended before logging so the file carries it as well as the box.
            report += CrashReportText.ResolverFaults(CryptoAssemblyResolver.RegistrationFaults);
        }
        catch
        {
        }

        try
        {
            // Written before the box, which blocks until answered, so the log holds the report
            // even if the box never appears.
            CrashReportText.Append(LogPath, report);
        }
        catch
        {
        }

        // Only the first reaches the user. Once a copy is on screen it stays there until it is
        // answered, and a second one on top of it is noise the user has to dismiss.
        if (!Box.TryTake())
        {
            return;
        }

        try
        {
            // No owner window. SetForeground and Topmost put it above the app that crashed. Ctrl+C
            // in a Win32 message box copies its text.
            Native.MessageBox(
                nint.Zero,
                report + Environment.NewLine + Environment.NewLine
                       + "Press Ctrl+C to copy this, then paste it in chat." + Environment.NewLine
                       + "Also saved to:" + Environment.NewLine + LogPath,
                CrashReportText.BoxTitle,
                Native.MbOk | Native.MbIconError | Native.MbSetForeground | Native.MbTopmost);
        }
        catch
        {
        }
    }

    private static class Native
    {
        /// <summary>
        /// Win32 MB_ flag values for MessageBox's type argument.
        /// </summary>
        public const uint MbOk = 0x00000000;
        public const uint MbIconError = 0x00000010;
        public const uint MbSetForeground = 0x00010000;
        public const uint MbTopmost = 0x00040000;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int MessageBox(nint hWnd, string text, string caption, uint type);
    }
}

/// <summary>The text of the crash report and how it is written to the log.</summary>
internal static class CrashReportText
{
    public const string BoxTitle = "MelveLia ran into a problem";

    /// <summary>
    /// Empty when the resolver installed. Otherwise one section and a line saying why it is
    /// being mentioned - because this fault and the crash that produced this file look nothing
    /// like each other, and without the second line the user would file the wrong bug.
    /// </summary>
    public static string ResolverFaults(IReadOnlyList<string> faults)
    {
        // Null or empty adds nothing, so the report is unchanged.
        if (faults is null || faults.Count == 0)
        {
            return "";
        }

        // Joined with newlines, the two empty strings end the exception's last line and leave one
        // blank line before the header.
        var lines = new List<string>
        {
            "",
            "",
            faults.Count == 1
                ? "System32 binding did not install for 1 assembly:"
                : $"System32 binding did not install for {faults.Count} assemblies:",
        };

        foreach (var f in faults)
        {
            lines.Add("  " + f);
        }

        lines.Add(
            "This is very likely a .NET update registering its own resolver rather than anything "
          + "hostile - planting a DLL does not register one - and it is not likely to be the cause "
          + "of the crash above. It is here because it would otherwise be invisible: one layer of "
          + "defence in depth did not install. The install-directory swap it sits behind is "
          + "unaffected.");

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>Append the report to the log, which rolls over at the given size.</summary>
    public static void Append(string path, string report, long maxBytes = 1048576L)
    {
        // The trailing newline keeps consecutive reports on separate lines. The default maxBytes
        // is 1 MiB.
        RollingLog.Append(path, report + Environment.NewLine, maxBytes);
    }
}
