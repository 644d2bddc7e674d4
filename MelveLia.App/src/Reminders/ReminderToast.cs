using MelveLia.Crypto;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace MelveLia.App.Reminders;

/// <summary>Shows the reminder toast and reports which button the user pressed.</summary>
/// <remarks>
/// Two jobs. It requests toasts right away: a scheduled toast cannot be re-shown, so a
/// reminder with no registration is shown through here. And it removes, from the
/// notification history, delivered toasts of occurrences snoozed on another device.
/// </remarks>
internal sealed class ReminderToast : IDisposable
{
    /// <summary>
    /// Every toast shown here shares this group, so Cancel clears them all with one call.
    /// </summary>
    public const string Group = "melvelia-task";

    private bool _disposed;
    public event Action<string>? Pressed;

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A failure to take the identity is logged, not thrown; Start still completes and toasts
        // go out through whichever notifier Notifier falls back to.
        try
        {
            ToastAumid.Ensure();
            ReminderLog.Write("toast aumid ready");
        }
        catch (Exception ex)
        {
            ReminderLog.Write("toast aumid failed: " + ex.GetType().Name + " " + ex.Message);
        }
    }

    /// <summary>Shows one occurrence's classic reminder.</summary>
    public void Show(string title, string body, ToastButtons buttons, string toastId, DateTimeOffset fireAt, ToastAudio audio)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ShowClassic(title, body, buttons, toastId, fireAt, audio);
        ReminderLog.Write("toast classic shown");
    }

    /// <summary>
    /// A notice about the reminding itself, shown immediately rather than scheduled.
    /// </summary>
    public void ShowNotice(string title, string body, string? openUrl, string toastId)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var xmlDoc = new XmlDocument();
        xmlDoc.LoadXml(ToastXml.Notice(title, body, openUrl, AlertSound.Xml(ToastAudio.WindowsSound)));
        var toast = new ToastNotification(xmlDoc)
        {
            Tag = toastId,
            Group = Group,
            ExpirationTime = DateTimeOffset.UtcNow + ToastPlanner.ExpiryAfterFiring,
        };
        toast.Activated += (_, args) =>
        {
            // With no arguments and a null openUrl, nothing is raised.
            var arguments = (args as ToastActivatedEventArgs)?.Arguments;
            RaisePressed(string.IsNullOrEmpty(arguments) ? openUrl : arguments);
        };
        Notifier().Show(toast);
        ReminderLog.Write("toast notice shown");
    }

    /// <summary>Removes the delivered toast of every snoozed occurrence <paramref name="snoozedRows"/> names; returns how many it removed.</summary>
    public int RemoveSnoozedElsewhere(IReadOnlySet<string> snoozedRows)
    {
        var removed = 0;
        var history = ToastNotificationManager.History;
        // History.Remove is identified by tag and group, and the exact pair is read back
        // from each delivered toast.
        foreach (var toast in history.GetHistory("MelveLia.App"))
        {
            // Toasts whose XML is unreadable or names no occurrence are left in history.
            var shown = ReminderToastActions.OccurrenceShown(toast.Content?.GetXml());
            if (shown is not null && ToastPlanner.SnoozedElsewhere(shown, snoozedRows))
            {
                history.Remove(toast.Tag, toast.Group, "MelveLia.App");
                removed++;
            }
        }
        return removed;
    }

    public void Cancel()
    {
        try
        {
            // Everything in this group belongs to the copy being replaced or the one being
            // dismissed, so one group clears them all.
            ToastNotificationManager.History.RemoveGroup(Group, "MelveLia.App");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Only marks the object; Show and ShowNotice then throw, while Cancel and
    /// RemoveSnoozedElsewhere still run.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
    }

    /// <summary>
    /// Request a toast right now, for when no registration exists.
    /// </summary>
    private void ShowClassic(
        string title,
        string body,
        ToastButtons buttons,
        string toastId,
        DateTimeOffset fireAt,
        ToastAudio audio)
    {
        var xmlDoc = new XmlDocument();
        xmlDoc.LoadXml(ToastXml.Reminder(title, body, buttons, AlertSound.Xml(audio)));

        var toast = new ToastNotification(xmlDoc)
        {
            Tag = toastId,
            Group = Group,
            ExpirationTime = fireAt + ToastPlanner.ExpiryAfterFiring,
        };

        // A body tap carries no activation arguments; report the toast's own open address.
        var openUrl = buttons.OpenUrl;
        toast.Activated += (_, args) =>
        {
            var arguments = (args as ToastActivatedEventArgs)?.Arguments;
            RaisePressed(string.IsNullOrEmpty(arguments) ? openUrl : arguments);
        };

        Notifier().Show(toast);
    }

    private static ToastNotifier Notifier()
    {
        try
        {
            // Toasts go out under the registered identity; when the notifier cannot be made for
            // it, the process default is used.
            return ToastNotificationManager.CreateToastNotifier("MelveLia.App");
        }
        catch (Exception)
        {
            return ToastNotificationManager.CreateToastNotifier();
        }
    }

    private void RaisePressed(string? arguments)
    {
        // Empty or null arguments are never raised.
        if (!string.IsNullOrEmpty(arguments))
        {
            Pressed?.Invoke(arguments);
        }
    }
}
