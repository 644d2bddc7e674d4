using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace MelveLia.Crypto;

/// <summary>
/// The password manager's part of the encrypted local state: the device's login entries and their
/// version history.
/// </summary>
public sealed partial class PasswordVault : ILocalStateAuthenticator, ILocalStateCipher
{
    /// <summary>
    /// Finish a login saved from the browser: set its username and drop the draft note it carried. Null when
    /// it is no longer a live login with that password.
    /// </summary>
    public async Task<LoginEntry?> FinishDraftAsync(string id, string password, string username, string? draftNote)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        ArgumentException.ThrowIfNullOrEmpty(password);
        ArgumentNullException.ThrowIfNull(username);
        // Every public change takes _mutex, then a key lease, then the file lock. All are released
        // in reverse order even when the state's Run throws.
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            using var lease = BorrowVaultKey();
            var state = new CleanDraftState
            {
                vault = this, id = id, password = password, username = username, draftNote = draftNote, vk = lease.Bytes,
            };
            return WithFileLock(state.Run);
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Move a login saved from the browser to the bin when the user turns the save down. Returns false when
    /// it is no longer a live login holding that password.
    /// </summary>
    public async Task<bool> DiscardDraftAsync(string id, string password)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        ArgumentException.ThrowIfNullOrEmpty(password);
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            using var lease = BorrowVaultKey();
            var state = new DeleteLoginState { vault = this, id = id, password = password, vk = lease.Bytes };
            return WithFileLock(state.Run);
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Change an item's file references: <paramref name="change"/> gets the current row and returns its
    /// new extras.
    /// </summary>
    public async Task<LoginEntry?> ChangeFilesAsync(string id, Func<LoginEntry, string> change, bool edit = true)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        ArgumentNullException.ThrowIfNull(change);
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            using var lease = BorrowVaultKey();
            var vk = lease.Bytes;
            var state = new ChangeExtrasState { vault = this, id = id, change = change, content = edit, vk = vk };
            return WithFileLock(state.Run);
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>Make one of an item's shelved versions current again.</summary>
    public async Task<LoginEntry?> RestoreVersionAsync(string id, string vid)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        ArgumentException.ThrowIfNullOrEmpty(vid);
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            using var lease = BorrowVaultKey();
            var vk = lease.Bytes;
            var state = new RestoreVersionState { vk = vk, scope = new RestoreVersionScope { vault = this, id = id, vid = vid } };
            return WithFileLock(state.Run);
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>Delete one shelved version. The current value and revision do not change.</summary>
    public async Task<LoginEntry?> DeleteVersionAsync(string id, string vid)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        ArgumentException.ThrowIfNullOrEmpty(vid);
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            using var lease = BorrowVaultKey();
            var vk = lease.Bytes;
            var state = new DeleteVersionState { vault = this, id = id, vid = vid, vk = vk };
            return WithFileLock(state.Run);
        }
        finally
        {
            _mutex.Release();
        }
    }

    private LoginEntry Versioned(LoginEntry known, LoginEntry updated)
    {
        var knownBytes = EncodeEntry(known);
        // A version is shelved only when the encoded content actually differs, so saving with no
        // change adds nothing to the shelf.
        if (!ItemHistory.SameContent(knownBytes, EncodeEntry(updated)))
        {
            updated = updated with
            {
                ExtrasJson = ItemHistory.WithVersion(updated.ExtrasJson, knownBytes, ItemHistory.NewVid()),
            };
        }
        return Capped(updated, known);
    }

    /// <summary>
    /// Cap the shelf by stored bytes: drop the oldest shelved versions until the sealed entry fits.
    /// File ids the trimmed extras no longer hold are released.
    /// </summary>
    private LoginEntry Capped(LoginEntry entry, LoginEntry? before)
    {
        // The sealed size is measured by sealing under a throwaway random key, so the vault key is
        // never used for a trial seal. The canary is zeroed in the finally block even when sealing
        // throws.
        var canary = Dkp1.RandomKey();
        try
        {
            while (VaultEnvelopes.SealItem(canary, EncodeEntry(entry), entry.Id).Length > ItemHistory.MaxSealedChars)
            {
                var trimmed = ItemHistory.WithoutOldest(entry.ExtrasJson);
                // WithoutOldest returns null when nothing is left to drop. The loop then stops,
                // and the entry is kept even if it is still over MaxSealedChars.
                if (trimmed == null)
                    break;
                entry = entry with { ExtrasJson = trimmed };
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canary);
        }
        // New items pass a null before, so there is nothing to release. For edits, any file ids
        // the shelf held only in versions trimmed here are released along with those the edit
        // dropped.
        if (before != null)
            Release(entry.Id, before.ExtrasJson, entry.ExtrasJson);
        return entry;
    }

    // File ids the replaced bytes referenced and the replacement no longer does.
    private void Release(string entryId, string? before, string? after)
    {
        var held = ItemHistory.HeldFileIds(after);
        // Only ids the old extras held and the new ones do not are queued. Ids still referenced
        // anywhere in after stay held.
        var released = ItemHistory.HeldFileIds(before, false).Where(id => !held.Contains(id)).ToList();
        if (released.Count == 0)
            return;
        lock (_released)
            foreach (var fileId in released)
                _released.Add((entryId, fileId));
    }

    /// <summary>Take the file ids released by replaced or trimmed versions since the last call.</summary>
    public IReadOnlyList<(string entryId, string fileId)> TakeReleasedFiles()
    {
        lock (_released)
        {
            var taken = _released.ToList();
            // The list is cleared under the same lock it was copied under, so an id added
            // concurrently is never lost between the copy and the clear.
            _released.Clear();
            return taken;
        }
    }

    // Merge one edit against the file's copy, shelve the replaced version and keep the result in memory.
    // The caller holds _mutex and the file lock and persists afterwards.
    private EditSave SaveEditedLocked(LoginEntry entry, LoginEntry opened, long now)
    {
        // Items of a kind this version cannot read are kept opaque and are never rewritten. The
        // kind check below stops unknown kinds from being saved.
        if (_opaque.ContainsKey(entry.Id))
            throw new InvalidOperationException("that item is of a kind this version cannot edit");
        if (!ItemKinds.IsKnown(entry.Kind))
            throw new InvalidOperationException($"'{entry.Kind}' is not a kind this version can save");
        var existing = _items.TryGetValue(entry.Id, out var pre) ? pre : null;
        if (existing != null && !string.Equals(existing.Kind, entry.Kind, StringComparison.Ordinal))
            throw new InvalidOperationException("an item cannot change kind");
        LoginEntry? replacement = null;
        var tagsOnFile = new List<string>();
        // A merge happens only when the edit names the copy it was opened from. Without one, the
        // edit simply overwrites what the file holds.
        if (existing != null && opened is not null && string.Equals(opened.Id, entry.Id, StringComparison.Ordinal))
        {
            var merged = ThreeWay(entry, opened, existing);
            entry = merged.Merged;
            tagsOnFile.AddRange(merged.TagsOnFile);
            if (merged.Collided)
            {
                // Both sides changed the same thing differently: the other side's copy is kept as its
                // own entry in the bin, so nothing is lost.
                replacement = existing with
                {
                    Id = Guid.NewGuid().ToString(),
                    Rev = 1,
                    Seq = 1,
                    PushedRev = 0,
                    DroppedBySync = false,
                    Title = $"{existing.ListLabel()} (replaced version)",
                    DeletedAtEpochMs = existing.IsDeleted ? existing.DeletedAtEpochMs : now,
                    ExtrasJson = ItemHistory.Without(LoginFiles.Without(existing.ExtrasJson, JsonOpts)),
                };
                _items[replacement.Id] = replacement;
            }
        }
        // A new password invalidates every ignored health warning. When the password is unchanged,
        // a changed expiry clears only the "expired" one.
        if (existing != null && !string.Equals(existing.Password, entry.Password, StringComparison.Ordinal))
        {
            entry = entry with { ExtrasJson = WithHealthIgnoredCleared(entry.ExtrasJson) };
        }
        else if (existing != null && ExpiryChanged(existing, entry))
        {
            // A changed expiry no longer matches an ignored "expired" warning.
            entry = entry with
            {
                ExtrasJson = WithHealthIgnoredCleared(entry.ExtrasJson, "expired"),
            };
        }
        // Rev and Seq come from the file's copy, not from the edit, so the editor's stale counters
        // never go forward. A new item starts at 1.
        var next = existing != null
            ? Changed(entry with { Rev = existing.Rev, Seq = existing.Seq }, opened)
            : entry with { Rev = 1, Seq = 1 };
        var saved = next with
        {
            PushedRev = existing?.PushedRev ?? 0,
            DroppedBySync = false,
            UpdatedAtEpochMs = now,
            CreatedAtEpochMs = existing?.CreatedAtEpochMs
                ?? (entry.CreatedAtEpochMs > 0 ? entry.CreatedAtEpochMs : now),
        };
        // Only existing items shelve the replaced version. A new item is just capped.
        saved = existing == null ? Capped(saved, null) : Versioned(existing, saved);
        _items[saved.Id] = saved;
        return new EditSave(saved, replacement, tagsOnFile, existing);
    }

    /// <summary>
    /// Expiry counts as changed when the timestamp differs or any of the exp_month, exp_year or
    /// expires fields differs, compared ordinally.
    /// </summary>
    internal static bool ExpiryChanged(LoginEntry before, LoginEntry after) =>
        before.ExpiresAtMs != after.ExpiresAtMs
        || !string.Equals(before.Field("exp_month"), after.Field("exp_month"), StringComparison.Ordinal)
        || !string.Equals(before.Field("exp_year"), after.Field("exp_year"), StringComparison.Ordinal)
        || !string.Equals(before.Field("expires"), after.Field("expires"), StringComparison.Ordinal);

    /// <summary>Save several edits in one file write, each through the same merge-and-shelve path.</summary>
    public async Task<BatchSave> SaveBatchAsync(IReadOnlyList<VaultChange> changes)
    {
        ArgumentNullException.ThrowIfNull(changes);
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            using var lease = BorrowVaultKey();
            var vk = lease.Bytes;
            var state = new BatchSaveState { vault = this, changes = changes, vk = vk };
            return WithFileLock(state.Run);
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Three-way merge of an edit against the copy it was opened from and the copy the file now holds:
    /// a field we did not change takes theirs, a field we changed keeps ours, and both sides changing it
    /// differently counts as a collision.
    /// </summary>
    public static (LoginEntry Merged, IReadOnlyList<string> TagsOnFile, bool Collided) ThreeWay(LoginEntry mine, LoginEntry opened, LoginEntry theirs)
    {
        ArgumentNullException.ThrowIfNull(mine);
        ArgumentNullException.ThrowIfNull(opened);
        ArgumentNullException.ThrowIfNull(theirs);
        var took = new List<string>();
        var collided = false;
        string Field(string name, string m, string l, string t)
        {
            // Here m is mine, l is the opened copy and t is theirs. For example, with opened "a",
            // mine "a" and theirs "b", the result is "b" and the field is listed as taken. With
            // opened "a", mine "b" and theirs "c", the result is "b" and it counts as a collision.
            // If theirs is also "b", there is no collision.
            if (string.Equals(m, l, StringComparison.Ordinal))
            {
                // We never changed it: theirs wins if they did.
                if (!string.Equals(t, l, StringComparison.Ordinal)) took.Add(name);
                return t;
            }
            // We changed it: mine stands; a different change on their side is a collision.
            if (!string.Equals(t, l, StringComparison.Ordinal) && !string.Equals(t, m, StringComparison.Ordinal)) collided = true;
            return m;
        }
        var data = mine.Data;
        if (!mine.IsLogin)
        {
            var names = ItemKinds.Find(mine.Kind)?.Fields.ToDictionary(f => f.Key, f => f.Label, StringComparer.Ordinal)
                ?? new Dictionary<string, string>(StringComparer.Ordinal);
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            // Keys missing on a side compare as "", so adding or removing a kind field merges like
            // any other edit. The names list reports the kind's label for the field, or the raw
            // key when the kind is unknown.
            foreach (var name in mine.Data.Keys.Union(opened.Data.Keys, StringComparer.Ordinal).Union(theirs.Data.Keys, StringComparer.Ordinal))
                values[name] = Field(names.GetValueOrDefault(name, name),
                    mine.Data.GetValueOrDefault(name, ""), opened.Data.GetValueOrDefault(name, ""), theirs.Data.GetValueOrDefault(name, ""));
            data = new(values);
        }
        var custom = mine.CustomFields;
        // Custom fields are compared as one whole list, not field by field. Any differing change
        // on both sides is a collision.
        if (SameCustomFields(mine.CustomFields, opened.CustomFields))
        {
            if (!SameCustomFields(theirs.CustomFields, opened.CustomFields)) took.Add("custom fields");
            custom = theirs.CustomFields;
        }
        else if (!SameCustomFields(theirs.CustomFields, opened.CustomFields) && !SameCustomFields(theirs.CustomFields, mine.CustomFields))
        {
            collided = true;
        }
        if (SameTags(mine.Tags, opened.Tags) && !SameTags(theirs.Tags, opened.Tags)) took.Add("tags");
        // Tags are merged by ItemTags.Merge and never raise a collision. Only a change made solely
        // on their side is reported.
        var tags = ItemTags.Merge(opened.Tags, mine.Tags, theirs.Tags);
        var expiresAt = mine.ExpiresAtMs;
        if (mine.ExpiresAtMs == opened.ExpiresAtMs)
        {
            if (theirs.ExpiresAtMs != opened.ExpiresAtMs) took.Add("expiry");
            expiresAt = theirs.ExpiresAtMs;
        }
        else if (theirs.ExpiresAtMs != opened.ExpiresAtMs && theirs.ExpiresAtMs != mine.ExpiresAtMs)
        {
            collided = true;
        }
        var merged = mine with
        {
            Title = Field("title", mine.Title, opened.Title, theirs.Title),
            Username = Field("username", mine.Username, opened.Username, theirs.Username),
            Password = Field("password", mine.Password, opened.Password, theirs.Password),
            Url = Field("website", mine.Url, opened.Url, theirs.Url),
            Notes = Field("notes", mine.Notes, opened.Notes, theirs.Notes),
            TotpSecret = Field("one-time code", mine.TotpSecret, opened.TotpSecret, theirs.TotpSecret),
            Folder = Field("folder", mine.Folder, opened.Folder, theirs.Folder),
            ExtrasJson = MergeExtras(mine.ExtrasJson, opened.ExtrasJson, theirs.ExtrasJson),
            DeletedAtEpochMs = PickChanged(mine.DeletedAtEpochMs, opened.DeletedAtEpochMs, theirs.DeletedAtEpochMs),
            ConflictOfId = PickChanged(mine.ConflictOfId, opened.ConflictOfId, theirs.ConflictOfId),
            Data = data,
            CustomFields = custom,
            Tags = tags,
            ExpiresAtMs = expiresAt,
        };
        return (merged, took, collided);
    }

    // Merge the extras key by key: a key we did not change takes theirs, any other keeps ours. File
    // records and the version shelf are merged on their own afterwards.
    internal static string? MergeExtras(string? mine, string? opened, string? theirs)
    {
        // If only one side changed the extras, that side's string is returned untouched. If any of
        // the three copies is not a JSON object, ours is kept as is.
        if (string.Equals(mine, opened, StringComparison.Ordinal)) return theirs;
        if (string.Equals(theirs, opened, StringComparison.Ordinal)) return mine;
        if (ParseObject(mine) is not JsonObject m || ParseObject(opened) is not JsonObject l
            || ParseObject(theirs) is not JsonObject t)
            return mine;
        // A key absent from both objects counts as the same. So a key one side removed and the
        // other left alone stays removed, whichever side removed it.
        bool Same(JsonObject x, JsonObject y, string name) => x.TryGetPropertyValue(name, out var a) == y.TryGetPropertyValue(name, out var b)
            && JsonNode.DeepEquals(a, b);
        var merged = new JsonObject();
        foreach (var name in m.Select(p => p.Key).Concat(t.Select(p => p.Key)).Distinct(StringComparer.Ordinal))
        {
            var pick = Same(m, l, name) ? t : m;
            // The node is cloned because a JsonNode can belong to only one parent object.
            if (pick.TryGetPropertyValue(name, out var v)) merged[name] = v?.DeepClone();
        }
        LoginFiles.Union(merged, m, t, id => LoginFiles.SameRecord(m, l, id));
        LoginFiles.DropRemoved(merged, m, l, t);
        ItemHistory.Merge(merged, l, m, t);
        return merged.ToJsonString(JsonOpts);
    }

    /// <summary>
    /// Clear the ignored health warnings when the password changes, or only the <paramref name="only"/>
    /// one when given. Other extras stay as they are.
    /// </summary>
    internal static string? WithHealthIgnoredCleared(string? extras, string? only = null)
    {
        // The substring check avoids a JSON parse for extras that cannot hold ignored warnings.
        // Malformed JSON is returned as given.
        if (string.IsNullOrEmpty(extras) || !extras.Contains("health_ignored", StringComparison.Ordinal)) return extras;
        try
        {
            if (JsonNode.Parse(extras) is not JsonObject root || !root.ContainsKey("health_ignored") ||
                root["health_ignored"] is JsonArray old && old.Count == 0) return extras;
            if (only != null)
            {
                // If the named warning is not in the list, the input string is returned unchanged,
                // not re-serialised.
                if (root["health_ignored"] is not JsonArray remaining || !remaining.Any(n => n is JsonValue v && v.TryGetValue<string>(out var d) && d == only))
                    return extras;
                root["health_ignored"] = new JsonArray([.. remaining
                    .Where(n => n is not JsonValue v || !v.TryGetValue<string>(out var d) || d != only)
                    .Select(n => n?.DeepClone())]);
                return root.ToJsonString(JsonOpts);
            }
            root["health_ignored"] = new JsonArray();
            return root.ToJsonString(JsonOpts);
        }
        catch (JsonException) { return extras; }
    }

    /// <summary>
    /// Import entries in one write. With <paramref name="replace"/> the imported entries become the whole
    /// vault; items of kinds this version cannot edit are carried over, never dropped.
    /// </summary>
    public async Task<ImportOutcome> ImportAsync(IEnumerable<LoginEntry> entries, bool replace = false,
        IReadOnlyList<ImportedPasskeyRow>? passkeys = null, IReadOnlyDictionary<string, ImportedLoginFiles>? files = null,
        bool maskedUnknown = false)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var masked = !maskedUnknown;
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            using var lease = BorrowVaultKey();
            var vk = lease.Bytes;
            var state = new ImportState
            {
                vk = vk,
                scope = new ImportScope
                {
                    vault = this, replace = replace, masked = masked, entries = entries, passkeys = passkeys ?? [],
                    files = files ?? new Dictionary<string, ImportedLoginFiles>(StringComparer.Ordinal),
                },
            };
            return WithFileLock(state.Run);
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>Move an item to the bin by stamping its deletion time.</summary>
    public Task DeleteAsync(string id) => StampAsync(id, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    /// <summary>Bring an item back from the bin.</summary>
    public Task RestoreAsync(string id) => StampAsync(id, 0);

    /// <summary>Permanently remove an item; true when its removal still has to reach the provider.</summary>
    public async Task<bool> PurgeAsync(string id) =>
        (await PurgeItemAsync(id).ConfigureAwait(false)).Owed.Count > 0;

    /// <summary>
    /// Permanently remove an item. The result names the ids whose removal the provider still owes (none
    /// when a sync already dropped the item) and the purge stamps to record.
    /// </summary>
    public async Task<PurgeResult> PurgeItemAsync(string id)
    {
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            using var lease = BorrowVaultKey();
            var vk = lease.Bytes;
            return WithFileLock(() =>
            {
                // The file is merged in first, so the purge acts on the latest copy and writes
                // back other processes' changes too.
                MergeFromDisk(vk);
                if (!_items.TryGetValue(id, out var entry))
                    throw new KeyNotFoundException(id);
                _items.TryRemove(id, out _);
                PersistWithCurrentKey();
                var stamps = new Dictionary<string, long>(StringComparer.Ordinal);
                if (PurgeFloor(entry) is { } floor)
                    stamps[id] = floor;
                // An item a sync already dropped owes the provider nothing.
                IReadOnlyList<string> owed = entry.DroppedBySync ? [] : [id];
                return new PurgeResult(owed, stamps,
                    new Dictionary<string, int>(StringComparer.Ordinal) { [id] = entry.PushedRev });
            });
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>Empty the bin; returns the ids whose removal still has to reach the provider.</summary>
    public async Task<IReadOnlyList<string>> PurgeDeletedAsync() =>
        (await PurgeBinAsync().ConfigureAwait(false)).Owed;

    public async Task<PurgeResult> PurgeBinAsync()
    {
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            using var lease = BorrowVaultKey();
            var vk = lease.Bytes;
            return WithFileLock(() =>
            {
                MergeFromDisk(vk);
                var stamps = new Dictionary<string, long>(StringComparer.Ordinal);
                var deleted = _items.Values.Where(e => e.IsDeleted).ToList();
                foreach (var entry in deleted)
                {
                    _items.TryRemove(entry.Id, out _);
                    if (PurgeFloor(entry) is { } floor)
                        stamps[entry.Id] = floor;
                }
                // Opaque rows a sync dropped are removed too and get stamps, but they are not
                // listed as owed.
                var dropped = _opaque.Values.Where(row => row.DroppedBySync).ToList();
                foreach (var row in dropped)
                {
                    _opaque.TryRemove(row.Id, out _);
                    if (SeqOf(vk, row) is { } seq)
                        stamps[row.Id] = seq;
                }
                // The file is written only when something was removed.
                if (deleted.Count > 0 || dropped.Count > 0)
                    PersistWithCurrentKey();
                return new PurgeResult(deleted.Where(e => !e.DroppedBySync).Select(e => e.Id).ToList(), stamps,
                    deleted.ToDictionary(e => e.Id, e => e.PushedRev, StringComparer.Ordinal));
            });
        }
        finally
        {
            _mutex.Release();
        }
    }

    private async Task StampAsync(string id, long deletedAtMs)
    {
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            using var lease = BorrowVaultKey();
            var vk = lease.Bytes;
            var state = new SetDeletedState { vault = this, id = id, deletedAtMs = deletedAtMs, vk = vk };
            WithFileLock(state.Run);
        }
        finally
        {
            _mutex.Release();
        }
    }

    // Holdoff before the next password attempt: attempts 1-3 are free, then 1 s, 2 s, 4 s, ...,
    // capped at 30 s.
    internal static long ThrottleDelayMs(int nextAttempts)
    {
        if (nextAttempts <= 3) return 0;
        // The clamp keeps the shift between 0 and 5, so very large attempt counts never overflow
        // the shift. Attempt 4 gives 1 s, 5 gives 2 s, 8 gives 16 s, and 9 onward gives 32 s,
        // which the next line caps to 30 s.
        var shift = Math.Clamp(nextAttempts - 4, 0, 5);
        return Math.Min(30, 1 << shift) * 1000L;
    }

    private byte[] RequireUnlocked() => _vaultKey ?? throw new InvalidOperationException("vault is locked");

    // Every vault op borrows a private copy of the key, released when the lease is disposed.
    private KeyLease BorrowVaultKey()
    {
        // The clone is taken under _keyGate so it is never read while another holder of the gate
        // swaps or clears the key. Each caller disposes its own copy.
        lock (_keyGate)
            return new KeyLease((byte[])RequireUnlocked().Clone());
    }

    /// <summary>A copy of the key together with the cached rows, taken in one step.</summary>
    private (byte[] Key, List<LoginEntry> Items, List<DiskItem> Opaque) TakeWriteSnapshot()
    {
        lock (_keyGate)
        {
            if (_vaultKey == null)
            {
                // Guard before persisting: clear on failure so stale passwords don't linger.
                _items.Clear();
                _opaque.Clear();
                ForgetSeals();
                throw new InvalidOperationException("vault is locked");
            }
            // The key and the rows are copied under one lock, so the snapshot never pairs rows
            // with a different key.
            return ((byte[])_vaultKey.Clone(), _items.Values.ToList(), _opaque.Values.ToList());
        }
    }

    /// <summary>The cached plaintext rows for this process.</summary>
    internal int CachedItemCount => _items.Count;

    /// <summary>The cached sealed payloads under the current key.</summary>
    internal int CachedRowCount { get { lock (_keyGate) return _sealedRows.Count; } }

    private int KeyEpoch() { lock (_keyGate) return _keyEpoch; }

    private void ForgetSeals()
    {
        lock (_keyGate) { _sealedRows.Clear(); _sealedEpoch = -1; }
    }

    /// <summary>Forget the seal cache when the key epoch has moved on since <paramref name="epoch"/>.</summary>
    private void DropSealsIfLocked(int epoch) { if (KeyEpoch() != epoch) ForgetSeals(); }

    /// <summary>
    /// The cached row is stored with Rev, PushedRev and DroppedBySync zeroed.
    /// </summary>
    private static LoginEntry SealedShape(LoginEntry entry) =>
        entry with { Rev = 0, PushedRev = 0, DroppedBySync = false };

    /// <summary>
    /// Record the bytes just sealed for this entry under the caller's key epoch. A no-op unless that
    /// epoch is still the live one and the key is held.
    /// </summary>
    private void RememberSeal(int epoch, LoginEntry entry, string payload)
    {
        lock (_keyGate)
        {
            // A seal made under an older epoch, or after locking, is not cached. Otherwise a
            // payload sealed under a retired key could be reused.
            if (_keyEpoch != epoch || _vaultKey == null) return;
            // The first seal of a new epoch empties the cache before adding to it.
            if (_sealedEpoch != epoch) { _sealedRows.Clear(); _sealedEpoch = epoch; }
            _sealedRows[entry.Id] = new SealedRow(SealedShape(entry), payload);
        }
    }

    /// <summary>The sealed row cached for <paramref name="id"/> under the current epoch, else null.</summary>
    private SealedRow? HeldRow(int epoch, string id)
    {
        lock (_keyGate)
            return _keyEpoch == epoch && _sealedEpoch == epoch && _sealedRows.TryGetValue(id, out var r) ? r : null;
    }
}
