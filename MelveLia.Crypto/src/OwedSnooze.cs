namespace MelveLia.Crypto;

/// <summary>
/// A reminder occurrence the user snoozed locally, kept until it is no longer useful.
/// </summary>
/// <param name="OccurrenceId">The occurrence the user snoozed. Entries are matched on this id by <see cref="Add"/>.</param>
/// <param name="RingAt">When the app said the line would ring back.</param>
public sealed record OwedSnooze(string OccurrenceId, DateTimeOffset RingAt)
{
    /// <summary>
    /// How long a snooze is kept after its ring time: 48 hours.
    /// </summary>
    public static readonly TimeSpan Useful = TimeSpan.FromHours(48);

    /// <summary>
    /// Record a snooze the user just answered, replacing whatever was already owed against the same occurrence.
    ///
    /// Any earlier entry for the same occurrence is removed and the new one is appended at the end.
    /// </summary>
    public static IReadOnlyList<OwedSnooze> Add(IEnumerable<OwedSnooze> owed, OwedSnooze next)
    {
        ArgumentNullException.ThrowIfNull(owed);
        ArgumentNullException.ThrowIfNull(next);

        // Ids are compared ordinally, so occurrences differing only by case are kept apart. The
        // order of the other entries is kept.
        return owed.Where(o => o.OccurrenceId != next.OccurrenceId).Append(next).ToList();
    }

    /// <summary>
    /// The entries that are still owed at <paramref name="now"/>: those whose ring time is less than
    /// <see cref="Useful"/> in the past. An entry exactly 48 hours old is dropped.
    /// </summary>
    public static IReadOnlyList<OwedSnooze> Current(IEnumerable<OwedSnooze> owed, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(owed);

        // For a ring at 10:00, the entry is still owed at 09:59 two days later and is dropped at
        // 10:00. A ring time still in the future gives a negative span and is kept.
        return owed.Where(o => now - o.RingAt < Useful).ToList();
    }
}

/// <summary><see cref="OwedSnooze.Current"/> called on the list held.</summary>
public static class OwedSnoozes
{
    public static IReadOnlyList<OwedSnooze> Current(this IReadOnlyList<OwedSnooze> owed, DateTimeOffset now) => OwedSnooze.Current(owed, now);
}
