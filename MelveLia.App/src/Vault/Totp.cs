/*
 * Turns a stored one-time-code secret into its current code. TryRead takes the key, period, digits
 * and HMAC function from an otpauth URI's query or from a bare seed. TryBase32 turns the seed text
 * into key bytes. Preview hashes the time-step counter and truncates the hash to the code,
 * returning null instead of throwing when any reading step fails.
 */
using System.Globalization;
using System.Security.Cryptography;

namespace MelveLia.App.Vault;

/// <summary>
/// The current code of a stored one-time-code secret (RFC 6238): an <c>otpauth://totp/</c> URI
/// with its own period, digits and algorithm, or a bare Base32 seed (30 s, 6 digits, SHA-1).
/// </summary>
public static class Totp
{
    /// <param name="Code">The code, zero-padded to its digits.</param>
    /// <param name="SecondsLeft">How long this code stays current.</param>
    public sealed record Current(string Code, int SecondsLeft);

    /// <summary>The code at <paramref name="unixSeconds"/>, or null when the secret cannot be read.</summary>
    public static Current? Preview(string? secret, long unixSeconds)
    {
        if (!TryRead(secret, out var key, out int period, out int digits, out var hmac)) return null;
        // The step counts whole periods since the epoch: at 65 s with a 30 s period it is 2, so
        // every second from 60 to 89 gives the same code.
        long step = unixSeconds / period;
        var counter = BitConverter.GetBytes(step);
        // The counter must be an 8-byte big-endian number, so the little-endian bytes BitConverter
        // gives are reversed.
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        var hash = hmac(key, counter);
        // The key bytes are wiped as soon as the hash exists; TryRead decodes a fresh array on
        // each call, so nothing else holds them.
        CryptographicOperations.ZeroMemory(key);
        // The low four bits of the last byte pick where four bytes are read, so an offset of 10
        // uses bytes 10 to 13; masking the top bit keeps the number non-negative.
        int offset = hash[^1] & 0x0f;
        int binary = (hash[offset] & 0x7f) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3];
        // The remainder keeps the last digits, so 1357872921 with 6 digits gives 872921; PadLeft
        // restores leading zeros, so 4321 shows as 004321.
        var code = (binary % (int)Math.Pow(10, digits)).ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0');
        // At 65 s with 30 s periods, 65 % 30 is 5, so the code stays current for another 25
        // seconds.
        return new Current(code, period - (int)(unixSeconds % period));
    }

    private static bool TryRead(string? secret, out byte[] key, out int period, out int digits,
        out Func<byte[], byte[], byte[]> hmac)
    {
        key = [];
        period = 30;
        digits = 6;
        hmac = HMACSHA1.HashData;
        // A null secret is read as empty text, which fails later for lack of key bytes.
        var text = (secret ?? "").Trim();
        if (text.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase))
        {
            // Only the totp host is accepted; any other kind of URI, or one that cannot be parsed,
            // fails.
            if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || !uri.Host.Equals("totp", StringComparison.OrdinalIgnoreCase))
                return false;
            // Cleared so that a URI with no secret parameter ends with an empty key and fails
            // below.
            text = "";
            foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                // Names are lowercased and values unescaped; a pair without '=' gets an empty
                // value, and unknown names match no case and are ignored.
                var (name, value) = pair.IndexOf('=') is var eq and >= 0
                    ? (pair[..eq].ToLowerInvariant(), Uri.UnescapeDataString(pair[(eq + 1)..]))
                    : (pair.ToLowerInvariant(), "");
                switch (name)
                {
                    // A repeated parameter overwrites the earlier one.
                    case "secret": text = value; break;
                    // The parse in the guard is what stores period and digits: a valid value makes
                    // the guard false, so no case matches and the stored value stands, and only an
                    // unreadable or out-of-range value reaches the return.
                    case "period" when !int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out period) || period < 1:
                    case "digits" when !int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out digits) || digits is < 6 or > 8:
                        return false;
                    case "algorithm":
                        Func<byte[], byte[], byte[]>? named = value.ToUpperInvariant() switch
                        {
                            "SHA1" => HMACSHA1.HashData,
                            "SHA256" => HMACSHA256.HashData,
                            "SHA512" => HMACSHA512.HashData,
                            _ => null,
                        };
                        // Unknown algorithm names fail the whole read rather than falling back to
                        // SHA-1.
                        if (named is null) return false;
                        hmac = named;
                        break;
                }
            }
        }
        // A seed of a single character gives only five bits and so no bytes, which fails the same
        // way an empty seed does.
        return TryBase32(text, out key) && key.Length > 0;
    }

    // Lenient Base32: case, spaces, hyphens and padding are ignored, as authenticator apps do.
    private static bool TryBase32(string text, out byte[] bytes)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var output = new List<byte>(text.Length * 5 / 8);
        int buffer = 0, bits = 0;
        foreach (char c in text)
        {
            if (c is ' ' or '-' or '=') continue;
            int value = alphabet.IndexOf(char.ToUpperInvariant(c));
            if (value < 0) { bytes = []; return false; }
            // Each character adds five bits, and once eight or more are waiting the top eight are
            // emitted. Bits that overflow the int are never read again. For "MY", 12 and then 24
            // give 408 in 10 bits, so the byte is 408 >> 2 = 102 and 2 bits remain.
            buffer = buffer << 5 | value;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                output.Add((byte)(buffer >> bits));
            }
        }
        // Leftover bits that do not make a whole byte are dropped.
        bytes = [.. output];
        return true;
    }
}
