using MelveLia.App.Sync;
using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// Editing, organizing, archive, recycle bin, import and export.
public sealed partial class VaultController
{
    public void OpenNew(string kind = "login")
    {
        // An unknown kind throws rather than opening an editor this version could not save.
        if (!ItemKinds.IsKnown(kind)) throw new ArgumentException($"'{kind}' is not a kind this version can create", nameof(kind));
        IsNew = true;
        IsCopy = false;
        Editing = new LoginEntry { Id = Guid.NewGuid().ToString(), Kind = kind };
        View = AppView.Edit;
        Error = null;
        Raise();
    }

    /// A copy of a saved item, opened as a new one so it is sealed fresh under a new id.
    public void OpenDuplicate(string id)
    {
        var source = Items.FirstOrDefault(e => e.Id == id);
        // Items in the recycle bin cannot be duplicated.
        if (source is null || source.IsDeleted)
        {
            SetError("That item is not in the list.");
            return;
        }
        Editing = ItemDuplicate.Of(source, Guid.NewGuid().ToString());
        IsNew = true;
        IsCopy = true;
        View = AppView.Edit;
        Error = null;
        Raise();
    }

    public void OpenEdit(string id)
    {
        var hit = Items.FirstOrDefault(e => e.Id == id);
        if (hit is null)
        {
            SetError("That item is not in the list.");
            return;
        }
        Editing = hit;
        IsNew = false;
        IsCopy = false;
        SelectedId = id;
        View = AppView.Edit;
        Error = null;
        Raise();
    }

    public void CloseEditor()
    {
        Editing = null;
        View = AppView.List;
        Error = null;
        Raise();
    }

    public async Task SaveEditingAsync(LoginEntry entry)
    {
        var missing = ItemEdit.MissingContent(entry);
        // A save missing required content stops here with that message, before anything is
        // written.
        if (missing is not null) { SetError(missing); return; }

        // The item as it was opened goes along only when an existing item is saved under the same
        // id. A new item, or a different id, passes null.
        var opened = !IsNew && Editing?.Id == entry.Id ? Editing : null;
        SetBusy(true);
        try
        {
            // The save and the re-read run in one piece of vault work, so the list shown reflects
            // this save.
            var (save, lists) = await VaultWorkAsync(async () =>
            {
                var s = await _vault.SaveEditedAsync(entry, opened).ConfigureAwait(false);
                return (s, await ReadListsAsync().ConfigureAwait(false));
            }).ConfigureAwait(false);
            var passwordReplaced = HistoryWords.ReplacedPassword(save.Before, opened, entry, save.Saved);
            var changed = passwordReplaced ? " The old password is in its history." : "";
            var shown = "Saved." + changed + DescribeMerge(save);
            ApplyIfUnlocked(() =>
            {
                SetEntries(lists);
                // The editor closes only if it still shows the saved item; the user may have
                // opened another since.
                if (Editing?.Id == entry.Id) { Editing = null; View = AppView.List; }
                Notice = shown;
                Error = null;
                Busy = false;
            });
            // Pull before pushing.
            SyncSoon(shown, "Saved and synced." + changed + DescribeMerge(save));
        }
        catch (Exception ex) { Apply(() => { Error = ex.Message; Busy = false; }); }
    }

    public async Task DeleteEditingAsync(string id)
    {
        // The name is taken before the delete, while the item is still in the list; otherwise it
        // falls back to "Item" or the kind's noun.
        var hit = Entries.FirstOrDefault(e => e.Id == id);
        var moved = hit is null ? "Item" : QuotedName.Of(hit) ?? Capitalised(ItemEdit.Noun(hit.Kind));
        var notice = $"{moved} moved to the recycle bin";
        SetBusy(true);
        try
        {
            var lists = await VaultWorkAsync(async () =>
            {
                await _vault.DeleteItemAsync(id).ConfigureAwait(false);
                return await ReadListsAsync().ConfigureAwait(false);
            }).ConfigureAwait(false);
            ApplyIfUnlocked(() =>
            {
                SetEntries(lists);
                if (Editing?.Id == id) { Editing = null; View = AppView.List; }
                Notice = notice;
                Error = null;
                Busy = false;
            });
            // Pull first, for the same reason as a save.
            SyncSoon(notice, notice + ", and synced");
        }
        catch (Exception ex) { Apply(() => { Error = ex.Message; Busy = false; }); }
    }

