namespace MelveLia.Crypto;

/// <summary>
/// What <see cref="NativeHostProtocol.Handle"/> may see and do for one request: the app's vault
/// as it stands and the app's own actions. <see cref="Disconnected"/> is the proxy answering
/// with no app: nothing running, nothing unlocked, nothing to act on.
/// </summary>
public sealed class NativeHostState
{
    /// <summary>
    /// Every member keeps its default: the flags are false, Entries is empty and every action is
    /// null.
    /// </summary>
    public static NativeHostState Disconnected { get; } = new();

    public bool AppRunning { get; init; }
    public bool Unlocked { get; init; }
    public IReadOnlyList<LoginEntry> Entries { get; init; } = [];

    /// <summary>Brings the vault forward to be unlocked; answers whether it already is.</summary>
    public Func<bool>? RequestUnlock { get; init; }
    /// <summary>
    /// Each action below is null in Disconnected, so code calling one has to allow for its absence.
    /// </summary>
    public Func<LoginEntry, bool>? SaveEntry { get; init; }
    public Func<LoginEntry, string, bool>? UpdatePassword { get; init; }
    public Func<LoginEntry, string, bool>? AddWebsite { get; init; }

    public NativeHostDrafts? Drafts { get; init; }
    public Func<LoginEntry, LoginEntry?, bool>? SaveDraft { get; init; }
    public Func<NativeHostDrafts.Draft, string, string?, bool>? FinishDraft { get; init; }
    public Func<NativeHostDrafts.Draft, bool>? DiscardDraft { get; init; }
    public Func<NativeHostDrafts.Draft, LoginEntry, bool>? ChangeFromDraft { get; init; }

    /// <summary>Told the id of a login whose password a fill handed out.</summary>
    public Action<string>? Released { get; init; }

    /// <summary>
    /// These are false unless the app sets them, as in Disconnected.
    /// </summary>
    public bool Pairing { get; init; }
    public bool Paired { get; init; }
    public bool AutoType { get; init; }
}
