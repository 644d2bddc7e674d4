using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;

namespace MelveLia.Kdbx;

/// <summary>
/// Opens a KeePass4 (.kdbx, KDBX 4) database and yields its entries. The reader verifies
/// both the header hash and, because it has the master key, the header HMAC. The payload's
/// per-block HMACs are checked by <see cref="HmacBlockStream"/> as the payload is read.
/// Diagnostics and exceptions name no key material.
/// </summary>
/// <remarks>
/// The parsed output is ordinary .NET memory (<see cref="VaultContents"/>,
/// <see cref="VaultEntry"/>, <see cref="string"/>). The key material this type uses is zeroed
/// when it is done with, and the kept files are zeroed when reading fails.
/// </remarks>
public static class KdbxReader
{
    /// <summary>
    /// 512 MiB (536,870,912 bytes), used both for the file and for the decompressed payload.
    /// </summary>
    private const long MaxFileBytes = 536870912;
    private const long MaxPayloadBytes = 536870912;
    private const int HashBytes = 32;
    private const int HmacBytes = 32;

    /// <summary>Opens a database file. <c>files</c> keeps the file attachments raw; <c>history</c> keeps prior revisions.</summary>
    public static VaultContents Open(string path, KdbxCredentials credentials, bool files = false, bool history = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(credentials);

        var file = new FileInfo(path);
        if (!file.Exists)
            throw new FileNotFoundException("database not found", path);
        if (file.Length > MaxFileBytes)
            throw new VaultException(VaultError.TooLarge, "that database is implausibly large");

        using var input = File.OpenRead(path);
        return Open(input, credentials, files, history);
    }

    /// <summary>Reads a database from any seekable stream.</summary>
    public static VaultContents Open(Stream stream, KdbxCredentials credentials, bool files = false, bool history = false)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(credentials);

        // The 32-byte SHA-256 and then the 32-byte HMAC of the header sit directly after it, in
        // that order.
        var header = KdbxHeader.Read(stream);
        var headerHash = ReadExactly(stream, HashBytes);
        var expectedHmac = ReadExactly(stream, HmacBytes);

        // The hash is checked first, so a damaged header reports Corrupt rather than a wrong
        // password, and the costly key derivation is skipped.
        VerifyHash(header, headerHash);
        using var keys = KdbxKeys.Derive(header, credentials);
        // With the header bytes proven intact, an HMAC mismatch can only mean wrong credentials.
        VerifyHmac(header, keys, expectedHmac);

        // Body after the outer header: HMAC blocks, then the cipher, then gzip (in that
        // authentication order).
        using var payload = OpenBody(stream, header, keys);

        // The inner header leads the payload; its key seeds the protected-value stream.
        using var innerHeader = KdbxInnerHeader.Read(payload, files);
        // Attachments are taken only when asked for. The catch below zeroes them if reading fails.
        var binaries = files ? innerHeader.TakeBinaries() : null;
        try
        {
            using var protectedValues = innerHeader.OpenProtectedValues();
            var (entries, warnings, attachments) =
                KdbxXml.Read(payload, protectedValues, binaries, history);
            return new VaultContents(header.Info, entries, warnings, attachments, binaries);
        }
        catch
        {
            foreach (var binary in binaries ?? [])
                if (binary is not null)
                    CryptographicOperations.ZeroMemory(binary);
            throw;
        }
    }

    /// <summary>Layers the body's decryption over the stream, HMAC blocks inside the cipher and gzip outside of them.</summary>
    internal static Stream OpenBody(Stream stream, KdbxHeader header, KdbxKeys keys)
    {
        // leaveOpen keeps disposal of this chain from closing the caller's stream.
        Stream body = new HmacBlockStream(stream, keys, leaveOpen: true);
        try
        {
            body = header.Cipher == KdbxCipher.ChaCha20
                ? new ChaCha20Stream(body, keys.MasterKey, header.EncryptionIv)
                : AesCbc(body, keys.MasterKey, header.EncryptionIv);

            // An uncompressed payload gets no limit here.
            if (header.Compressed)
            {
                // The limit sits over the gzip stream, so it meters the decompressed
                // bytes — a tiny gzip block can otherwise inflate without bound.
                body = new GZipStream(body, CompressionMode.Decompress);
                body = new LimitedStream(body, MaxPayloadBytes);
            }
            return body;
        }
        catch
        {
            // This disposes the outermost layer built so far, which closes the layers beneath it.
            body.Dispose();
            throw;
        }
    }

    private static Stream AesCbc(Stream body, byte[] key, byte[] iv)
    {
        var aes = Aes.Create();
        try
        {
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.KeySize = 256;
            aes.Key = key;
            aes.IV = iv;
            return new CryptoStream(body, aes.CreateDecryptor(), CryptoStreamMode.Read);
        }
        finally
        {
            aes.Dispose();
        }
    }

    private static void VerifyHash(KdbxHeader header, byte[] expectedSha256)
    {
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(header.RawBytes), expectedSha256))
            throw new VaultException(VaultError.Corrupt, "that database file is damaged");
    }

    private static void VerifyHmac(KdbxHeader header, KdbxKeys keys, byte[] expectedHmac)
    {
        // The header's HMAC key is the block key at index ulong.MaxValue.
        var blockKey = keys.BlockKey(ulong.MaxValue);
        try
        {
            var actual = HMACSHA256.HashData(blockKey, header.RawBytes);
            if (!CryptographicOperations.FixedTimeEquals(actual, expectedHmac))
                throw new VaultException(VaultError.BadCredentials, "wrong password or key file");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(blockKey);
        }
    }

    internal static byte[] ReadExactly(Stream stream, int count)
    {
        var buffer = new byte[count];
        var offset = 0;
        // Read may return fewer bytes than asked, so it loops. A 0 means the stream ended early.
        while (offset < count)
        {
            var read = stream.Read(buffer, offset, count - offset);
            if (read == 0)
                throw new VaultException(VaultError.Corrupt, "that database file is truncated");
            offset += read;
        }
        return buffer;
    }
}