    /// Carry out an organize plan: the moves, merges and odd items it found, and nothing else.
    /// <paramref name="plan"/> runs on the UI thread on purpose. An edit made after preview has
    /// to be in the plan, or the change counted could be untouched when it is applied.
    public async Task AcceptOrganizeAsync(Func<OrganizeBatch> plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // A second accept while another operation runs is dropped without a message.
        if (Busy) return;
        OrganizeBatch batch;
        // A plan that throws shows its message and nothing is saved.
        try { batch = plan(); }
        catch (Exception ex) { SetError(ex.Message); return; }
        // An empty batch changes nothing and shows nothing.
        if (batch.Changes.Count == 0) return;

        SetBusy(true);
        try
        {
            // Read every file a merge names first, so one that cannot be read fails here,
            // before any change is saved. Files that are gone or refused are skipped.
            foreach (var file in batch.Merges.SelectMany(m => m.Files))
            {
                // Each file's bytes are cleared as soon as they have been read.
                try { var bytes = await VaultSyncService.ReadFileAsync(file.File).ConfigureAwait(false); Array.Clear(bytes); }
                catch (Exception ex) when (ex is LoginFileGoneException or Dkf1RefusedException) { }
            }
            var (save, lists, placed) = await VaultWorkAsync(async () =>
            {
                // AcceptAsync reads the merge files again for itself; the reads above only check
                // them.
                var (s, files) = await OrganizeSave.AcceptAsync(
                    _vault, FileSync(), batch, file => VaultSyncService.ReadFileAsync(file),
                    VaultSyncService.KnownFileLimits).ConfigureAwait(false);
                return (s, await ReadListsAsync().ConfigureAwait(false), files);
            }).ConfigureAwait(false);
            var shown = OrganizePlan.Done(batch.Summary, save, pushing: false);
            ApplyIfUnlocked(() =>
            {
                // The undo record is built from the changes and what the save returned, and kept
                // for this session only.
                _organize.Accepted(batch.Summary, OrganizeAccept.Undo(batch.Changes, save), placed);
                SetEntries(lists);
                Notice = shown;
                Error = null;
                Busy = false;
            });
            // Pull before pushing.
            SyncSoon(shown, OrganizePlan.Done(batch.Summary, save, pushing: true));
        }
        catch (Exception ex)
        {
            // When a merge carried files, the failure is worded as a file failure.
            Apply(() => { Error = batch.Merges.Any(m => m.Files.Count > 0) ? OrganizePreview.MergeFilesFailed(ex) : ex.Message; Busy = false; });
        }
    }

    /// Undo the last accepted organize, while this session still holds it.
    public async Task UndoOrganizeAsync()
    {
        // Only the last accepted organize can be undone; with none recorded this does nothing.
        if (Busy || _organize.Last is not { } last) return;
        SetBusy(true);
        try
        {
            var (save, lists) = await VaultWorkAsync(async () =>
            {
                var s = await OrganizeSave.UndoAsync(_vault, FileSync(), last).ConfigureAwait(false);
                return (s, await ReadListsAsync().ConfigureAwait(false));
            }).ConfigureAwait(false);
            var shown = OrganizePlan.Undone(last.Summary, save, pushing: false);
            ApplyIfUnlocked(() =>
            {
                _organize.Undone(last);
                SetEntries(lists);
                Notice = shown;
                Error = null;
                Busy = false;
            });
            // Pull first, as after a save.
            SyncSoon(shown, OrganizePlan.Undone(last.Summary, save, pushing: true));
        }
        catch (Exception ex) { Apply(() => { Error = ex.Message; Busy = false; }); }
    }
    /// Pull an item back out of the Archive into the folder it left, and say so.
    /// <paramref name="byUse"/> says it came back because it was used; then the notice names
    /// it and the list stays where it is. No-op when the item is not archived any more.
    public Task MoveOutOfArchiveAsync(string id, bool byUse = false)
    {
        var hit = Items.FirstOrDefault(e => e.Id == id);
        // Does nothing when the item is gone or has already left the Archive.
        if (hit is null || !VaultArchive.IsArchived(hit)) return Task.CompletedTask;
        var back = VaultArchive.OutOf(hit.Folder);
        var destination = back.Length == 0 ? "no folder" : back;
        // Moving out by hand switches to All items and selects the item. A move out by use leaves
        // the filter and selection as they are.
        return MoveFolderAsync(hit, back, byUse
            ? $"{hit.ListLabel()} was in the Archive. You used it, so it is back in {destination}."
            : $"Moved out of the Archive, back to {destination}.",
            !byUse);
    }

