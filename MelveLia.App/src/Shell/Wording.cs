/*
 * Turns values into short English for the UI: a time as "just now", "N minutes ago", "N hours
 * ago", "yesterday", "N days ago" or a date; a byte count in binary units; and a warning when
 * Windows Error Reporting is set to keep full crash dumps. The crash-dump check reads both
 * registry hives on each access and yields null off Windows, when no hive holds such a setting, or
 * when reading is refused.
 */
using System.Globalization;

namespace MelveLia.App;

/// <summary>"just now", "5 minutes ago", "yesterday", "3 days ago"; a date past a week.</summary>
public static class RelativeTime
{
    public static string Ago(DateTimeOffset when) => Ago(when, DateTimeOffset.Now);

    public static string AgoFromEpochMs(long epochMs) => Ago(DateTimeOffset.FromUnixTimeMilliseconds(epochMs));

    internal static string Ago(DateTimeOffset when, DateTimeOffset now)
    {
        // A time in the future gives a negative span, so it reads "just now".
        var span = now - when;
        if (span < TimeSpan.FromMinutes(1)) return "just now";
        if (span < TimeSpan.FromHours(1)) return Count((int)span.TotalMinutes, "minute");
        if (span < TimeSpan.FromDays(1)) return Count((int)span.TotalHours, "hour");
        // From one day on, local calendar dates decide: Monday 20:00 to Wednesday 02:00 is 30
        // hours but two dates apart, so "2 days ago".
        int days = (now.ToLocalTime().Date - when.ToLocalTime().Date).Days;
        if (days <= 1) return "yesterday";
        if (days < 7) return Count(days, "day");
        return "on " + when.ToLocalTime().ToString("d MMM yyyy", CultureInfo.InvariantCulture);
    }

    private static string Count(int n, string unit) => n == 1 ? $"1 {unit} ago" : $"{n} {unit}s ago";
}

/// <summary>A byte count as people read it: "512 bytes", "1.5 KB", "20 MB".</summary>
public static class FileSizeText
{
    private static readonly string[] Units = ["KB", "MB", "GB", "TB"];

    public static string Format(long bytes)
    {
        if (bytes < 1024) return bytes == 1 ? "1 byte" : $"{bytes} bytes";
        double size = bytes;
        int unit = -1;
        // 1536 bytes divides once to 1.5 and reads "1.5 KB". The loop stops at TB, so larger
        // counts stay in TB, such as "2048 TB".
        while (size >= 1024 && unit < Units.Length - 1) { size /= 1024; unit++; }
        // Below 10 there is one optional decimal ("2" rather than "2.0"). From 10 up the value is
        // rounded to a whole number.
        return (size < 10 ? size.ToString("0.#", CultureInfo.InvariantCulture) : Math.Round(size).ToString(CultureInfo.InvariantCulture))
            + " " + Units[unit];
    }
}

/// <summary>Whether Windows Error Reporting keeps full memory dumps of crashed programs (LocalDumps, DumpType 2): such a
/// dump of MelveLia would hold an open vault's secrets, so Settings warns.</summary>
public static class CrashDumpPolicy
{
    private const string LocalDumps = @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps";

    public static bool HoldsProcessMemory => WarningText is not null;

    public static string? WarningText
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return null;
            // LocalMachine is checked before CurrentUser, and the first hive set to full dumps
            // gives the warning.
            foreach (var hive in new[] { Microsoft.Win32.Registry.LocalMachine, Microsoft.Win32.Registry.CurrentUser })
            {
                try
                {
                    using var key = hive.OpenSubKey(LocalDumps);
                    if (key is null) continue;
                    using var ours = key.OpenSubKey("MelveLia.App.exe");
                    // A value under the app's own subkey overrides the LocalDumps default. The `is
                    // 2` test matches only an int, which is how a DWORD value is read back.
                    if ((ours?.GetValue("DumpType") ?? key.GetValue("DumpType")) is 2)
                        return "Windows is set to save a full memory copy of a program that crashes. If MelveLia crashed while "
                            + "unlocked, that copy could hold your passwords. It is kept in "
                            + ((ours?.GetValue("DumpFolder") ?? key.GetValue("DumpFolder")) as string ?? @"%LOCALAPPDATA%\CrashDumps") + ".";
                }
                catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
            }
            return null;
        }
    }
}
