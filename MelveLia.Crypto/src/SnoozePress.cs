using System.Globalization;
using System.Text;

namespace MelveLia.Crypto;

/// <summary>
/// The small payload carried by a snooze button on a reminder's toast – what the OS
/// gives back when the button is pressed – and the rule for turning it into another one.
///
/// It travels as the toast's launch arguments, so it must carry everything a later ring
/// needs: the ring is rebuilt from this and from <see cref="SnoozedOccurrence"/> alone.
/// Because a toast can survive into another identity scope, the payload names both the
/// item and the signed-in user, and is checked against them before it is trusted.
///
/// The encoding is deliberately not JSON: Windows hands the arguments to us as one string,
/// and the escaping here is the shape that survives that trip untouched and cannot
/// collide with any other argument a toast carries.
/// </summary>
public sealed record SnoozePress(
    string OccurrenceId,
    int Minutes,
    long ItemId,
    long UserId,
    string Title,
    bool ReadOnly = false)
{
    /// <summary>
    /// The title a toast may carry. Clipped rather than refused, so an over-long title
    /// still snoozes – and so the title held for a later toast is the one shown, not a
    /// longer one that appears once and is then corrected.
    /// </summary>
    public const int MaxTitle = 120;

    /// <summary>
    /// The furthest ahead a single press may reach, so a payload crafted outside the
    /// toast cannot push a ring out to a date no calendar renders.
    /// </summary>
    public const int MaxMinutes = 24 * 60;

    /// <summary>
    /// The longest occurrence id a press may carry, including any snooze suffix.
    /// </summary>
    private const int MaxOccurrenceId = 200;

    /// <summary>
    /// Matched ordinally and case-sensitively, so only payloads written by Encode are recognised.
    /// </summary>
    private const string Prefix = "melvelia-snooze:";

    /// <summary>Build a press for a reminder's identity, for attaching to its toast.</summary>
    public static string? For(NativeAssignment assignment, long userId)
    {
        ArgumentNullException.ThrowIfNull(assignment);
        // Non-task kinds get no payload, so the caller attaches no snooze button.
        if (assignment.Kind != NativeAssignmentKind.Task)
        {
            return null;  // reminders only; a list caches no per-occurrence identity to return to
        }
        return new SnoozePress(
            assignment.OccurrenceId,
            assignment.SnoozeMinutes,
            assignment.ItemId,
            userId,
            Clip(assignment.Title, MaxTitle),
            assignment.ReadOnly).Encode();
    }

    /// <summary>
    /// The reminder this press is another ring of, at the instant the press was made and
    /// rings again <see cref="Minutes"/> later. Its occurrence is snoozed.
    /// </summary>
    public NativeAssignment Ring(DateTimeOffset pressedAt)
    {
        // RingAt drops sub-seconds, so two parses of the same press give the same snoozed id.
        var ringAt = SnoozedOccurrence.RingAt(pressedAt, Minutes);
        // Fields the press does not carry are left zero or empty.
        return new NativeAssignment(
            SnoozedOccurrence.For(OccurrenceId, ringAt), ringAt, ItemId, 0,
            Title, "", "", "", 0, NativeAssignmentKind.Task, Minutes, ReadOnly);
    }

    public string Encode()
    {
        var sb = new StringBuilder(Prefix);
        // The id and the title are escaped because they may contain '&' or '='. Numbers use
        // invariant culture so the digits never vary by locale.
        sb.Append("o=").Append(Uri.EscapeDataString(OccurrenceId));
        sb.Append("&m=").Append(Minutes.ToString(CultureInfo.InvariantCulture));
        sb.Append("&i=").Append(ItemId.ToString(CultureInfo.InvariantCulture));
        sb.Append("&u=").Append(UserId.ToString(CultureInfo.InvariantCulture));
        sb.Append("&t=").Append(Uri.EscapeDataString(Title));
        // Omitted when false; the parser defaults a missing r to false.
        if (ReadOnly)
        {
            sb.Append("&r=1");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Read a press back from toast launch arguments. False for anything that is not one,
    /// and for one whose values are unusable – an occurrence id that belongs to another
    /// item, no usable minutes, no identity to check.
    ///
    /// The user id is checked by the caller, and this type deliberately returns it
    /// uninterpreted: there is no signed-in user type in this assembly.
    /// </summary>
    public static bool TryParse(string? arguments, out SnoozePress? press)
    {
        press = null;
        if (string.IsNullOrEmpty(arguments) || !arguments.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        string? occurrenceId = null;
        string? title = null;
        int minutes = 0;
        long itemId = 0;
        // Starts at -1 so a payload with no u fails the check below.
        var userId = -1L;
        var readOnly = false;
        foreach (var pair in arguments[Prefix.Length..].Split(
                     '&', StringSplitOptions.RemoveEmptyEntries))
        {
            var at = pair.IndexOf('=');
            // A pair without '=' rejects the whole payload, while unknown keys are skipped. A
            // repeated key keeps its last value.
            if (at < 0)
            {
                return false;
            }
            var value = pair[(at + 1)..];
            switch (pair[..at])
            {
                case "o": occurrenceId = Uri.UnescapeDataString(value); break;
                // NumberStyles.None refuses signs and spaces. A failed parse leaves 0, which the
                // minutes range below refuses.
                case "m": int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out minutes); break;
                // A failed parse leaves 0, which NamesItem refuses.
                case "i": long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out itemId); break;
                case "u":
                    // A failed TryParse writes 0, which would pass the userId < 0 check, so it is
                    // forced back to -1.
                    if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out userId))
                    {
                        userId = -1;
                    }
                    break;
                case "t": title = Uri.UnescapeDataString(value); break;
                case "r": readOnly = value == "1"; break;
            }
        }

        // IsOccurrenceId runs first, which makes the ! on occurrenceId sound.
        if (!IsOccurrenceId(occurrenceId)
            || !NamesItem(occurrenceId!, itemId)
            || minutes is < 1 or > MaxMinutes
            || userId < 0)
        {
            return false;
        }

        press = new SnoozePress(
            occurrenceId!, minutes, itemId, userId,
            string.IsNullOrWhiteSpace(title) ? "MelveLia reminder" : Clip(title, MaxTitle),
            readOnly);
        return true;
    }

    /// <summary>
    /// Whether a value can be an occurrence id at all: not blank, no longer than the
    /// bound, and free of control and whitespace characters. It must not trust any other
    /// gate to have been applied first.
    /// </summary>
    public static bool IsOccurrenceId(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= MaxOccurrenceId
        && value.All(c => !char.IsControl(c) && !char.IsWhiteSpace(c));

    /// <summary>
    /// The digits before the first underscore must equal itemId. Both "42_20260610" and
    /// "42_20260610~1776074400" name item 42; "0_x" and "+42_x" do not.
    /// </summary>
    internal static bool NamesItem(string occurrenceId, long itemId)
    {
        var underscore = occurrenceId.IndexOf('_');
        return underscore > 0 && itemId > 0
            && long.TryParse(occurrenceId[..underscore], NumberStyles.None,
                CultureInfo.InvariantCulture, out var named) && named == itemId;
    }

    /// <summary>
    /// Trims, then counts UTF-16 units. A 130-unit title keeps 120 units, or 119 if unit 120 is a
    /// high surrogate.
    /// </summary>
    internal static string Clip(string text, int max)
    {
        var trimmed = text.Trim();
        return trimmed.Length <= max
            ? trimmed
            // Never strand half a surrogate pair at the cut.
            : trimmed[..(char.IsHighSurrogate(trimmed[max - 1]) ? max - 1 : max)];
    }
}
