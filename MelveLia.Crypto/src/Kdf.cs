/*
 * Turns a passphrase into a 32-byte key in one of two ways: Argon2id, with the salt and costs
 * carried in a KdfParams, or PBKDF2-SHA256, with a salt and iteration count passed directly.
 */
using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace MelveLia.Crypto;

/// <summary>Derives the account unlock key (AUK) from a passphrase: Argon2id or PBKDF2-SHA256.</summary>
public static class Kdf
{
    public const int AukBytes = 32;

    public static byte[] NewSalt() => RandomNumberGenerator.GetBytes(KdfParams.MinSaltBytes);

    public static byte[] DeriveAuk(char[] passphrase, KdfParams kdf)
    {
        ArgumentNullException.ThrowIfNull(passphrase);
        ArgumentNullException.ThrowIfNull(kdf);
        // Only Argon2id is accepted by this overload; PBKDF2 goes through the other one.
        if (kdf.Alg != KdfParams.Argon2id)
            throw new CryptoException($"unsupported KDF '{kdf.Alg}'");
        kdf.Validate();
        // These UTF-8 bytes are a working copy that the finally block wipes whether derivation
        // succeeds or throws; the caller's char array is left for the caller to clear.
        byte[] password = Encoding.UTF8.GetBytes(passphrase);
        try
        {
            using Argon2id argon = new(password)
            {
                Salt = kdf.Salt,
                MemorySize = kdf.MemoryKib,
                Iterations = kdf.Time,
                DegreeOfParallelism = kdf.Parallelism,
            };
            return argon.GetBytes(AukBytes);
        }
        finally { password.Wipe(); }
    }

    public static byte[] DeriveAuk(char[] passphrase, byte[] salt, int iterations)
    {
        ArgumentNullException.ThrowIfNull(passphrase);
        ArgumentNullException.ThrowIfNull(salt);
        // Zero or negative counts are rejected before any derivation runs.
        if (iterations < 1)
            throw new CryptoException("PBKDF2 iterations must be positive");
        byte[] password = Encoding.UTF8.GetBytes(passphrase);
        try { return Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, AukBytes); }
        finally { password.Wipe(); }
    }
}
