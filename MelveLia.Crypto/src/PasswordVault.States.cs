/*
 * Each nested class holds the inputs for one vault change in public fields, which a caller fills
 * in before calling Run. Every Run shown first calls MergeFromDisk with the key bytes vk, then
 * checks the current rows in _items. It then replaces a row with a record copy built from
 * Changed(...) and finally calls PersistWithCurrentKey. A refusal returns null, false or an
 * unchanged row before anything is stored or written. The scope classes also cache a predicate
 * delegate, created with ??= on first use and reused after that.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace MelveLia.Crypto;

public sealed partial class PasswordVault : ILocalStateAuthenticator, ILocalStateCipher
{
    private sealed partial record SealedRow
    {
        /// <summary>
        /// Lets a SealedRow be split in a tuple pattern, so var (entry, payload) = row yields the
        /// entry and its payload string.
        /// </summary>
        public void Deconstruct(out LoginEntry Sealed, out string Payload)
        {
            Sealed = this.Sealed;
            Payload = this.Payload;
        }
    }

    /// <summary>
    /// Commits a draft onto a login. Both rows must be live logins, and the draft must still hold
    /// the given password. The login takes that password, and the draft is then soft-deleted.
    /// </summary>
    private sealed class ChangeFromDraftState
    {
        public PasswordVault vault;
        public string loginId;
        public string draftId;
        public string password;
        public byte[] vk;

        internal LoginEntry Run()
        {
            // Runs before any lookup, so the checks below see whatever MergeFromDisk brings into
            // _items.
            vault.MergeFromDisk(vk, loginId);
            LoginEntry draft, login;
            // Any failed check returns null with nothing stored. Passwords compare ordinally, so a
            // difference in case alone counts as a mismatch.
            if (!vault._items.TryGetValue(draftId, out draft) || !draft.IsLogin || draft.IsDeleted
                || !string.Equals(draft.Password, password, StringComparison.Ordinal)
                || !vault._items.TryGetValue(loginId, out login) || !login.IsLogin || login.IsDeleted)
                return null;
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // When the login already holds this password, SwapPassword is not called, so an
            // unchanged password is not swapped again.
            if (!string.Equals(login.Password, password, StringComparison.Ordinal))
                vault.SwapPassword(login, password, now);
            // The draft stays in _items as a deleted row, with DeletedAtEpochMs and
            // UpdatedAtEpochMs set to the same now. DroppedBySync is false, as in the file's other
            // user-driven deletes.
            vault._items[draftId] = Changed(draft) with
            {
                DeletedAtEpochMs = now,
                DroppedBySync = false,
                UpdatedAtEpochMs = now,
            };
            vault.PersistWithCurrentKey();
            // Reads the row back from _items, so the result is whatever is stored after
            // SwapPassword, not the login captured before it.
            return vault._items[loginId];
        }
    }

    private sealed class AddWebsiteScope
    {
        public PasswordVault vault;
        public string id;
        public string url;
        /// <summary>
        /// Null until the first Run. Run then sets it to a delegate over MatchesUrl and reuses it.
        /// </summary>
        public Func<Website, bool> matchesUrl;

        internal bool MatchesUrl(Website w)
            => string.Equals(w.Url, url, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Appends url as a WholeSite website to a live login, unless that login already lists the same
    /// url.
    /// </summary>
    private sealed class AddWebsiteState
    {
        public byte[] vk;
        public AddWebsiteScope scope;

        internal LoginEntry Run()
        {
            scope.vault.MergeFromDisk(vk, scope.id);
            // A missing, non-login or deleted row yields null.
            if (!scope.vault._items.TryGetValue(scope.id, out var prev) || !prev.IsLogin || prev.IsDeleted)
                return null;
            var ws = LoginWebsites.Of(prev);
            // A url already present also yields null, so the caller sees a duplicate the same way
            // as a missing row.
            if (ws.Any(scope.matchesUrl ??= new Func<Website, bool>(scope.MatchesUrl)))
                return null;
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The new website list goes through Versioned with prev, the same path
            // ChangeExtrasState takes for content edits.
            var row = scope.vault.Versioned(prev,
                Changed(LoginWebsites.With(prev, ws.Append(
                    new Website(scope.url, WebsiteMatch.WholeSite)))) with
                { DroppedBySync = false, UpdatedAtEpochMs = now });
            scope.vault._items[scope.id] = row;
            scope.vault.PersistWithCurrentKey();
            return row;
        }
    }

    /// <summary>
    /// Tidies a login after a draft. It sets the username and clears the notes only if they still
    /// equal draftNote. The password must match first.
    /// </summary>
    private sealed class CleanDraftState
    {
        public PasswordVault vault;
        public string id;
        public string password;
        public string draftNote;
        public string username;
        public byte[] vk;

        internal LoginEntry Run()
        {
            vault.MergeFromDisk(vk, id);
            if (!vault._items.TryGetValue(id, out var prev) || !prev.IsLogin || prev.IsDeleted
                || !string.Equals(prev.Password, password, StringComparison.Ordinal))
                return null;
            // Notes become "" only on an exact match with draftNote; notes the user changed are
            // kept. For example, Notes "tmp" with draftNote "tmp" becomes "", and Notes "tmp!"
            // stays as it is.
            var notes = string.Equals(prev.Notes, draftNote, StringComparison.Ordinal)
                ? "" : prev.Notes;
            // If neither field would change, nothing is versioned or written.
            if (string.Equals(prev.Username, username, StringComparison.Ordinal)
                && notes == prev.Notes)
                // Nothing left to write; the result is the row
                return prev;
            // Both fields are set even if only one differs; the unchanged one keeps its value.
            var next = vault.Versioned(prev, Changed(prev) with
            {
                Username = username,
                Notes = notes,
                DroppedBySync = false,
                UpdatedAtEpochMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            });
            vault._items[id] = next;
            vault.PersistWithCurrentKey();
            return next;
        }
    }

    /// <summary>
    /// Soft-deletes a live login, gated by the same password check as CleanDraftState. It returns
    /// true only when the row was marked and written.
    /// </summary>
    private sealed class DeleteLoginState
    {
        public PasswordVault vault;
        public string id;
        public string password;
        public byte[] vk;

        internal bool Run()
        {
            vault.MergeFromDisk(vk, id);
            if (!vault._items.TryGetValue(id, out var prev) || !prev.IsLogin || prev.IsDeleted
                || !string.Equals(prev.Password, password, StringComparison.Ordinal))
                return false;
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The row stays in _items with a deletion time rather than being removed, so it can
            // still be found by id.
            vault._items[id] = Changed(prev) with
            {
                DeletedAtEpochMs = now,
                DroppedBySync = false,
                UpdatedAtEpochMs = now,
            };
            vault.PersistWithCurrentKey();
            return true;
        }
    }

    /// <summary>
    /// Replaces a row's ExtrasJson with what change computes from the stored row. content picks
    /// Versioned for a content edit or Capped otherwise.
    /// </summary>
    private sealed class ChangeExtrasState
    {
        public PasswordVault vault;
        public string id;
        public Func<LoginEntry, string> change;
        public bool content;
        public byte[] vk;

        internal LoginEntry Run()
        {
            vault.MergeFromDisk(vk, id);
            // Unlike the login states, this one does not check IsLogin or IsDeleted, so any stored
            // row, deleted ones included, can be edited.
            if (!vault._items.TryGetValue(id, out var prev))
                return null;
            var json = change(prev);
            // An identical string means no change: prev is returned and nothing is written.
            if (string.Equals(json, prev.ExtrasJson, StringComparison.Ordinal))
                return prev;
            var row = Changed(prev) with
            {
                ExtrasJson = json,
                // An edit is an intent, so drop a sync drop and version again
                DroppedBySync = false,
                UpdatedAtEpochMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            // The two helpers take their arguments in opposite order: Versioned takes the old row
            // first, Capped takes the new one first.
            row = content ? vault.Versioned(prev, row) : vault.Capped(row, prev);
            vault._items[id] = row;
            vault.PersistWithCurrentKey();
            return row;
        }
    }

    /// <summary>
    /// MatchesVid uses string ==, an ordinal comparison, to find the history entry with the
    /// requested vid.
    /// </summary>
    private sealed class RestoreVersionScope
    {
        public PasswordVault vault;
        public string id;
        public string vid;
        public Func<ItemVersion, bool> matchesVid;

        internal bool MatchesVid(ItemVersion v)
            => v.Vid == vid;
    }

    /// <summary>
    /// Rebuilds a row from one of its history entries. The result must keep the same Kind, and it
    /// is stored as a new version.
    /// </summary>
    private sealed class RestoreVersionState
    {
        public byte[] vk;
        public RestoreVersionScope scope;

        internal LoginEntry Run()
        {
            scope.vault.MergeFromDisk(vk, scope.id);
            // Returns null if the row is missing, or if no history entry has vid. The pattern also
            // catches the null that FirstOrDefault gives when nothing matches.
            if (!scope.vault._items.TryGetValue(scope.id, out var prev)
                || prev.History.FirstOrDefault(scope.matchesVid ??= new Func<ItemVersion, bool>(scope.MatchesVid)) is not { } found)
                return null;
            // The current row is encoded and combined with the stored version's JSON by
            // ItemHistory.Restored. It is then decoded under the same id and prev.Rev.
            var restored = DecodeEntry(scope.id, prev.Rev,
                ItemHistory.Restored(EncodeEntry(prev), found.Json));
            // A version of another kind is refused, so a login cannot be restored into a different
            // kind of item.
            if (!string.Equals(restored.Kind, prev.Kind, StringComparison.Ordinal))
                return null;
            // Marking an old login ignored is how you accept its current
            // password. Taking the entry back onto a different one leaves an
            // ignore that no longer matches anything, so the problem sits in
            // the list with no way to clear it. Either marker lasts only as
            // long as the password it was set against, so the restore path
            // removes the one that no longer fits.
            if (!string.Equals(prev.Password, restored.Password, StringComparison.Ordinal))
                restored = restored with
                { ExtrasJson = WithHealthIgnoredCleared(restored.ExtrasJson, null) };
            else if (ExpiryChanged(prev, restored))
                restored = restored with
                { ExtrasJson = WithHealthIgnoredCleared(restored.ExtrasJson, "expired") };

            // PushedRev is taken from prev, not from the decoded snapshot. Changed receives both
            // restored and prev.
            var next = scope.vault.Versioned(prev,
                Changed(restored, prev) with
                {
                    PushedRev = prev.PushedRev,
                    // A restore is an intent, so a sync drop does not linger
                    DroppedBySync = false,
                    UpdatedAtEpochMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                });
            scope.vault._items[scope.id] = next;
            scope.vault.PersistWithCurrentKey();
            return next;
        }
    }

    /// <summary>Outside the lock: remove one entry from a row's history</summary>
    private sealed class DeleteVersionState
    {
        public PasswordVault vault;
        public string id;
        public string vid;
        public byte[] vk;

        /// <summary>
        /// Removes history entry vid from the row's ExtrasJson. It returns the capped, persisted
        /// row, or null if the row is missing or nothing was removed.
        /// </summary>
        internal LoginEntry Run()
        {
            vault.MergeFromDisk(vk, id);
            if (!vault._items.TryGetValue(id, out var prev))
                return null;
            var extras = ItemHistory.WithDeleted(prev.ExtrasJson, vid);
            // ItemHistory.WithDeleted gives back the same string when it removes nothing, and that
            // equality is the only failure signal here.
            if (string.Equals(extras, prev.ExtrasJson, StringComparison.Ordinal))
                // The latest entry cannot be removed, and neither can one an
                // eviction has already taken
                return null;
            // Goes through Capped, the path ChangeExtrasState uses for non-content edits, rather
            // than Versioned.
            var next = vault.Capped(Changed(prev) with
            {
                ExtrasJson = extras,
                DroppedBySync = false,
                UpdatedAtEpochMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            }, prev);
            vault._items[id] = next;
            vault.PersistWithCurrentKey();
            return next;
        }
    }

    /// <summary>
    /// Applies a list of edits, creates, bins and unbins in order. It keeps a snapshot and restores
    /// _items from it if anything throws. saved and applied get exactly one item per change,
    /// index-aligned with changes.
    /// </summary>
    private sealed class BatchSaveState
    {
        public PasswordVault vault;
        public IReadOnlyList<VaultChange> changes;
        public byte[] vk;

        internal BatchSave Run()
        {
            // Passes null instead of a single id, unlike the one-row states.
            vault.MergeFromDisk(vk, null);
            // Copies each key/value pair so the catch can put _items back exactly as it stood
            // after the merge.
            var snapshot = new Dictionary<string, LoginEntry>(vault._items, StringComparer.Ordinal);
            // One timestamp for the whole batch, so every row it touches gets the same
            // UpdatedAtEpochMs.
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var saved = new List<LoginEntry>(changes.Count);
            var applied = new List<bool>(changes.Count);
            // Collects only what SaveEditedLocked reports as replaced, so it can be shorter than
            // changes or empty.
            var replaced = new List<LoginEntry>();
            try
            {
                foreach (var change in changes)
                    switch (change.Kind)
                    {
                        case VaultChangeKind.Edit:
                            if (!vault._items.ContainsKey(change.Entry.Id))
                            {
                                // Taken between the two locks. Saying nothing would
                                // hand back the caller's fields as though the edit
                                // had landed, with the original still in the list.
                                saved.Add(null);
                                applied.Add(false);
                                break;
                            }
                            // change.Opened goes to SaveEditedLocked along with the entry and the
                            // batch timestamp.
                            var edit = vault.SaveEditedLocked(change.Entry, change.Opened, now);
                            saved.Add(edit.Saved);
                            applied.Add(true);
                            if (edit.Replaced is { } gone)
                                replaced.Add(gone);
                            break;
                        case VaultChangeKind.Create:
                            var entry = change.Entry;
                            // Refusing one kind refuses the whole batch: saving
                            // the rest and not this would report a bank card
                            // alongside logins as though every kind had landed
                            if (!ItemKinds.IsKnown(entry.Kind))
                                throw new InvalidOperationException(
                                    $"'{entry.Kind}' is not a kind this version can save");
                            // Only one save can be open at a time, so two new rows
                            // would otherwise share the empty id
                            var id = !string.IsNullOrEmpty(entry.Id)
                                && !vault._items.ContainsKey(entry.Id)
                                // Colliding with an opaque row would overwrite it
                                && !vault._opaque.ContainsKey(entry.Id)
                                ? entry.Id : Guid.NewGuid().ToString();
                            // A created row starts fresh: Rev 1, Seq 1, PushedRev 0, not deleted
                            // or dropped. Its creation time is kept only if it is positive; 0 or
                            // less becomes now.
                            var next = entry with
                            {
                                Id = id,
                                Rev = 1,
                                Seq = 1,
                                PushedRev = 0,
                                DroppedBySync = false,
                                DeletedAtEpochMs = 0,
                                UpdatedAtEpochMs = now,
                                CreatedAtEpochMs = entry.CreatedAtEpochMs > 0
                                    ? entry.CreatedAtEpochMs : now,
                            };
                            // Storing the row at once makes later creates in the same batch see
                            // the id as taken. Two creates sent with id "a" therefore get "a" and
                            // a new Guid.
                            vault._items[id] = next;
                            saved.Add(next);
                            applied.Add(true);
                            break;
                        // Handles Bin and any other kind, which this branch treats as taking the
                        // row out of the bin.
                        default:
                            // The caller removes a login based on a read from
                            // before its own delete request, so the batch must
                            // report a row that is already gone rather than
                            // treat that as a failure and revert its work
                            if (!vault._items.TryGetValue(change.Id, out var current))
                            {
                                saved.Add(null);
                                applied.Add(false);
                                break;
                            }
                            // Everything except VaultChangeKind.Bin means undelete here.
                            var bin = change.Kind == VaultChangeKind.Bin;
                            // The row is already in the requested state. Example: binning a row
                            // that is already deleted reports the stored row with applied false.
                            if (current.IsDeleted == bin)
                            {
                                // No tick, so a sync does not push the row again
                                saved.Add(current);
                                applied.Add(false);
                                break;
                            }
                            // The caller holds the row it sent, not what is stored,
                            // so any version of the fields left below it would be
                            // discarded by the version it saves next
                            var binned = Changed(current) with
                            {
                                DeletedAtEpochMs = bin ? now : 0,
                                DroppedBySync = bin && current.DroppedBySync,
                                UpdatedAtEpochMs = now,
                            };
                            // On a bin, DroppedBySync survives only if it was already set; taking
                            // a row out of the bin always clears it.
                            vault._items[change.Id] = binned;
                            saved.Add(binned);
                            applied.Add(true);
                            break;
                    }
            }
            catch
            {
                // Clears and refills the same dictionary instead of assigning a new one, so
                // anything holding _items keeps the rolled-back contents.
                vault._items.Clear();
                foreach (var kv in snapshot)
                    vault._items[kv.Key] = kv.Value;
                // The bare throw passes the original exception and stack to the caller after the
                // rollback.
                throw;
            }
            // An edit or create alone still needs the write, which blanks the
            // draft shadow either way. A batch of deletes that all no-op ticks
            // nothing and must not write, or the closing sync reads that rewrite
            // as new edits and sees every login as local-only.
            if (applied.Contains(true))
                vault.PersistWithCurrentKey();
            // The three lists travel back together; saved and applied line up with changes by
            // index.
            return new BatchSave(saved, applied, replaced);
        }
    }

    private sealed class ImportScope
    {
        public PasswordVault vault;
        public bool replace;
        public bool masked;
        public IEnumerable<LoginEntry> entries;
        public IReadOnlyDictionary<string, ImportedLoginFiles> files;
        public IReadOnlyList<ImportedPasskeyRow> passkeys;

        /// <summary>
        /// Takes progress by ref, so the restored count adds up on the caller's tally across calls.
        /// </summary>
        internal void Restore(LoginEntry existing, ref ImportTally progress)
        {
            // Back in the vault rather than copied in beside the deleted one.
            vault._items[existing.Id] = Changed(existing) with
            {
                DeletedAtEpochMs = 0,
                DroppedBySync = false,
                UpdatedAtEpochMs = progress.now,
            };
            progress.restored++;
        }
    }

    /// <summary>
    /// Merges imported rows in two passes. First, an exact key match against existing rows skips or
    /// restores them. Then rows left over are matched by a looser core key, provided the existing
    /// row's files allow it, and any that still don't match are added.
    /// </summary>
    private sealed class ImportState
    {
        public byte[] vk;
        public ImportScope scope;

        internal ImportOutcome Run()
        {
            scope.vault.MergeFromDisk(vk, null);
            ImportTally progress;
            // The live ids before the import, used by replace mode to delete what was there.
            var before = scope.vault._items.Values.Where(e => !e.IsDeleted).Select(e => e.Id).ToList();
            var live = new Dictionary<string, LoginEntry>(StringComparer.Ordinal);
            var gone = new Dictionary<string, List<LoginEntry>>(StringComparer.Ordinal);
            // In replace mode both indexes stay empty. Every row that is not a repeat then counts
            // as fresh, finds no core match and is added.
            if (!scope.replace)
                foreach (var cur in scope.vault._items.Values.OrderBy(e => e.IsDeleted))
                {
                    // Ordering puts live rows (false) first, and TryAdd keeps the first row for a
                    // key, so a live row holds a key ahead of its deleted twin.
                    live.TryAdd(ImportKey.Of(cur, ImportKey.FilesOf(cur), scope.masked), cur);
                    // Each core list keeps the same live-first order, so the second pass tries
                    // live candidates first.
                    var core = ImportKey.Core(cur, scope.masked);
                    if (!gone.TryGetValue(core, out var set))
                        gone[core] = set = new List<LoginEntry>();
                    set.Add(cur);
                }
            // Both tally fields are set here, before Restore can first receive progress by ref.
            progress.now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var added = 0;
            progress.restored = 0;
            var addedIds = new Dictionary<string, string>(StringComparer.Ordinal);
            var claimed = new HashSet<string>(StringComparer.Ordinal);
            var matched = new HashSet<string>(StringComparer.Ordinal);
            var repeated = new List<string>();
            var already = new List<string>();
            var done = new List<ImportCompletion>();
            var fresh = new List<(LoginEntry Row, IReadOnlyList<ImportedFile> Files, IReadOnlyList<ImportKey.FileKey> Keys)>();
            // Incoming live rows come first as well. A live row claims its key, and a deleted twin
            // later in the file is then counted as repeated.
            foreach (var entry in scope.entries.OrderBy(e => e.IsDeleted))
            {
                // Files are looked up only for logins that have an entry under their own id in the
                // files map; any other row has none.
                var rowFiles = entry.IsLogin && scope.files != null
                    && scope.files.TryGetValue(entry.Id, out var source)
                    ? source.Files : Array.Empty<ImportedFile>();
                var keys = ImportKey.FilesOf(rowFiles);
                var key = ImportKey.Of(entry, keys, scope.masked);
                if (!claimed.Add(key))
                    // The row repeats inside this file
                    repeated.Add(entry.Title);
                else if (!live.TryGetValue(key, out var existing))
                    fresh.Add((entry, rowFiles, keys));
                else
                {
                    matched.Add(existing.Id);
                    // Restores only when the stored match is deleted and the incoming row is live.
                    // Every other exact match is reported as already present.
                    if (!existing.IsDeleted || entry.IsDeleted)
                        already.Add(entry.Title);
                    else
                        scope.Restore(existing, ref progress);
                }
            }
            // Only rows with no exact key match reach this pass.
            foreach (var (row, rowFiles, keys) in fresh)
            {
                LoginEntry match = null;
                IReadOnlyList<int> missing = null;
                if (gone.TryGetValue(ImportKey.Core(row, scope.masked), out var set))
                    foreach (var candidate in set)
                    {
                        // Skips candidates that already took a row, and never lets a deleted
                        // incoming row match a live one.
                        if (matched.Contains(candidate.Id) || (row.IsDeleted && !candidate.IsDeleted))
                            continue;
                        // A non-null result accepts the candidate. Its items are indexes into the
                        // incoming files that still need attaching.
                        missing = ImportKey.Missing(ImportKey.FilesOf(candidate), keys);
                        if (missing != null)
                        {
                            match = candidate;
                            break;
                        }
                    }
                if (match != null && missing != null)
                {
                    matched.Add(match.Id);
                    // revive restores the stored row. mended marks the case where both sides are
                    // deleted.
                    var revive = match.IsDeleted && !row.IsDeleted;
                    var mended = match.IsDeleted && row.IsDeleted;
                    if (revive)
                        scope.Restore(match, ref progress);
                    // The cap comes from the row's files entry, or 0 when there is none.
                    var cap = scope.files != null
                        && scope.files.TryGetValue(row.Id, out var known) ? known.PastCap : 0;
                    var rename = new FileRenameScope { rowFiles = rowFiles, keys = keys };
                    // No new row is stored for this match. The completion tells the caller which
                    // existing id gets which renamed files.
                    done.Add(new ImportCompletion(match.Id,
                        new ImportedLoginFiles(match.Title, mended,
                            [.. missing.Select<int, ImportedFile>(rename.Rename)], cap))
                    {
                        Restored = revive,
                    });
                    continue;
                }
                // Same id rule as a batch create: keep the source id only if it is non-empty and
                // clashes with neither _items nor _opaque; otherwise use a new Guid.
                var id = string.IsNullOrEmpty(row.Id)
                    || scope.vault._items.ContainsKey(row.Id)
                    || scope.vault._opaque.ContainsKey(row.Id)
                    ? Guid.NewGuid().ToString() : row.Id;
                // SourceTime can yield null, and the import time then stands in.
                var updatedAt = VaultImport.SourceTime(row.UpdatedAtEpochMs, progress.now) ?? progress.now;
                var createdAt = VaultImport.SourceTime(row.CreatedAtEpochMs, progress.now) ?? progress.now;
                // Capped gets null as the previous row, since this row is new.
                scope.vault._items[id] = scope.vault.Capped(row with
                {
                    Id = id,
                    Rev = 1,
                    Seq = 1,
                    UpdatedAtEpochMs = updatedAt,
                    CreatedAtEpochMs = createdAt,
                }, null);
                // Maps the source id to the stored one. For example, a source id "a" that clashed
                // maps "a" to the new Guid.
                if (!string.IsNullOrEmpty(row.Id))
                    addedIds[row.Id] = id;
                added++;
            }
            var deleted = 0;
            // Replace mode deletes only rows that were live before the import, and only when
            // something was added. An import that adds nothing leaves the vault alone.
            if (scope.replace && added > 0)
                foreach (var id in before)
                {
                    var e = scope.vault._items[id];
                    scope.vault._items[id] = Changed(e) with
                    {
                        DeletedAtEpochMs = progress.now,
                        UpdatedAtEpochMs = progress.now,
                    };
                    deleted++;
                }
            var kept = 0;
            // HoldImportedPasskeys also receives repeated and already, so it can add to both
            // lists.
            if (scope.passkeys != null && scope.passkeys.Count > 0)
            {
                kept = scope.vault.HoldImportedPasskeys(vk, scope.passkeys, progress.now, repeated, already);
            }
            // Deletions happen only when added > 0, so this check covers them too.
            if (added > 0 || progress.restored > 0 || kept > 0)
                scope.vault.PersistWithCurrentKey();
            // Read after the passkey step, so it includes any titles that step added.
            var skipped = repeated.Count + already.Count;
            // The first count includes passkeys kept alongside added rows; Passkeys gives that
            // part separately.
            return new ImportOutcome(added + kept, skipped, progress.restored, deleted)
            {
                AddedIds = addedIds,
                Passkeys = kept,
                Repeated = repeated,
                Already = already,
                Completed = done,
            };
        }
    }

    /// <summary>What arrives that is not already here</summary>
    private sealed class FileRenameScope
    {
        /// <summary>
        /// keys comes from ImportKey.FilesOf(rowFiles), so both lists line up by index.
        /// </summary>
        public IReadOnlyList<ImportedFile> rowFiles;
        public IReadOnlyList<ImportKey.FileKey> keys;

        /// <summary>
        /// Copies incoming file i under the name its key holds.
        /// </summary>
        internal ImportedFile Rename(int i)
            => rowFiles[i] with { Name = keys[i].Name };
    }

    private sealed class SetDeletedState
    {
        public PasswordVault vault;
        public string id;
        public long deletedAtMs;
        public byte[] vk;

        /// <summary>
        /// Sets the deletion time to deletedAtMs, where 0 takes the row out of the bin. An unknown
        /// id throws KeyNotFoundException instead of returning. Otherwise it always returns 0.
        /// </summary>
        internal int Run()
        {
            // Merges the whole vault, as BatchSaveState does, instead of one id.
            vault.MergeFromDisk(vk, null);
            if (!vault._items.TryGetValue(id, out var prev))
                throw new KeyNotFoundException(id);
            // Unlike the login states, this applies to any row kind, live or deleted.
            vault._items[id] = Changed(prev) with
            {
                // The caller dropped this row without asking the server, so
                // it must not be re-added there the next time there is one.
                // A row the user removed themselves does get pushed as a
                // removal, which is what actually clears it off the other
                // devices instead of leaving them a copy to restore.
                DeletedAtEpochMs = deletedAtMs,
                DroppedBySync = deletedAtMs > 0 && prev.DroppedBySync,
                UpdatedAtEpochMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            vault.PersistWithCurrentKey();
            return 0;
        }
    }

    private sealed class OpenRowsState
    {
        public OpenedRow[] opened;
        public PasswordVault vault;
        public byte[] vk;
        public int epoch;
        public List<DiskItem> rows;

        /// <summary>
        /// Fills only slot i, so each index writes its own place in opened, which must be at least
        /// as long as rows.
        /// </summary>
        internal void Open(int i)
            => opened[i] = vault.OpenRow(vk, epoch, rows[i]);
    }

    private sealed partial class ResealState
    {
        public PasswordVault vault;
        public IReadOnlyList<(Reseal, int?)> applied;
        public KeyLease key;
    }
}
