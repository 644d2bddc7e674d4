using System.Security.Cryptography;
using System.Text;

namespace MelveLia.Crypto;

// Keys: this PC's copy of the Secret Key, the KDF a new keyring uses and which ones an account may
// bring, the changed account keyring an unlock may fall back to, the keyring upgrade to a dkp2 wrap,
// and the recovery envelope.
public sealed partial class PasswordVault
{
    private KeyringKdf NewKeyringKdf => KeyringKdf.Pbkdf2(_kdfIterations);

    public string? LocalStateMac(string purpose, byte[] data)
    {
        lock (_keyGate)
        {
            // Locked means no vault key, so there is no MAC to give.
            if (_vaultKey is null) return null;
            // The info string carries the purpose, so each purpose gets its own 32-byte key and a
            // MAC made for one purpose does not match under another.
            byte[] key = HKDF.DeriveKey(HashAlgorithmName.SHA256, _vaultKey, 32,
                info: Encoding.UTF8.GetBytes("dkp local state " + purpose));
            return Convert.ToBase64String(HMACSHA256.HashData(key, data));
        }
    }

    // Wraps the Secret Key with this PC's keystore and writes it beside the store. The keystore may
    // ask the user first; a lock meanwhile abandons the write.
    private SecretKeyWrite PersistSecretKey()
    {
        byte[]? sk;
        int epoch;
        lock (_keyGate)
        {
            // The key is copied and the epoch noted under the gate, so the wrap can run outside it
            // while the keystore waits on the user.
            sk = (byte[]?)_secretKey?.Clone();
            epoch = _keyEpoch;
        }
        if (sk is null)
            return SecretKeyWrite.NoKey;
        byte[] wrapped;
        try
        {
            wrapped = _deviceKeystore.Wrap(sk);
        }
        catch (Exception)
        {
            return SecretKeyWrite.NotWritten;
        }
        finally { sk.Wipe(); }
        // A lock or a key change while the keystore was asked makes the copy stale, so it is not
        // written.
        if (KeyEpoch() != epoch || !IsUnlocked)
            return SecretKeyWrite.Abandoned;
        try
        {
            DurableFile.WriteAllText(_secretKeyFile, Dkp1.B64(wrapped));
            return SecretKeyWrite.Written;
        }
        catch (IOException)
        {
            return SecretKeyWrite.NotWritten;
        }
    }

