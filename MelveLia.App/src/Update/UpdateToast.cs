using MelveLia.App.Reminders;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace MelveLia.App.Update;

/// <summary>
/// The "restart to update" toast. It exists because a buffered
/// update has nothing to draw it: no caller holds a window open watching
/// <c>FileActivated</c>, and the in-app path only works while one is. The toast
/// points back at this process, so clicking it raises or opens the app and the
/// Workspace window picks the request up wherever it is.
/// </summary>
internal static class UpdateToast
{
    /// <summary>
    /// Dismiss removes this whole group. The download, check and updated toasts have groups of
    /// their own, so they survive it.
    /// </summary>
    public const string Group = "melvelia-update";

    private const string ApplyArgument = "apply";
    private const string DismissArgument = "dismiss";

    // One toast, ever. The buffer is itself singular, so a second one could only
    // ever restart to the same place; it replaces rather than stacking.
    public const string Tag = "update";

    private static ToastNotification? _shown;

    // Tells the user MelveLia now runs the new version. Under its own group so the
    // "restart to update" toast can never replace it and hide that the update
    // already happened.
    public const string UpdatedGroup = "melvelia-updated";

    private const string WhatsNewArgument = "whatsnew";

    private static ToastNotification? _updated;

    public static void Show(string label, Action onApply)
    {
        ArgumentNullException.ThrowIfNull(onApply);

        // Before anything else: a notification whose activation cannot find its
        // AppUserModelId is discarded without a user-visible error.
        ToastAumid.Ensure();

        // The download toast for this update is about to be replaced by this one, so
        // it has to be taken down; otherwise the finished update would still read as
        // one in progress.
        DismissDownloading();

        var title = $"MelveLia {label} is ready";
        const string body = "Restart MelveLia to finish updating. It takes a few seconds.";

        // `launch` is what the app wakes up with when the notification itself is
        // clicked. The action buttons carry their own, and both steer between
        // "apply it" and "leave it buffered": "Later" must mean exactly that,
        // because the buffer simply waits for the next open.
        var doc = new XmlDocument();
        // Every interpolated string passes through XmlEscape, so a label containing markup
        // characters cannot break the document.
        doc.LoadXml(
            "<toast activationType=\"foreground\" launch=\"dismiss\">" +
            "<visual><binding template=\"ToastGeneric\">" +
            $"<text>{XmlEscape(title)}</text><text>{XmlEscape(body)}</text>" +
            "</binding></visual>" +

            // Chimed, as the other notices are: this is the one that says MelveLia
            // is holding an update the user could have quietly missed.
            AlertSound.Xml(AlertSound.Ring("ch-notify-b")) +
            "<actions>" +
            $"<action content=\"Restart now\" arguments=\"{ApplyArgument}\" activationType=\"foreground\"/>" +
            $"<action content=\"Later\" arguments=\"{DismissArgument}\" activationType=\"foreground\"/>" +
            "</actions></toast>");

        // Showing again with the same tag and group replaces the earlier toast rather than adding
        // a second one.
        var toast = new ToastNotification(doc) { Tag = Tag, Group = Group };

        // Only set where the platform supports it.
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 18362, 0))
        {
            toast.ExpiresOnReboot = true;
        }

        toast.Activated += (_, args) =>
        {
            // Missing arguments become "", so only an exact "apply" restarts. A body click
            // ("dismiss") or "Later" leaves the update buffered.
            if (string.Equals(
                    (args as ToastActivatedEventArgs)?.Arguments ?? "",
                    ApplyArgument,
                    StringComparison.Ordinal))
            {
                onApply();
            }
        };

        _shown = toast;
        Notifier().Show(toast);
    }

    /// <summary>
    /// Takes the restart toast off the screen. Its job is done the moment the
    /// buffered update is being applied, and a toast that survives on a nearly
    /// closed vault would still be asking the user the same question.
    /// </summary>
    public static void Dismiss()
    {
        _shown = null;
        try
        {
            // This must be the same app id the notifier uses, or the history lookup finds nothing.
            ToastNotificationManager.History.RemoveGroup(Group, "MelveLia.App");
        }
        catch (Exception)
        {
            // Best effort; the notification simply times out on its own.
        }
    }

    /// <summary>
    /// Tells the user the running version just changed. Only the first two of
    /// <paramref name="notes"/> are shown. An empty list is legal and normal,
    /// because the build has no embedded notes.
    /// </summary>
    public static void ShowUpdated(
        string label,
        IReadOnlyList<string> notes,
        System.Action onWhatsNew)
    {
        ArgumentNullException.ThrowIfNull(notes);
        ArgumentNullException.ThrowIfNull(onWhatsNew);
        ToastAumid.Ensure();

        var title = $"Updated to MelveLia {label}";
        // For example, notes ["A", "B", "C"] give the body "A B", and the third note is dropped.
        var body = notes.Count == 0
            ? "You have the latest version."
            : notes.Count == 1 ? notes[0] : string.Concat(notes[0], " ", notes[1]);

        // `whatsnew` travels with the notification itself, so a click on the
        // banner later still opens the notes.
        var actions = notes.Count == 0
            ? ""
            : "<actions>" +
              $"<action content=\"What's new\" arguments=\"{WhatsNewArgument}\" activationType=\"foreground\"/>" +
              $"<action content=\"Dismiss\" arguments=\"{DismissArgument}\" activationType=\"foreground\"/>" +
              "</actions>";
        var doc = new XmlDocument();
        doc.LoadXml(
            "<toast activationType=\"foreground\" launch=\"whatsnew\">" +
            "<visual><binding template=\"ToastGeneric\">" +
            $"<text>{XmlEscape(title)}</text><text>{XmlEscape(body)}</text>" +
            "</binding></visual>" +
            AlertSound.Xml(AlertSound.Ring("ch-notify-b")) +
            actions +
            "</toast>");
        var toast = new ToastNotification(doc)
        {
            Tag = "updated",
            Group = UpdatedGroup,

            // A tomorrow banner pressing on a day-old update is not a reveal.
            ExpirationTime = DateTimeOffset.Now.AddDays(1),
        };
        toast.Activated += (_, args) =>
        {
            // The notes check also covers launch="whatsnew", so a body click with no notes does
            // nothing.
            if (string.Equals(
                    (args as ToastActivatedEventArgs)?.Arguments ?? "",
                    WhatsNewArgument,
                    StringComparison.Ordinal) && notes.Count > 0)
            {
                onWhatsNew();
            }
        };
        _updated = toast;
        Notifier().Show(toast);
    }

    /// <summary>
    /// A manual check's result. Those checks run with no workspace
    /// window, so without this the reply lands in a card the workspace may not
    /// have. Clicking the toast opens About.
    /// </summary>
    public static void ShowCheckResult(string title, string body, System.Action onOpen)
    {
        ArgumentNullException.ThrowIfNull(onOpen);
        ToastAumid.Ensure();

        // The reply to a check replaces any progress toast still up: that one has
        // nothing to say any more, and left up it would read as still working.
        DismissDownloading();
        var doc = new XmlDocument();
        // The launch value equals AboutArgument, so a click on the body opens About.
        doc.LoadXml(
            "<toast activationType=\"foreground\" launch=\"about\">" +
            "<visual><binding template=\"ToastGeneric\">" +
            $"<text>{XmlEscape(title)}</text><text>{XmlEscape(body)}</text>" +
            "</binding></visual>" +
            AlertSound.Xml(AlertSound.Ring("ch-notify-b")) +
            "</toast>");

        // One slot under a fixed tag, so repeated checks cannot stack replies.
        // Short-lived anyway.
        var toast = new ToastNotification(doc)
        {
            Tag = "check",
            Group = CheckGroup,
            ExpirationTime = DateTimeOffset.Now.AddMinutes(10),
        };
        toast.Activated += (_, args) =>
        {
            if (string.Equals(
                    (args as ToastActivatedEventArgs)?.Arguments ?? "",
                    AboutArgument,
                    StringComparison.Ordinal))
            {
                onOpen();
            }
        };
        _check = toast;
        Notifier().Show(toast);
    }

    public const string CheckGroup = "melvelia-update-check";
    private const string AboutArgument = "about";
    private static ToastNotification? _check;

    /// <summary>
    /// A download shown with its progress bar. A download is long on
    /// a first-time update, and the main window's banner vanishes when that window
    /// closes or a theme swap rebuilds the shell. A toast belongs to Windows and
    /// outlives all of that, so this is the durable surface.
    /// </summary>
    public static void ShowDownloading(string label, double fraction, string status)
    {
        ToastAumid.Ensure();

        var doc = new XmlDocument();
        // The progress attributes are data-binding placeholders, not C# interpolation; this string
        // has no $. NotificationData.Values fills them by key, so the names must match
        // DownloadData exactly.
        doc.LoadXml(
            "<toast activationType=\"foreground\" launch=\"dismiss\">" +
            "<visual><binding template=\"ToastGeneric\">" +
            $"<text>{XmlEscape("Downloading MelveLia " + label)}</text>" +
            $"<text>{XmlEscape("You\'ll be told when it\'s ready to restart.")}</text>" +
            "<progress value=\"{progressValue}\" valueStringOverride=\"{progressValueString}\" " +
            "status=\"{progressStatus}\"/>" +
            "</binding></visual>" +
            AlertSound.Xml(AlertSound.Ring("ch-notify-b")) +
            "</toast>");

        // A fresh toast restarts at 1. Windows ignores data whose sequence number is lower than
        // the one it already shows, so every update must count upward from here.
        _downloadSequence = 1;
        var toast = new ToastNotification(doc)
        {
            Tag = DownloadTag,
            Group = DownloadGroup,
            Data = DownloadData(fraction, status, _downloadSequence),
            ExpirationTime = DateTimeOffset.Now.AddHours(1),
        };

        Notifier().Show(toast);
    }

    public static void UpdateDownloading(double fraction, string status)
    {
        // The pre-increment makes the first update 2, after the 1 used by ShowDownloading. Update
        // reports a missing toast through its result rather than recreating it.
        Notifier().Update(DownloadData(fraction, status, ++_downloadSequence), DownloadTag, DownloadGroup);
    }

    public static void DismissDownloading()
    {
        try
        {
            // Removing by group takes the download toast down whatever its tag.
            ToastNotificationManager.History.RemoveGroup(DownloadGroup, "MelveLia.App");
        }
        catch (Exception)
        {
        }
    }

    private static NotificationData DownloadData(double fraction, string status, uint sequence)
    {
        // For example, 0.4237 gives the value "0.424" and the text "42%". Invariant culture keeps
        // the decimal separator a dot in every locale.
        var clamped = Math.Clamp(fraction, 0, 1);
        var data = new NotificationData { SequenceNumber = sequence };
        data.Values["progressValue"] = clamped.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        data.Values["progressValueString"] = $"{(int)Math.Round(clamped * 100)}%";
        data.Values["progressStatus"] = status;
        return data;
    }

    public const string DownloadGroup = "melvelia-update-download";
    private const string DownloadTag = "download";
    private static uint _downloadSequence;

    // The AUMID is what lets Windows attribute the toast to MelveLia and find the
    // activation handlers above; without it a click does nothing and the notice
    // looks broken rather than ignored.
    private static ToastNotifier Notifier()
    {
        try
        {
            return ToastNotificationManager.CreateToastNotifier("MelveLia.App");
        }
        catch (Exception)
        {
            return ToastNotificationManager.CreateToastNotifier();
        }
    }

    private static string XmlEscape(string value)
    {
        var builder = new System.Text.StringBuilder(value.Length + 8);
        foreach (var ch in value)
        {
            // All five XML special characters are escaped, so titles, notes and status text stay
            // plain text inside the toast XML.
            builder.Append(ch switch
            {
                '&' => "&amp;",
                '<' => "&lt;",
                '>' => "&gt;",
                '"' => "&quot;",
                '\'' => "&apos;",
                _ => ch.ToString(),
            });
        }

        return builder.ToString();
    }
}
