using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace MelveLia.Crypto;

public sealed partial class PasswordVault : ILocalStateAuthenticator, ILocalStateCipher
{
    /// Drop the given ids from the local store and return what remains.
    public async Task<IReadOnlyList<LoginEntry>> DropLocalItemsAsync(IEnumerable<string> ids)
    {
        // No planned revs, so no row counts as moved since planning.
        return (await DropLocalItemsAsync(ids, null).ConfigureAwait(false)).Entries;
    }

    /// Whether the local row moved past the rev the caller planned against;
    /// `mine` then carries the current local row.
    private bool MovedSincePlanned(string id, IReadOnlyDictionary<string, int>? plannedRevs, out LoginEntry? mine)
    {
        // False when there is no plan, no planned rev for the id, or no local row. Only a strictly
        // higher local rev counts as moved.
        mine = null;
        if (plannedRevs is null || string.IsNullOrEmpty(id) || !plannedRevs.TryGetValue(id, out var planned)
            || !_items.TryGetValue(id, out var known) || known.Rev <= planned)
            return false;
        mine = known;
        return true;
    }

    /// Adopt the account vault: the master password and Secret Key open the
    /// remote keyring's wrapped vault key, the remote items decrypt under it,
    /// and the local store is rebuilt from the remote image. Returns the
    /// adopted items.
    public async Task<IReadOnlyList<LoginEntry>> AdoptRemoteAsync(char[] passphrase,
        string secretKeyText, SyncKeyring remote, IReadOnlyList<SyncCipherItem> remoteItems,
        Func<AdoptCounts, Task<bool>>? confirm = null)
    {
        ArgumentNullException.ThrowIfNull(passphrase);
        ArgumentNullException.ThrowIfNull(remote);
        ArgumentNullException.ThrowIfNull(remoteItems);
        // An empty passphrase is refused before any KDF work.
        if (passphrase.Length < 1) throw new UnlockFailedException("enter the vault passphrase");
        if (string.IsNullOrWhiteSpace(secretKeyText))
            throw new UnlockFailedException("enter the Secret Key from your emergency kit");
        // The keyring is vetted first, so a bad account keyring throws PasswordSyncException
        // rather than UnlockFailedException.
        var salt = AdoptableSalt(remote);
        byte[] sk;
        // A malformed Secret Key gets the same message as a wrong one.
        try { sk = SecretKeyKit.Parse(secretKeyText); }
        catch (Exception ex) { throw new UnlockFailedException("wrong passphrase or Secret Key", ex); }

        // On any failure below, sk is wiped here. On success it passes to AdoptOpenedAsync, which
        // wipes it.
        byte[] vk;
        try
        {
            byte[] auk;
            // The caller's passphrase array is zeroed right after derivation, whether derivation
            // succeeds or throws.
            try { auk = remote.KdfSpec.DeriveAuk(passphrase, salt); }
            finally { Array.Clear(passphrase); }
            byte[] wrapKey;
            try { wrapKey = VaultEnvelopes.VaultKeyWrapKey(remote.WrappedDek, auk, sk); }
            finally { auk.Wipe(); }
            // Only a CryptoException from opening becomes a wrong-credential error; other
            // exceptions pass unchanged.
            try { vk = VaultEnvelopes.OpenVaultKey(wrapKey, remote.WrappedDek); }
            catch (CryptoException ex)
            {
                throw new UnlockFailedException("wrong passphrase or Secret Key", ex);
            }
            finally { wrapKey.Wipe(); }
        }
        catch { sk.Wipe(); throw; }

        return await AdoptOpenedAsync(vk, sk, salt, remote, remoteItems, confirm)
            .ConfigureAwait(false);
    }

