namespace MelveLia.Crypto;

public enum NativeAssignmentKind { Task, Birthday, ReachOut }

/// <summary>One reminder occurrence the account asks this PC to ring.</summary>
public sealed record NativeAssignment(
    string OccurrenceId,
    DateTimeOffset FireAt,
    long ItemId,
    long ListId,
    string Title,
    string Body,
    string ListName,
    string Url,
    int Priority,
    NativeAssignmentKind Kind,
    int SnoozeMinutes,
    bool ReadOnly)
{
    /// <summary>A stamp of what the toast shows: the server's revision, baked with what this PC adds (see the app's ToastPlanner).</summary>
    public string Revision { get; init; } = "";

    /// <summary>
    /// Kind decides which of these holds. A Task kind is neither a birthday nor a reach-out, and
    /// the two never hold together.
    /// </summary>
    public bool IsBirthday => Kind == NativeAssignmentKind.Birthday;

    public bool IsReachOut => Kind == NativeAssignmentKind.ReachOut;
}
