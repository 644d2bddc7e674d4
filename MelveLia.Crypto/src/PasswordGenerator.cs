using System.Security.Cryptography;

namespace MelveLia.Crypto;

/// <summary>How strong a typed vault passphrase is. Below the minimum length it is TooShort.</summary>
public enum PassphraseStrength { TooShort, Weak, Fair, Strong }

/// <summary>
/// Random passwords and PINs from character classes, and the score for a typed passphrase.
/// Passphrases of words are <see cref="PassphraseGenerator"/>'s.
/// </summary>
public static class PasswordGenerator
{
    /// <summary>
    /// A generated password holds 4 to 128 characters. Since at most four classes exist, the floor
    /// is always 4.
    /// </summary>
    public const int MinLength = 4;
    public const int MaxLength = 128;
    /// <summary>
    /// Matches the wording in NeedsAtLeast; the two change together.
    /// </summary>
    public const int MinPassphraseLength = 10;

    /// <summary>The gate's wording for a passphrase that is too short.</summary>
    public const string NeedsAtLeast = "Use at least 10 characters";

    private const string Upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private const string Lower = "abcdefghijklmnopqrstuvwxyz";
    private const string Digits = "0123456789";
    private const string Symbols = "!#$%&()*+,-./:;<=>?@[]^_{}~";
    private const string Ambiguous = "IOl01|";

    /// <param name="AvoidAmbiguous">Leave out characters that look alike: I, O, l, 0, 1 and |.</param>
    public sealed record Options(int Length, bool Upper, bool Lower, bool Digits, bool Symbols, bool AvoidAmbiguous);

    /// <summary>A password of the chosen length holding at least one character of each chosen class.</summary>
    /// <exception cref="ArgumentException">No class is chosen, or the length is out of range.</exception>
    public static string Generate(Options options)
    {
        var classes = Classes(options);
        // The length must leave room for one character of each chosen class.
        if (options.Length < Math.Max(MinLength, classes.Count) || options.Length > MaxLength)
            throw new ArgumentException($"A password takes {MinLength} to {MaxLength} characters.", nameof(options));
        var chars = new char[options.Length];
        var pool = string.Concat(classes);
        for (int i = 0; i < chars.Length; i++)
            chars[i] = i < classes.Count ? Pick(classes[i]) : Pick(pool);
        // The class guarantees sit at the front until shuffled in.
        RandomNumberGenerator.Shuffle(chars.AsSpan());
        return new string(chars);
    }

    /// <summary>The entropy of a password these options generate.</summary>
    public static double Bits(Options options)
    {
        int pool = Classes(options).Sum(c => c.Length);
        // Example: 16 characters from upper, lower and digits (62) give 16 × log2(62) ≈ 95.3 bits.
        // Avoiding look-alikes shrinks the pool to 24 + 25 + 8 = 57.
        return options.Length * Math.Log2(pool);
    }

    /// <summary>
    /// Scores a typed passphrase by its length over the classes of characters it uses: 80 bits
    /// are strong, 60 fair. One of only a few different characters is weak whatever its length.
    /// </summary>
    public static PassphraseStrength ScorePassphrase(string? passphrase)
    {
        // Null scores the same as too short.
        if (passphrase is null || passphrase.Length < MinPassphraseLength)
            return PassphraseStrength.TooShort;
        int pool = 0;
        if (passphrase.Any(char.IsLower)) pool += 26;
        if (passphrase.Any(char.IsUpper)) pool += 26;
        if (passphrase.Any(char.IsDigit)) pool += 10;
        // Anything not a letter or digit, spaces included, counts toward the 33 symbol slots.
        if (passphrase.Any(c => !char.IsLetterOrDigit(c))) pool += 33;
        // Fewer than 5 distinct characters is weak whatever the length, e.g. "abababababab".
        if (passphrase.Distinct().Count() < 5)
            return PassphraseStrength.Weak;
        // Example: 12 characters over lower, upper and digits give 12 × 5.954 ≈ 71.5 bits, which
        // is Fair; 14 characters give ≈ 83.4, which is Strong.
        double bits = passphrase.Length * Math.Log2(pool);
        return bits >= 80 ? PassphraseStrength.Strong
            : bits >= 60 ? PassphraseStrength.Fair
            : PassphraseStrength.Weak;
    }

    private static List<string> Classes(Options options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var chosen = new List<string>(4);
        if (options.Upper) chosen.Add(Upper);
        if (options.Lower) chosen.Add(Lower);
        if (options.Digits) chosen.Add(Digits);
        if (options.Symbols) chosen.Add(Symbols);
        if (chosen.Count == 0)
            throw new ArgumentException("Pick at least one kind of character.", nameof(options));
        // Look-alikes are removed after the empty check; no class loses all its characters.
        return options.AvoidAmbiguous
            ? chosen.Select(c => string.Concat(c.Where(x => !Ambiguous.Contains(x)))).ToList()
            : chosen;
    }

    /// <summary>
    /// Uniform pick from a cryptographic source.
    /// </summary>
    private static char Pick(string from) => from[RandomNumberGenerator.GetInt32(from.Length)];
}
