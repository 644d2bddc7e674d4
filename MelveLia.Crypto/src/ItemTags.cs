namespace MelveLia.Crypto;

/// <summary>
/// A login's tags: one JSON array, bounded at 64 characters and 32 tags so a
/// field that travels beside every record in the envelope stays small.
/// The favorite is the tag named Favorite: no second column, so
/// every shelf can say FavoriteTag and two of them can never disagree.
/// </summary>
public static class ItemTags
{
    public const string Key = "tags";
    public const int MaxLength = 64;
    public const int MaxCount = 32;

    /// <summary>
    /// The tag the favorite is stored as — so Labels, Rename and Delete
    /// include the favorite, and an import that carried a tag named Favorite
    /// sets it instead of adding a second one the star button would strand.
    /// </summary>
    public const string FavoriteTag = "Favorite";

    /// <summary>The comparer that keeps Favorite, favorite and FAVORITE
    /// one tag.</summary>
    public static StringComparer Comparer { get; } = new KotlinCaseInsensitive();

    /// <summary>
    /// Each raw piece may hold several tags, split on any of these.
    /// </summary>
    private static readonly char[] Separators = [',', ';', '\r', '\n'];

    /// <summary>Every tag the text names, cleaned: commas, semicolons and
    /// line breaks separate them, and empty pieces are skipped.</summary>
    public static IEnumerable<string> Split(string? text)
    {
        if (string.IsNullOrEmpty(text)) yield break;
        foreach (var raw in text.Split(Separators))
        {
            var tag = Clean(raw);
            if (tag is { Length: > 0 }) yield return tag;
        }
    }

    public static string Clean(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";
        var t = raw.Trim();
        // Example: for a 70-character tag whose 64th character is a high surrogate, 63 characters
        // are kept, then trailing spaces are trimmed.
        if (t.Length > MaxLength)
        {
            // truncate without splitting an emoji's surrogate pair.
            var cut = char.IsHighSurrogate(t[MaxLength - 1]) ? MaxLength - 1 : MaxLength;
            t = t[..cut].TrimEnd();
        }
        return t;
    }

    /// <summary>Cleaned, de-duplicated, sorted, and capped.</summary>
    public static TagList Normalize(IEnumerable<string> tags)
    {
        ArgumentNullException.ThrowIfNull(tags);
        // one comparer end to end: two spellings a later step treats as one
        // tag must be one row here too, not a stamp with no edit.
        var seen = new HashSet<string>(Comparer);
        var unique = new List<string>();
        // SelectMany(Split) lets each input string carry several comma-separated tags.
        foreach (var tag in tags.SelectMany(Split))
            if (seen.Add(tag)) unique.Add(tag);
        unique.Sort(Comparer);
        // The cap is applied after sorting, so the 32 kept are the first 32 by name, not by input
        // order.
        if (unique.Count > MaxCount) unique.RemoveRange(MaxCount, unique.Count - MaxCount);
        return new TagList(unique);
    }

    public static TagList With(IEnumerable<string>? tags, string tag) =>
        Normalize((tags ?? []).Append(tag));

    /// <summary>Drops every spelling of the tag, compared the way Normalize
    /// dedupes.</summary>
    public static TagList Without(IEnumerable<string>? tags, string tag) =>
        Normalize((tags ?? []).Where(t => !Comparer.Equals(t, tag)));

    /// <summary>Renamed wherever it was: a login carrying both names would
    /// answer one shelf twice.</summary>
    public static TagList Rename(IEnumerable<string>? tags, string from, string to)
    {
        var current = (tags ?? []).ToList();
        // If from is absent, to is not added.
        if (!current.Any(t => Comparer.Equals(t, from))) return Normalize(current);
        // Existing spellings of to are dropped, so Normalize keeps the spelling passed in.
        return Normalize(current.Where(t => !Comparer.Equals(t, from) && !Comparer.Equals(t, to)).Prepend(to));
    }

    /// <summary>An import's tags with a tag named Favorite lifted out as the
    /// flag it showed on a backup written before mig 56 — so an old
    /// export sets a star instead of tagging the row "Favorite".
    /// Tags = what the row carries; WasFavorite = whether it carried the
    /// Favorite tag.</summary>
    public static (TagList Tags, bool WasFavorite) FromImport(IEnumerable<string> tags)
    {
        ArgumentNullException.ThrowIfNull(tags);
        var normalized = Normalize(tags);
        var wasFavorite = Has(normalized, FavoriteTag);
        return (wasFavorite ? Without(normalized, FavoriteTag) : normalized, wasFavorite);
    }

    public static bool Has(IEnumerable<string>? tags, string tag) =>
        tags is not null && tags.Any(t => Comparer.Equals(t, tag));

    /// <summary>
    /// The merge a concurrent tag edit needs. When only one side
    /// changed the tags since they were opened, that side wins. When both
    /// changed them, the union is kept, less every opened tag that either
    /// side removed.
    /// </summary>
    /// <param name="opened">What the edit started from — null when unknown;
    /// then nothing counts as removed and the union is kept.</param>
    public static TagList Merge(IReadOnlyList<string>? opened, TagList mine, TagList theirs)
    {
        if (opened is not null && PasswordVault.SameTags(mine, opened)) return theirs;
        if (opened is not null && PasswordVault.SameTags(theirs, opened)) return mine;
        if (PasswordVault.SameTags(mine, theirs)) return mine;
        var m = mine ?? [];
        var t = theirs ?? [];
        // Example: opened [a,b], mine [a,c], theirs [a,b,d] gives removed {b} and the result
        // [a,c,d].
        var removed = (opened ?? []).Where(b => !m.Contains(b, StringComparer.Ordinal)
            || !t.Contains(b, StringComparer.Ordinal)).ToHashSet(StringComparer.Ordinal);
        // Theirs comes first, so its spelling wins when two tags differ only in case.
        return Normalize(t.Concat(m).Where(tag => !removed.Contains(tag)));
    }

    // Kotlin's CASE_INSENSITIVE_ORDER: the first differing code units are
    // compared folded through upper and then lower case; on a tie the
    // shorter string comes first.
    private sealed class KotlinCaseInsensitive : StringComparer
    {
        internal static char Fold(char c)
        {
            // Turkish dotless ı and dotted İ fold to plain i, so both match ASCII i.
            var u = c == '\u0131' ? 'I' : char.ToUpperInvariant(c);
            return u == '\u0130' ? 'i' : char.ToLowerInvariant(u);
        }

        public override int Compare(string? x, string? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (x is null) return -1;
            if (y is null) return 1;
            int shorter = Math.Min(x.Length, y.Length);
            for (int i = 0; i < shorter; i++)
            {
                char a = x[i], b = y[i];
                if (a == b) continue;
                char fa = Fold(a), fb = Fold(b);
                // Only the sign is meaningful: it is the gap between the folded code units.
                if (fa != fb) return fa - fb;
            }
            return x.Length - y.Length;
        }

        public override bool Equals(string? x, string? y) => Compare(x, y) == 0;

        public override int GetHashCode(string obj)
        {
            ArgumentNullException.ThrowIfNull(obj);
            var hash = new HashCode();
            // Hashing the folded characters gives strings that Compare calls equal the same hash.
            foreach (var c in obj) hash.Add(Fold(c));
            return hash.ToHashCode();
        }
    }
}
