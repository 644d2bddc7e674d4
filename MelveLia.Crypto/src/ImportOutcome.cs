namespace MelveLia.Crypto;

/// <summary>
/// The result of applying a received batch.
/// </summary>
public sealed record ImportOutcome(
    int Added, int Duplicates, int Restored = 0, int Binned = 0)
{
    /// <summary>
    /// The id of each entry this batch brought here, keyed by its id in
    /// the sender.
    /// </summary>
    /// <remarks>
    /// The sender's id is gone once the entry lands here under a new
    /// one, so a caller holding state keyed by the old id — a Key
    /// Exchange request, say — has nothing to reconcile it with on its
    /// own side. This is how it finds out, which is what lets a Sync
    /// mention that its counterpart's files have just arrived.
    /// </remarks>
    public IReadOnlyDictionary<string, string> AddedIds { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// How many passkeys this batch brought here.
    /// </summary>
    /// <remarks>
    /// They are the one thing it carries twice: a passkey arrives as its
    /// key and as its account, which is a row of its own rather than a
    /// field on the login.
    /// </remarks>
    public int Passkeys { get; init; }

    /// <summary>
    /// The file records this batch brought — alone or with an entry —
    /// and the ones there already had.
    /// </summary>
    /// <remarks>
    /// These travel separately from <see cref="Added"/> because a file is
    /// part of its entry's record rather than records of its own, and
    /// because a batch has to be able to bring files for an entry that
    /// was already here — one that was completed, or reaches this side a
    /// second time down a different route.
    /// </remarks>
    public ImportFilesOutcome Files { get; init; } = new(0, 0, -1, 0);

    /// <summary>
    /// The entries this batch repeated.
    /// </summary>
    public IReadOnlyList<string> Repeated { get; init; } = [];

    /// <summary>
    /// The entries this batch brought that were here already.
    /// </summary>
    public IReadOnlyList<string> Already { get; init; } = [];

    /// <summary>
    /// Every entry this batch completed or restored.
    /// </summary>
    /// <remarks>
    /// <see cref="AddedIds"/> says only what this side now holds; what it
    /// still needs is invisible there. A caller reconciling state held
    /// under the sender's ids — a Key Exchange, a Sync — has to ask of
    /// each entry which files it just arrived.
    /// </remarks>
    public IReadOnlyList<ImportCompletion> Completed { get; init; } = [];

    /// <summary>
    /// How many entries this batch completed with files that had not
    /// reached here.
    /// </summary>
    public int CompletedWithFiles => Completed.Count(c => Files.Gained.Contains(c.EntryId));

    /// <summary>
    /// Every entry that served no purpose here — its key or its file.
    /// </summary>
    public IReadOnlyList<string> AlreadyHere =>
    [
        .. Already,
        .. Completed
            .Where(c => !c.Restored && !Files.Gained.Contains(c.EntryId))
            .Select(c => c.Files.Title),
    ];

    /// <summary>
    /// Each file the sender shipped, against the entry this side files it
    /// under.
    /// </summary>
    /// <remarks>
    /// Building these pairs anywhere else would move the knowledge of
    /// which id an entry is filed under — which the batch already settled
    /// when it landed it — to whoever consumes them. They should arrive
    /// already resolved.
    /// </remarks>
    public IReadOnlyList<(string EntryId, ImportedLoginFiles Files)> FileTargets(ImportBatch batch)
    {
        // batch.Files is read below under the sender's ids, the same keys AddedIds uses, so a null
        // batch is refused before any pair is built. An added entry that shipped no files gives no
        // pair. For example, with AddedIds {s1→h7, s2→h8} and files only for s1, the first step
        // yields just (h7, s1's files). Completed entries are appended whole, even those whose
        // files were all here already, so a consumer cannot treat every pair as new files.
        ArgumentNullException.ThrowIfNull(batch);

        // An entry this batch brought here, filed under the id it has now.
        var pairs = AddedIds
            .Where(p => batch.Files.ContainsKey(p.Key))
            .Select(p => (EntryId: p.Value, Files: batch.Files[p.Key]))
            .ToList();

        // Files going to an entry this side already had — completed or
        // restored, or delivered a second time down another route.
        pairs.AddRange(Completed.Select(c => (c.EntryId, c.Files)));

        // Pairs for newly added entries come first, then the completed ones in the order of
        // Completed. The result is empty when the batch added nothing with files and completed
        // nothing.
        return [.. pairs];
    }
}

/// <summary>
/// One entry a batch completed or restored.
/// </summary>
public sealed record ImportCompletion(string EntryId, ImportedLoginFiles Files)
{
    /// <summary>
    /// Whether the deletion was undone rather than the entry filling in.
    /// </summary>
    public bool Restored { get; init; }
}
