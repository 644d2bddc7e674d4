using System.Security.Cryptography;
using System.Text;

namespace MelveLia.Crypto;

/// <summary>
/// A file kept with an item: <c>DKF1</c>, a 12-byte nonce, the contents under AES-256-GCM with a key of
/// the file's own, and the tag. The key and a digest of the contents live in the item's file record.
/// </summary>
public static class Dkf1
{
    private static readonly byte[] Magic = "DKF1"u8.ToArray();
    private const int Overhead = 4 + Dkp1.NonceBytes + Dkp1.TagBytes;

    /// <summary>The sealed blob's length for contents of <paramref name="size"/> bytes.</summary>
    public static long BlobLength(long size) => size + Overhead;

    public static (Dkf1File File, byte[] Blob) Seal(byte[] plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        string id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        byte[] key = Dkp1.RandomKey();
        Dkf1File file = new(id, key, plaintext.LongLength, Dkp2.B64(SHA256.HashData(plaintext)));
        byte[] sealedBytes = Dkp1.SealRaw(key, plaintext, Aad(id));
        return (file, [.. Magic, .. sealedBytes]);
    }

    /// <summary>The contents of a blob, checked against its record. Throws Dkf1RefusedException.</summary>
    public static byte[] Open(Dkf1File file, byte[] blob)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(blob);
        if (blob.Length < Overhead || !blob.AsSpan(0, 4).SequenceEqual(Magic))
            throw new Dkf1RefusedException("the file is not a DKF1 blob");
        byte[] plain;
        try { plain = Dkp1.OpenRaw(file.Key, blob[4..], Aad(file.Id)); }
        catch (CryptoException ex) { throw new Dkf1RefusedException("the file does not open under its record's key", ex); }
        if (plain.LongLength != file.Size || Dkp2.B64(SHA256.HashData(plain)) != file.Digest)
        {
            plain.Wipe();
            throw new Dkf1RefusedException("the file is not the one its record describes");
        }
        return plain;
    }

    private static byte[] Aad(string id) => Encoding.UTF8.GetBytes("dkf1|" + id);
}

/// <summary>A blob refused: not DKF1, not this record's, or not the contents the record describes.</summary>
public sealed class Dkf1RefusedException : Exception
{
    public Dkf1RefusedException(string message) : base(message) { }

    public Dkf1RefusedException(string message, Exception inner) : base(message, inner) { }
}
