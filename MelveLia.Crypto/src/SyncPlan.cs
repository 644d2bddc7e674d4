using MelveLia.Crypto;

namespace MelveLia.Crypto;

/// <summary>
/// What bringing the vault in line with the relay will change. Built by
/// <see cref="MelveliaCore.SyncPlanAsync"/> by dry-running the merge; read from
/// <see cref="MelveliaCore.SyncPoint"/> for the badge. Computing it mutates nothing -
/// re-planning gives the same answer - so the headline can never disagree with what
/// the sync does. Only the self-merging levels.
/// </summary>
public sealed record SyncPlan(
    SyncKind Kind,
    bool PutKeyring,
    long ExpectedKeyringRev,
    IReadOnlyList<SyncCipherItem> ToCreate,
    IReadOnlyList<SyncPut> ToUpdate,
    IReadOnlyList<SyncCipherItem> ToImport,
    IReadOnlyList<string> ToDelete,
    IReadOnlyList<string> ToDropLocal,
    IReadOnlyList<string> ToResurrect,
    // How the keyring's previous-generation slot is rewritten when PutKeyring.
    RecoveryWrite KeyringRecovery = RecoveryWrite.Keep,
    // Whether this pull should install a remote recovery bundle after the keyring
    // validates. This is explicit so a routine pull cannot invent recovery access
    // merely because another device exists.
    bool TakeRecovery = false)
{
    /// <summary>
    /// The ids this device pushed up and the remote has since changed (a move-survival tombstone).
    /// Left off the generated plan languages: a *removal* (like <see cref="ToDropLocal"/>), not a
    /// new way to write - it adds no lock under <see cref="KnownLevel"/>.
    /// </summary>
    public IReadOnlyList<string> ToTakeBack { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The revision each <see cref="ToDelete"/> id was observed at, so its tombstone can be
    /// sent back as an expectation. An id absent here is deleted unconditionally. Left off
    /// the generated plan languages like <see cref="ToTakeBack"/>: a
    /// *removal*, and one per distinct id - not another `remove` that could repeat an id.
    /// </summary>
    public IReadOnlyDictionary<string, int> DeleteRevs { get; init; } =
        new Dictionary<string, int>();

    // Drives the badge's "since you last merged". The core has no sync log - so
    // it can't know what old you'd seen - so it compares the record's own revision against
    // the highest revision it has ever accepted (HWM). Returns false for a fresh device -
    // nothing is "since you last merged" until HWM exists.
    public static bool EditedSinceLastSeen(int remoteRev, int knownRev) =>
        knownRev > 0 && remoteRev > knownRev;

    /// <summary>Versions to push, creations and tombstones alike .</summary>
    public int PushCount => ToCreate.Count + ToUpdate.Count + ToDelete.Count;
}

/// <summary>One conditional write, and the remote it expects to find.</summary>
public sealed record SyncPut(SyncCipherItem Item, long ExpectedRev, SyncCipherItem? Overwrites = null);

/// <summary>
/// The remote's entries, as a caller has fetched them. <see cref="EnumerateRemote"/>
/// doesn't go over the wire - the app composes this view (the bridge's list plus a
/// probe per missing id) and hands it back, keeping the core transport-agnostic.
/// </summary>
/// <param name="Items">Full encrypted entries: live and tombstoned, every version the relay holds.</param>
/// <param name="DeletedIds">Relay tombstone markers whose target has no cipher. False markers are ignored.</param>
/// <param name="Cursor">Applied-server-time watermark from a complete pass, or null when the caller has no complete measured pull.</param>
/// <param name="IsComplete">False is preview-only: no import, push, purge, or cache-head advancement may consume it.</param>
public sealed record RemoteView(
    IReadOnlyList<SyncCipherItem> Items, IReadOnlyList<string> DeletedIds, string? Cursor, bool IsComplete)
{
    /// <summary>
    /// The view is marked complete and carries no tombstone markers. A null list is taken as a
    /// remote holding nothing, so this should only be called after a full pass that really found no
    /// entries. The cursor stays null unless the caller measured one.
    /// </summary>
    public static RemoteView Complete(IReadOnlyList<SyncCipherItem>? items, string? cursor = null) =>
        new(items ?? Array.Empty<SyncCipherItem>(), Array.Empty<string>(), cursor, true);
}

/// <summary>Progress of the local-vault write phase inside a routine sync.</summary>
public readonly record struct SyncPush(int Done, int Total);
