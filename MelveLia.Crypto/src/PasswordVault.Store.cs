/*
 * Reads and writes the vault's JSON store file, and turns entries into and out of the plaintext
 * sealed in each row. Disk access runs under WithFileLock. ReadDisk parses the file into a
 * DiskStore and keeps unknown top-level keys in Rest so that WriteDisk puts them back. WriteDisk
 * moves the write counter on, remakes the MAC when it has the vault key, and replaces the file
 * through AtomicWrite. MergeFromDisk reloads memory when the counter or key epoch moved, and the
 * Persist methods seal rows through SealRows before writing. EncodeEntry and DecodeEntry are
 * inverses: owned keys become LoginEntry properties, and all other keys ride in ExtrasJson.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelveLia.Crypto;

// The store file: its shape, reading and writing it under the file lock, and the item codec.
public sealed partial class PasswordVault
{
    /// <summary>
    /// Handled apart from the other owned keys: it leaves the extras only when custom fields were
    /// read (DecodeEntry) or are set (EncodeEntry), so a fields value that cannot be read survives
    /// in the extras.
    /// </summary>
    internal const string FieldsKey = "fields";

    internal static readonly JsonSerializerOptions JsonOpts = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false,
    };

    /// <summary>
    /// No byte-order mark on read or write, so sealed plaintext and the store file both start
    /// directly with JSON.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    // The item keys LoginEntry holds as its own properties; everything else rides in ExtrasJson.
    private static readonly string[] OwnedKeys =
    [
        "kind", "title", "username", "password", "url", "totp_secret", "notes", "folder", ItemTags.Key, FieldsKey,
        "conflict_of", "created_at_ms", "updated_at_ms", "deleted_at_ms", ItemExpiry.Key, "seq",
    ];

    /// <summary>
    /// For kinds other than login these keys are not properties: EncodeEntry leaves them in the
    /// extras and may take them from Data.
    /// </summary>
    private static readonly string[] LoginOnlyKeys = ["username", "password", "url", "totp_secret"];

    /// <summary>
    /// _fileGate serializes threads in this process; _fileLock is non-null only while a thread
    /// holds the lock file, which is what lets a nested WithFileLock call get through.
    /// </summary>
    private readonly object _fileGate = new();
    private FileStream? _fileLock;

    /// <summary>
    /// In-memory form of the whole store file; its defaults describe a fresh store, which
    /// PersistLocked builds on.
    /// </summary>
    private sealed class DiskStore
    {
        public string Format { get; set; } = StoreFormat;
        public long Seq { get; set; }
        public byte[] Salt { get; set; } = [];
        public KeyringKdf KdfSpec { get; set; } = KeyringKdf.Pbkdf2(0);
        public string WrappedVk { get; set; } = "";
        public string? WrappedRecovery { get; set; }
        /// <summary>
        /// Read as true only when the file holds JSON true; anything else is false.
        /// </summary>
        public bool SecretKeyPresent { get; set; }
        public int FailedAttempts { get; set; }
        /// <summary>
        /// Unix milliseconds before which no attempt is allowed; ReadDisk caps it at now plus
        /// MaxLockAheadMs, so a far-future value cannot lock the vault for long.
        /// </summary>
        public long LockedUntilMs { get; set; }
        /// <summary>
        /// Null when the file has no MAC or it is not a string; WriteDisk then omits the key.
        /// </summary>
        public string? Mac { get; set; }
        public List<DiskItem> Items { get; set; } = [];
        // Keys this build does not write (an older device wrap, ...), kept as they are.
        public JsonObject Rest { get; set; } = new();
    }

    // What the last load read: the store's write counter, the key epoch it was opened at and its MAC.
    private sealed record StoreParse(long Seq, int Epoch, StoreMacShape Mac);

    private readonly record struct ChangedWrap(byte[] Key, SyncKeyring Keyring);

    private sealed partial record SealedRow(LoginEntry Sealed, string Payload);

    // A store row opened: the entry, or null when it is carried as it is (unknown kind or unreadable).
    private readonly record struct OpenedRow(DiskItem Row, LoginEntry? Entry);

    /// <summary>
    /// A path that names an existing directory or ends in a separator gets StoreName appended, so
    /// "data/" becomes &lt;full&gt;/data/StoreName; any other path is taken as the file itself.
    /// </summary>
    private static string ResolveStorePath(string storePath)
    {
        string full = Path.GetFullPath(storePath);
        return Directory.Exists(full) || storePath.EndsWith(Path.DirectorySeparatorChar)
            || storePath.EndsWith(Path.AltDirectorySeparatorChar)
            ? Path.Combine(full, StoreName)
            : full;
    }

    // Serializes store access across windows and processes: an exclusive lock file beside the store.
    // Re-entrant on the thread that holds it.
    private T WithFileLock<T>(Func<T> body)
    {
        // The monitor is held for the whole body, so other threads wait here, while a nested call
        // on the same thread enters and finds _fileLock already set.
        lock (_fileGate)
        {
            // A nested call runs under the outer lock file without reopening it; only the
            // outermost call releases it.
            if (_fileLock is not null)
                return body();
            _fileLock = OpenLockFile();
            try
            {
                return body();
            }
            finally
            {
                // Disposing closes the exclusive handle so another process can open it; the lock
                // file itself stays on disk.
                _fileLock.Dispose();
                _fileLock = null;
            }
        }
    }

    private FileStream OpenLockFile()
    {
        // The lock file lives beside the store, so its directory must exist first.
        Directory.CreateDirectory(Path.GetDirectoryName(_storeFile)!);
        DateTime giveUp = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                // FileShare.None makes the open throw IOException while another process holds it.
                // It is retried every 20 ms for 30 seconds; after that the filter is false and the
                // exception reaches the caller.
                return new FileStream(_storeFile + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (DateTime.UtcNow < giveUp)
            {
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>
    /// Returns null only when the file is absent. Malformed JSON throws JsonException; a non-object
    /// root or unknown format throws InvalidDataException.
    /// </summary>
    private DiskStore? ReadDisk()
    {
        if (!File.Exists(_storeFile))
            return null;
        if (JsonNode.Parse(File.ReadAllText(_storeFile, Utf8NoBom)) is not JsonObject root)
            throw new InvalidDataException("the vault store is not a JSON object");
        string format = OptString(root, "format");
        // Both formats are read, but WriteDisk always writes StoreFormat, so a legacy store is
        // upgraded on its next write.
        if (format != StoreFormat && format != LegacyStoreFormat)
            throw new InvalidDataException($"unknown vault store format '{format}'");
        // A missing kdf object passes null for every parameter to FromWire.
        JsonObject kdf = root["kdf"] as JsonObject ?? new JsonObject();
        // Missing fields fall back to empty strings or zero, and a recovery wrap that is empty or
        // unreadable is treated as absent.
        DiskStore disk = new()
        {
            Format = format,
            Seq = ReadSeq(root),
            Salt = Dkp1.Unb64(OptString(root, "salt")),
            KdfSpec = KeyringKdf.FromWire(OptString(kdf, "alg"), OptInt(kdf, "iterations"), OptInt(kdf, "m_kib"),
                                          OptInt(kdf, "t"), OptInt(kdf, "p")),
            WrappedVk = OptString(root, "wrapped_vk"),
            WrappedRecovery = RecoveryOrNull(OptString(root, "wrapped_recovery")),
            SecretKeyPresent = root["secret_key"] is JsonValue sk && sk.TryGetValue(out bool present) && present,
            FailedAttempts = OptInt(root, "failed_attempts") ?? 0,
            LockedUntilMs = Math.Min(OptLong(root, "locked_until_ms"),
                                     DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + MaxLockAheadMs),
            Mac = root["mac"] is JsonValue mac && mac.TryGetValue(out string? text) ? text : null,
        };
        // Rows that are not objects, or whose id fails IsItemId, are dropped without notice; a
        // missing rev or pushed_rev becomes 0, and an empty kind becomes LoginKind.
        if (root["items"] is JsonArray items)
        {
            foreach (JsonObject row in items.OfType<JsonObject>())
            {
                string id = OptString(row, "id");
                if (!IsItemId(id))
                    continue;
                disk.Items.Add(new DiskItem(id, OptInt(row, "rev") ?? 0, OptString(row, "payload"),
                    OptInt(row, "pushed_rev") ?? 0,
                    row["dropped_by_sync"] is JsonValue d && d.TryGetValue(out bool dropped) && dropped,
                    NormalKind(OptString(row, "kind"))));
            }
        }
        // Every key not read into a property goes to Rest. This list must cover every key
        // WriteDisk writes from properties; otherwise a stale Rest copy would overwrite the fresh
        // value at write time. DeepClone is needed because a node can have only one parent.
        foreach (var (key, node) in root)
        {
            if (key is not ("format" or "seq" or "salt" or "kdf" or "wrapped_vk" or "wrapped_recovery" or "secret_key"
                or "failed_attempts" or "locked_until_ms" or "mac" or "items"))
                disk.Rest[key] = node?.DeepClone();
        }
        return disk;
    }

    // Writes the store with its write counter moved on. With the vault key the MAC is made afresh;
    // without it (a throttle write while locked) the one on disk stays.
    private void WriteDisk(DiskStore disk, byte[]? vk)
    {
        // Saturating increment: 41 becomes 42, and MaxSeq stays MaxSeq.
        disk.Seq = Math.Min(disk.Seq + 1L, MaxSeq);
        // The MAC covers the wrap and the rows, not the counter or the throttle fields, so bumping
        // Seq does not affect it.
        if (vk is not null)
            disk.Mac = StoreMac(vk, disk, StoreMacShape.Current);
        // The kdf object's shape follows the algorithm: Argon2id writes memory, time and
        // parallelism; the other writes iterations.
        JsonObject root = new()
        {
            ["format"] = StoreFormat,
            ["seq"] = disk.Seq,
            ["salt"] = Dkp1.B64(disk.Salt),
            ["kdf"] = disk.KdfSpec.IsArgon2id
                ? new JsonObject { ["alg"] = disk.KdfSpec.Alg, ["m_kib"] = disk.KdfSpec.MemoryKib,
                                   ["t"] = disk.KdfSpec.Time, ["p"] = disk.KdfSpec.Parallelism }
                : new JsonObject { ["alg"] = disk.KdfSpec.Alg, ["iterations"] = disk.KdfSpec.Iterations },
            ["wrapped_vk"] = disk.WrappedVk,
            ["secret_key"] = disk.SecretKeyPresent,
            ["failed_attempts"] = disk.FailedAttempts,
            ["locked_until_ms"] = disk.LockedUntilMs,
        };
        if (disk.WrappedRecovery is not null)
            root["wrapped_recovery"] = disk.WrappedRecovery;
        if (disk.Mac is not null)
            root["mac"] = disk.Mac;
        // Rest is copied after the fixed keys and before items, so the items array is always the
        // one built below.
        foreach (var (key, node) in disk.Rest)
            root[key] = node?.DeepClone();
        root["items"] = new JsonArray([.. disk.Items.Select(i => (JsonNode)new JsonObject
        {
            ["id"] = i.Id,
            ["rev"] = i.Rev,
            ["payload"] = i.Payload,
            ["pushed_rev"] = i.PushedRev,
            ["dropped_by_sync"] = i.DroppedBySync,
            ["kind"] = i.Kind,
        })]);
        // Memory follows the write, so MergeFromDisk will not reload a store this instance just
        // wrote; Volatile.Write publishes the counter to readers on other threads.
        AtomicWrite(root.ToJsonString(JsonOpts));
        Volatile.Write(ref _storeSeq, disk.Seq);
        _recoveryPresent = disk.WrappedRecovery is not null;
        if (vk is not null)
            _lastParse = new StoreParse(disk.Seq, KeyEpoch(), StoreMacShape.Current);
        else if (_lastParse is { } last && last.Seq == disk.Seq - 1L)
            _lastParse = last with { Seq = disk.Seq };
    }

    // The previous store is kept as .bak, and the new one replaces it in one move.
    private void AtomicWrite(string json)
    {
        // Overwrite keeps a single backup: the version just before this write.
        if (File.Exists(_storeFile))
            File.Copy(_storeFile, _storeFile + BackupSuffix, true);
        DurableFile.WriteAllText(_storeFile, json);
    }

    // The store's MAC under the vault key, over the wrap and every row. BeforeSyncFields is the shape
    // stores had before rows carried what sync knows of them.
    private static string StoreMac(byte[] vk, DiskStore disk, StoreMacShape shape)
    {
        // HKDF derives a separate 32-byte MAC key from the vault key under a fixed label; the
        // finally block wipes it.
        byte[] key = HKDF.DeriveKey(HashAlgorithmName.SHA256, vk, 32, info: Encoding.ASCII.GetBytes("dkp store mac"));
        try
        {
            List<string> parts = [disk.WrappedVk];
            // Rows are ordered by id, so the MAC does not depend on their order in the file.
            foreach (DiskItem row in disk.Items.OrderBy(i => i.Id, StringComparer.Ordinal))
            {
                parts.AddRange([row.Id, row.Rev.ToString(System.Globalization.CultureInfo.InvariantCulture), row.Payload]);
                // Current adds pushed rev, dropped flag and kind for each row; BeforeSyncFields
                // covers only id, rev and payload.
                if (shape == StoreMacShape.Current)
                    parts.AddRange([row.PushedRev.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                    row.DroppedBySync ? "1" : "0", row.Kind]);
            }
            return Dkp1.B64(HMACSHA256.HashData(key, Dkp1.Aad([.. parts])));
        }
        finally { key.Wipe(); }
    }

    /// <summary>
    /// Tries Current first, then BeforeSyncFields, comparing in fixed time; returns None when there
    /// is no MAC or neither shape matches.
    /// </summary>
    private static StoreMacShape MacShape(byte[] vk, DiskStore disk)
    {
        if (disk.Mac is null)
            return StoreMacShape.None;
        foreach (StoreMacShape shape in new[] { StoreMacShape.Current, StoreMacShape.BeforeSyncFields })
        {
            if (CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(StoreMac(vk, disk, shape)),
                                                        Encoding.ASCII.GetBytes(disk.Mac)))
                return shape;
        }
        return StoreMacShape.None;
    }

    // Brings memory up to the store on disk when another window wrote it since this one last read it,
    // or when the key changed since. The caller holds the file lock.
    private void MergeFromDisk(byte[] vk, string? id = null)
    {
        DiskStore disk = ReadDisk() ?? throw new InvalidOperationException("missing store");
        int epoch = KeyEpoch();
        // Skips the reload when counter and epoch match the last parse. When an id is given, a
        // reload is forced at the same counter if the disk has that row and memory does not.
        if (_lastParse is { } last && last.Seq == disk.Seq && last.Epoch == epoch
            && (id is null || _items.ContainsKey(id) || _opaque.ContainsKey(id) || !disk.Items.Any(i => i.Id == id)))
            return;
        // The opened array has one slot per store row; the loop below reads it in row order to
        // fill the maps.
        OpenRowsState state = new() { vault = this, vk = vk, epoch = epoch, rows = disk.Items, opened = new OpenedRow[disk.Items.Count] };
        Parallel.For(0, disk.Items.Count, state.Open);
        // Both maps are cleared and refilled under _keyGate together. A row that opened goes only
        // to _items; any other goes to _opaque under its row id.
        lock (_keyGate)
        {
            _items.Clear();
            _opaque.Clear();
            foreach (OpenedRow row in state.opened)
            {
                if (row.Entry is { } entry)
                    _items[entry.Id] = entry;
                else
                    _opaque[row.Row.Id] = row.Row;
            }
        }
        StoreMacShape shape = MacShape(vk, disk);
        // A MAC that matches the older shape still counts as trusted; the next keyed write
        // replaces it with the Current shape.
        LocalStateTrusted = shape != StoreMacShape.None;
        _recoveryPresent = disk.WrappedRecovery is not null;
        Volatile.Write(ref _storeSeq, disk.Seq);
        _lastParse = new StoreParse(disk.Seq, epoch, shape);
    }

    /// <summary>
    /// Rev, pushed rev and the dropped flag come from the row outside the envelope. An unknown
    /// kind, or a crypto, JSON or format failure, leaves the row opaque, and the plaintext is wiped
    /// either way.
    /// </summary>
    private OpenedRow OpenRow(byte[] vk, int epoch, DiskItem row)
    {
        try
        {
            byte[] plain = VaultEnvelopes.OpenItem(vk, row.Payload, row.Id);
            try
            {
                if (OpenKind(plain) is null)
                    return new OpenedRow(row, null);
                LoginEntry entry = DecodeEntry(row.Id, row.Rev, plain) with
                {
                    PushedRev = row.PushedRev,
                    DroppedBySync = row.DroppedBySync,
                };
                // Recording the envelope at this epoch lets SealRows reuse it while the entry
                // stays unchanged.
                RememberSeal(epoch, entry, row.Payload);
                return new OpenedRow(row, entry);
            }
            finally { plain.Wipe(); }
        }
        catch (Exception ex) when (ex is CryptoException or JsonException or FormatException)
        {
            return new OpenedRow(row, null);
        }
    }

    // Seals every row under the current key, reusing the envelope of a row unchanged since it was last
    // sealed, and writes the store.
    private void PersistWithCurrentKey()
    {
        // The snapshot's key copy is wiped in the finally block.
        var (vk, items, opaque) = TakeWriteSnapshot();
        try
        {
            // Rereading the store keeps header fields written elsewhere (throttle, recovery,
            // Rest); only the rows are replaced.
            DiskStore disk = ReadDisk() ?? throw new InvalidOperationException("missing store");
            disk.Items = SealRows(vk, items, opaque);
            WriteDisk(disk, vk);
        }
        finally { vk.Wipe(); }
    }

    /// <summary>
    /// Entries come first, sorted by id, then opaque rows as they are held, also sorted by id.
    /// </summary>
    private List<DiskItem> SealRows(byte[] vk, List<LoginEntry> items, List<DiskItem> opaque)
    {
        int epoch = KeyEpoch();
        List<DiskItem> rows = new(items.Count + opaque.Count);
        foreach (LoginEntry entry in items.OrderBy(e => e.Id, StringComparer.Ordinal))
        {
            // The held envelope is reused when HeldRow has one for this id at this epoch with the
            // same sealed shape; any change to the entry or key epoch reseals it.
            string payload = HeldRow(epoch, entry.Id) is { } held && held.Sealed == SealedShape(entry)
                ? held.Payload
                : VaultEnvelopes.SealItem(vk, EncodeEntry(entry), entry.Id);
            RememberSeal(epoch, entry, payload);
            rows.Add(new DiskItem(entry.Id, entry.Rev, payload, entry.PushedRev, entry.DroppedBySync, NormalKind(entry.Kind)));
        }
        rows.AddRange(opaque.OrderBy(o => o.Id, StringComparer.Ordinal));
        return rows;
    }

    // A new store for a new vault: the key wrapped under the passphrase and Secret Key, and the items.
    private void PersistLocked(byte[] salt, KeyringKdf kdf, byte[] auk, byte[] sk)
    {
        var (vk, items, opaque) = TakeWriteSnapshot();
        try
        {
            // This store is built fresh rather than read, so its counter goes from 0 to 1 on
            // write, and any existing file's extra keys and recovery wrap are not carried.
            DiskStore disk = new()
            {
                Salt = salt,
                KdfSpec = kdf,
                WrappedVk = VaultEnvelopes.WrapVaultKey(vk, auk, sk),
                SecretKeyPresent = true,
            };
            disk.Items = SealRows(vk, items, opaque);
            WriteDisk(disk, vk);
        }
        finally { vk.Wipe(); }
    }

    // The store rebuilt from the account's image, the one it replaces kept as .before-adopt.
    private void PersistAdopted(byte[] vk, byte[] salt, KeyringKdf kdf, string wrappedDek, List<SyncCipherItem> keep,
                                string? recovery)
    {
        // An existing store is read first so that its counter and Rest carry over, and it is
        // copied aside before anything changes.
        DiskStore disk = (File.Exists(_storeFile) ? ReadDisk() : null) ?? new DiskStore();
        if (File.Exists(_storeFile))
            File.Copy(_storeFile, _storeFile + BeforeAdoptSuffix, true);
        disk.Salt = salt;
        disk.KdfSpec = kdf;
        disk.WrappedVk = wrappedDek;
        disk.WrappedRecovery = recovery;
        disk.SecretKeyPresent = true;
        disk.FailedAttempts = 0;
        disk.LockedUntilMs = 0;
        // The rows come from the account, so each pushed rev equals its rev and none is marked
        // dropped.
        disk.Items = [.. keep.Select(i => new DiskItem(i.Id, i.Rev, i.Payload, i.Rev, false, NormalKind(i.EntryKind)))];
        WriteDisk(disk, vk);
    }

    // Writes the attempt counter and, past the free attempts, when the next one may come.
    private void PersistThrottle()
    {
        // With no store on disk, nothing is written.
        DiskStore? disk = ReadDisk();
        if (disk is null)
            return;
        // A lock is set only when attempts exist and none is pending, with the delay for the next
        // attempt number. For example, 3 failures ask ThrottleDelayMs(4), and a delay of 0 sets no
        // lock.
        if (_failedAttempts > 0 && _lockedUntilMs == 0 && ThrottleDelayMs(_failedAttempts + 1) is > 0 and var delay)
            _lockedUntilMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + delay;
        disk.FailedAttempts = _failedAttempts;
        disk.LockedUntilMs = _lockedUntilMs;
        // Written without the key, so the MAC on disk stays as it is.
        WriteDisk(disk, null);
    }

    // Counts one more wrong guess on top of what the store holds, and writes the throttle it brings.
    private void CountFailedAttempt() => WithFileLock(() =>
    {
        // Counting from the disk value lets failures in other windows add up; memory is used when
        // there is no store. The lock is cleared so PersistThrottle computes a fresh one, and the
        // 0 only satisfies Func<T>.
        _failedAttempts = (ReadDisk()?.FailedAttempts ?? _failedAttempts) + 1;
        _lockedUntilMs = 0;
        PersistThrottle();
        return 0;
    });

    private static string? RecoveryOrNull(string? wrapped) =>
        !string.IsNullOrEmpty(wrapped) && VaultEnvelopes.IsReadable(wrapped) ? wrapped : null;

    /// <summary>
    /// Live entries only; with all set, non-login kinds are included too.
    /// </summary>
    private IReadOnlyList<LoginEntry> SortedItems(bool all = false) =>
        Sorted(_items.Values.Where(e => !e.IsDeleted && (all || e.IsLogin)));

    private IReadOnlyList<LoginEntry> SortedBin(bool all = false) =>
        Sorted(_items.Values.Where(e => e.IsDeleted && (all || e.IsLogin)));

    /// <summary>
    /// Labels are compared case-insensitively, and the ordinal id breaks ties, so the order is
    /// stable.
    /// </summary>
    private static IReadOnlyList<LoginEntry> Sorted(IEnumerable<LoginEntry> entries) =>
        [.. entries.OrderBy(e => e.ListLabel(), StringComparer.OrdinalIgnoreCase).ThenBy(e => e.Id, StringComparer.Ordinal)];

    /// <summary>
    /// Counts both opened and opaque rows.
    /// </summary>
    private int CountDroppedBySync() =>
        _items.Values.Count(e => e.DroppedBySync) + _opaque.Values.Count(o => o.DroppedBySync);

    /// <summary>
    /// An id must be non-blank and at most 128 characters.
    /// </summary>
    private static bool IsItemId(string id) => !string.IsNullOrWhiteSpace(id) && id.Length <= 128;

    /// <summary>
    /// An empty or missing kind means a login.
    /// </summary>
    private static string NormalKind(string? kind) => string.IsNullOrEmpty(kind) ? LoginKind : kind;

    // The kind of an item's plaintext when this build can open it as an entry, else null.
    private static string? OpenKind(byte[] plain)
    {
        // Malformed JSON throws here rather than returning null; OpenRow catches that.
        if (JsonNode.Parse(plain) is not JsonObject row)
            return null;
        string kind = NormalKind(OptString(row, "kind"));
        return ItemKinds.IsKnown(kind) ? kind : null;
    }

    /// <summary>
    /// Three-way pick for one value: when mine is unchanged since it was opened, theirs wins. For
    /// example, mine "a", opened "a", theirs "b" gives "b", but mine "c" stays "c".
    /// </summary>
    private static T PickChanged<T>(T mine, T opened, T theirs) =>
        EqualityComparer<T>.Default.Equals(mine, opened) ? theirs : mine;

    // An item's extras: an empty object for none, null when they are not a JSON object.
    internal static JsonObject? ParseObject(string? json)
    {
        // Valid JSON that is not an object, or invalid JSON, returns null.
        if (string.IsNullOrEmpty(json))
            return new JsonObject();
        try { return JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// A missing key or a value of the wrong JSON type gives "", null or 0.
    /// </summary>
    private static string OptString(JsonObject row, string key) =>
        row[key] is JsonValue value && value.TryGetValue(out string? text) ? text : "";

    private static int? OptInt(JsonObject row, string key) =>
        row[key] is JsonValue value && value.TryGetValue(out int number) ? number : null;

    private static long OptLong(JsonObject row, string key) =>
        row[key] is JsonValue value && value.TryGetValue(out long number) ? number : 0L;

    /// <summary>
    /// Clamped to the range 0 to MaxSeq, so a negative counter reads as 0.
    /// </summary>
    internal static long ReadSeq(JsonObject row) => Math.Clamp(OptLong(row, "seq"), 0L, MaxSeq);

    /// <summary>An item's plaintext: its extras with its own fields written over them.</summary>
    internal static byte[] EncodeEntry(LoginEntry entry)
    {
        // Starting from the extras lets unknown keys round-trip; extras that do not parse as an
        // object are dropped.
        JsonObject row = ParseObject(entry.ExtrasJson) ?? new JsonObject();
        // Owned keys are removed so that properties win. The fields key stays when CustomFields is
        // null, keeping a value DecodeEntry could not read, and login-only keys stay for other
        // kinds.
        foreach (string key in OwnedKeys)
        {
            if ((key != FieldsKey || entry.CustomFields is not null) && (entry.IsLogin || !LoginOnlyKeys.Contains(key)))
                row.Remove(key);
        }
        if (!entry.IsLogin)
        {
            // Data may set login-only keys and unowned keys, but never an owned key such as title.
            foreach (var (key, value) in entry.Data)
            {
                if (!OwnedKeys.Contains(key) || LoginOnlyKeys.Contains(key))
                    row[key] = value;
            }
        }
        row["kind"] = NormalKind(entry.Kind);
        row["title"] = entry.Title;
        if (entry.IsLogin)
        {
            row["username"] = entry.Username;
            row["password"] = entry.Password;
            row["url"] = entry.Url;
            row["totp_secret"] = entry.TotpSecret;
        }
        row["notes"] = entry.Notes;
        row["folder"] = entry.Folder;
        row[ItemTags.Key] = new JsonArray([.. entry.Tags.Select(t => (JsonNode)t)]);
        // With CustomFields null nothing is written here, and any fields value kept in the extras
        // remains.
        if (entry.CustomFields is { } fields)
            row[FieldsKey] = new JsonArray([.. fields.Select(f => (JsonNode)new JsonObject
            {
                ["name"] = f.Name,
                ["value"] = f.Value,
                ["concealed"] = f.Concealed,
            })]);
        // conflict_of and the expiry are written only when they are set.
        if (!string.IsNullOrEmpty(entry.ConflictOfId))
            row["conflict_of"] = entry.ConflictOfId;
        row["created_at_ms"] = entry.CreatedAtEpochMs;
        row["updated_at_ms"] = entry.UpdatedAtEpochMs;
        row["deleted_at_ms"] = entry.DeletedAtEpochMs;
        if (entry.ExpiresAtMs > 0)
            row[ItemExpiry.Key] = entry.ExpiresAtMs;
        row["seq"] = entry.Seq;
        return Utf8NoBom.GetBytes(row.ToJsonString(JsonOpts));
    }

    /// <summary>An entry from its plaintext, at the revision its row carries.</summary>
    internal static LoginEntry DecodeEntry(string id, int rev, byte[] plain)
    {
        // A non-object plaintext throws CryptoException; invalid JSON throws JsonException from
        // Parse.
        JsonObject row = JsonNode.Parse(plain) as JsonObject ?? throw new CryptoException("item is not a JSON object");
        string kind = NormalKind(OptString(row, "kind"));
        bool login = kind == LoginKind;
        Dictionary<string, string> data = new(StringComparer.Ordinal);
        // Only the declared fields of a known kind are read into Data, and only when they are
        // strings.
        if (!login && ItemKinds.Find(kind) is { } known)
        {
            foreach (ItemField field in known.Fields)
            {
                if (row[field.Key] is JsonValue value && value.TryGetValue(out string? text))
                    data[field.Key] = text;
            }
        }
        FieldList? fields = null;
        // Starts true when there is no fields key, and ends false when the value is not an array
        // or any element lacks a string name and value. For example,
        // [{"name":"pin","value":"1"},{"name":3}] leaves CustomFields null and keeps the array in
        // the extras.
        bool fieldsRead = row[FieldsKey] is null;
        if (row[FieldsKey] is JsonArray array)
        {
            List<CustomField> list = [];
            fieldsRead = true;
            foreach (JsonNode? node in array)
            {
                if (node is JsonObject f && f["name"] is JsonValue n && n.TryGetValue(out string? name)
                    && f["value"] is JsonValue v && v.TryGetValue(out string? value))
                    list.Add(new CustomField(name, value, f["concealed"] is JsonValue c && c.TryGetValue(out bool hidden) && hidden));
                else
                    fieldsRead = false;
            }
            if (fieldsRead)
                fields = new FieldList(list);
        }
        LoginEntry entry = new()
        {
            Id = id,
            Rev = rev,
            Seq = ReadSeq(row),
            Kind = kind,
            Title = OptString(row, "title"),
            Username = login ? OptString(row, "username") : "",
            Password = login ? OptString(row, "password") : "",
            Url = login ? OptString(row, "url") : "",
            TotpSecret = login ? OptString(row, "totp_secret") : "",
            Notes = OptString(row, "notes"),
            Folder = OptString(row, "folder"),
            ConflictOfId = OptString(row, "conflict_of") is { Length: > 0 } of ? of : null,
            CreatedAtEpochMs = OptLong(row, "created_at_ms"),
            UpdatedAtEpochMs = OptLong(row, "updated_at_ms"),
            DeletedAtEpochMs = OptLong(row, "deleted_at_ms"),
            ExpiresAtMs = ItemExpiry.Usable(OptLong(row, ItemExpiry.Key)),
            Data = new ItemData(data),
            CustomFields = fields,
            Tags = row[ItemTags.Key] is JsonArray tags
                ? new TagList(tags.OfType<JsonValue>().Select(t => t.TryGetValue(out string? tag) ? tag : null).OfType<string>())
                : TagList.Empty,
        };
        // Strips the keys that became properties or Data. Login-only keys on other kinds stay in
        // the extras unless a declared field read them.
        foreach (string key in OwnedKeys.Concat(data.Keys))
        {
            if ((key != FieldsKey || fieldsRead) && (login || !LoginOnlyKeys.Contains(key) || data.ContainsKey(key)))
                row.Remove(key);
        }
        // ExtrasJson is null when nothing is left over.
        return entry with { ExtrasJson = row.Count == 0 ? null : row.ToJsonString(JsonOpts) };
    }
}
