using System.Security.Cryptography;
using System.Text;

namespace MelveLia.Crypto;

/// <summary>The dkp2 wrap key: HKDF-SHA256 over the passphrase's AUK and the Secret Key.</summary>
internal static class VaultKeyWrap
{
    private static readonly byte[] Info = Encoding.ASCII.GetBytes("dkp2 vault key wrap");

    public static byte[] Derive(byte[] auk, byte[] secretKey)
    {
        ArgumentNullException.ThrowIfNull(auk);
        ArgumentNullException.ThrowIfNull(secretKey);
        // The AUK comes first, then the Secret Key. Swapping the order derives a different key.
        byte[] ikm = [.. auk, .. secretKey];
        // Info serves as both salt and info. The joined secret is wiped even when the derivation
        // throws.
        try { return HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, Dkp1.KeyBytes, Info, Info); }
        finally { ikm.Wipe(); }
    }
}
