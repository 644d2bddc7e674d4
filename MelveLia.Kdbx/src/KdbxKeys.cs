using System.Buffers.Binary;
using System.Security.Cryptography;

namespace MelveLia.Kdbx;

/// <summary>
/// Turns a stored database's header and the user's credentials into the keys the payload is under.
/// </summary>
/// <remarks>
/// The chain: the credentials give the composite key; the KDF run over the composite with the
/// file's parameters gives the transformed key; the file's master seed then yields the two
/// master keys used below.
/// The master keys stay inside this type, which zeroes them on dispose; the composite and
/// transformed keys are zeroed as soon as they have been used.
/// </remarks>
internal sealed class KdbxKeys : IDisposable
{
    /// <summary>Drops the secrets. Safe to call more than once.</summary>
    public void Dispose()
    {
        // ZeroMemory keeps the arrays, so a second call only zeroes them again.
        CryptographicOperations.ZeroMemory(MasterKey);
        CryptographicOperations.ZeroMemory(_hmacBaseKey);
    }

    /// <summary>The 32-byte master key over which the payload is keyed.</summary>
    public byte[] MasterKey { get; }

    /// <summary>Derives the keys for a stored database under the given credentials.</summary>
    public static KdbxKeys Derive(KdbxHeader header, KdbxCredentials credentials)
    {
        ArgumentNullException.ThrowIfNull(header);
        return Derive(header.MasterSeed, header.KdfUuid, header.KdfParameters, credentials);
    }

    /// <summary>Derives the keys from the parts a header carries, for derivation that stands apart from a written file.</summary>
    public static KdbxKeys Derive(
        byte[] masterSeed,
        Guid kdfUuid,
        IEnumerable<KeyValuePair<string, object>> kdfParameters,
        KdbxCredentials credentials)
    {
        ArgumentNullException.ThrowIfNull(masterSeed);
        ArgumentNullException.ThrowIfNull(kdfParameters);
        ArgumentNullException.ThrowIfNull(credentials);

        // KdbxKdf only reads the parameters.
        var parameters = kdfParameters as IReadOnlyDictionary<string, object>
            ?? kdfParameters.ToDictionary(static p => p.Key, static p => p.Value, StringComparer.Ordinal);

        var composite = credentials.ComputeCompositeKey();
        byte[]? transformed = null;
        try
        {
            transformed = KdbxKdf.Derive(kdfUuid, composite, parameters);
            // Both hashes below depend on a 32-byte transformed key.
            if (transformed.Length != 32)
                throw new VaultException(VaultError.Corrupt, "key derivation produced the wrong length");

            // Master key = SHA256(seed ‖ transformed), and HMAC base = SHA512(seed ‖ transformed ‖
            // 0x01); with a 32-byte seed, that is 64 and 65 bytes of input.
            var masterKey = Hash(SHA256.Create, masterSeed, transformed, null);
            var hmacBaseKey = Hash(SHA512.Create, masterSeed, transformed, [1]);
            return new KdbxKeys(masterKey, hmacBaseKey);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(composite);
            if (transformed is not null)
                CryptographicOperations.ZeroMemory(transformed);
        }
    }

    /// <summary>The per-block HMAC key: SHA512(block index ‖ the HMAC base key).</summary>
    public byte[] BlockKey(ulong index)
    {
        Span<byte> blockIndex = stackalloc byte[sizeof(ulong)];
        // Little-endian: index 1 is 01 00 00 00 00 00 00 00, followed by the 64-byte base key,
        // giving 72 bytes to hash.
        BinaryPrimitives.WriteUInt64LittleEndian(blockIndex, index);

        using var sha = SHA512.Create();
        var material = new byte[blockIndex.Length + _hmacBaseKey.Length];
        try
        {
            blockIndex.CopyTo(material);
            _hmacBaseKey.CopyTo(material, blockIndex.Length);
            return sha.ComputeHash(material);
        }
        finally
        {
            // The buffer holds a copy of the base key, so it is zeroed.
            CryptographicOperations.ZeroMemory(material);
        }
    }

    private KdbxKeys(byte[] masterKey, byte[] hmacBaseKey)
    {
        MasterKey = masterKey;
        _hmacBaseKey = hmacBaseKey;
    }

    private readonly byte[] _hmacBaseKey;

    private static byte[] Hash(Func<HashAlgorithm> create, byte[] seed, byte[] transformed, byte[]? suffix)
    {
        // A null suffix adds no bytes.
        var material = new byte[seed.Length + transformed.Length + (suffix?.Length ?? 0)];
        try
        {
            seed.CopyTo(material, 0);
            transformed.CopyTo(material, seed.Length);
            suffix?.CopyTo(material, seed.Length + transformed.Length);
            using var sha = create();
            return sha.ComputeHash(material);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(material);
        }
    }
}
