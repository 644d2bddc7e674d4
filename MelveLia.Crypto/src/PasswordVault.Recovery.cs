using System.Security.Cryptography;
using System.Text;

namespace MelveLia.Crypto;

// The recovery code: an envelope of the vault key under a key made from the code, kept in the store
// (and the account's keyring), which opens the vault when the passphrase is lost.
public sealed partial class PasswordVault
{
    /// <summary>
    /// The recovery envelope for a new code: the open vault's key sealed under it. Nothing is written;
    /// <see cref="SetRecoveryWrapAsync"/> or the account stores it. <paramref name="replacing"/> says
    /// whether the caller saw a code set, and must still be so.
    /// </summary>
    public string SetRecoveryCode(byte[] secret, bool replacing)
    {
        ArgumentNullException.ThrowIfNull(secret);
        // The caller's view of whether a code exists must still hold. A code set or cleared since
        // it looked is refused rather than silently replaced or added.
        if (replacing != _recoveryPresent)
            throw new InvalidOperationException("The recovery code was changed meanwhile. Start again.");
        using KeyLease lease = BorrowVaultKey();
        // The code's key is wiped in the finally whether sealing succeeds or throws.
        byte[] key = RecoveryKey(secret);
        try { return Dkp2.Seal(key, lease.Bytes, RecoveryAad); }
        finally { key.Wipe(); }
    }

    /// <summary>
    /// Opens this PC's store with its recovery code. Throws CryptoException when the code is not the
    /// store's current one.
    /// </summary>
    public async Task<RecoveredVault> OpenWithRecoveryCodeAsync(byte[] secret)
    {
        ArgumentNullException.ThrowIfNull(secret);
        await _mutex.WaitAsync().ConfigureAwait(false);
        try
        {
            // The store is read under the file lock. A PC with no store fails as an unlock
            // failure, not a recovery one.
            DiskStore disk = WithFileLock(ReadDisk) ?? throw new UnlockFailedException("no vault on disk");
            SyncKeyring keyring = new SyncKeyring(Dkp1.B64(disk.Salt), "", 0, disk.WrappedVk, 0L, null,
                                                  disk.WrappedRecovery).WithKdf(disk.KdfSpec);
            List<SyncCipherItem> items = [.. disk.Items.Select(i => new SyncCipherItem(i.Id, i.Rev, i.Payload, i.Kind, i.PushedRev))];
            return OpenRecovery(secret, keyring, items);
        }
        finally { _mutex.Release(); }
    }

    /// <summary>
    /// Opens a keyring's recovery envelope with the code, for the items sealed under it. The Secret Key is
    /// this PC's copy, or a new one when there is none. Throws CryptoException for another code.
    /// </summary>
    public RecoveredVault OpenRecovery(byte[] secret, SyncKeyring keyring, IReadOnlyList<SyncCipherItem> items)
    {
        ArgumentNullException.ThrowIfNull(secret);
        ArgumentNullException.ThrowIfNull(keyring);
        ArgumentNullException.ThrowIfNull(items);
        // An envelope that is absent, or not in the dkp2 form, counts as no recovery code at all.
        if (keyring.WrappedRecovery is not { } envelope || !VaultEnvelopes.IsDkp2(envelope))
            throw new CryptoException("this vault has no recovery code");
        byte[] key = RecoveryKey(secret);
        byte[] vk;
        try { vk = Dkp2.Open(key, envelope, RecoveryAad); }
        finally { key.Wipe(); }
        // The third argument records that the Secret Key was made here because this PC held none.
        byte[]? sk = LoadDeviceSecretKey();
        return new RecoveredVault(vk, sk ?? SecretKeyKit.Generate(), sk is null, keyring, items);
    }

    /// <summary>The recovered vault's keyring under a new passphrase, a fresh salt and a dkp2 wrap.</summary>
    public SyncKeyring WrapRecovered(RecoveredVault recovered, char[] passphrase)
    {
        ArgumentNullException.ThrowIfNull(recovered);
        ArgumentNullException.ThrowIfNull(passphrase);
        byte[] salt = Kdf.NewSalt();
        KeyringKdf kdf = NewKeyringKdf;
        byte[] auk = kdf.DeriveAuk(passphrase, salt);
        try
        {
            return recovered.Keyring.WithKdf(kdf) with
            {
                SaltB64 = Dkp1.B64(salt),
                WrappedDek = VaultEnvelopes.WrapVaultKey(recovered.VaultKey, auk, recovered.SecretKey),
                DekId = DekId.Of(recovered.VaultKey),
            };
        }
        finally { auk.Wipe(); }
    }

    /// <summary>
    /// Sets the recovered vault up on this PC under <paramref name="keyring"/> (from
    /// <see cref="WrapRecovered"/>) and opens it; returns its items.
    /// </summary>
    public Task<IReadOnlyList<LoginEntry>> AdoptRecoveredAsync(RecoveredVault recovered, SyncKeyring keyring)
    {
        ArgumentNullException.ThrowIfNull(recovered);
        ArgumentNullException.ThrowIfNull(keyring);
        // The keyring must wrap this very vault key, so the key ids are compared before adopting.
        if (keyring.DekId != DekId.Of(recovered.VaultKey))
            throw new InvalidOperationException("that keyring is not the recovered vault's");
        // The clones give the adopted vault its own arrays, apart from the ones the recovered
        // vault keeps.
        return AdoptOpenedAsync((byte[])recovered.VaultKey.Clone(), (byte[])recovered.SecretKey.Clone(),
                                Dkp1.Unb64(keyring.SaltB64), keyring, recovered.Items, null);
    }

    private static readonly byte[] RecoveryAad = Dkp1.Aad(["dkp2", "vk", "recovery"]);

    /// <summary>
    /// HKDF with no salt, so the same code always yields the same key, which is what lets the
    /// stored envelope reopen. The info string keeps this key apart from other derivations of the
    /// same bytes.
    /// </summary>
    private static byte[] RecoveryKey(byte[] secret) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, Dkp1.KeyBytes, info: Encoding.ASCII.GetBytes("dkp recovery code"));
}
