/*
 * Builds a version-4 KDBX database in memory from entries and their attachment bytes. Write checks
 * the input, dedupes attachments by content into a pool, builds and protects the XML, and puts the
 * inner header in front of it (Body). It then gzips the result and encrypts it with AES-256-CBC
 * under keys derived with Argon2id. Assemble adds the header, its SHA-256 and its HMAC, then
 * writes the ciphertext through HmacBlockWriter. Each call draws fresh random seeds, salt, IV and
 * inner-stream key, and zeroes its plaintext buffers in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace MelveLia.Kdbx;

public static partial class KdbxWriter
{
    public static VaultFile Write(IReadOnlyList<VaultWriteEntry> entries,
        KdbxCredentials credentials, KdbxWriteOptions? options = null,
        IReadOnlyDictionary<int, byte[]>? files = null)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(credentials);
        options ??= new KdbxWriteOptions();
        Check(entries, credentials);
        (var pool, var indexes, var attached) = Pool(entries,
            files ?? new Dictionary<int, byte[]>());
        // The 64-byte key is used twice: it drives the ChaCha20 protection of values in the XML,
        // and it is stored as inner-header field 2 so a reader can rebuild the same stream.
        byte[] keySeed = RandomNumberGenerator.GetBytes(32),
            salt = RandomNumberGenerator.GetBytes(32),
            iv = RandomNumberGenerator.GetBytes(16),
            key = RandomNumberGenerator.GetBytes(64);
        byte[]? uncompressed = null, compressed = null;
        try
        {
            (XDocument xml, var warnings) = KdbxXmlWriter.Build(options.DatabaseName,
                entries, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), indexes);
            KdbxXmlWriter.Protect(xml, KdbxConstants.InnerStreamChaCha20, key);
            byte[] serialised = KdbxXmlWriter.Serialise(xml);
            // Body copies the serialised XML, so that copy is zeroed at once, even if Body throws.
            try { uncompressed = Body(key, serialised, pool); }
            finally { CryptographicOperations.ZeroMemory(serialised); }
            // 268,435,456 bytes is 256 MiB, the cap on the decrypted body before it is compressed.
            if (uncompressed.Length > 268_435_456L)
                throw new VaultException(VaultError.TooLarge,
                    "those entries are too large to write to one file");
            compressed = GZip(uncompressed);
            var kdf = KdfParameters(options, salt);
            byte[] header = Header(keySeed, iv, kdf);
            // The derived keys are disposed when Write returns or throws.
            using var keys = KdbxKeys.Derive(keySeed, KdbxKdf.Argon2id, kdf, credentials);
            byte[] file = Assemble(header, compressed, iv, keys);
            // Argon2 memory is reported in MiB, so 67,108,864 bytes gives 64.
            return new VaultFile(file, new VaultInfo("kdbx4", "aes256-cbc", "argon2id"),
                entries.Count,
                (int)(options.Argon2MemoryBytes / 1048576),
                (int)options.Argon2Iterations, warnings, attached);
        }
        finally
        {
            if (uncompressed is not null) CryptographicOperations.ZeroMemory(uncompressed);
            if (compressed is not null) CryptographicOperations.ZeroMemory(compressed);
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private static void Check(IReadOnlyList<VaultWriteEntry> entries,
        KdbxCredentials credentials)
    {
        // Blank credentials are rejected before any key derivation or encryption.
        if (credentials.IsBlank)
            throw new VaultException(VaultError.BadRequest,
                "a database with no passphrase protects nothing; give it one, or a key file");
        if (entries.Count > 100_000)
            throw new VaultException(VaultError.TooLarge,
                "that is more entries than MelveLia will write to one file");
        foreach (VaultWriteEntry item in entries)
        {
            ArgumentNullException.ThrowIfNull(item);
            if (item.Entry.IsDeleted)
                throw new VaultException(VaultError.BadRequest,
                    "a deleted entry cannot be written to a database; filter the recycle bin first");
        }
    }

    private static (List<byte[]> Pool, Dictionary<int, int> Indexes, int Attached)
        Pool(IReadOnlyList<VaultWriteEntry> entries,
            IReadOnlyDictionary<int, byte[]> files)
    {
        var pool = new List<byte[]>();
        var indexes = new Dictionary<int, int>();
        var content = new Dictionary<string, int>(StringComparer.Ordinal);
        int attached = 0;
        long total = 0;
        foreach (VaultWriteEntry item in entries)
            foreach (VaultAttachment attachment in item.Entry.Files)
            {
                // Every attachment reference counts, repeats included, so two entries sharing one
                // file give 2.
                attached++;
                // A Ref already mapped needs no second lookup or hash.
                if (indexes.ContainsKey(attachment.Ref)) continue;
                if (!files.TryGetValue(attachment.Ref, out byte[]? data))
                    throw new VaultException(VaultError.BadRequest,
                        "an entry names a file that was not attached");
                // Hashing lets different Refs with identical bytes share one pool slot. If Refs 4
                // and 9 hold the same data, both map to index 0.
                string hash = Convert.ToHexString(SHA256.HashData(data));
                if (!content.TryGetValue(hash, out int at))
                {
                    // Only new content adds to the running total, so duplicates do not count
                    // against the 256 MiB cap.
                    total += data.Length;
                    if (total > 268_435_456L)
                        throw new VaultException(VaultError.TooLarge,
                            "those files are too large to write to one file");
                    at = pool.Count; pool.Add(data); content[hash] = at;
                }
                indexes[attachment.Ref] = at;
            }
        return (pool, indexes, attached);
    }

    // The decrypted body of a version-4 database: the inner-stream header the
    // file stopped carrying in version 4, then the XML.
    private static byte[] Body(byte[] innerStreamKey, byte[] xml, List<byte[]> pool)
    {
        // Each pooled file costs its length plus 6 bytes: the id, a 4-byte length and the flag
        // byte.
        long expected = pool.Sum(file => file.Length + 6L);
        if (xml.Length + expected + 128 > 268_435_456L)
            throw new VaultException(VaultError.TooLarge,
                "those entries are too large to write to one file");
        // The stream is sized for the whole body, including about 83 bytes of fields 1, 2 and 0
        // within the 128 spare. It should not need to regrow, so the buffer zeroed in finally
        // holds every byte.
        using var body = new MemoryStream((int)(xml.Length + expected + 128));
        try
        {
            Field(body, 1, UInt32(KdbxConstants.InnerStreamChaCha20));
            Field(body, 2, innerStreamKey);
            foreach (byte[] file in pool)
            {
                // Field 3 is written by hand because its length counts the leading flag byte as
                // well as the file, giving file.Length + 1.
                body.WriteByte(3);
                body.Write(UInt32((uint)(file.Length + 1)));
                body.WriteByte(1);
                body.Write(file);
            }
            // An empty field 0 ends the inner header, and the XML follows straight after it.
            Field(body, 0, Array.Empty<byte>());
            body.Write(xml);
            return body.ToArray();
        }
        finally { CryptographicOperations.ZeroMemory(body.GetBuffer()); }
    }

    private static byte[] Assemble(byte[] header, byte[] compressed,
        byte[] encryptionIv, KdbxKeys keys)
    {
        using var file = new MemoryStream(compressed.Length + 1024);
        file.Write(header);
        file.Write(SHA256.HashData(header));
        // The header HMAC uses the block key for index ulong.MaxValue, which keeps it apart from
        // the body block indexes.
        byte[] block = keys.BlockKey(ulong.MaxValue);
        try { file.Write(HMACSHA256.HashData(block, header)); }
        finally { CryptographicOperations.ZeroMemory(block); }
        byte[]? encrypted = null;
        try
        {
            using var aes = Aes.Create();
            aes.KeySize = 256;
            aes.Key = keys.MasterKey;
            // PKCS7 pads the gzip output up to a multiple of 16 bytes before CBC encryption.
            encrypted = aes.EncryptCbc(compressed, encryptionIv, PaddingMode.PKCS7);
            HmacBlockWriter.Write(file, encrypted, keys);
            return file.ToArray();
        }
        finally { if (encrypted is not null) CryptographicOperations.ZeroMemory(encrypted); }
    }

    private static byte[] GZip(byte[] plaintext)
    {
        using var compressed = new MemoryStream(plaintext.Length);
        try
        {
            // leaveOpen keeps the MemoryStream usable after the GZipStream is disposed. Disposing
            // it flushes the final block before ToArray runs.
            using (var gzip = new System.IO.Compression.GZipStream(compressed,
                System.IO.Compression.CompressionMode.Compress, leaveOpen: true))
                gzip.Write(plaintext);
            return compressed.ToArray();
        }
        finally { CryptographicOperations.ZeroMemory(compressed.GetBuffer()); }
    }

    /// <summary>
    /// Writes one type-length-value field: an id byte, a 4-byte little-endian length, then the
    /// data.
    /// </summary>
    private static void Field(Stream output, byte id, byte[] data)
    {
        output.WriteByte(id);
        output.Write(UInt32((uint)data.Length));
        output.Write(data);
    }

    private static byte[] UInt32(uint value)
    {
        var bytes = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
        return bytes;
    }
}