    /// The install half of adoption, after the master password proved against
    /// the remote identity: decrypt, offer the user the counts (`confirm`;
    /// declining throws AdoptDeclinedException and installs nothing), then
    /// swap keys and persist the adopted rows.
    private async Task<IReadOnlyList<LoginEntry>> AdoptOpenedAsync(byte[] vk, byte[] sk,
        byte[] salt, SyncKeyring remote, IReadOnlyList<SyncCipherItem> remoteItems,
        Func<AdoptCounts, Task<bool>>? confirm)
    {
        // vk and sk are wiped in the finally whatever happens; the fields keep their own clones.
        try
        {
            // Decrypt before touching anything, so a remote row this key
            // cannot open fails here with the local halves untouched.
            var (decoded, keep, opaque) = OpenAdopted(vk, remoteItems);

            // Declining throws before the mutex is taken, so nothing local has changed.
            if (confirm is not null)
                await ConfirmAdoptAsync(confirm, decoded, keep.Count).ConfigureAwait(false);

            // Lock order is _mutex, then the file lock, then _keyGate.
            await _mutex.WaitAsync().ConfigureAwait(false);
            try
            {
                return WithFileLock(() =>
                {
                    lock (_keyGate)
                    {
                        // The old keys are zeroed before the new clones replace them. The epoch
                        // bump marks the key change, and seals below are remembered at the new
                        // epoch.
                        _vaultKey.Wipe();
                        _secretKey.Wipe();
                        _vaultKey = (byte[])vk.Clone();
                        _secretKey = (byte[])sk.Clone();
                        _keyEpoch++;
                    }
                    _failedAttempts = 0;
                    _lockedUntilMs = 0;
                    lock (_keyGate)
                    {
                        _items.Clear();
                        _opaque.Clear();
                        ForgetSeals();
                        if (_vaultKey is not null)
                        {
                            foreach (var kv in decoded) _items[kv.Key] = kv.Value;
                            foreach (var kv in opaque) _opaque[kv.Key] = kv.Value;
                        }
                    }
                    // Seal each usable survivor at the post-adopt epoch.
                    var epoch = KeyEpoch();
                    // Only rows that decoded into entries get a seal; opaque rows in keep are
                    // persisted unsealed.
                    foreach (var row in keep)
                        if (decoded.TryGetValue(row.Id, out var entry))
                            RememberSeal(epoch, entry, row.Payload);
                    DropSealsIfLocked(epoch);
                    // Persisted with the account's wrap, salt and KDF, so the disk keyring matches
                    // the account.
                    PersistAdopted(vk, salt, remote.KdfSpec, remote.WrappedDek, keep, RecoveryOrNull(remote.WrappedRecovery));
                    PersistSecretKey();
                    return SortedItems();
                });
            }
            finally { _mutex.Release(); }
        }
        finally
        {
            vk.Wipe();
            sk.Wipe();
        }
    }

    /// Decrypt and decode the adoption image before touching anything, so a
    /// row this key cannot open fails here with the local halves untouched.
    /// Usable rows join `keep`; rows of a kind this build lacks route to the
    /// opaque set (and are kept too); rows this key cannot open are skipped.
    private static (Dictionary<string, LoginEntry> entries, List<SyncCipherItem> keep, Dictionary<string, DiskItem> opaque)
        OpenAdopted(byte[] vk, IReadOnlyList<SyncCipherItem> remoteItems)
    {
        var entries = new Dictionary<string, LoginEntry>(StringComparer.Ordinal);
        var keep = new List<SyncCipherItem>();
        var opaque = new Dictionary<string, DiskItem>(StringComparer.Ordinal);
        foreach (var it in remoteItems)
        {
            // Rows with no id or an unreadable envelope are dropped silently and never persisted.
            if (string.IsNullOrEmpty(it.Id) || !VaultEnvelopes.IsReadable(it.Payload)) continue;
            try
            {
                // A row this key cannot open is skipped by the catch below and left out of keep.
                var plain = VaultEnvelopes.OpenItem(vk, it.Payload, it.Id);
                var kind = OpenKind(plain);
                // A kind this build lacks keeps the remote payload as it came, under the row's
                // normalised kind.
                if (kind is null) { opaque[it.Id] = new DiskItem(it.Id, it.Rev, it.Payload, it.Rev, false, NormalKind(it.EntryKind)); keep.Add(it); continue; }
                // PushedRev set to Rev marks the row as matching what the account holds.
                entries[it.Id] = DecodeEntry(it.Id, it.Rev, plain) with { PushedRev = it.Rev, DroppedBySync = false };
                // The kept row carries the kind read from the plaintext.
                keep.Add(it with { EntryKind = kind });
            }
            catch (CryptoException) { /* unreadable payload */ }
        }
        return (entries, keep, opaque);
    }

