namespace MelveLia.Crypto;

/// <summary>
/// A snapshot of the Windows settings that decide whether a notification's sound plays. A
/// <see langword="null"/> member is one that could not be read.
/// </summary>
/// <param name="QuietProfile">The active focus-assist profile; above zero means a quiet mode is on.</param>
/// <param name="UserNotificationState">The Windows user-notification state; any value other than
/// <see cref="AlertSoundGate.AcceptsNotifications"/> keeps the sound quiet.</param>
/// <param name="AllowSounds">Whether the sound setting allows sounds; zero means switched off.</param>
/// <param name="AppSoundFile">This app's bound sound file; empty means Windows plays none by default.</param>
/// <param name="NotificationsEnabled">Whether the app's own notification permission is granted.</param>
public sealed record WindowsSoundState(
    int? QuietProfile,
    int? UserNotificationState,
    int? AllowSounds,
    string? AppSoundFile,
    bool? NotificationsEnabled);

/// <summary>
/// Decides from <see cref="WindowsSoundState"/> whether the Windows sound setting would play a
/// toast's audio - so a toast that asked for a sound can report that it actually played one.
/// </summary>
/// <remarks>
/// The verdict is Windows' rule, not this app's: Sound reads as off while the permission is
/// revoked, while sounds are switched off, while this app has an empty sound file bound, while any
/// focus-assist mode is active, or while Windows does not accept notifications.
/// </remarks>
public static class AlertSoundGate
{
    /// <summary>
    /// The user-notification state in which Windows accepts notifications.
    /// </summary>
    public const int AcceptsNotifications = 5;

    /// <summary>Derives the verdict from what the sound settings and the permission hold.</summary>
    public static AlertSoundVerdict Decide(WindowsSoundState state)
    {
        // Unread members never silence on their own. Negating a null permission stays null, which
        // is not true, and a null profile is not above zero, so only a permission read as false or
        // a profile read above zero counts.
        ArgumentNullException.ThrowIfNull(state);
        // Any known silencing fact wins; without one, the verdict is Play only when the
        // permission, focus-assist and notification states were all read.
        if (!state.NotificationsEnabled is true || state.AllowSounds is 0
            || state.AppSoundFile is ""
            || state.QuietProfile > 0 || state.UserNotificationState is not (null or AcceptsNotifications))
        {
            // Quiet is settled before Unknown, so an unread permission with sounds switched off
            // still reads as Quiet rather than Unknown.
            return AlertSoundVerdict.Quiet;
        }

        // An unread sound switch or sound file does not hold back Play. For example, a state of
        // (0, 5, null, null, true) yields Play.
        return state.NotificationsEnabled is not null
            && state.QuietProfile is not null && state.UserNotificationState is not null
            ? AlertSoundVerdict.Play
            : AlertSoundVerdict.Unknown;
    }

    /// <summary>
    /// Maps a verdict and whether a silent show was confirmed to the toast's audio outcome: a
    /// <see cref="AlertSoundVerdict.Quiet"/> setting, or a <see cref="AlertSoundVerdict.Play"/>
    /// setting with a confirmed silent show, is <see cref="ToastAudio.Silent"/>; anything else is
    /// <see cref="ToastAudio.WindowsSound"/>.
    /// </summary>
    public static ToastAudio ToastAudioFor(AlertSoundVerdict verdict, bool played) =>
        verdict == AlertSoundVerdict.Quiet || (verdict == AlertSoundVerdict.Play && played)
            ? ToastAudio.Silent
            : ToastAudio.WindowsSound;
}
