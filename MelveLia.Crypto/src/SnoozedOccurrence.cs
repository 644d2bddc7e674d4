using System.Globalization;

namespace MelveLia.Crypto;

/// <summary>
/// A snoozed occurrence's identity.
///
/// A snoozed ring is the same calendar moment returning ten minutes later, so the
/// client renders it without re-solving any recurrence. It therefore needs an
/// identity of its own that still recognises it as the same occurrence. The natural
/// key is the occurrence's own identity with a suffix – "<c>42_20260610</c>"
/// snoozed becomes "<c>42_20260610~1776074400</c>", the separator being a character
/// no occurrence id contains.
///
/// The rule the rest of the app depends on: appending is reversible. Removing
/// everything from the separator onwards always yields the original identity, so an
/// override, a dismissal, a completion or an edit found for "the occurrence" is found
/// for every snooze of that occurrence without any survey knowing snoozes exist.
/// rrule.js has no notion of this, and embedding the suffix in a date would be an ISO
/// to local-civil conversion like the ones this identity exists to prevent.
/// </summary>
public static class SnoozedOccurrence
{
    /// <summary>Chosen so that no plain occurrence id can ever contain it.</summary>
    private const char Separator = '~';

    /// <summary>
    /// The occurrence this one was snoozed from. An id that was never snoozed is
    /// returned unchanged, which is what makes the rule uniform across snoozed and
    /// unsnoozed ids.
    /// </summary>
    public static string Base(string occurrenceId)
    {
        // Cuts at the first separator. Since For always starts from Base, a snooze of a snooze
        // never carries two suffixes.
        ArgumentNullException.ThrowIfNull(occurrenceId);
        var at = occurrenceId.IndexOf(Separator);
        // For example, "42_20260610~1776074400" gives "42_20260610", and "42_20260610" comes back
        // as is.
        return at < 0 ? occurrenceId : occurrenceId[..at];
    }

    public static bool IsSnoozed(string occurrenceId)
    {
        ArgumentNullException.ThrowIfNull(occurrenceId);
        // Any '~' counts, because no plain occurrence id contains one.
        return occurrenceId.Contains(Separator);
    }

    /// <summary>The snoozed identity for a ring at <paramref name="ringAt"/>.</summary>
    public static string For(string occurrenceId, DateTimeOffset ringAt) =>
        $"{Base(occurrenceId)}{Separator}{ringAt.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)}";

    /// <summary>When a press of <paramref name="minutes"/> at <paramref name="pressedAt"/> rings.</summary>
    public static DateTimeOffset RingAt(DateTimeOffset pressedAt, int minutes) =>
        // Second precision, so the identity is stable whatever sub-second moment the
        // press happened to land on.
        DateTimeOffset.FromUnixTimeSeconds(pressedAt.ToUnixTimeSeconds()).AddMinutes(minutes);
}

/// <summary>
/// The words a snooze button says, and the defaults. <c>Snooze 10 min</c>
/// as a distinct labelled choice and never a timed default or an undo countdown –
/// "Existing native 10-minutes-snooze behaviors are not acceptable".
/// </summary>
public static class SnoozeWords
{
    /// <summary>What a snooze does when its press carried no minutes.</summary>
    public const int DefaultMinutes = 10;

    /// <summary>
    /// The label of the submenu's last entry, which opens a picker and snoozes until
    /// the chosen instant. "Custom…" was wrong, because by this point the entry's entire
    /// contents are "when?". "Other time" describes the action and nothing else.
    /// </summary>
    public const string OtherTime = "Other time…";

    /// <summary>
    /// Whole hours read as hours. For example, 60 gives "Snooze 1 hour", 120 "Snooze 2 hours", 90
    /// "Snooze 90 min". Zero divides evenly and reads "Snooze 0 hours".
    /// </summary>
    public static string Button(int minutes)
    {
        if (minutes % 60 != 0)
        {
            // Invariant culture keeps the digits the same on every locale.
            return $"Snooze {minutes.ToString(CultureInfo.InvariantCulture)} min";
        }
        var hours = minutes / 60;
        return $"Snooze {hours.ToString(CultureInfo.InvariantCulture)} " +
               (hours == 1 ? "hour" : "hours");
    }
}
