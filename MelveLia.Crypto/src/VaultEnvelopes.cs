namespace MelveLia.Crypto;

using System.Security.Cryptography;

internal static class VaultEnvelopes
{
    /// <summary>Legacy v1 wire prefix.</summary>
    public const string Dkp1Prefix = "dkp1.";

    /// <summary>Current v2 wire prefix.</summary>
    public const string Dkp2Prefix = "dkp2.";

    /// <summary>Seal one item (padded) under the vault key.</summary>
    public static string SealItem(byte[] vaultKey, byte[] json, string id)
    {
        ArgumentNullException.ThrowIfNull(json);
        ArgumentNullException.ThrowIfNull(id);
        byte[] padded = Dkp2.Pad(json);
        try
        {
            // The id is bound into the AAD, so OpenItem must be given the same id.
            return Dkp2.Seal(vaultKey, padded, Dkp2.ItemAad(id));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(padded);
        }
    }

    /// <summary>Wrap the vault key under the Secret-Key wrap subkey (v2).</summary>
    public static string WrapVaultKey(byte[] vaultKey, byte[] auk, byte[] secretKey)
    {
        byte[] wrapKey = VaultKeyWrap.Derive(auk, secretKey);
        try
        {
            return Dkp2.Seal(wrapKey, vaultKey, Dkp2.VkAad());
        }
        finally
        {
            CryptographicOperations.ZeroMemory(wrapKey);
        }
    }

    /// <summary>True for the legacy v1 envelope format.</summary>
    public static bool IsDkp1(string envelope) =>
        envelope is not null && envelope.StartsWith(Dkp1Prefix, StringComparison.Ordinal);

    /// <summary>
    /// True for any envelope this package can open.
    /// </summary>
    public static bool IsReadable(string envelope) =>
        envelope is not null &&
        (envelope.StartsWith(Dkp1Prefix, StringComparison.Ordinal) ||
         envelope.StartsWith(Dkp2Prefix, StringComparison.Ordinal));

    /// <summary>True for the current padded envelope format.</summary>
    public static bool IsDkp2(string envelope) =>
        envelope is not null && envelope.StartsWith(Dkp2Prefix, StringComparison.Ordinal);

    /// <summary>Open one item envelope (either format).</summary>
    public static byte[] OpenItem(byte[] vaultKey, string payload, string id)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(id);
        // Any payload without the dkp2 prefix takes the v1 path, even one with neither prefix,
        // because IsReadable is not checked here.
        if (!IsDkp2(payload))
        {
            return Dkp1.Open(vaultKey, payload, Dkp1.Aad(["dkp1", "item", id]));
        }

        byte[] padded = Dkp2.Open(vaultKey, payload, Dkp2.ItemAad(id));
        try
        {
            // A null from Unpad means the padding is malformed. It is raised as CryptoException so
            // that callers never receive null.
            return Dkp2.Unpad(padded) ??
                throw new CryptoException("dkp2 item padding is malformed");
        }
        finally
        {
            // The padded plaintext is wiped on every path, including the throw above.
            CryptographicOperations.ZeroMemory(padded);
        }
    }

    /// <summary>The identity wrap key for <paramref name="wrappedVaultKey"/>'s envelope.</summary>
    public static byte[] VaultKeyWrapKey(
        string wrappedVaultKey, byte[] auk, byte[] secretKey)
    {
        // The wrap key must match the envelope format. Dkp2 uses the same derivation as
        // WrapVaultKey, and anything else uses the v1 SecretKeyKit key.
        return IsDkp2(wrappedVaultKey)
            ? VaultKeyWrap.Derive(auk, secretKey)
            : SecretKeyKit.WrapKey(auk, secretKey);
    }

    /// <summary>Unwrap the vault key envelope under a derived wrap key.</summary>
    public static byte[] OpenVaultKey(byte[] wrapKey, string wrappedVaultKey) =>
        IsDkp2(wrappedVaultKey)
            ? Dkp2.Open(wrapKey, wrappedVaultKey, Dkp2.VkAad())
            : Dkp1.Open(wrapKey, wrappedVaultKey, Dkp1.Aad(["dkp1", "vk", "auk"]));
}
