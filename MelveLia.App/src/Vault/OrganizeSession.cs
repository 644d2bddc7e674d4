using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// <summary>
/// The organiser's sitting memory: which groups were skipped, which members
/// were unticked, and the last batch's undo trail.
/// </summary>
/// <remarks>
/// Skip state is in-memory plus best-effort persisted (a store the OS
/// refuses degrades to session-only); ticked-state and undo trail live
/// in-memory only. Members start ticked; unticking remembers for the
/// sitting, a cleared one starts over.
/// </remarks>
public sealed class OrganizeSession
{
    private readonly Func<OrganizeSkipStore?>? _openStore;
    private OrganizeSkipStore? _store;
    private readonly HashSet<string> _skipped = new(StringComparer.Ordinal);
    private readonly List<OrganizeUndo> _undo = new();
    private readonly HashSet<string> _unticked = new(StringComparer.Ordinal);

    public OrganizeSession(Func<OrganizeSkipStore?>? openStore = null)
    {
        _openStore = openStore;
    }

    /// <summary>
    /// Opened lazily on first use. A null factory or a null result leaves the session in-memory
    /// only, and a null result is asked for again on the next access.
    /// </summary>
    private OrganizeSkipStore? Store => _store ??= _openStore?.Invoke();

    public bool IsSkipped(string key)
    {
        if (_skipped.Contains(key)) return true;
        // The in-memory set is checked first, so a skip made this sitting holds even when the
        // store refuses. A refused read counts as not skipped.
        try { return Store?.Contains(key) ?? false; }
        catch (InvalidOperationException) { return false; }
    }

    public void Skip(string key)
    {
        _skipped.Add(key);
        // Memory is updated before the store, so a refused write still skips for the sitting.
        try { Store?.Add(key); }
        catch (InvalidOperationException) { }
    }

    public void Unskip(string key)
    {
        _skipped.Remove(key);
        try { Store?.Remove(key); }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Only unticked keys are stored, so any key never seen reads as ticked.
    /// </summary>
    public bool IsTicked(string tickKey) => !_unticked.Contains(tickKey);

    public void SetTicked(string tickKey, bool ticked)
    {
        if (ticked) _unticked.Remove(tickKey);
        else        _unticked.Add(tickKey);
    }

    /// <summary>The batch Undo would put back; null when nothing was applied this sitting.</summary>
    public OrganizeUndo? Last => _undo.Count == 0 ? null : _undo[^1];

    public void Accepted(string summary, IReadOnlyList<VaultChange> undo, IReadOnlyList<MergeFilesPlaced>? files = null)
    {
        ArgumentNullException.ThrowIfNull(summary);
        ArgumentNullException.ThrowIfNull(undo);
        // A batch with no changes leaves the trail alone, so Last still names the previous batch.
        if (undo.Count > 0)
        {
            // Empties never enter the trail: undoing one would delete a real
            // file.
            _undo.Add(new(summary, undo)
            {
                Files = files?.Where(file => !file.IsEmpty).ToList() ?? new(),
            });
        }
    }

    /// <summary>
    /// Off the trail once the bytes are back where they were. False when it
    /// isn't the latest: more was organised since, and undoing a batch
    /// underneath those would trample them.
    /// </summary>
    public bool Undone(OrganizeUndo undone)
    {
        // Records compare by value, so reference equality is what pins the exact trail entry.
        if (_undo.Count == 0 || !ReferenceEquals(_undo[^1], undone)) return false;
        _undo.RemoveAt(_undo.Count - 1);
        return true;
    }

    /// <summary>
    /// A new sitting.
    /// </summary>
    public void Clear()
    {
        _skipped.Clear();
        _undo.Clear();
        _unticked.Clear();
        // Persisted skips survive a new sitting. Dropping the store only makes the next access
        // reopen it through the factory.
        _store = null;
    }
}
