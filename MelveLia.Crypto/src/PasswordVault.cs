/*
 * Holds a vault's decrypted entries in memory alongside rows kept verbatim, and runs the sync
 * steps that compare both against remote items. Public operations first take the one-slot
 * semaphore _mutex, then do their store work inside WithFileLock, so calls from many tasks queue
 * instead of interleaving. Most sync operations borrow the vault key through a KeyLease that is
 * disposed when the call ends. A remote item is weighed by its rev, the local pushed rev and a
 * sequence counter read from inside each decrypted item, and a remote copy whose sequence falls
 * below the known one is refused rather than applied. Local edits go through Changed, which
 * advances both the rev and the sequence counter.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelveLia.Crypto;

// A credential vault: one JSON file holding this PC's entries, each entry
// encrypted under a vault key, which is itself wrapped by this PC's device
// keystore and also by a recovery envelope. Concurrent use by many tasks
// within one process is serialized (see <see cref="_mutex"/>).
public sealed partial class PasswordVault : ILocalStateAuthenticator, ILocalStateCipher
{
    public const string StoreFormat = "dkp-store-2";
    public const string LegacyStoreFormat = "dkp-store-1";

    public const string StoreName = "passwords-store.json";
    public const string SkFileName = "passwords-sk.device";

    public const string DeviceSecretKeyMayBeWrong =
        "wrong passphrase, or the Secret Key saved on this PC is not this vault's. " +
        "Enter the Secret Key from your emergency kit to tell which.";

    private const int MinIterations = 100_000;
    private const int MaxIterations = 10_000_000;
    private const int MinFastHostIterations = 1_000;

    internal const int MaxArgon2idMemoryKib = 262_144;
    internal const int MaxArgon2idTime = 10;
    internal const int MaxArgon2idParallelism = 8;

    /// <summary>
    /// 60 × 60 × 1000 = 3,600,000 ms, or one hour; the L suffixes keep the product in long
    /// arithmetic.
    /// </summary>
    private const long MaxLockAheadMs = 60L * 60L * 1000L;

    private readonly string _storeFile;
    private readonly string _secretKeyFile;
    private readonly IDeviceKeystore _deviceKeystore;
    private readonly int _kdfIterations;

    /// <summary>
    /// Both the sync and async methods acquire this, and SemaphoreSlim is not reentrant, so a
    /// method already holding it must never call another public method here that waits on it, or it
    /// deadlocks.
    /// </summary>
    private readonly SemaphoreSlim _mutex = new(1, 1);
    /// <summary>
    /// Guards reads of _secretKey, as in EmergencyKit, so they don't interleave with code that
    /// takes the same lock to change it.
    /// </summary>
    private readonly object _keyGate = new();
    private readonly ConcurrentDictionary<string, LoginEntry> _items =
        new(StringComparer.Ordinal);

    // Items carried verbatim: their own envelopes around their own bytes, an id and a rev.
    private readonly ConcurrentDictionary<string, DiskItem> _opaque = new(StringComparer.Ordinal);

    // The sealed shape each row persisted at the last load, at the loaded epoch
    // (see HeldAsDkp2).
    private readonly Dictionary<string, SealedRow> _sealedRows = new(StringComparer.Ordinal);
    private int _sealedEpoch = -1;

    public bool LocalStateTrusted { get; private set; } = true;
    private byte[]? _vaultKey;         // unwrapped only while unlocked
    private byte[]? _secretKey;        // unwrapped while unlocked
    private readonly List<(string EntryId, string FileId)> _released = new();

    private const string PasskeyKind = "passkey";

    // COSE algorithm id for ES256 (ECDSA P-256 / SHA-256), per RFC 9053.
    private const int Es256 = -7;

    // Whether a recovery envelope already exists.
    private bool _recoveryPresent;

    // This window's last-known value of the store's write counter.
    private long _storeSeq;
    public const string BackupSuffix = ".bak";
    public const string BeforeAdoptSuffix = ".before-adopt";

    private int _keyEpoch;
    private int _failedAttempts;
    private long _lockedUntilMs;       // epoch-ms cooldown deadline
    private PasswordVault.StoreParse? _lastParse;

    internal const string LoginKind = "login";

    /// <summary>
    /// 2^53 − 1, the largest integer a double holds exactly; Changed clamps Seq here so the counter
    /// survives a round trip through JSON readers that use doubles.
    /// </summary>
    public const long MaxSeq = 9007199254740991L;

    /// <summary>
    /// Only validates arguments and fixes the two file paths; nothing is read from disk, so a new
    /// instance starts locked (_vaultKey null) with empty item maps.
    /// </summary>
    public PasswordVault(string storePath, IDeviceKeystore deviceKeystore, int kdfIterations = 600_000,
                         string? secretKeyPath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storePath);
        ArgumentNullException.ThrowIfNull(deviceKeystore);
        // Only values below 1 are rejected here; the Min/Max iteration constants play no part in
        // this check.
        if (kdfIterations < 1)
            throw new ArgumentException("KDF iterations must be positive", nameof(kdfIterations));
        _storeFile = ResolveStorePath(storePath);
        // The Secret Key sits next to the store, so a vault directory is self-contained.
        string folder = Path.GetDirectoryName(_storeFile)!;
        // A store at C:\v\passwords-store.json gets C:\v\passwords-sk.device by default; an empty
        // directory name falls back to ".", and an explicit path is resolved against the current
        // directory.
        _secretKeyFile = secretKeyPath is null
            ? Path.Combine(string.IsNullOrEmpty(folder) ? "." : folder, SkFileName)
            : Path.GetFullPath(secretKeyPath);
        _deviceKeystore = deviceKeystore;
        _kdfIterations = kdfIterations;
    }

    public string StoreFile => _storeFile;

    public bool Exists => File.Exists(_storeFile);

    public bool IsUnlocked => _vaultKey is not null;

    public bool HasSecretKey => _secretKey is not null;

    public bool HasDeviceSecretKey => File.Exists(_secretKeyFile);

    /// <summary>
    /// The getter takes no lock, so Volatile.Read keeps it from returning a stale cached value
    /// written by another thread.
    /// </summary>
    public long StoreSeq => Volatile.Read(ref _storeSeq);

    /// <summary>
    /// Returns true only when the store can be read, records a Secret Key, and this PC's copy can't
    /// be unwrapped; any read failure yields false. Only the file lock is taken here, not _mutex.
    /// </summary>
    public bool NeedsTypedSecretKey()
    {
        DiskStore? disk;
        try
        {
            disk = WithFileLock<DiskStore?>(ReadDisk);
        }
        catch (Exception)
        {
            return false;
        }
        if (disk is null || !disk.SecretKeyPresent)
            return false;
        return !CanLoadDeviceSecretKey();
    }

    /// <summary>
    /// The device file holds base64 text, trimmed before decoding; a missing file, bad base64, or
    /// any exception from CanUnwrap all yield false.
    /// </summary>
    private bool CanLoadDeviceSecretKey()
    {
        if (!File.Exists(_secretKeyFile))
            return false;
        try
        {
            byte[] wrapped = Dkp1.Unb64(File.ReadAllText(_secretKeyFile, Utf8NoBom).Trim());
            return _deviceKeystore.CanUnwrap(wrapped);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null when no Secret Key is in memory, for example while the vault is locked.
    /// </summary>
    public string? EmergencyKit()
    {
        lock (_keyGate)
        {
            return _secretKey is null ? null : SecretKeyKit.Format(_secretKey);
        }
    }

    public void RewrapDeviceSecretKey()
    {
        _mutex.Wait();
        try
        {
            RequireUnlocked();
            SecretKeyWrite written = WithFileLock(() =>
            {
                SecretKeyWrite result = PersistSecretKey();
                // With no Secret Key in memory, a leftover device copy is deleted, so
                // HasDeviceSecretKey stops reporting one.
                if (result == SecretKeyWrite.NoKey && File.Exists(_secretKeyFile))
                    File.Delete(_secretKeyFile);
                return result;
            });
            // Abandoned and NotWritten are the only results turned into errors; every other result
            // counts as success.
            if (written == SecretKeyWrite.Abandoned)
                throw new InvalidOperationException(
                    "The vault locked while this PC was still being asked to confirm it was you, so the Secret Key " +
                    "was not re-wrapped and nothing on disk changed. Unlock the vault and try again.");
            if (written == SecretKeyWrite.NotWritten)
                throw new InvalidOperationException(
                    "This PC's copy of the Secret Key could not be saved, so it was not re-wrapped and the copy " +
                    "already there is unchanged. Try again in a moment.");
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Built from what is on disk, not from memory. Payloads go out still sealed, and the keyring
    /// carries the salt, the wrapped vault key, the recovery envelope, the KDF spec and an id
    /// derived from the current vault key.
    /// </summary>
    public SyncBundle ExportSyncBundle()
    {
        _mutex.Wait();
        try
        {
            RequireUnlocked();
            return WithFileLock(() =>
            {
                DiskStore disk = ReadDisk() ?? throw new InvalidOperationException("missing store");
                if (string.IsNullOrEmpty(disk.WrappedVk) || !VaultEnvelopes.IsReadable(disk.WrappedVk))
                    throw new PasswordSyncException("local wrapped vault key is not a dkp1 or dkp2 envelope");
                // Rows without an id, rows dropped by sync, and rows whose payload is not a
                // readable envelope are left out of the bundle.
                List<SyncCipherItem> items = disk.Items
                    .Where(i => !string.IsNullOrEmpty(i.Id) && !i.DroppedBySync && VaultEnvelopes.IsReadable(i.Payload))
                    .Select(i => new SyncCipherItem(i.Id, i.Rev, i.Payload, i.Kind, i.PushedRev))
                    .ToList();
                using KeyLease lease = BorrowVaultKey();
                return new SyncBundle(
                    new SyncKeyring(Dkp1.B64(disk.Salt), "", 0, disk.WrappedVk, 0L, DekId.Of(lease.Bytes),
                                    disk.WrappedRecovery, 0, 0, 0).WithKdf(disk.KdfSpec),
                    items);
            });
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Returns (zero, total) in that order, meaning rows whose sequence is 0 first. Disk is merged
    /// into memory first.
    /// </summary>
    public async Task<(int, int)> SeqZeroCountAsync()
    {
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            using KeyLease lease = BorrowVaultKey();
            byte[] vk = lease.Bytes;
            return WithFileLock(() =>
            {
                MergeFromDisk(vk, null);
                int total = _items.Count;
                int zero = _items.Values.Count(e => e.Seq == 0L);
                // A verbatim row is counted only if it decrypts. One that fails SeqOf is left out
                // of both counts.
                foreach (DiskItem held in _opaque.Values)
                {
                    if (SeqOf(vk, held) is long seq)
                    {
                        total++;
                        if (seq == 0L)
                            zero++;
                    }
                }
                return (zero, total);
            });
        }
        finally
        {
            _mutex.Release();
        }
    }

    public int DroppedBySyncCount()
    {
        _mutex.Wait();
        try
        {
            RequireUnlocked();
            return WithFileLock<int>(CountDroppedBySync);
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Needs no unlock. It counts raw JSON rows with a non-empty id.
    /// </summary>
    public int StoredEntryCount()
    {
        _mutex.Wait();
        try
        {
            return WithFileLock<int>(CountStoredRows);
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// A missing file gives 0, while unreadable JSON or a root without an "items" array gives -1,
    /// so callers can tell an empty store from a broken one.
    /// </summary>
    private int CountStoredRows()
    {
        if (!File.Exists(_storeFile))
            return 0;
        try
        {
            if (JsonNode.Parse(File.ReadAllText(_storeFile, Utf8NoBom)) is JsonObject root
                && root["items"] is JsonArray items)
                return items.Count(n => n is JsonObject row && OptString(row, "id").Length > 0);
            return -1;
        }
        catch (Exception)
        {
            return -1;
        }
    }

    /// <summary>
    /// Passes no planned revs or floors and keeps only the resulting entries.
    /// </summary>
    public async Task<IReadOnlyList<LoginEntry>> MergeRemoteItemsAsync(IEnumerable<SyncCipherItem> remote)
    {
        return (await MergeRemoteItemsAsync(remote, null, null).ConfigureAwait(false)).Entries;
    }

    public async Task<VaultApply> MergeRemoteItemsAsync(IEnumerable<SyncCipherItem> remote,
                                                        IReadOnlyDictionary<string, int>? plannedRevs,
                                                        IReadOnlyDictionary<string, long>? floors = null)
    {
        ArgumentNullException.ThrowIfNull(remote);
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            using KeyLease lease = BorrowVaultKey();
            byte[] vk = lease.Bytes;
            return WithFileLock<VaultApply>(() => ApplyRemote(vk, remote, plannedRevs, floors));
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Returns true when a remote item must not overwrite what is held, recording it in refused.
    /// Only a remote rev above the local one, on a row with no unpushed local edit, can be refused.
    /// Example: local Rev 4, PushedRev 4, Seq 10 against remote Rev 5, Seq 7 is refused, and the
    /// local entry becomes Rev 6, PushedRev 5, Seq 11.
    /// </summary>
    private bool RefusedAsOlder(byte[] vk, int epoch, SyncCipherItem item, long seq, List<SeqRefusal> refused,
                                IReadOnlyDictionary<string, long>? floors)
    {
        _items.TryGetValue(item.Id, out LoginEntry? login);
        DiskItem? held = null;
        if (login is null && _opaque.TryGetValue(item.Id, out DiskItem? carried))
            held = carried;
        // Nothing is held for this id. A floor refuses the item if its payload is a dkp1 envelope
        // or its sequence is below the floor, and the refusal is marked as purged.
        if (login is null && held is null)
        {
            if (floors is null || !floors.TryGetValue(item.Id, out long floor))
                return false;
            bool olderEnvelope = VaultEnvelopes.IsDkp1(item.Payload);
            if (!olderEnvelope && seq >= floor)
                return false;
            refused.Add(new SeqRefusal(item.Id, item.Rev, seq, floor, false) { Purged = true, OlderEnvelope = olderEnvelope });
            return true;
        }
        int rev = login?.Rev ?? held!.Rev;
        int pushedRev = login?.PushedRev ?? held!.PushedRev;
        bool dropped = login?.DroppedBySync ?? held!.DroppedBySync;
        // A remote rev at or below the local one is not newer, so there is nothing to refuse.
        if (item.Rev <= rev)
            return false;
        // Unpushed local edits (PushedRev 0 or Rev ahead of PushedRev) are left to conflict
        // handling, unless the row was dropped by sync.
        if (!dropped && (pushedRev <= 0 || rev != pushedRev))
            return false;
        // The known sequence comes from decrypting a verbatim row, from DroppedBase for a dropped
        // entry, or from the entry itself. An undecryptable row gives null and can then be refused
        // only as a downgrade.
        long? known = login is null ? SeqOf(vk, held!) : (dropped ? DroppedBase(login) : login.Seq);
        // A dkp1 remote copy is refused outright when the local row is held as dkp2.
        bool downgrade = VaultEnvelopes.IsDkp1(item.Payload) && HeldAsDkp2(epoch, login, held);
        if (!downgrade && !(known is long knownSeq && seq < knownSeq))
            return false;
        // The entry takes the remote rev as pushed and is then bumped one rev past it, so the
        // local copy wins on the next push. A verbatim row only has its dropped flag cleared.
        if (login is not null)
            _items[item.Id] = Changed(login with { Rev = item.Rev, PushedRev = item.Rev, DroppedBySync = false });
        else
            Relisted(item.Id, held!);
        refused.Add(new SeqRefusal(item.Id, item.Rev, seq, known.GetValueOrDefault(), login is not null) { OlderEnvelope = downgrade });
        return true;
    }

    /// <summary>
    /// A decrypted entry counts as dkp2 unless the row sealed at the last load, at this epoch,
    /// still matches the entry and was not dkp2. A missing row or a changed entry counts as dkp2.
    /// </summary>
    private bool HeldAsDkp2(int epoch, LoginEntry? login, DiskItem? held)
    {
        if (login is not null)
        {
            SealedRow? row = HeldRow(epoch, login.Id);
            return row is null || row.Sealed != SealedShape(login) || VaultEnvelopes.IsDkp2(row.Payload);
        }
        return VaultEnvelopes.IsDkp2(held!.Payload);
    }

    /// <summary>
    /// Only clears the dropped-by-sync flag; a row not marked dropped is left as it is.
    /// </summary>
    private void Relisted(string id, DiskItem held)
    {
        if (held.DroppedBySync)
            _opaque[id] = held with { DroppedBySync = false };
    }

    /// <summary>
    /// One below the entry's sequence, floored at 0. Seq 5 gives 4, so remote copies at sequence 4
    /// or 5 pass the seq &lt; known test, and Seq 0 gives 0.
    /// </summary>
    private static long DroppedBase(LoginEntry dropped) => Math.Max(0L, dropped.Seq - 1L);

    /// <summary>
    /// The lowest sequence a remote copy may carry: DroppedBase for a dropped entry, the entry's
    /// own Seq when it is fully pushed, and null while local edits are unpushed.
    /// </summary>
    private static long? PurgeFloor(LoginEntry row)
    {
        if (row.DroppedBySync)
            return DroppedBase(row);
        if (row.PushedRev <= 0 || row.Rev != row.PushedRev)
            return null;
        return row.Seq;
    }

    /// <summary>
    /// Only a CryptoException becomes null, meaning the sequence is unknown.
    /// </summary>
    private static long? SeqOf(byte[] vk, DiskItem held)
    {
        try
        {
            return SeqOf(VaultEnvelopes.OpenItem(vk, held.Payload, held.Id));
        }
        catch (CryptoException)
        {
            return null;
        }
    }

    /// <summary>
    /// JSON that fails to parse, or that isn't an object, is read as sequence 0.
    /// </summary>
    private static long SeqOf(byte[] plain)
    {
        try
        {
            return JsonNode.Parse(plain) is JsonObject row ? ReadSeq(row) : 0L;
        }
        catch (JsonException)
        {
            return 0L;
        }
    }

    /// <summary>
    /// Keeps a remote item sealed, as a verbatim row. A held row at or above the remote rev is kept
    /// and only relisted. A decrypted entry with a newer or equal rev keeps its rev and seq while
    /// its dropped flag is cleared. Otherwise a decrypted entry is removed and the remote payload
    /// takes its place, not marked dropped.
    /// </summary>
    private void CarryRemote(SyncCipherItem item)
    {
        if (_opaque.TryGetValue(item.Id, out DiskItem? held) && held.Rev >= item.Rev)
        {
            Relisted(item.Id, held);
            return;
        }
        if (_items.TryGetValue(item.Id, out LoginEntry? login))
        {
            if (login.Rev >= item.Rev)
            {
                if (login.DroppedBySync)
                    _items[item.Id] = login with { DroppedBySync = false };
                return;
            }
            _items.TryRemove(item.Id, out _);
        }
        _opaque[item.Id] = new DiskItem(item.Id, item.Rev, item.Payload, item.Rev, false, NormalKind(item.EntryKind));
    }

    /// <summary>
    /// Requires an unlocked vault but borrows no key.
    /// </summary>
    public async Task<IReadOnlyList<LoginEntry>> ConfirmPushedRevsAsync(
        IReadOnlyDictionary<string, (int, int)> confirmed)
    {
        ArgumentNullException.ThrowIfNull(confirmed);
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            RequireUnlocked();
            return WithFileLock<IReadOnlyList<LoginEntry>>(() => ConfirmPushedRevs(confirmed));
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// An empty losers map returns at once without taking _mutex. Otherwise PreserveLosers fills
    /// minted.
    /// </summary>
    public async Task<IReadOnlyList<LoginEntry>> PreserveConflictLosersAsync(
        IReadOnlyDictionary<string, SyncCipherItem> losers, ICollection<SeqRefusal>? refused = null,
        IDictionary<string, int>? folded = null)
    {
        ArgumentNullException.ThrowIfNull(losers);
        List<LoginEntry> minted = new();
        if (losers.Count == 0)
            return minted;
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            using KeyLease lease = BorrowVaultKey();
            byte[] vk = lease.Bytes;
            return WithFileLock<IReadOnlyList<LoginEntry>>(() => PreserveLosers(vk, losers, refused, folded, minted));
        }
        finally
        {
            _mutex.Release();
        }
    }

    public async Task<IReadOnlySet<string>> RefoldAsync(IReadOnlyDictionary<string, SyncCipherItem> over,
                                                        IReadOnlyDictionary<string, int> planned,
                                                        IDictionary<string, int> folded)
    {
        ArgumentNullException.ThrowIfNull(over);
        ArgumentNullException.ThrowIfNull(planned);
        ArgumentNullException.ThrowIfNull(folded);
        HashSet<string> done = new(StringComparer.Ordinal);
        // Nothing to refold, so the lock is skipped.
        if (over.Count == 0)
            return done;
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            using KeyLease lease = BorrowVaultKey();
            byte[] vk = lease.Bytes;
            return WithFileLock<IReadOnlySet<string>>(() => Refold(vk, over, planned, folded, done));
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Drops history versions from merged whose vid theirs lacks but whose content, vid aside,
    /// theirs already has. Example: theirs holds v1 {x}, merged holds v1 {x} and v9 {x}, so v9 is
    /// removed as a copy under a new id.
    /// </summary>
    private static string WithoutRepeatedVersions(string merged, string theirs)
    {
        IReadOnlyList<ItemVersion> theirVersions = ItemHistory.Versions(theirs);
        HashSet<string> known = theirVersions.Select(v => v.Vid).ToHashSet(StringComparer.Ordinal);
        HashSet<string> said = theirVersions.Select(v => ItemHistory.WithoutVid(v.Json)).ToHashSet(StringComparer.Ordinal);
        HashSet<string> repeated = ItemHistory.Versions(merged)
            .Where(v => !known.Contains(v.Vid) && said.Contains(ItemHistory.WithoutVid(v.Json)))
            .Select(v => v.Vid)
            .ToHashSet(StringComparer.Ordinal);
        if (repeated.Count != 0)
            return ItemHistory.WithoutVersions(merged, repeated);
        return merged;
    }

    public async Task<BinnedResurrection> BinResurrectedAsync(IEnumerable<string> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // Ids failing IsItemId are ignored; if none remain, None is returned without locking.
        HashSet<string> wanted = ids.Where(IsItemId).ToHashSet(StringComparer.Ordinal);
        if (wanted.Count == 0)
            return BinnedResurrection.None;
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            using KeyLease lease = BorrowVaultKey();
            byte[] vk = lease.Bytes;
            return WithFileLock<BinnedResurrection>(() => BinResurrected(vk, wanted));
        }
        finally
        {
            _mutex.Release();
        }
    }

    public async Task<IReadOnlyDictionary<string, SyncCipherItem>> CountPastAsync(
        IReadOnlyDictionary<string, SyncCipherItem> over)
    {
        ArgumentNullException.ThrowIfNull(over);
        Dictionary<string, SyncCipherItem> none = new(StringComparer.Ordinal);
        // An empty input returns the fresh empty map without locking.
        if (over.Count == 0)
            return none;
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            using KeyLease lease = BorrowVaultKey();
            byte[] vk = lease.Bytes;
            return WithFileLock<IReadOnlyDictionary<string, SyncCipherItem>>(() => CountPast(vk, over, none));
        }
        finally
        {
            _mutex.Release();
        }
    }

    /// <summary>
    /// Bumps Rev by one and sets Seq one past the largest among the row and every non-null seen
    /// entry, clamped to MaxSeq. Example: Rev 5, Seq 3 with a seen Seq of 8 gives Rev 6, Seq 9.
    /// </summary>
    internal static LoginEntry Changed(LoginEntry row, params LoginEntry?[] seen)
    {
        long seq = row.Seq;
        foreach (LoginEntry? other in seen)
        {
            if (other is not null)
                seq = Math.Max(seq, other.Seq);
        }
        return row with { Rev = row.Rev + 1, Seq = Math.Min(seq + 1L, MaxSeq) };
    }

    /// <summary>
    /// Merges the extras of two copies of one entry, returning null when mine needs no change.
    /// Their hidden keys win only when theirs is newer and differs. The created time comes from the
    /// newer side unless it is 0: with mine newer at 0 and theirs at 100, created is 100. The
    /// result is bumped past both sides' sequences.
    /// </summary>
    internal static LoginEntry? SettleHidden(LoginEntry mine, LoginEntry theirs)
    {
        bool theirsNewer = theirs.UpdatedAtEpochMs > mine.UpdatedAtEpochMs;
        bool takeTheirs = theirsNewer && !SameHidden(mine, theirs);
        (long first, long second) = theirsNewer
            ? (theirs.CreatedAtEpochMs, mine.CreatedAtEpochMs)
            : (mine.CreatedAtEpochMs, theirs.CreatedAtEpochMs);
        long created = first != 0L ? first : second;
        string extras = LoginFiles.Merge(takeTheirs ? theirs.ExtrasJson : mine.ExtrasJson, mine.ExtrasJson,
                                         theirs.ExtrasJson, _ => theirsNewer, JsonOpts);
        extras = ItemHistory.Merge(extras, null, mine.ExtrasJson, theirs.ExtrasJson);
        if (!takeTheirs && mine.CreatedAtEpochMs == created && LoginFiles.Same(extras, mine.ExtrasJson)
            && ItemHistory.Same(extras, mine.ExtrasJson))
            return null;
        return Changed(mine, theirs) with
        {
            ExtrasJson = extras,
            CreatedAtEpochMs = created,
            UpdatedAtEpochMs = Math.Max(mine.UpdatedAtEpochMs, theirs.UpdatedAtEpochMs)
        };
    }

    /// <summary>
    /// The extras JSON minus OwnedKeys and, for a non-login entry whose kind is known, minus that
    /// kind's field keys. Unparsable or non-object extras give an empty object, so two broken
    /// extras compare equal.
    /// </summary>
    internal static JsonObject HiddenKeys(LoginEntry entry)
    {
        JsonObject keys;
        try
        {
            keys = string.IsNullOrEmpty(entry.ExtrasJson)
                ? new JsonObject()
                : JsonNode.Parse(entry.ExtrasJson) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            keys = new JsonObject();
        }
        foreach (string key in OwnedKeys)
            keys.Remove(key);
        if (!entry.IsLogin && ItemKinds.Find(entry.Kind) is { } kind)
        {
            foreach (ItemField field in kind.Fields)
                keys.Remove(field.Key);
        }
        return keys;
    }

    internal static bool SameHidden(LoginEntry a, LoginEntry b) =>
        JsonNode.DeepEquals(HiddenKeys(a), HiddenKeys(b));

    /// <summary>
    /// All comparisons are ordinal. Rev, Seq and the timestamps are not compared, and withTags
    /// false skips tags.
    /// </summary>
    private static bool SameContent(LoginEntry a, LoginEntry b, bool withTags = true)
    {
        return string.Equals(a.Title, b.Title, StringComparison.Ordinal)
            && string.Equals(a.Username, b.Username, StringComparison.Ordinal)
            && string.Equals(a.Password, b.Password, StringComparison.Ordinal)
            && string.Equals(a.Url, b.Url, StringComparison.Ordinal)
            && string.Equals(a.Notes, b.Notes, StringComparison.Ordinal)
            && string.Equals(a.TotpSecret, b.TotpSecret, StringComparison.Ordinal)
            && string.Equals(a.Folder, b.Folder, StringComparison.Ordinal)
            && string.Equals(a.ConflictOfId, b.ConflictOfId, StringComparison.Ordinal)
            && a.IsDeleted == b.IsDeleted
            && string.Equals(a.Kind, b.Kind, StringComparison.Ordinal)
            && SameData(a.Data, b.Data)
            && SameCustomFields(a.CustomFields, b.CustomFields)
            && a.ExpiresAtMs == b.ExpiresAtMs
            && (!withTags || SameTags(a.Tags, b.Tags));
    }

    /// <summary>
    /// Ignores the title (a takes b's title) and tags, but compares the two website lists in order.
    /// </summary>
    private static bool SameCopy(LoginEntry a, LoginEntry b)
    {
        LoginEntry retitled = a with { Title = b.Title };
        return SameContent(retitled, b, false) && LoginWebsites.Of(a).SequenceEqual(LoginWebsites.Of(b));
    }

    /// <summary>
    /// A missing key counts as an empty string, so {"pin": ""} equals an empty map.
    /// </summary>
    private static bool SameData(IReadOnlyDictionary<string, string> a, IReadOnlyDictionary<string, string> b)
    {
        foreach (string key in a.Keys.Union(b.Keys, StringComparer.Ordinal))
        {
            if (!string.Equals(a.GetValueOrDefault(key, ""), b.GetValueOrDefault(key, ""), StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Null counts as an empty list; items compare with CustomField's own equality, in order.
    /// </summary>
    private static bool SameCustomFields(IReadOnlyList<CustomField>? a, IReadOnlyList<CustomField>? b) =>
        (a ?? Array.Empty<CustomField>()).SequenceEqual(b ?? Array.Empty<CustomField>());

    internal static bool SameTags(IReadOnlyList<string>? a, IReadOnlyList<string>? b) =>
        (a ?? Array.Empty<string>()).SequenceEqual(b ?? Array.Empty<string>(), StringComparer.Ordinal);

    /// <summary>
    /// Uses their last update time in local time, or the current time when that is 0 or negative.
    /// </summary>
    private static string ConflictTitle(LoginEntry theirs)
    {
        DateTimeOffset when = theirs.UpdatedAtEpochMs > 0L
            ? DateTimeOffset.FromUnixTimeMilliseconds(theirs.UpdatedAtEpochMs).ToLocalTime()
            : DateTimeOffset.Now;
        return ConflictTitle(theirs.ListLabel(), when);
    }

    internal static string ConflictTitle(string label, DateTimeOffset when)
    {
        // The invariant culture keeps month names and the AM/PM marker in English whatever the
        // user's locale; the day and hour have no leading zero.
        return label + " (conflicted copy " + when.ToString("MMM d, yyyy, h:mm tt", CultureInfo.InvariantCulture) + ")";
    }
}
