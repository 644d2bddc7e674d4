using System.Text;

namespace MelveLia.Kdbx;

/// <summary>
/// Base-32 in the RFC 4648 standard alphabet, as one-time-code seeds are
/// encoded.
/// </summary>
internal static class Rfc4648Base32
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    // Built in ONE place, from the one alphabet the encoder uses. Lower-case
    // ASCII is folded before the lookup; anything outside 7 bits is unknown
    // rather than aliased.
    private static readonly int[] DecodeMap = CreateDecodeMap();

    private static int[] CreateDecodeMap()
    {
        int[] map = new int[128];
        Array.Fill(map, -1);
        for (int i = 0; i < Alphabet.Length; i++)
        {
            map[Alphabet[i]] = i;
        }
        return map;
    }

    /// <summary>Encodes without padding, as otpauth URIs carry it.</summary>
    public static string Encode(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);

        // This is the exact length with no padding: 10 bytes are 80 bits, and (80 + 4) / 5 = 16
        // characters.
        StringBuilder sb = new((data.Length * 8 + 4) / 5);
        int bits = 0;
        int count = 0;

        foreach (byte b in data)
        {
            bits = (bits << 8) | b;
            count += 8;
            while (count >= 5)
            {
                count -= 5;
                sb.Append(Alphabet[(bits >> count) & 31]);
            }
        }
        if (count > 0)
        {
            // The last 1-4 bits are left-aligned in one final character and zero-filled.
            sb.Append(Alphabet[(bits << (5 - count)) & 31]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Decodes a Base32 string. Whitespace and hyphens are ignored - seeds
    /// are commonly read out in small groups and written down with their
    /// separators - but any other character makes the result empty, as does
    /// data after a "=".
    /// </summary>
    public static byte[] Decode(string input)
    {
        ArgumentNullException.ThrowIfNull(input);

        StringBuilder sb = new(input.Length);
        bool padding = false;
        foreach (char c in input)
        {
            if (char.IsWhiteSpace(c) || c == '-')
            {
                continue;
            }
            if (c == '=')
            {
                padding = true;
                continue;
            }

            // Only ASCII is folded, so a non-ASCII letter whose upper case is an ASCII letter is
            // not accepted as one.
            char up = c < 128 ? char.ToUpperInvariant(c) : c;
            if (padding || up >= 128 || DecodeMap[up] < 0)
            {
                return [];
            }
            sb.Append(up);
        }

        if (sb.Length == 0)
        {
            return [];
        }

        // Trailing bits that do not fill a byte are dropped. 16 characters are 80 bits, or 10
        // bytes; 7 characters are 35 bits, or 4 bytes.
        byte[] result = new byte[sb.Length * 5 / 8];
        int bits = 0;
        int count = 0;
        int index = 0;
        foreach (char c in sb.ToString())
        {
            bits = (bits << 5) | DecodeMap[c];
            count += 5;
            if (count >= 8)
            {
                count -= 8;
                // bits is never masked. High bits shift off the int, but the byte cast only needs
                // the low 15, and those always survive.
                result[index++] = (byte)(bits >>> count);
            }
        }
        return index == result.Length ? result : result[..index];
    }
}
