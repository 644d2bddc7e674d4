using System.Runtime.Versioning;
using Microsoft.Win32;

namespace MelveLia.App.Win32;

/// <summary>
/// While the taskbar settings are open, watches what Windows records for MelveLia's tray icons (HKCU
/// <c>Control Panel\NotifyIconSettings</c>, one key per icon: its exe, its id, and IsPromoted when it sits on the taskbar)
/// and reports an icon Windows still keeps behind the arrow when the watch ends.
/// </summary>
[SupportedOSPlatform("windows")]
public static class TraySwitchGuide
{
    private const string SettingsKey = @"Control Panel\NotifyIconSettings";
    private static readonly TimeSpan Poll = TimeSpan.FromSeconds(2), Span = TimeSpan.FromMinutes(2);

    public static void Start(string? exePath, IReadOnlyCollection<uint> iconIds, Action<string> report)
    {
        if (string.IsNullOrEmpty(exePath) || iconIds.Count == 0) return;
        _ = Task.Run(async () =>
        {
            var until = DateTime.UtcNow + Span;
            int hidden;
            do
            {
                hidden = iconIds.Count(id => !Promoted(exePath, id));
                if (hidden == 0) return;
                await Task.Delay(Poll).ConfigureAwait(false);
            } while (DateTime.UtcNow < until);
            report(hidden == iconIds.Count && iconIds.Count > 1
                ? "Windows still keeps both MelveLia icons behind the arrow. Turn them on under “Other system tray icons”, or drag them onto the taskbar."
                : "Windows still keeps a MelveLia icon behind the arrow. Turn it on under “Other system tray icons”, or drag it onto the taskbar.");
        });
    }

    private static bool Promoted(string exePath, uint id)
    {
        try
        {
            using var all = Registry.CurrentUser.OpenSubKey(SettingsKey);
            foreach (var name in all?.GetSubKeyNames() ?? [])
            {
                using var icon = all!.OpenSubKey(name);
                if (icon?.GetValue("ExecutablePath") is string exe && string.Equals(exe, exePath, StringComparison.OrdinalIgnoreCase)
                    && icon.GetValue("UID") is int uid && (uint)uid == id)
                    return icon.GetValue("IsPromoted") is 1;
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        return false;
    }
}
