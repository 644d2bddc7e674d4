using System.Security.Cryptography;
using Konscious.Security.Cryptography;

namespace MelveLia.Kdbx;

/// <summary>
/// The key derivation functions a KDBX4 file can name, and their limits.
/// </summary>
/// <remarks>
/// The work factors here come straight off the file, and a deliberately hostile one could ask
/// for gigabytes of memory or an enormous number of passes. The parameters are checked against
/// ceilings first and rejected with plain words rather than attempted.
/// The ceilings are far above what an ordinary database uses.
/// </remarks>
internal static class KdbxKdf
{
    /// <summary>
    /// Argon2 version 19 (0x13).
    /// </summary>
    private const uint Argon2Version = 19;
    private const uint MaxLanes = 64;
    /// <summary>
    /// 1 GiB; the file gives memory in bytes.
    /// </summary>
    private const ulong MaxMemoryBytes = 1073741824;
    /// <summary>
    /// The work ceiling is iterations × memory in KiB: at 64 MiB (65536 KiB) it allows up to 512
    /// iterations.
    /// </summary>
    private const ulong MaxIterationBlocks = 33554432;
    private const int Argon2OutputBytes = 32;
    private const ulong MaxAesKdfRounds = 200000000;

    /// <summary>Argon2d.</summary>
    public static readonly Guid Argon2d = new("EF636DDF-8C29-444B-91F7-A9A403E30A0C");

    /// <summary>Argon2id.</summary>
    public static readonly Guid Argon2id = new("9E298B19-56DB-4773-B23D-FC3EC6F0A1E6");

    /// <summary>AES-KDF, for the oldest KDBX4 files.</summary>
    public static readonly Guid AesKdf = new("C9D9F39A-628A-4460-BF74-0D08C18A4FEA");

    /// <summary>The printable name of a KDF uuid, or null when it is not one MelveLia reads.</summary>
    public static string? Name(Guid kdfUuid)
    {
        if (kdfUuid == Argon2d) return "argon2d";
        if (kdfUuid == Argon2id) return "argon2id";
        if (kdfUuid == AesKdf) return "aes-kdf";
        return null;
    }

    /// <summary>Derives the transformed key: the composite key run through the named function, to 32 bytes.</summary>
    public static byte[] Derive(Guid kdfUuid, byte[] compositeKey, IReadOnlyDictionary<string, object> parameters)
    {
        ArgumentNullException.ThrowIfNull(compositeKey);
        ArgumentNullException.ThrowIfNull(parameters);

        if (kdfUuid == Argon2d || kdfUuid == Argon2id)
            return DeriveArgon2(kdfUuid == Argon2id, compositeKey, parameters);
        if (kdfUuid == AesKdf)
            return DeriveAesKdf(compositeKey, parameters);
        throw new VaultException(VaultError.UnsupportedKdf, "this database uses a key derivation function MelveLia cannot read");
    }