    /// The salt the server wrap is derived under, vetted for adoption: a
    /// readable envelope, a decodable salt, and a KDF this client accepts.
    private byte[] AdoptableSalt(SyncKeyring remote)
    {
        // An empty or unreadable wrap is refused before the salt is decoded.
        if (string.IsNullOrEmpty(remote.WrappedDek) || !VaultEnvelopes.IsReadable(remote.WrappedDek))
            throw new PasswordSyncException("server wrapped vault key is not a dkp1 or dkp2 envelope");
        byte[] salt;
        try { salt = Dkp1.Unb64(remote.SaltB64); }
        catch (Exception ex) { throw new PasswordSyncException("invalid salt on the account vault", ex); }
        if (AccountKdfRefusal(remote.KdfSpec, salt) is { } refusal)
            throw new PasswordSyncException(refusal);
        return salt;
    }

    private async Task ConfirmAdoptAsync(Func<AdoptCounts, Task<bool>> confirm,
        IReadOnlyDictionary<string, LoginEntry> arriving, int arrivingRows)
    {
        // Counts are live arriving entries (binned ones excluded), entries stored now, and every
        // arriving row, opaque ones included.
        var counts = AdoptCountsOf(arriving, arrivingRows);
        if (!await confirm(counts).ConfigureAwait(false))
            throw new AdoptDeclinedException(counts);
    }

    /// The numbers the adoption confirm asks with: arriving live entries,
    /// the entries stored now, and the arriving rows.
    private AdoptCounts AdoptCountsOf(IReadOnlyDictionary<string, LoginEntry> arriving,
        int arrivingRows) =>
        new(arriving.Values.Count(e => !e.IsDeleted), StoredEntryCount(), arrivingRows);

    /// Best-effort removal of the orphaned device wrap (wrapped_vk_device)
    /// from the store file. Returns false when nothing was removed or the
    /// file could not be rewritten.
    public bool ScrubDeviceWrap()
    {
        try
        {
            // Any exception, from reading, parsing or writing, ends in false.
            return WithFileLock(() =>
            {
                if (!File.Exists(_storeFile)) return false;
                // A root that is not an object, or one without the wrap, leaves the file
                // untouched.
                if (JsonNode.Parse(File.ReadAllText(_storeFile, Utf8NoBom)) is not JsonObject root
                    || !DropDeviceWrap(root)) return false;
                AtomicWrite(root.ToJsonString(JsonOpts));
                return true;
            });
        }
        catch
        {
            return false;
        }
    }

    private static bool DropDeviceWrap(JsonObject node)
    {
        // Remove returns false when the key is absent.
        return node.Remove("wrapped_vk_device");
    }

    /// Create a fresh vault holding the sample entries. A Secret Key is
    /// generated unless one is given; refuses when a vault already exists.
    public async Task<IReadOnlyList<LoginEntry>> CreateAsync(char[] passphrase, byte[]? secretKey = null)
    {
        ArgumentNullException.ThrowIfNull(passphrase);
        // Same minimum as the passphrase gate in PasswordGenerator.
        if (passphrase.Length < PasswordGenerator.MinPassphraseLength)
            throw new ArgumentException($"passphrase must be at least {PasswordGenerator.MinPassphraseLength} characters", nameof(passphrase));

        // A given key is cloned, and the clone is wiped in the finally; the caller's array is left
        // as it was.
        var sk = secretKey is null ? SecretKeyKit.Generate() : (byte[])secretKey.Clone();
        if (sk.Length != SecretKeyKit.Bytes) throw new ArgumentException("secret key must be 128-bit", nameof(secretKey));
        // The mutex is taken only after the arguments are checked.
        await _mutex.WaitAsync().ConfigureAwait(false);
        byte[] vk;
        IReadOnlyList<LoginEntry> samples;
        byte[] salt;
        KeyringKdf kdf;
        byte[] auk;
        try
        {
            vk = Dkp1.RandomKey();
            salt = Kdf.NewSalt();
            kdf = NewKeyringKdf;
            auk = kdf.DeriveAuk(passphrase, salt);
            samples = SampleEntries();

            try
            {
                WithFileLock(() =>
                {
                    // Checked under the file lock before any field changes, so a refused create
                    // leaves memory as it was.
                    if (File.Exists(_storeFile)) throw new InvalidOperationException("vault already exists");
                    lock (_keyGate)
                    {
                        _vaultKey = (byte[])vk.Clone();
                        _secretKey = (byte[])sk.Clone();
                        _keyEpoch++;
                        _items.Clear();
                        _opaque.Clear();
                        ForgetSeals();
                        foreach (var e in samples) _items[e.Id] = e;
                    }
                    _failedAttempts = 0;
                    _lockedUntilMs = 0;
                    PersistLocked(salt, kdf, auk, sk);
                    PersistSecretKey();
                    return 0;
                });
            }
            finally
            {
                auk.Wipe();
                sk.Wipe();
            }
            // The sample list is returned as created.
            return samples;
        }
        finally { _mutex.Release(); }
    }

