using System.Runtime.Versioning;
using Microsoft.Win32;

namespace MelveLia.App.Win32;

public enum AutoStartState { Off, Enabled, DisabledByWindows }

/// <summary>
/// Starting with Windows: the <c>MelveLia</c> value of HKCU's Run key starts this exe in the tray
/// (<see cref="ColdStart.BackgroundSwitch"/>). Task Manager's "Disabled" is kept beside it in StartupApproved (an odd
/// first byte), and Windows then skips the Run value.
/// </summary>
[SupportedOSPlatform("windows")]
public static class AutoStartRegistry
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private const string ValueName = "MelveLia";

    public static AutoStartState Read()
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunKey);
        if (run?.GetValue(ValueName) is not string) return AutoStartState.Off;
        using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey);
        return approved?.GetValue(ValueName) is byte[] { Length: > 0 } flags && (flags[0] & 1) == 1
            ? AutoStartState.DisabledByWindows
            : AutoStartState.Enabled;
    }

    /// <summary>Writes the Run value and lifts Task Manager's "Disabled", so the switch in Settings is the one that counts.</summary>
    public static void Enable()
    {
        WriteRunValue();
        using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey, writable: true);
        approved?.DeleteValue(ValueName, throwOnMissingValue: false);
    }

    public static void Disable()
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        run?.DeleteValue(ValueName, throwOnMissingValue: false);
    }

    /// <summary>On until the user chooses in Settings; once on, the value follows this exe wherever it now lives.
    /// Best-effort: a refused write leaves things as they were.</summary>
    public static void ApplyOnLaunch()
    {
        try
        {
            if (!AutoStartSettings.Default.UserChose) Enable();
            else if (Read() != AutoStartState.Off) WriteRunValue();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException) { }
    }

    private static void WriteRunValue()
    {
        string exe = Environment.ProcessPath ?? throw new InvalidOperationException("MelveLia could not find its own program file.");
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        run.SetValue(ValueName, $"\"{exe}\" {ColdStart.BackgroundSwitch}");
    }
}
