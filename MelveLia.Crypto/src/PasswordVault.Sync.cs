namespace MelveLia.Crypto;

// The vault's side of a sync: taking the account's items in, confirming pushes, keeping the losing
// side of a conflict, and dropping or binning what the account no longer holds. Each runs under the
// file lock after a merge from disk, and writes the store once.
public sealed partial class PasswordVault
{
    private VaultApply ApplyRemote(byte[] vk, IEnumerable<SyncCipherItem> remote,
                                   IReadOnlyDictionary<string, int>? plannedRevs, IReadOnlyDictionary<string, long>? floors)
    {
        MergeFromDisk(vk, null);
        int epoch = KeyEpoch();
        List<SeqRefusal> refused = [];
        List<LoginEntry> kept = [];
        bool changed = false;
        foreach (SyncCipherItem item in remote)
        {
            if (!IsItemId(item.Id) || !VaultEnvelopes.IsReadable(item.Payload))
                continue;
            // A row changed here since the caller planned is reported as kept and not overwritten.
            if (MovedSincePlanned(item.Id, plannedRevs, out LoginEntry? mine))
            {
                kept.Add(mine!);
                continue;
            }
            byte[] plain;
            try { plain = VaultEnvelopes.OpenItem(vk, item.Payload, item.Id); }
            catch (CryptoException) { continue; }
            try
            {
                // A refused row still marks a change, so the store is written.
                if (RefusedAsOlder(vk, epoch, item, SeqOf(plain), refused, floors))
                {
                    changed = true;
                    continue;
                }
                if (OpenKind(plain) is null)
                {
                    CarryRemote(item);
                    changed = true;
                    continue;
                }
                // The local copy at or past the account's rev wins. The account holds the row
                // again, so a dropped-by-sync mark is cleared.
                if (_items.TryGetValue(item.Id, out LoginEntry? local) && local.Rev >= item.Rev)
                {
                    if (local.DroppedBySync)
                    {
                        _items[item.Id] = local with { DroppedBySync = false };
                        changed = true;
                    }
                    continue;
                }
                // The account holds this rev, so it is also the pushed rev.
                LoginEntry theirs = DecodeEntry(item.Id, item.Rev, plain) with { PushedRev = item.Rev, DroppedBySync = false };
                // A row held as opaque before is now an entry and must not be held twice.
                _opaque.TryRemove(item.Id, out _);
                _items[item.Id] = theirs;
                // The account's envelope is remembered as this entry's seal, so the write reuses
                // it instead of resealing.
                RememberSeal(epoch, theirs, item.Payload);
                changed = true;
            }
            finally { plain.Wipe(); }
        }
        if (changed)
            PersistWithCurrentKey();
        return new VaultApply(SortedItems(true), refused, kept);
    }

    // The account took these rows: each sent at the first rev is now at the second, its pushed rev.
    private IReadOnlyList<LoginEntry> ConfirmPushedRevs(IReadOnlyDictionary<string, (int, int)> confirmed)
    {
        using KeyLease lease = BorrowVaultKey();
        MergeFromDisk(lease.Bytes, null);
        bool changed = false;
        // Example: sent 3, confirmed 4. An entry still at rev 3 becomes rev 4 pushed at 4. One
        // edited to rev 4 meanwhile becomes rev 5 pushed at 4. PushedRev < now keeps a repeated
        // confirmation from bumping it again.
        foreach (var (id, (sent, now)) in confirmed)
        {
            if (_items.TryGetValue(id, out LoginEntry? entry))
            {
                if (entry.Rev == sent)
                    _items[id] = entry with { Rev = now, PushedRev = now, DroppedBySync = false };
                else if (entry.Rev > sent && entry.PushedRev < now)
                    // Edited while the push ran: the edit stays ahead of the rev the account now holds.
                    _items[id] = entry with { Rev = Math.Max(entry.Rev, now + 1), PushedRev = now };
                else
                    continue;
                changed = true;
            }
            else if (_opaque.TryGetValue(id, out DiskItem? held) && held.Rev == sent)
            {
                _opaque[id] = held with { Rev = now, PushedRev = now, DroppedBySync = false };
                changed = true;
            }
        }
        if (changed)
            PersistWithCurrentKey();
        return SortedItems(true);
    }

