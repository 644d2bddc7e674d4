using System.Security.Cryptography;
using System.Text;

namespace MelveLia.Crypto;

/// <summary>
/// Generates memorable passphrases from the EFF large word list. The words are joined by a
/// separator, each word can be capitalized, and one random digit can be appended to one word.
/// </summary>
/// <remarks>
/// <para>
/// The word list ships embedded in this assembly and holds 7776 distinct words. The loaded
/// bytes are hashed and checked against <see cref="WordListSha256"/> before any word is
/// handed out. A list that fails the check fails closed: <see cref="Generate"/> throws
/// rather than falling back to other words.
/// </para>
/// <para>
/// Randomness is <see cref="RandomNumberGenerator.GetInt32(int)"/> throughout.
/// </para>
/// </remarks>
public static class PassphraseGenerator
{
    /// <summary>
    ///     SHA-256 of the embedded word list, as lowercase hex.
    /// </summary>
    public const string WordListSha256 = "addd35536511597a02fa0a9ff1e5284677b8883b83e986e43f15a3db996b903e";

    public const int ListSize             = 7776;
    public const int MinWords             = 3;
    public const int MaxWords             = 12;
    public const int DefaultWords         = 6;
    private const string ResourceName =
        "MelveLia.Crypto.eff_large_wordlist.txt";

    /// <summary>
    ///     Every word in the word list, in the file's own order.
    /// </summary>
    public static IReadOnlyList<string> Words => List.Value;

    /// <summary>
    ///     The embedded bytes themselves, exactly as compiled in - the same bytes
    ///     <see cref="WordListSha256"/> pins. <see cref="Generate"/> uses the parsed
    ///     <see cref="Words"/>; this is the unparsed file.
    /// </summary>
    internal static byte[] ListBytes()
    {
        using Stream stream = typeof(PassphraseGenerator).Assembly.GetManifestResourceStream(ResourceName)
                              ?? throw new InvalidOperationException(
                                  "the passphrase word list is missing from this build");
        using MemoryStream copy = new();
        // The whole stream is copied so the hash covers exactly the embedded bytes.
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    /// <param name="separator">The characters between words in the result.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="separator"/> is not a defined member.</exception>
    public static string SeparatorText(PassphraseSeparator separator) => separator switch
    {
        PassphraseSeparator.Hyphen=>"-",
        PassphraseSeparator.Period=>".",
        PassphraseSeparator.Space=>" ",
        PassphraseSeparator.None=>"",
        PassphraseSeparator.Underscore=>"_",
        _=>throw new ArgumentOutOfRangeException(nameof(separator)),
        };

    /// <remarks>
    ///     <c>log2(7776) = 12.925 …</c> per word, plus <c>log2(10) + log2(words)</c> when a
    ///     digit is appended: the digit itself and the word it is appended to.
    /// </remarks>
    public static double Bits(Options options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Without this guard, zero words would add log2(0), which is negative infinity, and a
        // negative count would give a NaN.
        if (options.Words <= 0)
            return 0;

        // Six words with a digit give 6 × 12.925 + log2(10) + log2(6) ≈ 77.55 + 3.32 + 2.58 ≈ 83.5
        // bits.
        var bits = options.Words * Math.Log2(ListSize);
        if (options.AddDigit)
            bits += Math.Log2(10) + Math.Log2(options.Words);
        return bits;
    }

    /// <summary>
    ///     Generates one passphrase from <paramref name="options" />, or the defaults (six
    ///     words, hyphen-separated, every word capitalized, one digit) if <paramref name="options" />
    ///     is null.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    ///     <paramref name="options" />.Words is outside
    ///     <see cref="MinWords" />..<see cref="MaxWords" />.
    /// </exception>
    public static string Generate(Options? options = null)
    {
        options ??= new Options();
        // This is checked before List.Value, so a bad count throws without loading the word list.
        if (options.Words is < MinWords or > MaxWords)
            throw new ArgumentOutOfRangeException(nameof(options), $"a passphrase takes {MinWords} to {MaxWords} words");

        var words = List.Value;
        var chosen = new string[options.Words];
        for (var i = 0; i < chosen.Length; i++)
        {
            // GetInt32 draws uniformly from 0..7775 with no modulo bias. Every index is valid
            // because LoadList enforces exactly ListSize words.
            var word = words[RandomNumberGenerator.GetInt32(ListSize)];
            // word[1..] needs at least one character, which LoadList guarantees by refusing a line
            // whose tab is its last character.
            chosen[i] = options.Capitalize ? char.ToUpperInvariant(word[0]) + word[1..] : word;
        }

        if (options.AddDigit)
        {
            // One word is chosen uniformly. The digit goes on after capitalizing, so it always
            // ends that word.
            var digitListPosition = RandomNumberGenerator.GetInt32(options.Words);
            chosen[digitListPosition] += (char)('0' + RandomNumberGenerator.GetInt32(10));
        }

        return string.Join(SeparatorText(options.Separator), chosen);
    }

    /// <remarks>
    ///     Lazy and published thread-safe (<see cref="LazyThreadSafetyMode.ExecutionAndPublication" />),
    ///     so the embedded text is loaded and checked exactly once per process.
    /// </remarks>
    private static readonly Lazy<string[]> List = new(LoadList, LazyThreadSafetyMode.ExecutionAndPublication);

    private static string[] LoadList()
    {
        var bytes = ListBytes();
        // The hash is checked before parsing, so a change to any byte, including whitespace,
        // fails.
        if (Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() != WordListSha256)
            throw new InvalidOperationException(
                "the passphrase word list does not match its pinned SHA-256; refusing to use it");

        // Parse every line as tab-separated, keep each line's word column, and require
        // exactly ListSize distinct words.
        var lines = Encoding.ASCII.GetString(bytes).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var words = new string[lines.Length];
        for (var i = 0; i < lines.Length; i++)
        {
            var tab = lines[i].IndexOf('\t');
            if (tab < 0 || tab == lines[i].Length - 1)
                throw new InvalidOperationException(
                    $"the passphrase word list's line {i + 1} has no word");
            // Only the text after the first tab is kept. The column before it is ignored.
            words[i] = lines[i][(tab + 1)..];
        }

        // Distinctness matters as well as the count: a repeated word would make the draw
        // non-uniform and overstate Bits.
        if (words.Length != ListSize || words.Distinct(StringComparer.Ordinal).Count() != ListSize)
            throw new InvalidOperationException($"the passphrase word list must hold {ListSize} different words");
        return words;
    }

    /// <param name="Words">
    ///     How many words the passphrase has ([MinWords, MaxWords]).
    /// </param>
    /// <param name="Separator">What goes between words.</param>
    /// <param name="Capitalize">Capitalize the first letter of every word.</param>
    /// <param name="AddDigit">
    ///     Append one random digit to one word chosen at random.
    /// </param>
    public sealed record Options(
        int       Words     = DefaultWords,
        PassphraseSeparator Separator    = PassphraseSeparator.Hyphen,
        bool                Capitalize   = true,
        bool                AddDigit     = true);
}