    private byte[]? LoadDeviceSecretKey()
    {
        if (!File.Exists(_secretKeyFile))
            return null;
        try
        {
            // Any failure here, whether keystore, base64 or file read, gives null, as does a key
            // of the wrong length, which is wiped first.
            byte[] sk = _deviceKeystore.Unwrap(Dkp1.Unb64(File.ReadAllText(_secretKeyFile, Utf8NoBom).Trim()));
            if (sk.Length == SecretKeyKit.Bytes)
                return sk;
            sk.Wipe();
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Why a keyring's KDF is not one this client derives under, or null when it is.
    private string? AccountKdfRefusal(KeyringKdf kdf, byte[] salt)
    {
        if (kdf.IsArgon2id)
        {
            // The caps are checked before Validate, so an account keyring cannot make this PC run
            // an Argon2id larger than its own limits.
            if (kdf.MemoryKib > MaxArgon2idMemoryKib || kdf.Time > MaxArgon2idTime || kdf.Parallelism > MaxArgon2idParallelism)
                return "the account vault's Argon2id settings are above what this PC will run";
            try { kdf.Argon2idOver(salt).Validate(); }
            catch (CryptoException ex) { return ex.Message; }
            return null;
        }
        if (!kdf.IsPbkdf2)
            return $"the account vault uses an unknown KDF '{kdf.Alg}'";
        if (salt.Length < KdfParams.MinSaltBytes)
            return "the account vault's salt is too short";
        // A host set below MinIterations accepts keyrings down to MinFastHostIterations; otherwise
        // MinIterations is the floor.
        int floor = _kdfIterations < MinIterations ? MinFastHostIterations : MinIterations;
        if (kdf.Iterations < floor || kdf.Iterations > MaxIterations)
            return $"the account vault's PBKDF2 iterations ({kdf.Iterations}) are out of range";
        return null;
    }

    // After this PC's wrap did not open: a keyring the account changed elsewhere, if this passphrase
    // and Secret Key open it to this vault's key. The store then takes that keyring's wrap.
    private async Task<ChangedWrap?> OpenChangedElsewhereAsync(char[] passphrase, byte[]? sk, DiskStore disk,
                                                               Func<Task<SyncKeyring?>>? changedElsewhere)
    {
        if (changedElsewhere is null || sk is null)
            return null;
        SyncKeyring? keyring = await changedElsewhere().ConfigureAwait(false);
        // A keyring with the wrap the store already holds is no change, and an envelope in neither
        // format cannot be opened.
        if (keyring is null || string.Equals(keyring.WrappedDek, disk.WrappedVk, StringComparison.Ordinal)
            || !VaultEnvelopes.IsReadable(keyring.WrappedDek))
            return null;
        byte[] salt;
        try { salt = Dkp1.Unb64(keyring.SaltB64); }
        catch (FormatException) { return null; }
        if (AccountKdfRefusal(keyring.KdfSpec, salt) is not null)
            return null;
        byte[] vk;
        // The passphrase is derived only after the KDF has passed the refusal checks above.
        byte[] auk = keyring.KdfSpec.DeriveAuk(passphrase, salt);
        byte[] wrapKey = VaultEnvelopes.VaultKeyWrapKey(keyring.WrappedDek, auk, sk);
        try
        {
            vk = VaultEnvelopes.OpenVaultKey(wrapKey, keyring.WrappedDek);
        }
        catch (CryptoException)
        {
            return null;
        }
        finally
        {
            auk.Wipe();
            wrapKey.Wipe();
        }
        // An empty DekId skips this check; a named one that differs means the keyring opens to
        // another key, which is wiped and refused.
        if (keyring.DekId is { Length: > 0 } dek && dek != DekId.Of(vk))
        {
            vk.Wipe();
            return null;
        }
        // The store is read again under the file lock, so the keyring lands on what is on disk
        // now.
        WithFileLock(() =>
        {
            StoreKeyring(ReadDisk() ?? throw new UnlockFailedException("no vault on disk"), salt, keyring, vk);
            return 0;
        });
        return new ChangedWrap(vk, keyring);
    }

    // The store takes the keyring's wrap of this vault's key, with its salt, KDF and recovery envelope.
    private void StoreKeyring(DiskStore disk, byte[] salt, SyncKeyring keyring, byte[] vk)
    {
        disk.Salt = salt;
        disk.KdfSpec = keyring.KdfSpec;
        disk.WrappedVk = keyring.WrappedDek;
        disk.WrappedRecovery = RecoveryOrNull(keyring.WrappedRecovery);
        WriteDisk(disk, vk);
    }

    // What a new vault starts with, so the list is not empty the first time it opens.
    private static IReadOnlyList<LoginEntry> SampleEntries()
    {
        // Both samples share one clock reading and each gets a fresh id at revision 1.
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        LoginEntry Sample(LoginEntry entry) => entry with
        {
            Id = Guid.NewGuid().ToString(),
            Rev = 1,
            Seq = 1,
            CreatedAtEpochMs = now,
            UpdatedAtEpochMs = now,
        };
        return
        [
            Sample(new LoginEntry
            {
                Title = "Example login",
                Username = "you@example.com",
                Password = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(10)),
                Url = "https://example.com",
            }),
            Sample(new LoginEntry
            {
                Kind = ItemKinds.Note,
                Title = "Welcome to MelveLia",
                Notes = "Your logins are sealed on this PC. Keep your emergency kit somewhere safe.",
            }),
        ];
    }

    /// <summary>Whether the store's vault key is still under the older dkp1 wrap.</summary>
    public bool NeedsKeyringUpgrade =>
        WithFileLock(ReadDisk) is { } disk && !VaultEnvelopes.IsDkp2(disk.WrappedVk);

    /// <summary>Whether the store holds a recovery envelope.</summary>
    public bool HasRecoveryCode => _recoveryPresent;

    /// <summary>
    /// Checks the passphrase against this vault's wrap, as the unlock does (the throttle counts a
    /// wrong one). Throws UnlockFailedException or ThrottledException.
    /// </summary>
    public async Task ConfirmPassphraseAsync(char[] passphrase)
    {
        ArgumentNullException.ThrowIfNull(passphrase);
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            using KeyLease lease = BorrowVaultKey();
            OpenOwnWrap(passphrase, lease.Bytes);
        }
        finally { _mutex.Release(); }
    }

