namespace MelveLia.Kdbx;

public static partial class KdbxWriter
{
    // Argon2id with the figures the options carry, which KdbxKdf's ceilings admit.
    private static Dictionary<string, object> KdfParameters(KdbxWriteOptions options, byte[] salt) => new(StringComparer.Ordinal)
    {
        ["$UUID"] = KdbxKdf.Argon2id.ToByteArray(bigEndian: true),
        ["V"] = 19u,
        ["S"] = salt,
        ["P"] = options.Argon2Parallelism,
        ["M"] = options.Argon2MemoryBytes,
        ["I"] = options.Argon2Iterations,
    };

    // The KDBX 4.0 outer header: AES-256-CBC, gzip, the seed, the IV and the KDF parameters.
    private static byte[] Header(byte[] masterSeed, byte[] encryptionIv, IEnumerable<KeyValuePair<string, object>> kdf)
    {
        using var header = new MemoryStream(256);
        // The two KeePass file signature words, then the version with major 4 in the high half and
        // minor 0 in the low half.
        header.Write(UInt32(0x9AA2D903));
        header.Write(UInt32(0xB54BFB67));
        header.Write(UInt32(0x00040000));
        Field(header, HeaderId.CipherId, KdbxCipher.Aes256Cbc.ToByteArray(bigEndian: true));
        // Compression flag 1 announces gzip, so the body this header fronts must be
        // gzip-compressed.
        Field(header, HeaderId.Compression, UInt32(1));
        Field(header, HeaderId.MasterSeed, masterSeed);
        Field(header, HeaderId.EncryptionIv, encryptionIv);
        Field(header, HeaderId.KdfParameters, VariantDictionary.Write(kdf));
        // End-of-header carries the customary four-byte payload and must come last.
        Field(header, HeaderId.EndOfHeader, [0x0D, 0x0A, 0x0D, 0x0A]);
        return header.ToArray();
    }
}