    public Task MoveToArchiveAsync(string id)
    {
        var hit = Items.FirstOrDefault(e => e.Id == id);
        // Already archived, or missing: nothing to do.
        if (hit is null || VaultArchive.IsArchived(hit)) return Task.CompletedTask;
        return MoveFolderAsync(hit, VaultArchive.Into(hit.Folder),
            "Moved to the Archive. It is out of All items, Auto-Type and browser suggestions until you use it on its own site.",
            false);
    }

    private async Task MoveFolderAsync(LoginEntry opened, string folder, string notice, bool follow)
    {
        // The Busy check is here, so both archive moves are dropped while another operation runs.
        if (Busy) return;
        SetBusy(true);
        try
        {
            var lists = await VaultWorkAsync(async () =>
            {
                // The edit is saved against the item as it was read, with only its folder changed.
                await _vault.SaveBatchAsync([VaultChange.Edit(opened with { Folder = folder }, opened)]).ConfigureAwait(false);
                return await ReadListsAsync().ConfigureAwait(false);
            }).ConfigureAwait(false);
            ApplyIfUnlocked(() =>
            {
                if (follow) { Filter = VaultFilter.All; SelectedId = opened.Id; }
                SetEntries(lists);
                Notice = notice;
                Error = null;
                Busy = false;
            });
            SyncSoon(notice, notice + " Synced.");
        }
        catch (Exception ex) { Apply(() => { Error = ex.Message; Busy = false; }); }
    }

    // Recycle bin.

    public async Task RestoreAsync(string id)
    {
        SetBusy(true);
        try
        {
            var lists = await VaultWorkAsync(async () =>
            {
                await _vault.RestoreAsync(id).ConfigureAwait(false);
                return await ReadListsAsync().ConfigureAwait(false);
            }).ConfigureAwait(false);
            ApplyIfUnlocked(() =>
            {
                // Switching to All items and selecting the restored item keeps it in view.
                Filter = VaultFilter.All;
                SelectedId = id;
                SetEntries(lists);
                Notice = "Restored.";
                Error = null;
                Busy = false;
            });
            // Pull before pushing, as after a save.
            SyncSoon("Restored.", "Restored, and synced.");
        }
        catch (Exception ex) { Apply(() => { Error = ex.Message; Busy = false; }); }
    }
    public async Task PurgeAsync(string id)
    {
        SetBusy(true);
        try
        {
            var lists = await VaultWorkAsync(async () =>
            {
                // A lock body cannot await, hence the blocking waits. The purge and the record of
                // its deletes for sync happen together under the gate.
                lock (_destroyGate)
                {
                    var purged = _vault.PurgeItemAsync(id).GetAwaiter().GetResult();
                    // Deletes are recorded only when sync can run now.
                    if (CanSyncNow) VaultSyncService.RecordLocalDeletes(_vault, purged.Owed, purged.Floors, purged.Revs);
                }
                return await ReadListsAsync().ConfigureAwait(false);
            }).ConfigureAwait(false);
            ApplyIfUnlocked(() =>
            {
                SetEntries(lists);
                Notice = "Deleted permanently from this PC.";
                Error = null;
                Busy = false;
            });
            SyncSoon("Deleted permanently from this PC.", "Deleted permanently, here and in the account copy.");
        }
        catch (Exception ex) { Apply(() => { Error = ex.Message; Busy = false; }); }
    }

