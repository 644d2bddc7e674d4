namespace MelveLia.Kdbx;

/// <summary>The CRC-32 (IEEE 802.3, as ZIP stores it) of a whole buffer.</summary>
internal static class Crc32
{
    /// <summary>
    /// A lookup table for the reflected polynomial 0xEDB88320.
    /// </summary>
    private static readonly uint[] Table = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    public static uint Compute(byte[] data)
    {
        // The initial all-ones and final inversion match ZIP's CRC-32. For example, "123456789"
        // gives 0xCBF43926.
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data) crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return ~crc;
    }
}
