using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using MelveLia.Crypto;
using Microsoft.Win32;
using Windows.UI.Notifications;

namespace MelveLia.App.Reminders;

/// <summary>
/// The app's own chime for a toast. It is played here only when Windows would sound the toast
/// (<see cref="AlertSoundGate"/>), and the toast then stays silent; otherwise the toast keeps
/// Windows' sound, or is silent when Windows keeps quiet anyway.
/// </summary>
[SupportedOSPlatform("windows10.0.17763.0")]
internal static class AlertSound
{
    private const string Settings = @"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings";

    /// <summary>Plays <c>Assets\Sounds\{chime}.wav</c> when Windows would sound now; returns what the toast's audio must be.</summary>
    public static ToastAudio Ring(string chime)
    {
        var verdict = AlertSoundGate.Decide(ReadState());
        // Thanks to the short-circuit, the chime is played only on a Play verdict, and
        // ToastAudioFor learns whether it actually started.
        return AlertSoundGate.ToastAudioFor(verdict, verdict == AlertSoundVerdict.Play && Play(chime));
    }

    /// <summary>The toast's <c>audio</c> element: none keeps Windows' sound.</summary>
    public static string Xml(ToastAudio audio) => audio == ToastAudio.Silent ? "<audio silent=\"true\"/>" : "";

    private static bool Play(string chime)
    {
        var file = Path.Combine(AppContext.BaseDirectory, "Assets", "Sounds", chime + ".wav");
        // SndAsync returns at once; SndNoDefault stops Windows from playing its default sound in
        // place of a file it cannot play. A missing file returns false without any call.
        return File.Exists(file) && PlaySound(file, 0, SndFilename | SndAsync | SndNoDefault);
    }

    /// <summary>
    /// Each source is read under its own catch, so one that fails leaves only its own field null
    /// and the others still count.
    /// </summary>
    private static WindowsSoundState ReadState()
    {
        int? quiet = null, state = null;
        try
        {
            ulong name = QuietHoursProfile;
            // The buffer is a single int; quiet is set only when the call returns status 0.
            uint size = sizeof(int);
            if (NtQueryWnfStateData(ref name, 0, 0, out _, out var profile, ref size) == 0) quiet = profile;
        }
        catch (Exception) { }
        try { if (SHQueryUserNotificationState(out var s) == 0) state = s; }
        catch (Exception) { }

        bool? enabled = null;
        try { enabled = ToastNotificationManager.CreateToastNotifier(ToastAumid.Id).Setting == NotificationSetting.Enabled; }
        catch (Exception) { }

        int? allow = null;
        string? soundFile = null;
        try
        {
            // The "as int?" cast gives null when the value is absent or is not a DWORD.
            allow = Registry.GetValue(@"HKEY_CURRENT_USER\" + Settings, "NOC_GLOBAL_SETTING_ALLOW_NOTIFICATION_SOUND", null) as int?;
            soundFile = Registry.GetValue(@"HKEY_CURRENT_USER\" + Settings + @"\" + ToastAumid.Id, "SoundFile", null) as string;
        }
        catch (Exception) { }

        return new WindowsSoundState(quiet, state, allow, soundFile, enabled);
    }

    /// <summary>WNF_SHEL_QUIETHOURS_ACTIVE_PROFILE_CHANGED: the focus-assist profile, 0 when off.</summary>
    private const ulong QuietHoursProfile = 0x0D83063EA3BF1C75;

    private const uint SndAsync = 0x0001, SndNoDefault = 0x0002, SndFilename = 0x00020000;

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern bool PlaySound(string sound, nint module, uint flags);

    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int state);

    [DllImport("ntdll.dll")]
    private static extern int NtQueryWnfStateData(ref ulong stateName, nint typeId, nint explicitScope, out uint changeStamp, out int buffer, ref uint bufferSize);
}
