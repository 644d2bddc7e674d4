namespace MelveLia.Crypto;

/// <summary>A toast handed to Windows to show at <see cref="FireAt"/> for one occurrence.</summary>
public sealed record ScheduledToast(string ToastId, string OccurrenceId, DateTimeOffset FireAt)
{
    /// <summary>The <see cref="NativeAssignment.Revision"/> it was armed with.</summary>
    public string Revision { get; init; } = "";

    /// <summary>The zone the set it was armed from was read in.</summary>
    public string? Zone { get; init; }

    /// <summary>A snooze not yet settled with the server: kept armed until then, whatever a read says.</summary>
    public DateTimeOffset? HoldUntil { get; init; }
}
