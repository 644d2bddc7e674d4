namespace MelveLia.Crypto;

/// <summary>
/// The settings row and the two-step ask about letting this PC ring reminders.
///
/// Pure on purpose: the caller supplies the clock, the persisted answer and the status read,
/// so all of this can be tested without a process. What stays in this file is the thresholds,
/// the strings, and the decisions made from them.
/// </summary>
public static class DeviceLinkAsk
{
    /// <summary>The control's label.</summary>
    public const string RowTitle = "Let MelveLia ring reminders on this PC";

    /// <summary>The control's description.</summary>
    public const string RowDescription =
        "Your browser stays quiet for task reminders, birthdays and Keep in touch. " +
        "If MelveLia might have missed one, your browser rings it too.";

    /// <summary>The linked state: the row becomes a committed description.</summary>
    public const string RowLinked = "MelveLia for Windows rings reminders on this PC.";

    /// <summary>The row's one plain button, and the link the dialog offers.</summary>
    public const string SetUpLabel = "Set up";

    /// <summary>The dialog's title.</summary>
    public const string AskTitle = "Hearing reminders twice on this PC?";

    /// <summary>The dialog's body.</summary>
    public const string AskBody = "MelveLia can ring them, and your browser can stay quiet.";

    /// <summary>The argument a Yes runs with.</summary>
    public const string SetUpArgument = "dk-link-setup";

    /// <summary>
    /// After a ring, a reminder is re-checked once, at +60s, so a late ring is not taken for a
    /// missed one.
    /// </summary>
    public static readonly TimeSpan AfterRing = TimeSpan.FromSeconds(60);

    /// <summary>How often this answer is asked again.</summary>
    public static readonly TimeSpan RecheckEvery = TimeSpan.FromHours(24);

    /// <summary>
    /// How often the row re-asks the endpoint while the settings page is open: once every 30
    /// seconds. The caller keeps its normal tick and gates each read through
    /// <see cref="ShouldReadRow"/>.
    /// </summary>
    public static readonly TimeSpan RowRetryEvery = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Whether the row should read the endpoint now: only while it is showing, the account is
    /// connected, no answer has landed yet, and the last try is at least
    /// <see cref="RowRetryEvery"/> ago.
    /// </summary>
    public static bool ShouldReadRow(bool showing, bool connected, bool answered, DateTimeOffset lastTry, DateTimeOffset now) =>
        showing && connected && !answered && now - lastTry >= RowRetryEvery;

    /// <summary>
    /// Of the row's last answer, only the one asked about the connection this machine now has
    /// is believed. The comparison ignores case.
    /// </summary>
    public static bool AnswerIsFor(string? answeredFor, string? connectedAs) =>
        string.Equals(answeredFor, connectedAs, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether to ask, given what the endpoint knows right now: there is a device to link to,
    /// none is linked yet, the user was not asked before, and no linked state was ever seen.
    /// </summary>
    public static bool ShouldAsk(DeviceLinkAskState state, DeviceLinkStatus? status)
    {
        // The state check comes first, so a null state throws even when status is null.
        ArgumentNullException.ThrowIfNull(state);
        // A null status means nothing was read, and it never asks. Only Offer true with exactly
        // zero linked asks. Once Asked or SawLinked is set, this returns false for every later
        // status.
        return status is { Offer: true, Linked: 0 } && !state.Asked && !state.SawLinked;
    }

    /// <summary>
    /// Records that the PC is linked, so no future status read can offer what the device
    /// already said yes to. Idempotent: an already-remembered seen-true changes nothing, so the
    /// caller may persist only on an actual change.
    /// </summary>
    public static DeviceLinkAskState Observe(DeviceLinkAskState state, DeviceLinkStatus? status)
    {
        ArgumentNullException.ThrowIfNull(state);
        // A null status, zero linked, or an already-set flag returns the same instance unchanged.
        // A later read of zero linked never clears SawLinked, so the ask stays off once a link was
        // seen.
        return status is { Linked: > 0 } && !state.SawLinked
            ? state with { SawLinked = true }
            : state;
    }
}
