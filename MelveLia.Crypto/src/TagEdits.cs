namespace MelveLia.Crypto;

/// <summary>
/// One tag's hand in a batch of logins' shelves: how many live
/// logins hold it and which spelling is shown. The fold is the shelves' own
/// comparer, so a login tagged HOME and one tagged Home count together.
/// </summary>
public sealed record TagCount(string Tag, int Count);

/// <summary>The Tags manager's arithmetic: the distinct tags live
/// logins carry; the logins one tag holds; how many live logins hold it; and
/// a rename or a removal done as one edited row per login holding the name,
/// so the peers and the Relay hear it like any other edit.</summary>
public static class TagEdits
{
    /// <summary>
    /// Counts only live logins. Distinct with the shelves' comparer means a login tagged both Home
    /// and HOME counts once.
    /// </summary>
    public static IReadOnlyList<TagCount> Counts(IEnumerable<LoginEntry> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // the spelling most logins carry is shown, ties broken by ordinal
        // order; the count covers the logins of every spelling.
        var spellings = new Dictionary<string, Dictionary<string, int>>(ItemTags.Comparer);
        foreach (var item in items.Where(i => !i.IsDeleted))
            foreach (var tag in item.TagsShown.Distinct(ItemTags.Comparer))
            {
                // The outer key is the first spelling met, but the comparer folds the others onto
                // it.
                if (!spellings.TryGetValue(tag, out var counts))
                    spellings[tag] = counts = new Dictionary<string, int>(StringComparer.Ordinal);
                // The inner tally is per exact spelling. With two logins on Home and one on HOME,
                // Home is shown with a count of 3.
                counts[tag] = counts.GetValueOrDefault(tag) + 1;
            }
        // Sorted with the shelves' comparer, so the list order ignores whatever case the comparer
        // folds.
        return [.. spellings.Values
            .Select(s => new TagCount(
                s.OrderByDescending(p => p.Value).ThenBy(p => p.Key, StringComparer.Ordinal).First().Key,
                s.Values.Sum()))
            .OrderBy(t => t.Tag, ItemTags.Comparer)];
    }

    /// <summary>Every login holding the tag, deleted ones included.</summary>
    public static IReadOnlyList<LoginEntry> Holding(IEnumerable<LoginEntry> items, string tag)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Deleted logins are kept, so a rename or removal also edits the binned logins that hold
        // the tag.
        return [.. items.Where(i => ItemTags.Has(i.TagsShown, tag))];
    }

    /// <summary>How many live logins hold the tag.</summary>
    public static int LiveCount(IEnumerable<LoginEntry> items, string tag) =>
        Holding(items, tag).Count(i => !i.IsDeleted);

    /// <summary>The renamed tag's edits: one per login holding the name
    /// whose tags change. Throws for a new name that is no single
    /// tag.</summary>
    public static IReadOnlyList<VaultChange> Rename(
        IEnumerable<LoginEntry> items, string from, string to)
    {
        // Checked first, so a bad name throws before any edit is built.
        var name = Checked(to);
        var changes = new List<VaultChange>();
        foreach (var item in Holding(items, from))
        {
            var tags = ItemTags.Rename(item.TagsShown, from, name);
            // A login whose tags come out the same is left alone, e.g. when renaming to a spelling
            // the comparer folds onto the old one.
            if (!PasswordVault.SameTags(tags, item.Tags))
                changes.Add(VaultChange.Edit(item with { Tags = tags }, item));
        }
        return changes;
    }

    /// <summary>The removal's edits: one per login holding the tag.</summary>
    public static IReadOnlyList<VaultChange> Remove(
        IEnumerable<LoginEntry> items, string tag)
    {
        // Unlike Rename, every holding login gets an edit, with no same-tags test.
        var changes = new List<VaultChange>();
        foreach (var item in Holding(items, tag))
            changes.Add(VaultChange.Edit(item with
            {
                Tags = ItemTags.Without(item.TagsShown, tag),
            }, item));
        return changes;
    }

    /// <summary>The one single tag a manager edit, a Ctrl+Click toggle,
    /// and a bulk edit's toolbar box must agree on — checked before any
    /// work, so nothing is filed when a comma or an empty box says no.</summary>
    public static string Checked(string name)
    {
        // "a, b" splits into two parts and throws. A blank name gives no parts and also throws.
        var parts = ItemTags.Split(name).ToList();
        if (parts.Count == 0) throw new ArgumentException("A tag needs a name.");
        if (parts.Count > 1) throw new ArgumentException("A tag can't hold a comma or a semicolon.");
        return parts[0];
    }
}
