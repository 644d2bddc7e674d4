/*
 * Generates 16-byte random secret keys, mixes one into another key by hashing, and converts a key
 * to and from text with a short checksum. Format writes the 26 encoded characters as
 * dash-separated groups of 5, 5, 5, 5 and 6, then a space and the checksum; Parse accepts that
 * text, with or without the checksum, and checks the checksum only when one is present.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace MelveLia.Crypto;

public static class SecretKeyKit
{
    public const int Bytes = 16;
    public const int Version = 1;

    private const string B32Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    public static byte[] Generate()
    {
        var key = new byte[Bytes];
        RandomNumberGenerator.Fill(key);
        return key;
    }

    /// <summary>
    /// A null secret key yields a copy of auk rather than auk itself; otherwise the result is the
    /// 32-byte SHA-256 of auk followed by secretKey, and the joined buffer is zeroed even if
    /// hashing throws.
    /// </summary>
    public static byte[] WrapKey(byte[] auk, byte[]? secretKey)
    {
        ArgumentNullException.ThrowIfNull(auk);
        if (secretKey is null) return (byte[])auk.Clone();
        var buf = new byte[auk.Length + secretKey.Length];
        Buffer.BlockCopy(auk, 0, buf, 0, auk.Length);
        Buffer.BlockCopy(secretKey, 0, buf, auk.Length, secretKey.Length);
        try { return SHA256.HashData(buf); }
        finally { CryptographicOperations.ZeroMemory(buf); }
    }

    public static string Checksum(byte[] secretKey)
    {
        ArgumentNullException.ThrowIfNull(secretKey);
        // The first two hash bytes become four lowercase hex digits; bytes 0xAB and 0x01 give
        // "ab01".
        return Convert.ToHexString(SHA256.HashData(secretKey)[..2]).ToLowerInvariant();
    }

    public static string Format(byte[] secretKey)
    {
        ArgumentNullException.ThrowIfNull(secretKey);
        if (secretKey.Length != Bytes) throw new ArgumentException("secret key must be 128-bit", nameof(secretKey));
        var raw = Rfc4648Base32.Encode(secretKey, pad: false);
        if (raw.Length != 26) throw new ArgumentException("secret key encoding must be 26 Base32 chars");
        return $"{raw[..5]}-{raw[5..10]}-{raw[10..15]}-{raw[15..20]}-{raw[20..]}" + " " + Checksum(secretKey);
    }

    public static byte[] Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var input = text.Trim();
        if (input.Length == 0) throw new ArgumentException("empty secret key");

        var parts = Regex.Split(input, @"\s+");
        var last = parts[^1];
        string rawText;
        string? expectedChecksum = null;

        // The last token counts as a checksum only when there are at least two tokens and it is
        // exactly four hex digits; the tokens before it are joined with no separator.
        if (parts.Length > 1 && Regex.IsMatch(last, @"^[0-9a-fA-F]{4}$"))
        {
            rawText = string.Concat(parts.Take(parts.Length - 1));
            expectedChecksum = last.ToLowerInvariant();
        }
        else
        {
            rawText = input;
        }

        // Uppercasing lets lowercase input pass the alphabet check.
        var normalized = rawText.ToUpperInvariant()
            .Replace("-", "", StringComparison.Ordinal)
            .Replace(" ", "", StringComparison.Ordinal);
        if (normalized.Length == 0 || normalized.Any(c => B32Chars.IndexOf(c) < 0))
            throw new ArgumentException("invalid secret key");
        // Canonical decode: trailing bits must be zero.
        if (!Rfc4648Base32.TryDecodeCanonical(normalized, out var bytes) || bytes.Length != Bytes)
            throw new ArgumentException("invalid secret key");

        if (expectedChecksum is not null && expectedChecksum != Checksum(bytes)) throw new ArgumentException("invalid secret key");
        return bytes;
    }
}