    // The account's side of a conflict this PC won, kept as a conflicted copy beside the winner unless
    // it says nothing the winner or an earlier copy does not.
    private IReadOnlyList<LoginEntry> PreserveLosers(byte[] vk, IReadOnlyDictionary<string, SyncCipherItem> losers,
        ICollection<SeqRefusal>? refused, IDictionary<string, int>? folded, List<LoginEntry> minted)
    {
        MergeFromDisk(vk, null);
        int epoch = KeyEpoch();
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var (id, loser) in losers)
        {
            if (!VaultEnvelopes.IsReadable(loser.Payload))
                continue;
            LoginEntry theirs;
            try
            {
                byte[] plain = VaultEnvelopes.OpenItem(vk, loser.Payload, id);
                try
                {
                    if (OpenKind(plain) is null)
                        continue;
                    theirs = DecodeEntry(id, loser.Rev, plain);
                }
                finally { plain.Wipe(); }
            }
            catch (CryptoException)
            {
                continue;
            }
            _items.TryGetValue(id, out LoginEntry? mine);
            // A dkp1 copy of a row held as dkp2 is an older envelope sent again, not a side of a conflict.
            if (mine is not null && VaultEnvelopes.IsDkp1(loser.Payload) && HeldAsDkp2(epoch, mine, null))
            {
                refused?.Add(new SeqRefusal(id, loser.Rev, theirs.Seq, mine.Seq, false) { Conflict = true, OlderEnvelope = true });
                continue;
            }
            // Identical content needs no copy. Otherwise an existing conflict copy of this id with
            // the same content means the account side is already kept.
            bool same = mine is not null && SameContent(mine, theirs);
            LoginEntry? copy = same ? null : _items.Values.FirstOrDefault(e =>
                string.Equals(e.ConflictOfId, id, StringComparison.Ordinal) && SameCopy(theirs, e));
            if (same || copy is not null)
            {
                if (same && mine is not null && SettleHidden(mine, theirs) is { } settled)
                    _items[id] = settled;
                // folded records the account rev each row was folded at.
                if (folded is not null)
                    folded[id] = loser.Rev;
                continue;
            }
            // The copy is a new unpushed item at rev 1, with attached files and history stripped
            // from its extras.
            LoginEntry conflicted = theirs with
            {
                Id = Guid.NewGuid().ToString(),
                Rev = 1,
                Seq = 1,
                PushedRev = 0,
                DroppedBySync = false,
                ConflictOfId = id,
                Title = ConflictTitle(theirs),
                CreatedAtEpochMs = theirs.CreatedAtEpochMs > 0 ? theirs.CreatedAtEpochMs : now,
                ExtrasJson = ItemHistory.Without(LoginFiles.Without(theirs.ExtrasJson, JsonOpts)),
            };
            _items[conflicted.Id] = conflicted;
            minted.Add(conflicted);
        }
        // This write happens even when no copy was made, since hidden fields may have been
        // settled.
        PersistWithCurrentKey();
        return minted;
    }

    // Rows the account moved past the planned rev that now say the same as this PC's: this PC takes
    // the account's rev for them, so they are neither pushed nor kept as conflicts.
    private IReadOnlySet<string> Refold(byte[] vk, IReadOnlyDictionary<string, SyncCipherItem> over,
        IReadOnlyDictionary<string, int> planned, IDictionary<string, int> folded, HashSet<string> done)
    {
        MergeFromDisk(vk, null);
        foreach (var (id, item) in over)
        {
            // Only rows still at the rev the caller planned against are refolded.
            if (!_items.TryGetValue(id, out LoginEntry? mine) || !planned.TryGetValue(id, out int rev) || mine.Rev != rev)
                continue;
            LoginEntry theirs;
            try
            {
                byte[] plain = VaultEnvelopes.OpenItem(vk, item.Payload, id);
                try { theirs = DecodeEntry(id, item.Rev, plain); }
                finally { plain.Wipe(); }
            }
            catch (Exception ex) when (ex is CryptoException or System.Text.Json.JsonException)
            {
                continue;
            }
            // Hidden fields must match too, or taking the account's rev would drop a difference.
            if (!SameContent(mine, theirs) || !SameHidden(mine, theirs))
                continue;
            _items[id] = mine with
            {
                Rev = item.Rev,
                PushedRev = item.Rev,
                Seq = Math.Max(mine.Seq, theirs.Seq),
                DroppedBySync = false,
            };
            folded[id] = item.Rev;
            done.Add(id);
        }
        if (done.Count > 0)
            PersistWithCurrentKey();
        return done;
    }

    // Entries another device purged while this PC held changes it never sent: kept in the bin here,
    // marked as dropped by sync so they are not pushed back.
    private BinnedResurrection BinResurrected(byte[] vk, HashSet<string> wanted)
    {
        MergeFromDisk(vk, null);
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        List<LoginEntry> binned = [];
        foreach (string id in wanted)
        {
            // Skipped when already dropped by sync, or when fully pushed (pushed rev set and equal
            // to rev), since then nothing here went unsent.
            if (!_items.TryGetValue(id, out LoginEntry? entry) || entry.DroppedBySync
                || entry.PushedRev > 0 && entry.Rev == entry.PushedRev)
                continue;
            LoginEntry next = Changed(entry) with
            {
                DeletedAtEpochMs = entry.IsDeleted ? entry.DeletedAtEpochMs : now,
                UpdatedAtEpochMs = now,
                DroppedBySync = true,
            };
            _items[id] = next;
            binned.Add(next);
        }
        if (binned.Count == 0)
            return BinnedResurrection.None;
        PersistWithCurrentKey();
        return new BinnedResurrection(binned);
    }

    // The account's rows whose write counter is past this PC's copy, or that this PC does not hold.
    private IReadOnlyDictionary<string, SyncCipherItem> CountPast(byte[] vk,
        IReadOnlyDictionary<string, SyncCipherItem> over, Dictionary<string, SyncCipherItem> none)
    {
        MergeFromDisk(vk, null);
        Dictionary<string, SyncCipherItem> past = new(StringComparer.Ordinal);
        foreach (var (id, item) in over)
        {
            // An account row whose counter cannot be read is left out.
            if (SeqOf(vk, new DiskItem(id, item.Rev, item.Payload, item.Rev, false, NormalKind(item.EntryKind))) is not long seq)
                continue;
            long? mine = _items.TryGetValue(id, out LoginEntry? entry) ? entry.Seq
                : _opaque.TryGetValue(id, out DiskItem? held) ? SeqOf(vk, held) : null;
            // A row not held here, or an opaque one whose counter cannot be read, counts as past.
            if (mine is null || seq > mine)
                past[id] = item;
        }
        // With nothing past, the caller's none dictionary is returned rather than a new empty one.
        return past.Count == 0 ? none : past;
    }

    /// <summary>
    /// Drop the given ids from the local store, except those changed here since the caller planned
    /// against <paramref name="plannedRevs"/>; those are reported as kept.
    /// </summary>
    public async Task<VaultApply> DropLocalItemsAsync(IEnumerable<string> ids, IReadOnlyDictionary<string, int>? plannedRevs)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // _mutex is taken before the file lock, the same order as elsewhere in the vault.
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            using KeyLease lease = BorrowVaultKey();
            byte[] vk = lease.Bytes;
            return WithFileLock(() =>
            {
                MergeFromDisk(vk, null);
                List<LoginEntry> kept = [];
                bool changed = false;
                foreach (string id in ids)
                {
                    if (MovedSincePlanned(id, plannedRevs, out LoginEntry? mine))
                    {
                        kept.Add(mine!);
                        continue;
                    }
                    // The non-short-circuit | removes the id from both maps.
                    changed |= _items.TryRemove(id, out _) | _opaque.TryRemove(id, out _);
                }
                if (changed)
                    PersistWithCurrentKey();
                return new VaultApply(SortedItems(true), [], kept);
            });
        }
        finally { _mutex.Release(); }
    }
}
