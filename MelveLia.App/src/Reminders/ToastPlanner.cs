using System.Security.Cryptography;
using System.Text;
using MelveLia.Crypto;

namespace MelveLia.App.Reminders;

/// <summary>What one step of a plan does to the Windows schedule.</summary>
public enum ToastPlanAction
{
    /// <summary>Put a reminder on the schedule.</summary>
    Add,

    /// <summary>Take an armed toast off and put it back with its new time or content.</summary>
    Retime,

    /// <summary>The armed toast stands as it is; only the record changes (a hold the feed has caught up with).</summary>
    Refresh,

    /// <summary>Take an armed toast off the schedule.</summary>
    TakeBack,

    /// <summary>Too near its time to be armed: this process rings it.</summary>
    GapFiller,
}

/// <summary>One step of a plan, for one occurrence.</summary>
public sealed record ToastPlanEntry(ToastPlanAction Action, string ToastId, string OccurrenceId, NativeAssignment? Assignment);

/// <summary>
/// The pure half of the reminder service: from the assignment set and what is armed, what to add,
/// retime and take back, what this process rings itself, and when.
/// </summary>
public static class ToastPlanner
{
    /// <summary>How long before its time an armed toast is taken back for this process to ring, and the nearest time a toast is armed for.</summary>
    public static readonly TimeSpan TakeBackMargin = TimeSpan.FromMinutes(2);

    /// <summary>How long a toast stays in the notification centre after it fires, and how late a missed reminder is still rung.</summary>
    public static readonly TimeSpan ExpiryAfterFiring = TimeSpan.FromHours(24);

    /// <summary>How long a snooze the server accepted is held, so a read that does not carry it yet does not take it back.</summary>
    public static readonly TimeSpan SnoozeSettle = TimeSpan.FromMinutes(2);