    /// Unlock the vault and return its contents. Throws UnlockFailedException
    /// on a wrong passphrase or Secret Key or when no vault is on disk;
    /// ThrottledException carries the lockout remainder.
    public async Task<IReadOnlyList<LoginEntry>> UnlockAsync(char[] passphrase, string? secretKeyText = null) =>
        (await UnlockAsync(passphrase, secretKeyText, null).ConfigureAwait(false)).Items;

    /// `changedElsewhere` is consulted only after the on-disk wrap fails to
    /// open: it supplies a changed account keyring to try before refusing.
    public async Task<UnlockOutcome> UnlockAsync(char[] passphrase, string? secretKeyText, Func<Task<SyncKeyring?>>? changedElsewhere)
    {
        ArgumentNullException.ThrowIfNull(passphrase);
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            // No store file means UnlockFailedException, not a fresh vault.
            var disk = WithFileLock(ReadDisk) ?? throw new UnlockFailedException("no vault on disk");
            // Throttle state comes from disk, so a restart does not reset the count.
            _failedAttempts = disk.FailedAttempts;
            _lockedUntilMs = disk.LockedUntilMs;
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The lockout is checked before the KDF runs. Example: locked until 10,000 ms at 4,000
            // ms throws with 6,000 ms remaining.
            if (now < disk.LockedUntilMs) throw new ThrottledException(disk.LockedUntilMs - now);
            // Derived before the Secret Key is read, and wiped in the finally whether or not the
            // key parses.
            byte[] auk = disk.KdfSpec.DeriveAuk(passphrase, disk.Salt);
            byte[]? sk = null;
            bool typedSk = false;
            byte[] wrapKey;
            try
            {
                if (disk.SecretKeyPresent)
                {
                    // A whitespace-only typed key counts as none and falls back to the device key.
                    var text = secretKeyText?.Trim() ?? "";
                    if (text.Length > 0)
                    {
                        try { sk = SecretKeyKit.Parse(text); }
                        catch (Exception ex)
                        {
                            // Bad typed key: count the shared guess, then
                            // refuse. No fallback to a stored device key.
                            CountFailedAttempt();
                            throw new UnlockFailedException("wrong secret key", ex);
                        }
                        typedSk = true;
                    }
                    else
                    {
                        sk = LoadDeviceSecretKey()
                             ?? throw new UnlockFailedException("secret key required");
                    }
                }
                // sk stays null when the store holds no Secret Key.
                wrapKey = VaultEnvelopes.VaultKeyWrapKey(disk.WrappedVk, auk, sk);
            }
            finally { auk.Wipe(); }

            ChangedWrap? adopted = null;
            byte[] vk;
            try
            {
                try { vk = VaultEnvelopes.OpenVaultKey(wrapKey, disk.WrappedVk); }
                catch (CryptoException open)
                {
                    // The account vault may have been rewrapped elsewhere;
                    // try the changed keyring before refusing.
                    adopted = await OpenChangedElsewhereAsync(passphrase, sk, disk, changedElsewhere)
                        .ConfigureAwait(false);
                    if (!adopted.HasValue)
                    {
                        // A failed unlock counts as one attempt, however many wraps were tried.
                        CountFailedAttempt();
                        throw new UnlockFailedException(
                            !disk.SecretKeyPresent ? "wrong passphrase"
                            : typedSk ? "wrong passphrase or secret key"
                            : DeviceSecretKeyMayBeWrong,
                            open);
                    }
                    vk = adopted.Value.Key;
                }
            }
            finally { wrapKey.Wipe(); }

            // vk and sk go into the fields without cloning; from here the fields own them, and
            // Lock wipes them.
            lock (_keyGate) { _vaultKey = vk; _secretKey = sk; _keyEpoch++; }
            _failedAttempts = 0;
            _lockedUntilMs = 0;
            LocalStateTrusted = false;
            WithFileLock(() =>
            {
                // Runs after the keys are installed, so the merge reads with the opened key.
                MergeFromDisk(vk, null);
                PersistThrottle();
                return 0;
            });
            // The keyring and the old disk wrap are returned only when a changed keyring opened
            // the vault; otherwise both are null.
            return new UnlockOutcome(SortedItems(), adopted?.Keyring, adopted.HasValue ? disk.WrappedVk : null);
        }
        finally { _mutex.Release(); }
    }

    /// Drop back to sealed state and zero the keys.
    public void Lock()
    {
        // Keys, items and seals are cleared together under _keyGate, with the epoch bumped.
        lock (_keyGate)
        {
            _vaultKey.Wipe();
            _vaultKey = null;
            _secretKey.Wipe();
            _secretKey = null;
            _keyEpoch++;
            _items.Clear();
            _opaque.Clear();
            ForgetSeals();
        }
        LocalStateTrusted = true;
    }

    /// List all unlocked items.
    public async Task<IReadOnlyList<LoginEntry>> ListAsync()
    {
        await _mutex.WaitAsync().ConfigureAwait(false);
        try { RequireUnlocked(); return SortedItems(); }
        finally { _mutex.Release(); }
    }

    /// The recycle bin: the unlocked items marked deleted.
    public async Task<IReadOnlyList<LoginEntry>> ListDeletedAsync()
    {
        await _mutex.WaitAsync().ConfigureAwait(false);
        try { RequireUnlocked(); return SortedBin(); }
        finally { _mutex.Release(); }
    }

    /// List all unlocked items, including those of other kinds.
    public async Task<IReadOnlyList<LoginEntry>> ListItemsAsync()
    {
        await _mutex.WaitAsync().ConfigureAwait(false);
        try { RequireUnlocked(); return SortedItems(true); }
        finally { _mutex.Release(); }
    }

    /// Holds each imported passkey as an opaque vault row, never a login. Returns
    /// the number added; repeats within the import and passkeys already held are
    /// reported by rp_id. Identity is rp_id + credential id.
    private int HoldImportedPasskeys(byte[] vk, IReadOnlyList<ImportedPasskeyRow> passkeys,
        long now, List<string> repeated, List<string> already)
    {
        var held = new HashSet<string>(StringComparer.Ordinal);
        // Only passkey rows not dropped by sync count as held; a row that fails to open is
        // skipped.
        foreach (var r in _opaque.Values.Where(static r => string.Equals(r.Kind, PasskeyKind, StringComparison.Ordinal) && !r.DroppedBySync))
        {
            byte[] plain;
            try { plain = VaultEnvelopes.OpenItem(vk, r.Payload, r.Id); }
            catch (Exception ex) when (ex is CryptoException or FormatException) { continue; }
            try
            {
                if (HeldPasskeyIdentity(plain) is { } key) held.Add(key);
            }
            finally { ByteArrayExtensions.Wipe(plain); }
        }
        var added = 0;
        var wire = new HashSet<string>(StringComparer.Ordinal);
        foreach (var passkey in passkeys)
        {
            var key = PasskeyIdentity(passkey.Passkey.RpId, passkey.Passkey.CredentialId);
            // The first occurrence in an import wins; later repeats are reported and not added.
            if (!wire.Add(key)) { repeated.Add(passkey.Passkey.RpId); continue; }
            // A passkey already held is reported and not added again.
            if (held.Contains(key)) { already.Add(passkey.Passkey.RpId); continue; }
            // A new GUID is drawn until it collides with neither items nor opaque rows.
            var id = Guid.NewGuid().ToString();
            while (_items.ContainsKey(id) || _opaque.ContainsKey(id)) id = Guid.NewGuid().ToString();
            var plain = EncodePasskey(passkey, now);
            // The plaintext is wiped even when sealing throws.
            try { _opaque[id] = new DiskItem(id, 1, VaultEnvelopes.SealItem(vk, plain, id), 0, false, PasskeyKind); }
            finally { plain.Wipe(); }
            added++;
        }
        return added;
    }

    /// Canonical vault-item JSON for an imported passkey (seq fixed at 1).
    internal static byte[] EncodePasskey(ImportedPasskeyRow row, long now)
    {
        var passkey = row.Passkey;
        // Created and updated times fall back to now when the import carries 0 or less;
        // deleted_at_ms is kept as given.
        var doc = new JsonObject
        {
            ["kind"] = PasskeyKind,
            ["rp_id"] = passkey.RpId,
            ["credential_id"] = passkey.CredentialId,
            ["user_handle"] = passkey.UserHandle,
            ["user_name"] = passkey.UserName,
            ["user_display_name"] = passkey.UserName,
            ["private_key"] = passkey.PrivateKey,
            ["alg"] = Es256,
            ["title"] = passkey.Title,
            ["notes"] = row.Notes,
            ["folder"] = row.Folder,
            ["favorite"] = row.Favorite,
            ["login_id"] = "",
            ["created_at_ms"] = row.CreatedAtEpochMs > 0 ? row.CreatedAtEpochMs : now,
            ["updated_at_ms"] = row.UpdatedAtEpochMs > 0 ? row.UpdatedAtEpochMs : now,
            ["deleted_at_ms"] = row.DeletedAtEpochMs,
            ["seq"] = 1,
        };
        // Default JSON options, written as UTF-8 without a BOM.
        return Encoding.UTF8.GetBytes(doc.ToJsonString(null));
    }

    private static string PasskeyIdentity(string rpId, string credentialId)
    {
        // Trailing '=' padding is ignored so padded and unpadded ids match.
        var cred = credentialId.Trim().TrimEnd('=');
        // The length prefix keeps the rp_id boundary unambiguous. Example: rp "example.com" with
        // credential " AbC= " gives "11:example.com|AbC".
        return $"{rpId.Length}:{rpId}|{cred}";
    }

    /// The identity (rp_id + credential id) of a held passkey row, or null for
    /// any other kind or when the fields are not readable.
    private static string? HeldPasskeyIdentity(byte[] plain)
    {
        try
        {
            using var doc = JsonDocument.Parse(plain);
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("kind", out var kind) || kind.GetString() != PasskeyKind) return null;
            // A missing or non-string field gives null, so the row does not count as held.
            if (!doc.RootElement.TryGetProperty("rp_id", out var rp) || rp.ValueKind != JsonValueKind.String) return null;
            if (!doc.RootElement.TryGetProperty("credential_id", out var cred) || cred.ValueKind != JsonValueKind.String)
                return null;
            return PasskeyIdentity(rp.GetString() ?? "", cred.GetString() ?? "");
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// Whether `plain` carries a positive deleted_at_ms (a binned row).
    private static bool IsBinnedPasskey(byte[] plain)
    {
        try
        {
            using var doc = JsonDocument.Parse(plain);
            // Only a positive integer counts as binned; 0, a missing field or a non-number does
            // not.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("deleted_at_ms", out var del)
                   && del.ValueKind == JsonValueKind.Number
                   && del.TryGetInt64(out var d) && d > 0;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// The unlocked recycle bin, including items of other kinds.
    public async Task<IReadOnlyList<LoginEntry>> ListDeletedItemsAsync()
    {
        await _mutex.WaitAsync().ConfigureAwait(false);
        try { RequireUnlocked(); return SortedBin(true); }
        finally { _mutex.Release(); }
    }

    /// Get one item by id.
    public async Task<LoginEntry> GetAsync(string id)
    {
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            RequireUnlocked();
            // An unknown id throws KeyNotFoundException rather than returning null.
            return _items.TryGetValue(id, out var e) ? e : throw new KeyNotFoundException(id);
        }
        finally { _mutex.Release(); }
    }

    /// Add or update one item and persist.
    public async Task<LoginEntry> UpsertAsync(LoginEntry entry)
    {
        // No opened row, so the save has no starting point to check against.
        return (await SaveEditedAsync(entry, null).ConfigureAwait(false)).Saved;
    }

    /// The conflict-aware save: under the vault-file lock, merge from disk,
    /// save against the merged truth (`opened` is the row the edit began
    /// from), then persist.
    public async Task<EditSave> SaveEditedAsync(LoginEntry entry, LoginEntry? opened)
    {
        ArgumentNullException.ThrowIfNull(entry);
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            // The lease is disposed after the file-locked work returns.
            using var lease = BorrowVaultKey();
            var vk = lease.Bytes;
            return WithFileLock(() =>
            {
                // Merging under the file lock comes before the save, so the save works against
                // what is on disk now.
                MergeFromDisk(vk, entry.Id);
                var result = SaveEditedLocked(entry, opened, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                PersistWithCurrentKey();
                return result;
            });
        }
        finally { _mutex.Release(); }
    }

    /// Replace only the password of a live login and keep the row otherwise.
    /// Null when there is nothing to change: the same password or no usable
    /// live login.
    public async Task<LoginEntry?> ReplacePasswordAsync(string id, string password)
    {
        System.ArgumentException.ThrowIfNullOrEmpty(id);
        ArgumentNullException.ThrowIfNull(password);
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            using var lease = BorrowVaultKey();
            var vk = lease.Bytes;
            return WithFileLock(() =>
            {
                MergeFromDisk(vk, id);
                // Null for a missing id, a row that is not a login, a binned row, or the same
                // password by ordinal comparison.
                if (!_items.TryGetValue(id, out var known) || !known.IsLogin || known.IsDeleted ||
                    string.Equals(known.Password, password, StringComparison.Ordinal))
                    return null;
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var next = SwapPassword(known, password, now);
                PersistWithCurrentKey();
                return next;
            });
        }
        finally { _mutex.Release(); }
    }

    /// The in-memory password swap shared by the password-change paths.
    private LoginEntry SwapPassword(LoginEntry known, string password, long now)
    {
        // A new password also clears the health-ignored mark and undoes a sync drop.
        var next = Versioned(known, Changed(known) with
        {
            Password = password,
            ExtrasJson = WithHealthIgnoredCleared(known.ExtrasJson, null),
            DroppedBySync = false,
            UpdatedAtEpochMs = now,
        });
        _items[known.Id] = next;
        return next;
    }

    /// Change a live login's password from a draft, then move the draft to the bin.
    /// Returns null when either is no longer a live login with that password.
    public async Task<LoginEntry?> ChangeFromDraftAsync(string loginId, string draftId, string password)
    {
        System.ArgumentException.ThrowIfNullOrEmpty(loginId);
        System.ArgumentException.ThrowIfNullOrEmpty(draftId);
        System.ArgumentException.ThrowIfNullOrEmpty(password);
        // A login and a draft with the same id return null before any lock is taken.
        if (loginId == draftId) return null;
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            using var lease = BorrowVaultKey();
            var vk = lease.Bytes;
            var state = new ChangeFromDraftState { vault = this, loginId = loginId, draftId = draftId, password = password, vk = vk };
            return WithFileLock(state.Run);
        }
        finally { _mutex.Release(); }
    }

    /// Add `url` to a login's websites. An id that is not a live login, or
    /// a duplicate of an existing website, changes nothing and returns null.
    public async Task<LoginEntry?> AddWebsiteAsync(string id, string url)
    {
        System.ArgumentException.ThrowIfNullOrEmpty(id);
        System.ArgumentException.ThrowIfNullOrWhiteSpace(url);
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            using var lease = BorrowVaultKey();
            var state = new AddWebsiteState { vk = lease.Bytes, scope = new AddWebsiteScope { vault = this, id = id, url = url } };
            return WithFileLock(state.Run);
        }
        finally { _mutex.Release(); }
    }
}
