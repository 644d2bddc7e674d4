using MelveLia.Crypto;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace MelveLia.App.Reminders;

/// <summary>
/// Schedules, reads, re-shows and removes the scheduled toasts of MelveLia reminders.
/// </summary>
/// <remarks>
/// All registrations live in one dedicated group. <see cref="ScheduledIds"/> reads what
/// Windows holds now, and only a copy Windows still holds can be removed or re-shown
/// (<see cref="RingNow"/>).
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.17763.0")]
internal sealed class ScheduledToastArmer
{
    public const string Group = "melvelia-task-scheduled";

    /// <summary>Toast ids of the reminders already scheduled, or null when the toast API cannot be read.</summary>
    /// <remarks>
    /// Null and an empty list are different answers: null means the schedule could not
    /// be read, so callers cannot tell their registrations apart from none.
    /// </remarks>
    public IReadOnlyList<string>? ScheduledIds()
    {
        try
        {
            // Only this group counts, compared ordinally, and copies without an id are left out.
            return Notifier().GetScheduledToastNotifications()
                .Where(t => string.Equals(t.Group, Group, StringComparison.Ordinal))
                .Select(t => t.Id)
                .Where(id => !string.IsNullOrEmpty(id))
                .ToList();
        }
        catch (Exception ex)
        {
            ReminderLog.Write("schedule read failed: " + ex.GetType().Name + " " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Schedules one occurrence's toast, first removing any copy already registered under
    /// the same id. Returns false when scheduling fails.
    /// </summary>
    public bool Arm(NativeAssignment assignment, string toastId, ToastButtons buttons)
    {
        ArgumentNullException.ThrowIfNull(assignment);
        ArgumentException.ThrowIfNullOrWhiteSpace(toastId);
        ArgumentNullException.ThrowIfNull(buttons);

        try
        {
            // The scheduled copy carries an empty audio fragment.
            var xmlDoc = BuildXml(assignment.Title, ToastPlanner.BodyFor(assignment), buttons);
            var scheduled = new ScheduledToastNotification(xmlDoc, assignment.FireAt)
            {
                Id = toastId,
                Tag = toastId,
                Group = Group,
            };
            // A failed expiry is logged only; the toast is still scheduled without one.
            TrySetExpiry(scheduled, assignment.FireAt + ToastPlanner.ExpiryAfterFiring);

            var notifier = Notifier();
            // Replacing a copy that is still registered must not duplicate it.
            var stale = RemoveCopies(notifier, toastId);
            if (stale > 0)
            {
                ReminderLog.Write($"arm {assignment.OccurrenceId}: took {stale} unrecorded copy(ies) off first");
            }
            // Any failure in building, removing or adding is logged by the catch below and returns
            // false.
            notifier.AddToSchedule(scheduled);
            return true;
        }
        catch (Exception ex)
        {
            ReminderLog.Write($"arm failed {assignment.OccurrenceId}: {ex.GetType().Name} {ex.Message}");
            return false;
        }
    }

    /// <summary>Removes every copy registered under this identity.</summary>
    public bool Remove(string toastId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(toastId);
        try
        {
            // Returns true even when no copy was registered.
            RemoveCopies(Notifier(), toastId);
            return true;
        }
        catch (Exception ex)
        {
            ReminderLog.Write($"cancel failed {toastId}: {ex.GetType().Name} {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Shows one copy that is still scheduled right away, under its own identity.
    /// </summary>
    /// <remarks>
    /// Because the schedule still holds it, nothing has to be rebuilt: the toast is shown
    /// with this copy's own XML under this copy's own tag, then taken off the schedule.
    /// </remarks>
    /// <returns>
    /// True only when a copy was handed to the shell. False leaves the schedule as it was.
    /// </returns>
    public bool RingNow(string toastId, DateTimeOffset expiresAt)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(toastId);
        try
        {
            var notifier = Notifier();
            var copies = ToastPlanner.Copies(
                notifier.GetScheduledToastNotifications(), t => t.Id, t => t.Group, toastId, Group);
            // Only the first matching copy is shown. No copy, or one without content, returns
            // false and leaves the schedule untouched.
            if (copies.Count == 0 || copies[0].Content is not { } xmlDoc)
            {
                return false;
            }
            // Shown under this class's group, not ReminderToast.Group, so ReminderToast.Cancel
            // does not remove it from history.
            var toast = new ToastNotification(xmlDoc)
            {
                Tag = toastId,
                Group = Group,
                ExpirationTime = expiresAt,
            };
            notifier.Show(toast);
        }
        catch (Exception ex)
        {
            ReminderLog.Write($"ring now failed {toastId}: {ex.GetType().Name} {ex.Message}");
            return false;
        }
        // A toast left in the schedule would sound a second time when its trigger time
        // arrived.
        Remove(toastId);
        return true;
    }

    /// <summary>Removes every copy in the dedicated group and returns how many it removed.</summary>
    public int Clear()
    {
        try
        {
            var notifier = Notifier();
            // Materialised first so the schedule is not enumerated while copies are being removed
            // from it.
            var all = notifier.GetScheduledToastNotifications()
                .Where(t => string.Equals(t.Group, Group, StringComparison.Ordinal))
                .ToList();
            foreach (var toast in all)
            {
                notifier.RemoveFromSchedule(toast);
            }
            return all.Count;
        }
        catch (Exception ex)
        {
            ReminderLog.Write("schedule clear failed: " + ex.GetType().Name + " " + ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// Writes an explicit expiration onto the registration; a failure is logged and ignored.
    /// </summary>
    private static void TrySetExpiry(ScheduledToastNotification toast, DateTimeOffset expiresAt)
    {
        try
        {
            toast.ExpirationTime = expiresAt;
        }
        catch (Exception ex)
        {
            ReminderLog.Write("expiry not set: " + ex.GetType().Name + " " + ex.Message);
        }
    }

    private static XmlDocument BuildXml(string title, string body, ToastButtons buttons)
    {
        var xmlDoc = new XmlDocument();
        xmlDoc.LoadXml(ToastXml.Reminder(title, body, buttons, ""));
        return xmlDoc;
    }

    /// <summary>
    /// Takes off every copy ToastPlanner.Copies matches by this id in this group, and returns how
    /// many.
    /// </summary>
    private static int RemoveCopies(ToastNotifier notifier, string toastId)
    {
        var stale = ToastPlanner.Copies(
            notifier.GetScheduledToastNotifications(), t => t.Id, t => t.Group, toastId, Group);
        foreach (var copy in stale)
        {
            notifier.RemoveFromSchedule(copy);
        }
        return stale.Count;
    }

    private static ToastNotifier Notifier()
    {
        try
        {
            return ToastNotificationManager.CreateToastNotifier("MelveLia.App");
        }
        catch (Exception)
        {
        }
        return ToastNotificationManager.CreateToastNotifier();
    }
}
