using System.Security.Cryptography;

namespace MelveLia.Crypto;

public static class ByteArrayExtensions
{
    /// <summary>Zero the bytes of a key or plaintext; null is left alone.</summary>
    public static void Wipe(this byte[]? bytes)
    {
        if (bytes is not null)
            CryptographicOperations.ZeroMemory(bytes);
    }
}
