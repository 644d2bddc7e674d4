using MelveLia.Crypto;
using MelveLia.App.Sync;

namespace MelveLia.App.Vault;

// The Organize page: tag edits, the cached analyses behind its suggestions, and the
// last-used store. Tags are metadata rather than entry data, so each edit is one
// EditTagsAsync batch.
public sealed partial class VaultController
{
    // Live and bin entries together: a rename must not strand a trashed entry's old name.
    // A filter showing the old tag follows it to the new one.
    public Task RenameTagAsync(string from, string to)
    {
        // The checked string, from TagEdits itself, so the filter that follows the tag
        // can only ever say what the vault wrote.
        var renamed = TagEdits.Checked(to);
        var edits = TagEdits.Rename(Items.Concat(BinEntries), from, renamed);
        // The filter follows only when it is a tag filter on the old name, matched with the tag
        // comparer rather than plain string equality, so it catches the same names the rename
        // edits.
        return EditTagsAsync(edits, "Could not rename the tag: ", Filter.Kind == VaultFilterKind.Tag
            && ItemTags.Comparer.Equals(Filter.Tag, from) ? Filter with { Tag = renamed } : null);
    }

    public Task RemoveTagAsync(string tag)
    {
        // Removing the tag being shown falls back to All but keeps the typed query, so the search
        // survives the tag going away.
        return EditTagsAsync(TagEdits.Remove(Items.Concat(BinEntries), tag),
            "Could not remove the tag: ",
            Filter.Kind == VaultFilterKind.Tag && ItemTags.Comparer.Equals(Filter.Tag, tag)
                ? VaultFilter.All.WithQuery(Filter.Query) : null);
    }

    // One vault batch, then one model apply -- the filter changed in the same apply when its
    // tag is gone, so no frame shows an empty page under the old heading.
    private async Task EditTagsAsync(IReadOnlyList<VaultChange> edits, string failure, VaultFilter? then)
    {
        // An empty edit list returns before Busy is set, so nothing is saved, applied or synced.
        // Busy also stops a second edit from overlapping a running one.
        if (Busy || edits.Count == 0) return;
        SetBusy(true);
        try
        {
            var lists = await VaultWorkAsync(async () =>
            {
                await _vault.SaveBatchAsync(edits).ConfigureAwait(false);
                // The lists are re-read inside the same vault work as the save, so what gets
                // applied includes this batch.
                return await ReadListsAsync().ConfigureAwait(false);
            }).ConfigureAwait(false);
            ApplyIfUnlocked(() =>
            {
                // The new filter and the new lists land together.
                if (then is not null) Filter = then;
                SetEntries(lists);
                Error = null;
                Busy = false;
            });
            SyncSoon(null, null, PullMode.Full);
        }
        catch (Exception ex)
        {
            // On failure nothing is re-read and the filter is left alone. The page keeps its old
            // entries, with only the error and Busy changed.
            Apply(() => { Error = failure + ex.Message; Busy = false; });
        }
    }

    // How many entries a filter would show, in whichever list it inspects -- Bin counts
    // the trash, everything else the live entries. So the count agrees with the page it
    // precedes.
    public int CountIn(VaultFilter filter)
        => (filter.Kind == VaultFilterKind.Bin
            ? BinEntries
            : Items.Where(e => VaultListing.InFilter(e, filter, Health))).Count();

    private async Task<VaultLists> ReadListsAsync()
    {
        var live = await _vault.ListAsync().ConfigureAwait(false);
        var items = await _vault.ListItemsAsync().ConfigureAwait(false);
        var bin = await _vault.ListDeletedItemsAsync().ConfigureAwait(false);
        return new VaultLists(live, items, bin);
    }

    private void SetEntries(VaultLists lists)
    {
        // A lock can clear the session after the read already ran, which would otherwise
        // apply stale entries over the lock state.
        if (!_vault.IsUnlocked) lists = VaultLists.Empty;
        Entries = lists.Live;
        Items = lists.Items;
        BinEntries = lists.Bin;
        // Health is computed from the new lists before Refilter and the analyses use it. It must
        // stay after the three list fields.
        Health = AssessHealth(lists.Live, lists.Items);
        // Analyses are lazy and cached -- each depends only on what any save touches, and
        // every save comes through here.
        _duplicates = null; _folderSuggestions = null; _titleFixes = null;
        _titleNearMisses = null; _kindFixes = null; _junk = null; _websiteFields = null;
        _unused = null;
        // Refilter reads Items, Filter, Health and BinEntries, so it has to run after all of them
        // are replaced.
        Refilter();
        CheckBreaches();
    }

    // Live entries only. Cached until the next SetEntries, like the analyses below.
    public DuplicateReport Duplicates => _duplicates ??= OrganizeDuplicates.Find(Entries);

    /// <summary>
    /// This analysis and the ones below read Items. Only Duplicates reads Entries.
    /// </summary>
    public FolderReport FolderSuggestions => _folderSuggestions ??= OrganizeFolders.Suggest(Items);

    public IReadOnlyList<TitleFix> TitleFixes
        => _titleFixes ??= OrganizeTitles.Find(Items);

    public IReadOnlyList<TitleNearMiss> TitleNearMisses
        => _titleNearMisses ??= OrganizeNearMisses.Find(Items);

    public IReadOnlyList<KindFix> KindFixes => _kindFixes ??= OrganizeKinds.Find(Items);
    public IReadOnlyList<JunkItem> Junk => _junk ??= OrganizeJunk.Find(Items);

