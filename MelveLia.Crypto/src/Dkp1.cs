using System.Security.Cryptography;
using System.Text;

namespace MelveLia.Crypto;

/// <summary>
/// The first envelope: <c>dkp1.</c> and the Base64 of a 12-byte nonce, the AES-256-GCM ciphertext and
/// its 16-byte tag. The plaintext is sealed as it is, so its length shows.
/// </summary>
internal static class Dkp1
{
    public const int KeyBytes = 32;
    internal const int NonceBytes = 12;
    internal const int TagBytes = 16;

    public static string B64(byte[] bytes) => Convert.ToBase64String(bytes);

    public static byte[] Unb64(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return Convert.FromBase64String(text);
    }

    public static byte[] RandomKey() => RandomNumberGenerator.GetBytes(KeyBytes);

    /// <summary>Associated data from labelled parts, each framed by its length.</summary>
    public static byte[] Aad(string[] parts)
    {
        StringBuilder sb = new();
        foreach (string part in parts)
            sb.Append(part.Length).Append(':').Append(part);
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    public static string Seal(byte[] key, byte[] plain, byte[] aad) =>
        VaultEnvelopes.Dkp1Prefix + B64(SealRaw(key, plain, aad));

    public static byte[] Open(byte[] key, string envelope, byte[] aad)
    {
        if (!VaultEnvelopes.IsDkp1(envelope))
            throw new CryptoException("not a dkp1 envelope");
        byte[] raw;
        try { raw = Unb64(envelope[VaultEnvelopes.Dkp1Prefix.Length..]); }
        catch (FormatException ex) { throw new CryptoException("dkp1 envelope is not Base64", ex); }
        return OpenRaw(key, raw, aad);
    }

    internal static byte[] SealRaw(byte[] key, byte[] plain, byte[] aad)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(plain);
        byte[] raw = new byte[NonceBytes + plain.Length + TagBytes];
        Span<byte> nonce = raw.AsSpan(0, NonceBytes);
        RandomNumberGenerator.Fill(nonce);
        using AesGcm aes = new(key, TagBytes);
        aes.Encrypt(nonce, plain, raw.AsSpan(NonceBytes, plain.Length), raw.AsSpan(NonceBytes + plain.Length), aad);
        return raw;
    }

    internal static byte[] OpenRaw(byte[] key, byte[] raw, byte[] aad)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (key.Length != KeyBytes)
            throw new CryptoException("key must be 256-bit");
        if (raw.Length < NonceBytes + TagBytes)
            throw new CryptoException("envelope is too short");
        int length = raw.Length - NonceBytes - TagBytes;
        byte[] plain = new byte[length];
        try
        {
            using AesGcm aes = new(key, TagBytes);
            aes.Decrypt(raw.AsSpan(0, NonceBytes), raw.AsSpan(NonceBytes, length),
                        raw.AsSpan(NonceBytes + length), plain, aad);
            return plain;
        }
        catch (AuthenticationTagMismatchException ex)
        {
            throw new CryptoException("envelope does not open under this key", ex);
        }
    }
}
