using System.Globalization;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using MelveLia.Crypto;

namespace MelveLia.App.Reminders;

/// <summary>
/// What a reminder's toast does when pressed: its body opens <see cref="OpenUrl"/>, and its buttons
/// carry a snooze and a completion press when the reminder takes them.
/// </summary>
public sealed record ToastButtons(string OpenUrl, string? Snooze, string SnoozeLabel, string? Complete)
{
    /// <summary>
    /// The Complete button is added only when CompletePress.Shows allows it, and its title is
    /// clipped to SnoozePress.MaxTitle.
    /// </summary>
    public static ToastButtons For(string origin, NativeAssignment assignment, long userId, bool canComplete)
        => new(NativeReminderUrls.OpenFor(origin, assignment, userId),
            SnoozePress.For(assignment, userId),
            SnoozeWords.Button(assignment.SnoozeMinutes),
            CompletePress.Shows(assignment, canComplete)
                ? new CompletePress(assignment.OccurrenceId, assignment.ItemId, userId, SnoozePress.Clip(assignment.Title, SnoozePress.MaxTitle)).Encode()
                : null);
}

/// <summary>The toast XML of a reminder and of a notice.</summary>
public static class ToastXml
{
    /// <summary>A reminder: stays on screen until answered, with its snooze and complete buttons.</summary>
    public static string Reminder(string title, string body, ToastButtons buttons, string audioXml)
    {
        // The launch value is what a body tap carries, and the reminder scenario keeps the toast
        // on screen until it is answered. Attr escapes the quote, ampersand and angle characters.
        var xml = new StringBuilder($"<toast launch=\"{Attr(buttons.OpenUrl)}\" activationType=\"foreground\" scenario=\"reminder\">");
        Visual(xml, title, body);
        xml.Append("<actions>");
        if (buttons.Snooze is { } snooze) Action(xml, buttons.SnoozeLabel, snooze);
        if (buttons.Complete is { } complete) Action(xml, "Complete", complete);
        // A system activation is handled by the shell, so pressing Dismiss never reaches the app.
        xml.Append("<action content=\"Dismiss\" arguments=\"dismiss\" activationType=\"system\"/>");
        // The audio fragment is appended unescaped, so it must be well-formed XML or empty.
        xml.Append("</actions>").Append(audioXml).Append("</toast>");
        return xml.ToString();
    }

    /// <summary>A notice: opens <paramref name="openUrl"/> when pressed, if there is one.</summary>
    public static string Notice(string title, string body, string? openUrl, string audioXml)
    {
        // Without openUrl there is no launch value, so a tap carries no arguments.
        var xml = new StringBuilder(openUrl is null ? "<toast>" : $"<toast launch=\"{Attr(openUrl)}\" activationType=\"foreground\">");
        Visual(xml, title, body);
        return xml.Append(audioXml).Append("</toast>").ToString();
    }

    static void Visual(StringBuilder xml, string title, string body)
        => xml.Append("<visual><binding template=\"ToastGeneric\">")
            .Append($"<text>{SecurityElement.Escape(title)}</text><text>{SecurityElement.Escape(body)}</text>")
            .Append("</binding></visual>");

    static void Action(StringBuilder xml, string content, string arguments)
        => xml.Append($"<action content=\"{Attr(content)}\" arguments=\"{Attr(arguments)}\" activationType=\"foreground\"/>");

    static string Attr(string value) => SecurityElement.Escape(value);
}

/// <summary>Reads a delivered reminder toast back.</summary>
public static class ReminderToastActions
{
    /// <summary>The occurrence a delivered toast's buttons name, or null when it names none or is not readable.</summary>
    public static string? OccurrenceShown(string? toastXml)
    {
        if (string.IsNullOrEmpty(toastXml)) return null;
        try
        {
            // The first action whose arguments parse as a press wins, and snooze is tried before
            // complete.
            foreach (var action in XDocument.Parse(toastXml).Descendants("action"))
            {
                var arguments = (string?)action.Attribute("arguments");
                if (SnoozePress.TryParse(arguments, out var snooze)) return snooze!.OccurrenceId;
                if (CompletePress.TryParse(arguments, out var complete)) return complete.OccurrenceId;
            }
        }
        catch (XmlException) { }
        return null;
    }
}

/// <summary>The addresses a reminder opens on the site.</summary>
public static class NativeReminderUrls
{
    /// <summary>The reminder's own page when the server gave one on this origin, else its task's.</summary>
    public static string OpenFor(string origin, NativeAssignment assignment, long userId)
    {
        // The server's own URL is used only when it is an allowed site URL on the same normalised
        // origin; otherwise the task page is opened.
        if (SiteOrigin.IsAllowedSiteUrl(assignment.Url)
            && string.Equals(SiteOrigin.Normalize(new Uri(assignment.Url).GetLeftPart(UriPartial.Authority)), SiteOrigin.Normalize(origin), StringComparison.Ordinal))
            return SiteOrigin.MarkWindowsHost(assignment.Url);
        return OpenTask(origin, assignment.ItemId, userId);
    }

    /// <summary>The task's page, for the user it was sent to; empty when the origin is not one of ours.</summary>
    public static string OpenTask(string origin, long itemId, long userId)
    {
        // An origin that does not normalise gives an empty address.
        if (SiteOrigin.Normalize(origin) is not { } site) return "";
        var url = $"{site}/app/tasks/{itemId.ToString(CultureInfo.InvariantCulture)}";
        // The user is added only for positive ids. For example, item 42 for user 7 gives
        // "/app/tasks/42?u=7" after the site, before MarkWindowsHost.
        if (userId > 0) url += "?u=" + userId.ToString(CultureInfo.InvariantCulture);
        return SiteOrigin.MarkWindowsHost(url);
    }
}

/// <summary>What a notification activation asks for, by its arguments.</summary>
public static class ToastActivation
{
    public static ToastActivationKind Classify(string? arguments)
    {
        // The checks run in order: blank, the set-up argument, a press, then an allowed site URL.
        // Anything else is ignored.
        if (string.IsNullOrWhiteSpace(arguments)) return ToastActivationKind.Ignore;
        if (arguments == DeviceLinkAsk.SetUpArgument) return ToastActivationKind.SetUp;
        if (CompletePress.TryParse(arguments, out _) || SnoozePress.TryParse(arguments, out _)) return ToastActivationKind.Press;
        return SiteOrigin.IsAllowedSiteUrl(arguments) ? ToastActivationKind.Open : ToastActivationKind.Ignore;
    }
}