    public IReadOnlyList<WebsiteFieldFix> WebsiteFields => _websiteFields ??= OrganizeWebsiteFields.Find(Items);

    // Items not used within the threshold, from the last-used store. Empty while locked;
    // cleared by a reveal, the threshold change below and SetEntries.
    public IReadOnlyList<UnusedItem> Unused => _unused ??= FindUnused();

    // Read from the vault directory once; setting it writes it back and recomputes Unused.
    public UnusedThreshold UnusedThreshold
    {
        get => _unusedThreshold ??= OrganizeUnused.ReadSetting(VaultPaths.DirectoryPath);
        set
        {
            // Comparing through the getter loads the stored setting first when nothing is cached.
            // Setting the value already stored writes nothing and raises nothing.
            if (value == UnusedThreshold) return;
            _unusedThreshold = value;
            // This is written to the vault directory, not the session store, and Lock does not
            // clear _unusedThreshold, so the choice outlives a lock.
            OrganizeUnused.WriteSetting(VaultPaths.DirectoryPath, value);
            _unused = null;
            Raise();
        }
    }

    // When the last-used store started recording, so the page can say what the list could
    // have known. Null while locked or when the store cannot be read.
    public DateTimeOffset? LastUsedSince
    {
        get
        {
            try
            {
                var store = LastUsedOrNull();
                // Since is in Unix seconds, the same unit NoteRevealed stores.
                return store is null ? null : DateTimeOffset.FromUnixTimeSeconds(store.Since);
            }
            catch (InvalidOperationException) { return null; }
        }
    }

    private IReadOnlyList<UnusedItem> FindUnused()
    {
        // Only InvalidOperationException is turned into an empty list. Any other exception from
        // the store still propagates.
        try
        {
            var store = LastUsedOrNull();
            if (store is null) return [];
            // The current time is read only when _unused is recomputed. A cached list does not age
            // on its own, so an item crosses the threshold only after one of the clears.
            return OrganizeUnused.Find(Items, store.LastUsed, store.Since,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds(), UnusedThreshold);
        }
        catch (InvalidOperationException) { return []; }
    }

    // The suggestion counts for the badge and the home panel. The skip filter is passed in
    // because everything else here is a pure shape of the entries, and this one is state.
    public OrganizeCounts OrganizeCounts => OrganizePreview.Counts(
        Duplicates, FolderSuggestions, TitleFixes, KindFixes, Junk, Unused,
        WebsiteFields, _organize.IsSkipped);

    /// <summary>
    /// Reading this forces every analysis, Unused included. Each is cached after its first read
    /// until the next SetEntries or clear.
    /// </summary>
    public int OrganizeSuggestions => OrganizeCounts.Total;

    public bool IsOrganizeSkipped(string key) => _organize.IsSkipped(key);

    // A use of an entry: noted, and an archived entry is moved back out of the archive.
    public void NoteUsed(string id)
    {
        NoteRevealed(id);
        var item = Items.FirstOrDefault(e => e.Id == id);
        if (item is not null && VaultArchive.IsArchived(item))
        {
            // The move is started and not awaited. The use is already noted, and the caller
            // returns at once.
            _ = MoveOutOfArchiveAsync(id, true);
        }
    }

    // The use note alone, without moving anything out of the archive. No-op while locked.
    public void NoteRevealed(string id)
    {
        // A null or empty id is ignored before the store is opened.
        if (string.IsNullOrEmpty(id)) return;
        try
        {
            LastUsedOrNull()?.NoteUsed(id, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // This is cleared even when no store was open, for example while locked.
            _unused = null; // recomputed on the next read
        }
        catch (InvalidOperationException) { }
    }

    public DateTimeOffset? LastUsedAt(string id)
    {
        try
        {
            var date = LastUsedOrNull()?.LastUsed(id);
            return date is { } at ? DateTimeOffset.FromUnixTimeSeconds(at) : null;
        }
        catch (InvalidOperationException) { return null; }
    }

    // The local-state store, opened once per unlocked session and discarded at Lock.
    private LastUsedStore? LastUsedOrNull()
        => !_vault.IsUnlocked ? null
            : _lastUsed ??= new LastUsedStore(VaultPaths.LastUsedFile, _vault);

    public void SkipOrganize(string key)
    {
        _organize.Skip(key);
        Raise();
    }

    public void UnskipOrganize(string key)
    {
        _organize.Unskip(key);
        Raise();
    }

    public bool IsOrganizeTicked(string cardKey, string tick)
        => _organize.IsTicked(OrganizePreview.TickKey(cardKey, tick));

    // Session only, like the skip.
    public void SetOrganizeTicked(string cardKey, string tick, bool ticked)
        => _organize.SetTicked(OrganizePreview.TickKey(cardKey, tick), ticked);

    // The most recent Organize batch, for its Undo; null when there is none.
    public OrganizeUndo? LastOrganizeBatch => _organize.Last;

    private void Refilter()
    {
        var listing = VaultListing.Search(Items, Filter, Health, BinEntries);
        FilteredEntries = listing.Shown;
        MoreInAll = listing.MoreInAll;
        MoreInBin = listing.MoreInBin;
        // Reselect runs against the FilteredEntries set just above, so it must follow it.
        SelectedId = VaultListing.Reselect(FilteredEntries, SelectedId);
    }
}
