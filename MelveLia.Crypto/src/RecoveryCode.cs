using System.Security.Cryptography;
using System.Text;

namespace MelveLia.Crypto;

/// <summary>
/// A vault's recovery code: 128 random bits and a 12-bit check, written as DKRC and 28
/// Base32 letters and digits in groups of four. The check tells a typo from another code.
/// </summary>
public static class RecoveryCode
{
    public const string Prefix = "DKRC";
    public const int Bytes = 16;
    private const int Chars = 28;
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static byte[] NewSecret() => RandomNumberGenerator.GetBytes(Bytes);

    public static string Format(byte[] secret)
    {
        ArgumentNullException.ThrowIfNull(secret);
        if (secret.Length != Bytes) throw new ArgumentException("a recovery code holds 128 bits", nameof(secret));
        // The secret's bits, then the check's 12, read five at a time.
        var bits = new byte[Bytes + 2];
        secret.CopyTo(bits, 0);
        int check = Check(secret);
        bits[Bytes] = (byte)(check >> 4);
        bits[Bytes + 1] = (byte)(check << 4);
        var text = new StringBuilder(Prefix);
        for (int i = 0; i < Chars; i++)
        {
            if (i % 4 == 0) text.Append('-');
            text.Append(Alphabet[ReadBits(bits, i * 5, 5)]);
        }
        CryptographicOperations.ZeroMemory(bits);
        return text.ToString();
    }

    /// <summary>Reads a typed code; <paramref name="secret"/> holds its bits only when it is Ok.</summary>
    public static RecoveryParse TryParse(string? typed, out byte[] secret)
    {
        secret = [];
        string plain = new((typed ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
        plain = plain.ToUpperInvariant();
        if (plain.Length != Prefix.Length + Chars || !plain.StartsWith(Prefix, StringComparison.Ordinal))
            return RecoveryParse.Malformed;
        var bits = new byte[Bytes + 2];
        for (int i = 0; i < Chars; i++)
        {
            int value = Alphabet.IndexOf(plain[Prefix.Length + i]);
            if (value < 0) return RecoveryParse.Malformed;
            for (int b = 0; b < 5; b++)
                if ((value >> (4 - b) & 1) == 1)
                    bits[(i * 5 + b) / 8] |= (byte)(0x80 >> ((i * 5 + b) % 8));
        }
        var parsed = bits[..Bytes];
        bool ok = ReadBits(bits, Bytes * 8, 12) == Check(parsed);
        CryptographicOperations.ZeroMemory(bits);
        if (!ok)
        {
            CryptographicOperations.ZeroMemory(parsed);
            return RecoveryParse.Typo;
        }
        secret = parsed;
        return RecoveryParse.Ok;
    }

    private static int Check(byte[] secret)
    {
        var hash = SHA256.HashData(secret);
        return hash[0] << 4 | hash[1] >> 4;
    }

    private static int ReadBits(byte[] bits, int start, int count)
    {
        int value = 0;
        for (int i = start; i < start + count; i++)
            value = value << 1 | (bits[i / 8] >> (7 - i % 8) & 1);
        return value;
    }
}

public enum RecoveryParse { Ok, Malformed, Typo }

/// <summary>A recovery that did not start: nothing was changed, and the message says why.</summary>
public sealed class RecoveryRefusedException(string message) : Exception(message);

/// <summary>A recovery that changed the account but not this PC; the message says what to do.</summary>
public sealed class RecoveryHalfDoneException(string message, Exception? inner = null) : Exception(message, inner);
