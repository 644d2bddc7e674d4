using System.Security.Cryptography;

namespace MelveLia.Crypto;

/// <summary>
/// The KDF parameter record and the fixed floors it is validated against.
/// </summary>
public sealed record KdfParams(string Alg, int MemoryKib, int Time, int Parallelism, byte[] Salt)
{
    public const string Argon2id = "argon2id";
    public const string Pbkdf2 = "pbkdf2-sha256";

    /// <summary>Fixed Argon2id floor: 19 MiB memory / 2 passes / 1 lane / 16+ salt.</summary>
    public const int MinMemoryKib = 19456;
    public const int MinTime = 2;
    public const int MinParallelism = 1;
    public const int MinSaltBytes = 16;

    /// <summary>PBKDF2 floor: 100 000 iterations.</summary>
    public const int MinPbkdf2Iterations = 100000;

    /// <summary>Default Argon2id parameters: 64 MiB memory, 3 passes, 1 lane and a fresh salt.</summary>
    public static KdfParams NewArgon2id() => new(
        Argon2id, 64 * 1024, 3, 1, Kdf.NewSalt());

    /// <summary>Reject params below the fixed floor or an unknown algorithm.</summary>
    public void Validate()
    {
        // Null or empty is caught here so it gets its own message rather than the unsupported-KDF
        // one.
        if (string.IsNullOrEmpty(Alg))
            throw new CryptoException("keyring names no KDF");
        // The salt is checked before the algorithm, so the 16-byte minimum binds both KDFs.
        if (Salt is null || Salt.Length < MinSaltBytes)
            throw new CryptoException($"KDF salt must be at least {MinSaltBytes} bytes");
        // A string switch matches ordinally and case-sensitively, so "Argon2ID" falls to the
        // default and is rejected.
        switch (Alg)
        {
            case Argon2id:
                if (Time < MinTime)
                    throw new CryptoException($"Argon2id passes are below the floor of {MinTime}");
                if (MemoryKib < MinMemoryKib)
                    throw new CryptoException($"Argon2id memory is below the floor of {MinMemoryKib} KiB");
                if (Parallelism < MinParallelism)
                    throw new CryptoException($"Argon2id parallelism is below the floor of {MinParallelism}");
                break;
            case Pbkdf2:
                // For PBKDF2 the Time field carries the iteration count; MemoryKib and Parallelism
                // are not checked on this path.
                if (Time < MinPbkdf2Iterations)
                    throw new CryptoException($"PBKDF2 iterations are below the floor of {MinPbkdf2Iterations}");
                break;
            default:
                throw new CryptoException($"unsupported KDF '{Alg}'");
        }
    }
}
