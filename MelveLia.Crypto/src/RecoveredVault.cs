namespace MelveLia.Crypto;

/// <summary>
/// A vault opened with its recovery code and not yet set up again: its key, the Secret Key to wrap it
/// with, the keyring it came under and its sealed items. When this PC held no copy of the Secret Key a
/// new one was made, and <see cref="NewEmergencyKit"/> is the kit to keep.
/// </summary>
public sealed class RecoveredVault : IDisposable
{
    internal RecoveredVault(byte[] vaultKey, byte[] secretKey, bool secretKeyMinted, SyncKeyring keyring,
                            IReadOnlyList<SyncCipherItem> items)
    {
        VaultKey = vaultKey;
        SecretKey = secretKey;
        SecretKeyMinted = secretKeyMinted;
        Keyring = keyring;
        Items = items;
    }

    internal byte[] VaultKey { get; }
    internal byte[] SecretKey { get; }
    internal SyncKeyring Keyring { get; }
    internal IReadOnlyList<SyncCipherItem> Items { get; }

    public bool SecretKeyMinted { get; }

    public string? NewEmergencyKit => SecretKeyMinted ? SecretKeyKit.Format(SecretKey) : null;

    /// <summary>Wipes the keys it holds, once the recovery is finished or given up.</summary>
    public void Dispose()
    {
        VaultKey.Wipe();
        SecretKey.Wipe();
    }
}