    /// Delete what the bin holds, for good; this cannot be undone.
    ///
    /// The sync that follows carries the deletion to the account copy.
    public async Task EmptyBinAsync()
    {
        SetBusy(true);
        try
        {
            var (emptied, lists) = await VaultWorkAsync(async () =>
            {
                int count;
                PurgeResult gone;
                lock (_destroyGate)
                {
                    // The bin is counted just before it is purged, under the same gate, so the
                    // notice matches what went.
                    count = _vault.ListDeletedItemsAsync().GetAwaiter().GetResult().Count;
                    gone = _vault.PurgeBinAsync().GetAwaiter().GetResult();
                    if (CanSyncNow) VaultSyncService.RecordLocalDeletes(_vault, gone.Owed, gone.Floors, gone.Revs);
                }
                return (count, await ReadListsAsync().ConfigureAwait(false));
            }).ConfigureAwait(false);
            ApplyIfUnlocked(() =>
            {
                SetEntries(lists);
                Notice = emptied switch
                {
                    0 => "The recycle bin was already empty.",
                    1 => "1 login deleted permanently.",
                    _ => $"{emptied} logins deleted permanently.",
                };
                Error = null;
                Busy = false;
            });
            // No sync notices are passed; progress is shown as the bin emptying, with a full pull.
            SyncSoon(null, null, PullMode.Full, ImportProgress.EmptyingBin);
        }
        catch (Exception ex) { Apply(() => { ImportState = null; Error = ex.Message; Busy = false; }); }
    }


    // Import.

    /// Put logins from a file or an inspected backup into the open vault, add their files,
    /// then push. <paramref name="replace"/> is passed through to the vault's import.
    public async Task<ImportOutcome?> ImportLoginsAsync(ImportBatch batch, bool replace = false)
    {
        ArgumentNullException.ThrowIfNull(batch);
        var logins = batch.Logins;
        if (!Unlocked) { SetError("Unlock the vault before importing."); return null; }
        if (batch.Count == 0) { SetError("There were no logins in that file."); return null; }

        // Progress shows the sealing stage before anything else runs.
        ImportState = ImportProgress.Sealing(batch.Count);
        SetBusy(true);
        try
        {
            var (outcome, sealedLists) = await VaultWorkAsync(async () =>
            {
                var o = await _vault.ImportAsync(logins, replace, batch.Passkeys, batch.Files, batch.MaskedUnknown).ConfigureAwait(false);
                return (o, await ReadListsAsync().ConfigureAwait(false));
            }).ConfigureAwait(false);
            SeedLastUsed(outcome, batch.UsedAt);

            // The sealed logins are shown at once, while their files and the push still run.
            Apply(() => SetEntries(sealedLists));
            // A file failure does not fail the import; it comes back as an error to show.
            var (files, filesError) = await AddImportedFilesAsync(batch, outcome).ConfigureAwait(false);
            outcome = outcome with { Files = files };
            var push = await VaultWorkAsync(PushImportAsync).ConfigureAwait(false);
            // The list is read again only if the push ran, a cancelled one included.
            var lists = push.Ran
                ? await VaultWorkAsync(ReadListsAsync).ConfigureAwait(false)
                : sealedLists;
            ApplyIfUnlocked(() =>
            {
                SetEntries(lists);
                ImportState = null;
                Notice = ImportNotice(outcome, push);
                // A push error is shown in place of a file error.
                Error = push.Error ?? filesError;
                Busy = false;
            });
            return outcome;
        }
        catch (Exception ex)
        {
            Apply(() => { ImportState = null; Error = ex.Message; Busy = false; });
            return null;
        }
    }

    /// Add the files an imported batch brought to the logins they belong to.
    /// A failure comes back as the error to show; the batch's file bytes are wiped either way.
    private async Task<(ImportFilesOutcome outcome, string? failed)> AddImportedFilesAsync(
        ImportBatch batch, ImportOutcome outcome)
    {
        var none = new ImportFilesOutcome(0, 0, -1, 0);
        try
        {
            var targets = outcome.FileTargets(batch);
            // With no files to add, nothing else is asked for; the wipe below still runs.
            if (targets.Count == 0) return (none, null);
            var limits = await VaultSyncService.FileLimitsNowAsync().ConfigureAwait(false);
            var sync = FileSync();
            var files = await VaultWorkAsync(() => sync.AddImportedAsync(
                _vault, targets, limits, MediaType)).ConfigureAwait(false);
            return (files, null);
        }
        catch (Exception ex) { return (none, "MelveLia could not add the file: " + ex.Message); }
        finally { batch.WipeFiles(); }
    }