    private static byte[] DeriveArgon2(bool isArgon2id, byte[] compositeKey, IReadOnlyDictionary<string, object> p)
    {
        // Only version 19 (0x13): the version-16 scheme has no reader here.
        if (UInt32Of(p, "V") != Argon2Version)
            throw new VaultException(VaultError.UnsupportedKdf, "this database uses an Argon2 version MelveLia cannot read; re-save it in KeePassXC");

        var salt = BytesOf(p, "S");
        // Argon2 needs at least 8 bytes of salt.
        if (salt.Length < 8)
            throw new VaultException(VaultError.Corrupt, "the key derivation salt is too short");

        var lanes = UInt32Of(p, "P");
        if (lanes < 1)
            throw new VaultException(VaultError.Corrupt, "the key derivation parameters are out of range");
        if (lanes > MaxLanes)
            throw new VaultException(VaultError.TooLarge, "that database asks for more work to unlock than MelveLia will do");
        var memoryBytes = UInt64Of(p, "M");
        if (memoryBytes > MaxMemoryBytes)
            throw new VaultException(VaultError.TooLarge, "that database asks for more memory to unlock than MelveLia will allocate");
        // The library takes KiB; a remainder is dropped, so 1536 bytes become 1 KiB.
        var memoryKilobytes = memoryBytes / 1024;
        // Argon2 needs at least 8 KiB per lane, so two lanes need 16 KiB. Since lanes is at least
        // 1, memoryKilobytes is at least 8 from here on.
        if (memoryKilobytes < 8UL * lanes || memoryKilobytes > int.MaxValue)
            throw new VaultException(VaultError.Corrupt, "the key derivation parameters are out of range");

        var iterations = UInt64Of(p, "I");
        if (iterations < 1)
            throw new VaultException(VaultError.Corrupt, "the key derivation parameters are out of range");
        // Dividing instead of multiplying keeps iterations × memory from overflowing; the divisor
        // is at least 8.
        if (iterations > MaxIterationBlocks / memoryKilobytes)
            throw new VaultException(VaultError.TooLarge, "that database asks for more work to unlock than MelveLia will do");

        Argon2 kdf = isArgon2id
            ? new Argon2id(compositeKey)
            : new Argon2d(compositeKey);
        using (kdf)
        {
            kdf.Salt = salt;
            // The checks above keep these casts in range: lanes ≤ 64, memory ≤ 1048576 KiB,
            // iterations ≤ 4194304.
            kdf.DegreeOfParallelism = (int)lanes;
            kdf.MemorySize = (int)memoryKilobytes;
            kdf.Iterations = (int)iterations;
            var secret = OptionalBytesOf(p, "K");
            // An empty secret or empty associated data is treated as absent.
            if (secret is not null && secret.Length > 0)
                kdf.KnownSecret = secret;
            var associated = OptionalBytesOf(p, "A");
            if (associated is not null && associated.Length > 0)
                kdf.AssociatedData = associated;
            return kdf.GetBytes(Argon2OutputBytes);
        }
    }

    private static byte[] DeriveAesKdf(byte[] compositeKey, IReadOnlyDictionary<string, object> p)
    {
        var seed = BytesOf(p, "S");
        // The 256-bit cipher fixes both, so a different length is a corrupt file rather than
        // an unsupported one.
        if (seed.Length != Argon2OutputBytes)
            throw new VaultException(VaultError.Corrupt, "the key derivation seed is the wrong length");
        if (compositeKey.Length != Argon2OutputBytes)
            throw new VaultException(VaultError.Corrupt, "the composite key is the wrong length");

        var rounds = UInt64Of(p, "R");
        // Bounds the loop below to 200,000,000 passes.
        if (rounds is < 1 or > MaxAesKdfRounds)
            throw new VaultException(VaultError.TooLarge, "that database asks for more work to unlock than MelveLia will do");

        var block = new byte[Argon2OutputBytes];
        try
        {
            compositeKey.CopyTo(block, 0);
            using var aes = Aes.Create();
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            aes.KeySize = 256;
            aes.Key = seed;
            using var encryptor = aes.CreateEncryptor();
            // In ECB mode each pass encrypts the two 16-byte halves of the block independently, in
            // place.
            for (ulong i = 0; i < rounds; i++)
                encryptor.TransformBlock(block, 0, block.Length, block, 0);
            // Re-hash the whole thing.
            return SHA256.HashData(block);
        }
        finally
        {
            // Zeroes the intermediate key material whether or not the rounds complete.
            CryptographicOperations.ZeroMemory(block);
        }
    }

    private static byte[] BytesOf(IReadOnlyDictionary<string, object> p, string key) =>
        OptionalBytesOf(p, key) ?? throw new VaultException(VaultError.Corrupt, "the key derivation parameters are incomplete");

    private static byte[]? OptionalBytesOf(IReadOnlyDictionary<string, object> p, string key) =>
        p.TryGetValue(key, out var value) && value is byte[] bytes ? bytes : null;

    private static uint UInt32Of(IReadOnlyDictionary<string, object> p, string key)
    {
        var value = UInt64Of(p, key);
        if (value > uint.MaxValue)
            throw new VaultException(VaultError.Corrupt, "the key derivation parameters are out of range");
        return (uint)value;
    }

    private static ulong UInt64Of(IReadOnlyDictionary<string, object> p, string key)
    {
        if (!p.TryGetValue(key, out var value))
            throw new VaultException(VaultError.Corrupt, "the key derivation parameters are incomplete");
        // The variant dictionary may hold any of these integer types; a negative signed value is
        // rejected.
        return value switch
        {
            ulong u => u,
            uint u => u,
            long i when i >= 0 => (ulong)i,
            int i when i >= 0 => (ulong)i,
            _ => throw new VaultException(VaultError.Corrupt, "the key derivation parameters are the wrong type"),
        };
    }

}