    /// <summary>
    /// A keyring for this vault under a dkp2 wrap, a fresh salt and the current KDF, with the recovery
    /// envelope kept, under <paramref name="next"/> when the passphrase changes. Nothing is written:
    /// <see cref="UseOwnKeyringAsync"/> or the account takes it.
    /// </summary>
    public async Task<SyncKeyring> PrepareUpgradedKeyringAsync(char[] passphrase, char[]? next = null)
    {
        ArgumentNullException.ThrowIfNull(passphrase);
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            using KeyLease lease = BorrowVaultKey();
            DiskStore disk = OpenOwnWrap(passphrase, lease.Bytes);
            // The clone is wiped in the finally below, after the wrap is made.
            byte[] sk = (byte[]?)_secretKey?.Clone() ?? throw new InvalidOperationException("no Secret Key is held");
            byte[] salt = Kdf.NewSalt();
            KeyringKdf kdf = NewKeyringKdf;
            // The new passphrase, when given, is the one the fresh salt and current KDF derive
            // from; the old one only has to open the current wrap.
            byte[] auk = kdf.DeriveAuk(next ?? passphrase, salt);
            try
            {
                return new SyncKeyring(Dkp1.B64(salt), "", 0, VaultEnvelopes.WrapVaultKey(lease.Bytes, auk, sk), 0L,
                                       DekId.Of(lease.Bytes), disk.WrappedRecovery).WithKdf(kdf);
            }
            finally
            {
                auk.Wipe();
                sk.Wipe();
            }
        }
        finally { _mutex.Release(); }
    }

    /// <summary>Puts a keyring of this vault's key (from <see cref="PrepareUpgradedKeyringAsync"/>) in the store.</summary>
    public async Task UseOwnKeyringAsync(SyncKeyring keyring)
    {
        ArgumentNullException.ThrowIfNull(keyring);
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            using KeyLease lease = BorrowVaultKey();
            if (keyring.DekId is { Length: > 0 } dek && dek != DekId.Of(lease.Bytes))
                throw new InvalidOperationException("that keyring is for another vault key");
            byte[] salt = Dkp1.Unb64(keyring.SaltB64);
            WithFileLock(() =>
            {
                StoreKeyring(ReadDisk() ?? throw new InvalidOperationException("missing store"), salt, keyring, lease.Bytes);
                return 0;
            });
        }
        finally { _mutex.Release(); }
    }

    /// <summary>
    /// Takes the account's <paramref name="account"/> keyring as this PC's own when <paramref name="passphrase"/>
    /// and the Secret Key (the typed one, else this PC's) open it to this vault's key; a typed Secret Key is
    /// then this PC's own, kept as its device copy too. False, and nothing written, when they do not.
    /// </summary>
    public async Task<bool> TakeAccountKeyringAsync(char[] passphrase, SyncKeyring account, string? secretKeyText = null)
    {
        ArgumentNullException.ThrowIfNull(passphrase);
        ArgumentNullException.ThrowIfNull(account);
        // The salt is taken before the mutex, so a keyring that gives no salt throws with nothing
        // held.
        byte[] salt = AdoptableSalt(account);
        await _mutex.WaitAsync().ConfigureAwait(false);
        byte[]? sk = null;
        try
        {
            using KeyLease lease = BorrowVaultKey();
            // A typed Secret Key that does not parse becomes null, so the call returns false
            // without throwing.
            sk = string.IsNullOrWhiteSpace(secretKeyText) ? (byte[]?)_secretKey?.Clone() : SecretKeySafe(secretKeyText);
            if (sk is null) return false;
            byte[] auk = account.KdfSpec.DeriveAuk(passphrase, salt);
            byte[] vk;
            try
            {
                byte[] wrapKey = VaultEnvelopes.VaultKeyWrapKey(account.WrappedDek, auk, sk);
                try { vk = VaultEnvelopes.OpenVaultKey(wrapKey, account.WrappedDek); }
                finally { wrapKey.Wipe(); }
            }
            catch (CryptoException) { return false; }
            finally { auk.Wipe(); }
            // Comparing in fixed time leaves the timing independent of how many leading bytes of
            // the two keys match.
            bool same = System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(vk, lease.Bytes);
            vk.Wipe();
            if (!same) return false;
        }
        finally
        {
            sk?.Wipe();
            _mutex.Release();
        }
        // UseOwnKeyringAsync waits on the same mutex, so it can run only after the release above.
        await UseOwnKeyringAsync(account).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(secretKeyText))
        {
            // The typed Secret Key opened the account's keyring: it is this PC's own from now on.
            await _mutex.WaitAsync().ConfigureAwait(false);
            try
            {
                lock (_keyGate)
                {
                    _secretKey.Wipe();
                    _secretKey = SecretKeySafe(secretKeyText);
                }
                // The new Secret Key is wrapped and written under the file lock, replacing this
                // PC's device copy.
                WithFileLock(PersistSecretKey);
            }
            finally { _mutex.Release(); }
        }
        return true;

        static byte[]? SecretKeySafe(string text)
        {
            try { return SecretKeyKit.Parse(text.Trim()); }
            catch (Exception) { return null; }
        }
    }

    /// <summary>Sets or, with null, removes the recovery envelope in the store.</summary>
    public async Task SetRecoveryWrapAsync(string? wrappedRecovery)
    {
        // A bad envelope is refused before the mutex is taken or the store is touched.
        if (wrappedRecovery is not null && !VaultEnvelopes.IsReadable(wrappedRecovery))
            throw new ArgumentException("not a dkp1 or dkp2 envelope", nameof(wrappedRecovery));
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            using KeyLease lease = BorrowVaultKey();
            WithFileLock(() =>
            {
                DiskStore disk = ReadDisk() ?? throw new InvalidOperationException("missing store");
                disk.WrappedRecovery = wrappedRecovery;
                WriteDisk(disk, lease.Bytes);
                return 0;
            });
        }
        finally { _mutex.Release(); }
    }

    /// <summary>
    /// Re-seals every item still in a dkp1 envelope as dkp2, on this PC only. Returns how many were.
    /// </summary>
    public async Task<int> ResealLocallyAsync()
    {
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            // The lease is created outside a using so the state can hold it; the using below
            // disposes it once Run returns.
            KeyLease lease = BorrowVaultKey();
            ResealState state = new() { vault = this, key = lease };
            using (lease)
                return WithFileLock(state.Run);
        }
        finally { _mutex.Release(); }
    }

    private sealed partial class ResealState
    {
        internal int Run()
        {
            byte[] vk = key.Bytes;
            // Merging first brings in rows written since the last read, so the scan below sees the
            // store as it is now.
            vault.MergeFromDisk(vk, null);
            DiskStore disk = vault.ReadDisk() ?? throw new InvalidOperationException("missing store");
            List<(Reseal, int?)> found = [];
            foreach (DiskItem row in disk.Items.Where(r => VaultEnvelopes.IsDkp1(r.Payload)))
            {
                // A row held as a decoded entry is not resealed here; forgetting its seal makes
                // the next write seal it again.
                if (vault._items.ContainsKey(row.Id))
                {
                    found.Add((new Reseal(row.Id, null), null));
                    continue;
                }
                try
                {
                    byte[] plain = VaultEnvelopes.OpenItem(vk, row.Payload, row.Id);
                    try { found.Add((new Reseal(row.Id, VaultEnvelopes.SealItem(vk, plain, row.Id)), row.Rev)); }
                    finally { plain.Wipe(); }
                }
                catch (CryptoException)
                {
                    // Not this key's: carried as it is.
                }
            }
            applied = found;
            if (applied.Count == 0)
                return 0;
            foreach (var (reseal, rev) in applied)
            {
                if (rev is null)
                    vault.ForgetSeal(reseal.Id);
                else if (vault._opaque.TryGetValue(reseal.Id, out DiskItem? held) && held.Rev == rev)
                    vault._opaque[reseal.Id] = held with { Payload = reseal.Payload! };
            }
            vault.PersistWithCurrentKey();
            return applied.Count;
        }
    }

    // One row to re-seal: a carried row's new envelope, or null for an entry sealed again on write.
    private sealed record Reseal(string Id, string? Payload);

    private void ForgetSeal(string id)
    {
        lock (_keyGate)
            _sealedRows.Remove(id);
    }

    // Opens this vault's own wrap with the passphrase and the held Secret Key, counting a wrong one.
    private DiskStore OpenOwnWrap(char[] passphrase, byte[] vk)
    {
        DiskStore disk = WithFileLock(ReadDisk) ?? throw new UnlockFailedException("no vault on disk");
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The throttle is checked before any key derivation, and a throttled try is not counted
        // again.
        if (now < disk.LockedUntilMs)
            throw new ThrottledException(disk.LockedUntilMs - now);
        byte[] auk = disk.KdfSpec.DeriveAuk(passphrase, disk.Salt);
        byte[]? sk = (byte[]?)_secretKey?.Clone();
        byte[] wrapKey = VaultEnvelopes.VaultKeyWrapKey(disk.WrappedVk, auk, sk!);
        try
        {
            byte[] opened = VaultEnvelopes.OpenVaultKey(wrapKey, disk.WrappedVk);
            // The wrap must open to the vault key already held; opening to another key is handled
            // like a wrong passphrase.
            bool same = opened.AsSpan().SequenceEqual(vk);
            opened.Wipe();
            if (!same)
                throw new CryptoException("the wrap opens another key");
            return disk;
        }
        catch (CryptoException ex)
        {
            // Every failure to open counts toward the throttle, a wrong Secret Key included.
            CountFailedAttempt();
            throw new UnlockFailedException("wrong passphrase", ex);
        }
        finally
        {
            auk.Wipe();
            wrapKey.Wipe();
            sk.Wipe();
        }
    }
}
