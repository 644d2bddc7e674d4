using System.Buffers.Binary;
using System.Security.Cryptography;

namespace MelveLia.Kdbx;

/// <summary>
/// The TLV header that follows the outer header inside the cipher: the key of the
/// protected-value stream, and the decompressed database's binaries.
/// </summary>
/// <remarks>
/// KDBX4 moved these here from the outer header so they are encrypted like the rest of the
/// database. A binary is prefixed by a flag byte, which is skipped. An unknown field id is
/// rejected as damage. If there are several stream-id or stream-key fields, the last wins.
/// </remarks>
internal sealed class KdbxInnerHeader : IDisposable
{
    private const byte TagEnd = 0;
    private const byte TagStreamId = 1;
    private const byte TagStreamKey = 2;
    private const byte TagBinary = 3;
    /// <summary>
    /// Checked before allocating, so a hostile length cannot make the reader allocate more than 1
    /// MiB for the key.
    /// </summary>
    private const uint MaxInnerKeyBytes = 1048576;
    /// <summary>
    /// Caps a kept binary at 512 MiB, which also keeps the int casts of length - 1 below
    /// int.MaxValue.
    /// </summary>
    private const uint MaxElementBytes = 536870912;
    private const int SkipBufferBytes = 65536;

    /// <summary>The algorithm id of the protected-value keystream.</summary>
    public uint InnerStreamId { get; }

    /// <summary>The keystream's key, for seeding the protected-value stream; zero it when done.</summary>
    public byte[] InnerStreamKey { get; }

    /// <summary>The database's file attachments, in id order; empty unless read with <c>keepFiles</c>.</summary>
    public byte[][] TakeBinaries()
    {
        // Ownership passes to the caller: once the list is cleared, Dispose no longer zeroes these
        // arrays.
        var taken = _binaries?.ToArray();
        _binaries = null;
        return taken ?? [];
    }

    /// <summary>Opens the payload's protected-value stream. Consumes the header, zeroing the inner key.</summary>
    public ProtectedValueStream OpenProtectedValues()
    {
        try
        {
            return ProtectedValueStream.Create(InnerStreamId, InnerStreamKey);
        }
        finally
        {
            // Runs whether or not Create throws, so the inner key is zeroed in both outcomes.
            Dispose();
        }
    }

    /// <summary>Reads the fields from the stream, leaving it positioned at the first payload byte.</summary>
    public static KdbxInnerHeader Read(Stream stream, bool keepFiles = false)
    {
        ArgumentNullException.ThrowIfNull(stream);

        uint? innerStreamId = null;
        byte[]? innerStreamKey = null;
        var binaries = 0;
        var kept = keepFiles ? new List<byte[]>() : null;

        try
        {
            // The fields are passed by ref so that, if reading fails partway, the catch below can
            // still zero the key and binaries read so far.
            return ReadFields(stream, ref innerStreamId, ref innerStreamKey, ref binaries, kept);
        }
        catch
        {
            // Kept binaries are zeroed on failure, like the key.
            foreach (var b in kept ?? [])
                CryptographicOperations.ZeroMemory(b);
            if (innerStreamKey is not null)
                CryptographicOperations.ZeroMemory(innerStreamKey);
            throw;
        }
    }

    private KdbxInnerHeader(
        uint innerStreamId,
        byte[] innerStreamKey,
        int binaryCount,
        List<byte[]>? binaries)
    {
        InnerStreamId = innerStreamId;
        InnerStreamKey = innerStreamKey;
        _binaryCount = binaryCount;
        _binaries = binaries;
    }

    private List<byte[]>? _binaries;

    private readonly int _binaryCount;

    public void Dispose()
    {
        // The array stays referenced, so afterwards InnerStreamKey reads as zeros and a second
        // Dispose is harmless.
        CryptographicOperations.ZeroMemory(InnerStreamKey);
        if (_binaries is not null)
            foreach (var b in _binaries)
                CryptographicOperations.ZeroMemory(b);
        _binaries = null;
    }

    private static KdbxInnerHeader ReadFields(
        Stream stream,
        ref uint? innerStreamId,
        ref byte[]? innerStreamKey,
        ref int binaries,
        List<byte[]>? kept)
    {
        for (; ; )
        {
            // Each field is a 1-byte tag, then a 4-byte little-endian length, then that many
            // bytes; for example 02 20 00 00 00 starts a 32-byte stream key.
            var tag = ReadExactly(stream, 1)[0];
            var length = BinaryPrimitives.ReadUInt32LittleEndian(ReadExactly(stream, 4));
            switch (tag)
            {
                case TagEnd:
                    // The end field's body is skipped whatever its length, so the stream is left
                    // at the first payload byte.
                    Skip(stream, length);
                    // Both the stream id and the key are required; binaries are optional.
                    if (innerStreamId is not { } id || innerStreamKey is null)
                        throw new VaultException(VaultError.Corrupt, "this database's inner header is incomplete");
                    return new KdbxInnerHeader(id, innerStreamKey, binaries, kept);

                case TagStreamId:
                    if (length != 4)
                        throw Corrupt();
                    innerStreamId = BinaryPrimitives.ReadUInt32LittleEndian(ReadExactly(stream, 4));
                    break;

                case TagStreamKey:
                    if (length is > MaxInnerKeyBytes or 0)
                        throw Corrupt();
                    innerStreamKey = ReadExactly(stream, (int)length);
                    break;

                case TagBinary:
                    // The length counts the flag byte, so zero leaves no room for it and would
                    // wrap length - 1 as a uint.
                    if (length == 0)
                        throw Corrupt();
                    Skip(stream, 1); // flags
                    // A skipped binary is still counted, so the count matches the file either way.
                    if (kept is null)
                        Skip(stream, length - 1);
                    else
                    {
                        // Only checked when keeping: skipping reads through a buffer of at most 64
                        // KiB, however long the field.
                        if (length - 1 > MaxElementBytes)
                            throw new VaultException(VaultError.TooLarge, "a file in this database is implausibly large");
                        kept.Add(ReadExactly(stream, (int)length - 1));
                    }
                    binaries++;
                    break;

                default:
                    throw Corrupt();
            }
        }
    }

    private static void Skip(Stream stream, uint count)
    {
        // A zero count gives an empty buffer and no reads.
        var buffer = new byte[Math.Min(count, (uint)SkipBufferBytes)];
        var remaining = count;
        while (remaining > 0)
        {
            var chunk = (int)Math.Min(remaining, (uint)buffer.Length);
            var read = stream.Read(buffer, 0, chunk);
            if (read == 0)
                throw new VaultException(VaultError.Corrupt, "that database file is truncated");
            remaining -= (uint)read;
        }
    }

    private static byte[] ReadExactly(Stream stream, int count)
    {
        var buffer = new byte[count];
        var offset = 0;
        while (offset < count)
        {
            var read = stream.Read(buffer, offset, count - offset);
            if (read == 0)
                throw new VaultException(VaultError.Corrupt, "that database file is truncated");
            offset += read;
        }
        return buffer;
    }

    private static VaultException Corrupt() =>
        new(VaultError.Corrupt, "this database's inner header is damaged");

}