    public Task<Func<Dkf1File, byte[]>?> ExportFileReaderAsync(KdbxExportSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        return VaultSyncService.ExportFileReaderAsync(set.Entries);
    }

    /// Sync the import out to the account. The token is kept where a teardown can cancel it.
    private async Task<ImportPush> PushImportAsync()
    {
        // Without sync available now, the import is not pushed, and that is reported as not run.
        if (!CanSyncNow) return new ImportPush(false, false, null);
        var cts = new CancellationTokenSource();
        _importPush = cts;
        var gate = new ProgressThrottle(400);
        var progress = new SyncProgressSink(push =>
        {
            // Throttled, except for the final report.
            if (!gate.ShouldRaise(push.Total == 0 || push.Done >= push.Total)) return;
            Apply(() => ImportState = ImportProgress.Syncing(push.Done, push.Total));
        });
        try
        {
            // Full pull before the push, as after a save.
            await VaultSyncService.SyncAsync(_vault, false, progress, cts.Token, PullMode.Full).ConfigureAwait(false);
            // Set only when the sync completes.
            LastSyncedAt = DateTimeOffset.Now;
            return new ImportPush(true, false, null);
        }
        catch (OperationCanceledException) { return new ImportPush(true, true, null); }
        catch (Exception ex) { return new ImportPush(true, false, ex.Message); }
        finally { _importPush = null; cts.Dispose(); }
    }

    // Export.

    /// Every live login, logins and passkeys both, shaped for the export writer.
    /// Nothing it returns is written anywhere here: the caller writes the file.
    public async Task<KdbxExportSet> ExportSetAsync()
    {
        var items = await _vault.ListItemsAsync().ConfigureAwait(false);
        var (listed, withheld) = await _vault.ListPasskeysForExportAsync().ConfigureAwait(false);
        return KdbxExportItems.Build(items, listed, withheld);
    }

    /// The vault passphrase, typed again before an export leaves it in the clear.
    /// Returns null when it matched, or the words to show under the prompt.
    public async Task<string?> ConfirmPassphraseAsync(string passphrase)
    {
        if (!Unlocked) return "Unlock the vault first.";
        if (string.IsNullOrEmpty(passphrase)) return "Enter your vault passphrase.";
        // The copy is cleared in finally; the string itself cannot be wiped.
        var chars = passphrase.ToCharArray();
        try
        {
            // VaultWorkAsync takes work with a result, hence the 0.
            await VaultWorkAsync(async () => { await _vault.ConfirmPassphraseAsync(chars).ConfigureAwait(false); return 0; }).ConfigureAwait(false);
            return null;
        }
        catch (ThrottledException ex) { return "Too many tries. Wait " + Math.Max(1, ex.RetryAfterMs / 1000) + " s."; }
        catch (UnlockFailedException) { return "That is not your vault passphrase."; }
        catch (InvalidOperationException ex) { return ex.Message; }
        finally { Array.Clear(chars); }
    }

    /// Every live login, linked passkeys included, shaped for the CSV writer.
    public async Task<CsvExportSet> CsvExportSetAsync()
    {
        var items = await _vault.ListItemsAsync().ConfigureAwait(false);
        var (listed, withheld) = await _vault.ListPasskeysForExportAsync().ConfigureAwait(false);
        // The export is given the number of passkeys, counting those withheld from the list.
        return CsvExport.Build(items, listed.Count + withheld);
    }

    /// Change the saved password for an item from one the browser handed over.
    ///
    /// Returns false when nothing happened, so the banner does not claim a change.
    public bool UpdateFromBrowser(LoginEntry entry, string password)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(password);
        if (!Unlocked) return false;
        try
        {
            // A failure here shows nothing: the notice is set only after the change and the re-read.
            if (_vault.ReplacePasswordAsync(entry.Id, password).GetAwaiter().GetResult() is null) return false;
            // This runs synchronously and raises the change itself, with no Busy state.
            SetEntries(ReadListsAsync().GetAwaiter().GetResult());
            Notice = $"Updated the password for {entry.ListLabel()} from the browser. The previous one is kept in its history.";
            Error = null;
            Raise();
            // The push is queued on the UI thread and not awaited.
            _ui.TryEnqueue(() => _ = PushAfterBrowserSaveAsync());
            return true;
        }
        catch (Exception) { return false; }
    }

}
