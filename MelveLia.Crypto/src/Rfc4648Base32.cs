using System.Text;

namespace MelveLia.Crypto;

/// <summary>Base-32 in the RFC 4648 standard alphabet, as the Secret Key is written.</summary>
internal static class Rfc4648Base32
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string Encode(byte[] data, bool pad = true)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Every 5 bytes become 8 characters, rounded up. For example, 6 bytes reserve (10 / 5) * 8
        // = 16.
        StringBuilder sb = new((data.Length + 4) / 5 * 8);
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
        // Leftover bits are shifted up and zero-filled. One byte is 8 bits: one full character,
        // then 3 bits shifted left by 2.
        if (count > 0)
            sb.Append(Alphabet[(bits << (5 - count)) & 31]);
        if (pad)
            sb.Append('=', (8 - sb.Length % 8) % 8);
        return sb.ToString();
    }

    /// <summary>
    /// Decodes unpadded upper-case Base32, refusing any other character, a length no byte count
    /// encodes to, and leftover bits that are not zero, so each value has one spelling.
    /// </summary>
    public static bool TryDecodeCanonical(string text, out byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(text);
        bytes = [];
        // A length whose spare bits reach 5 comes from no byte count. 3 characters are 15 bits,
        // spare 7, refused. 2 characters are 10 bits, one byte, spare 2.
        if (text.Length * 5 % 8 >= 5)
            return false;
        byte[] result = new byte[text.Length * 5 / 8];
        int bits = 0;
        int count = 0;
        int index = 0;
        foreach (char c in text)
        {
            int value = Alphabet.IndexOf(c);
            if (value < 0)
                return false;
            // The 16-bit mask is enough because count never exceeds 12 here.
            bits = ((bits << 5) | value) & 0xFFFF;
            count += 5;
            if (count >= 8)
            {
                count -= 8;
                result[index++] = (byte)(bits >> count);
            }
        }
        // Non-zero spare bits would give a second spelling of the same bytes.
        if ((bits & ((1 << count) - 1)) != 0)
            return false;
        bytes = result;
        return true;
    }
}