    /// <summary>
    /// The schedule id of an occurrence: short, because Windows takes at most 16 characters for a
    /// scheduled toast's id, and the same for the same occurrence on every run.
    /// </summary>
    public static string ToastId(string occurrenceId)
        => "dk" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(occurrenceId)))[..14];

    /// <summary>The second line of a reminder's toast.</summary>
    public static string BodyFor(NativeAssignment assignment)
    {
        var parts = new[] { assignment.Body, assignment.ListName }
            .Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()).Distinct().ToList();
        if (parts.Count > 0) return string.Join(" · ", parts);
        return assignment.IsBirthday ? "Birthday" : assignment.IsReachOut ? "Keep in touch" : "Task reminder";
    }

    /// <summary>
    /// A short stamp of everything an armed toast shows: the server's revision of the occurrence and
    /// what this PC adds to it. A toast whose stamp changed is armed again.
    /// </summary>
    public static string BakedRevision(string revision, string openUrl, int snoozeMinutes, bool completable)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{revision}\n{openUrl}\n{snoozeMinutes}\n{(completable ? 1 : 0)}")))[..16];

    /// <summary>The set with every assignment stamped with its <see cref="BakedRevision"/>.</summary>
    public static NativeAssignmentSet Bake(NativeAssignmentSet set, Func<NativeAssignment, string> openUrlFor, bool canComplete)
        => set with
        {
            Assignments = set.Assignments
                .Select(a => a with { Revision = BakedRevision(a.Revision, openUrlFor(a), a.SnoozeMinutes, CompletePress.Shows(a, canComplete)) })
                .ToList(),
        };

    /// <summary>The set without the occurrences already rung here; those are returned in <paramref name="retrying"/>.</summary>
    public static NativeAssignmentSet WithoutRung(NativeAssignmentSet set, IReadOnlyCollection<string> rungIds, out IReadOnlyList<NativeAssignment> retrying)
    {
        var rung = rungIds.ToHashSet(StringComparer.Ordinal);
        retrying = set.Assignments.Where(a => rung.Contains(a.OccurrenceId)).ToList();
        return set with { Assignments = set.Assignments.Where(a => !rung.Contains(a.OccurrenceId)).ToList() };
    }

    /// <summary>
    /// What is armed: the remembered toasts Windows still holds. A toast Windows holds that the record
    /// lost (a stop between arming and writing) is taken in when the plan names it, with no time, so
    /// the plan arms it again rather than trusting a copy nothing described.
    /// </summary>
    public static IReadOnlyList<ScheduledToast> Reconcile(IReadOnlyList<ScheduledToast> remembered, IReadOnlyList<string> onSchedule, NativeAssignmentSet? planned)
    {
        var held = onSchedule.ToHashSet(StringComparer.Ordinal);
        var armed = remembered.Where(r => held.Contains(r.ToastId)).ToList();
        if (planned is null) return armed;

        var known = armed.Select(a => a.ToastId).ToHashSet(StringComparer.Ordinal);
        foreach (var a in planned.Assignments)
        {
            var id = ToastId(a.OccurrenceId);
            if (held.Contains(id) && known.Add(id)) armed.Add(new ScheduledToast(id, a.OccurrenceId, DateTimeOffset.MinValue));
        }
        return armed;
    }

    /// <summary>
    /// The steps that bring the schedule to <paramref name="planned"/>: the earliest
    /// <paramref name="cap"/> reminders armed, each at its time and content; those too near to arm left
    /// to this process; the rest taken back. A snooze still held keeps its toast and keeps the
    /// occurrence it was snoozed from off the schedule.
    /// </summary>
    public static IReadOnlyList<ToastPlanEntry> Plan(NativeAssignmentSet planned, IReadOnlyList<ScheduledToast> armed, DateTimeOffset now, int cap)
    {
        var byOccurrence = armed.GroupBy(a => a.OccurrenceId, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var wanted = planned.Assignments
            .Where(a => !KeptOff(a, armed, now))
            .GroupBy(a => a.OccurrenceId, StringComparer.Ordinal).Select(g => g.First())
            .OrderBy(a => a.FireAt).Take(cap)
            .ToList();

        var plan = new List<ToastPlanEntry>();
        foreach (var a in wanted)
        {
            var id = ToastId(a.OccurrenceId);
            byOccurrence.TryGetValue(a.OccurrenceId, out var on);
            var same = on is not null && on.FireAt == a.FireAt && on.Revision == a.Revision;

            if (a.FireAt - now < TakeBackMargin)
            {
                // Too near to arm: an armed copy that is still right rings as it is, anything else is this process's.
                if (on is not null && !same) plan.Add(new(ToastPlanAction.TakeBack, on.ToastId, a.OccurrenceId, null));
                if (on is null || !same) plan.Add(new(ToastPlanAction.GapFiller, id, a.OccurrenceId, a));
            }
            else if (on is null) plan.Add(new(ToastPlanAction.Add, id, a.OccurrenceId, a));
            else if (!same) plan.Add(new(ToastPlanAction.Retime, id, a.OccurrenceId, a));
            else if (on.HoldUntil is not null) plan.Add(new(ToastPlanAction.Refresh, id, a.OccurrenceId, a));
        }

        var keep = wanted.Select(a => a.OccurrenceId).ToHashSet(StringComparer.Ordinal);
        foreach (var a in armed)
            if (!keep.Contains(a.OccurrenceId) && !(a.HoldUntil > now))
                plan.Add(new(ToastPlanAction.TakeBack, a.ToastId, a.OccurrenceId, null));

        return plan;
    }

    /// <summary>What is armed once <paramref name="entries"/> have been carried out; added toasts are stamped with <paramref name="zone"/>.</summary>
    public static IReadOnlyList<ScheduledToast> Apply(IReadOnlyList<ScheduledToast> armed, IEnumerable<ToastPlanEntry> entries, string? zone = null)
    {
        var result = armed.ToList();
        foreach (var e in entries)
        {
            switch (e.Action)
            {
                case ToastPlanAction.Add or ToastPlanAction.Retime when e.Assignment is { } a:
                    result.RemoveAll(t => t.OccurrenceId == e.OccurrenceId || t.ToastId == e.ToastId);
                    result.Add(new ScheduledToast(e.ToastId, e.OccurrenceId, a.FireAt) { Revision = a.Revision, Zone = zone });
                    break;
                case ToastPlanAction.Refresh:
                    var at = result.FindIndex(t => t.OccurrenceId == e.OccurrenceId);
                    if (at >= 0) result[at] = result[at] with { HoldUntil = null };
                    break;
                case ToastPlanAction.TakeBack:
                    result.RemoveAll(t => t.OccurrenceId == e.OccurrenceId || t.ToastId == e.ToastId);
                    break;
            }
        }
        return result;
    }

    /// <summary>Every armed toast the set carries at the time it is armed for is stamped with the set's zone.</summary>
    public static IReadOnlyList<ScheduledToast> StampZone(IReadOnlyList<ScheduledToast> armed, NativeAssignmentSet set)
    {
        var fireAt = set.Assignments.GroupBy(a => a.OccurrenceId, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().FireAt, StringComparer.Ordinal);
        return armed.Select(a => fireAt.TryGetValue(a.OccurrenceId, out var at) && at == a.FireAt ? a with { Zone = set.Zone } : a).ToList();
    }

    /// <summary>Holds an armed toast until the later of its hold and <paramref name="until"/>: neither a read nor the plan takes it back before then.</summary>
    public static IReadOnlyList<ScheduledToast> Hold(IReadOnlyList<ScheduledToast> armed, string occurrenceId, DateTimeOffset until)
        => armed.Select(a => a.OccurrenceId == occurrenceId ? a with { HoldUntil = a.HoldUntil > until ? a.HoldUntil : until } : a).ToList();

    /// <summary>The toasts a snooze of <paramref name="occurrenceId"/> replaces: every one still to come of the same occurrence.</summary>
    public static IEnumerable<ToastPlanEntry> ReplacedBySnooze(IReadOnlyList<ScheduledToast> armed, string occurrenceId, DateTimeOffset now)
    {
        var root = SnoozedOccurrence.Base(occurrenceId);
        return armed.Where(a => a.FireAt > now && SnoozedOccurrence.Base(a.OccurrenceId) == root)
            .Select(a => new ToastPlanEntry(ToastPlanAction.TakeBack, a.ToastId, a.OccurrenceId, null))
            .ToList();
    }

    /// <summary>The armed reminders inside the take-back margin whose assignment is known, for this process to ring instead.</summary>
    public static IReadOnlyList<NativeAssignment> TakeBack(IReadOnlyList<ScheduledToast> armed, IReadOnlyDictionary<string, NativeAssignment> known, DateTimeOffset now)
        => armed.Where(a => a.FireAt > now && a.FireAt - now <= TakeBackMargin)
            .Select(a => known.TryGetValue(a.OccurrenceId, out var item) ? item : null)
            .OfType<NativeAssignment>()
            .ToList();

    /// <summary>How long until the next armed toast enters the take-back margin; null when none will.</summary>
    public static TimeSpan? NextTakeBack(IReadOnlyList<ScheduledToast> armed, DateTimeOffset now)
    {
        var next = armed.Where(a => a.FireAt - TakeBackMargin > now).Select(a => (DateTimeOffset?)(a.FireAt - TakeBackMargin)).Min();
        return next - now;
    }

    /// <summary>
    /// The earliest reminder of the set this process has to ring: not armed, not rung here, not held
    /// off by a snooze, not past its expiry, and when already due, not one the server says rang elsewhere.
    /// </summary>
    public static NativeAssignment? GapFiller(NativeAssignmentSet set, IReadOnlyList<ScheduledToast> armed, DateTimeOffset now, IReadOnlyCollection<string> rungIds)
        => Unarmed(set, armed, now, rungIds).MinBy(a => a.FireAt);

    /// <summary>Everything the gap-filler rings along with <paramref name="fired"/>: each reminder of <see cref="GapFiller"/>'s kind due by now or by its time.</summary>
    public static IReadOnlyList<NativeAssignment> DueWith(NativeAssignmentSet set, IReadOnlyList<ScheduledToast> armed, NativeAssignment fired, DateTimeOffset now, IReadOnlyCollection<string> rungIds)
    {
        var by = fired.FireAt > now ? fired.FireAt : now;
        return Unarmed(set, armed, now, rungIds).Where(a => a.FireAt <= by).OrderBy(a => a.FireAt).ToList();
    }

    /// <summary>The armed toasts whose time has passed in the zone the PC is in now, though Windows would ring them later at the time of the zone they were armed in.</summary>
    public static IReadOnlyList<StrandedToast> Stranded(IReadOnlyList<ScheduledToast> armed, NativeAssignmentSet set, IReadOnlyCollection<string> rungIds, DateTimeOffset now)
        => armed.Where(a => a.FireAt > now && !rungIds.Contains(a.OccurrenceId))
            .Select(a => WallClockHere(a.FireAt, a.Zone, set.Zone) is { } here && here <= now ? new StrandedToast(a, here) : null)
            .OfType<StrandedToast>()
            .ToList();

    /// <summary>The same for reminders this process holds (taken back, or on the gap-filler), held in <paramref name="heldZone"/>.</summary>
    public static IReadOnlyList<StrandedReminder> StrandedHeld(IEnumerable<NativeAssignment> held, string? heldZone, NativeAssignmentSet set, IReadOnlyCollection<string> rungIds, DateTimeOffset now)
        => held.Where(a => a.FireAt > now && !rungIds.Contains(a.OccurrenceId))
            .DistinctBy(a => a.OccurrenceId)
            .Select(a => WallClockHere(a.FireAt, heldZone, set.Zone) is { } here && here <= now ? new StrandedReminder(a, here) : null)
            .OfType<StrandedReminder>()
            .ToList();

    /// <summary>Whether a delivered toast showing <paramref name="shown"/> is for an occurrence since snoozed to another time.</summary>
    public static bool SnoozedElsewhere(string shown, IReadOnlySet<string> snoozedRows)
        => snoozedRows.Any(row => row != shown && SnoozedOccurrence.Base(row) == SnoozedOccurrence.Base(shown));

    /// <summary>The copies of <paramref name="toastId"/> in <paramref name="group"/> among what Windows has scheduled.</summary>
    public static IReadOnlyList<T> Copies<T>(IEnumerable<T> scheduled, Func<T, string> idOf, Func<T, string> groupOf, string toastId, string group)
        => scheduled.Where(t => idOf(t) == toastId && groupOf(t) == group).ToList();

    /// <summary>Whether a held snooze of the same occurrence keeps <paramref name="a"/> off until the snooze's time.</summary>
    private static bool KeptOff(NativeAssignment a, IReadOnlyList<ScheduledToast> armed, DateTimeOffset now)
        => armed.Any(t => t.HoldUntil > now && t.OccurrenceId != a.OccurrenceId
            && SnoozedOccurrence.Base(t.OccurrenceId) == SnoozedOccurrence.Base(a.OccurrenceId));

    private static IEnumerable<NativeAssignment> Unarmed(NativeAssignmentSet set, IReadOnlyList<ScheduledToast> armed, DateTimeOffset now, IReadOnlyCollection<string> rungIds)
    {
        var on = armed.Select(a => a.OccurrenceId).ToHashSet(StringComparer.Ordinal);
        var fired = (set.FiredRecently ?? []).ToHashSet(StringComparer.Ordinal);
        return set.Assignments.Where(a => !on.Contains(a.OccurrenceId) && !rungIds.Contains(a.OccurrenceId)
            && now - a.FireAt < ExpiryAfterFiring && !(a.FireAt <= now && fired.Contains(a.OccurrenceId)) && !KeptOff(a, armed, now));
    }

    /// <summary>
    /// The instant that shows, in <paramref name="to"/>, the wall-clock time <paramref name="at"/>
    /// showed in <paramref name="from"/>; null when the zones are the same or either is unknown.
    /// </summary>
    private static DateTimeOffset? WallClockHere(DateTimeOffset at, string? from, string? to)
    {
        if (from is null || to is null || string.Equals(from, to, StringComparison.Ordinal)) return null;
        try
        {
            var wall = TimeZoneInfo.ConvertTime(at, TimeZoneInfo.FindSystemTimeZoneById(from)).DateTime;
            var here = TimeZoneInfo.FindSystemTimeZoneById(to);
            return new DateTimeOffset(wall, here.GetUtcOffset(wall));
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            return null;
        }
    }
}
