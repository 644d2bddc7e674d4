using System.Buffers.Binary;

namespace MelveLia.Kdbx;

/// <summary>
/// KDBX times are usually base64 of a little-endian Int64 counting seconds from 0001-01-01
/// UTC.
/// </summary>
internal static class KdbxTime
{
    private static readonly DateTime Epoch0001 = new(1, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>Packs a clock reading in unix milliseconds as KDBX4 stores it: base64 of a little-endian Int64 of whole seconds since 0001-01-01.</summary>
    public static string Pack(long epochMs)
    {
        // Clamping to DateTimeOffset's range keeps FromUnixTimeMilliseconds from throwing. The
        // result rounds to the nearest second.
        var seconds = (long)Math.Round((DateTimeOffset.FromUnixTimeMilliseconds(Math.Clamp(
            epochMs,
            DateTimeOffset.MinValue.ToUnixTimeMilliseconds(),
            DateTimeOffset.MaxValue.ToUnixTimeMilliseconds())).UtcDateTime - Epoch0001).TotalSeconds);
        Span<byte> bytes = stackalloc byte[sizeof(long)];
        // 315,537,897,599 is 9999-12-31 23:59:59 in seconds since 0001-01-01. For example, unix 0
        // gives 62,135,596,800.
        BinaryPrimitives.WriteInt64LittleEndian(bytes, Math.Clamp(seconds, 0, 315_537_897_599L));
        return Convert.ToBase64String(bytes);
    }

    /// <summary>The inverse of <see cref="Pack"/>: unix milliseconds, or null when the text is not 8 base64 bytes.</summary>
    public static long? Unpack(string text)
    {
        Span<byte> bytes = stackalloc byte[sizeof(long)];
        // The text must decode to exactly 8 bytes. Longer decodes fail to fit the buffer.
        if (!Convert.TryFromBase64String(text, bytes, out var written) || written != sizeof(long))
            return null;
        // The same clamp keeps AddSeconds in range for negative or oversized values.
        var seconds = Math.Clamp(BinaryPrimitives.ReadInt64LittleEndian(bytes), 0, 315_537_897_599L);
        return new DateTimeOffset(Epoch0001.AddSeconds(seconds)).ToUnixTimeMilliseconds();
    }
}
