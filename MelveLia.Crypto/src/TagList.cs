/*
 * Holds a login's tags as an array copied once at construction and never changed afterwards.
 * Equality and hashing are ordinal and positional, so case folding and ordering must happen before
 * the list is built, as Normalize does.
 */
using System.Runtime.CompilerServices;

namespace MelveLia.Crypto;

/// <summary>
/// A login's tags as an immutable list, compared and hashed ordinally.
/// Built by <see cref="ItemTags.Normalize"/>, the constructor, or a
/// collection expression.
/// </summary>
[CollectionBuilder(typeof(TagList), nameof(Create))]
public sealed class TagList : IReadOnlyList<string>, IEquatable<TagList>
{
    private readonly string[] _tags;

    public TagList(IEnumerable<string> tags)
    {
        ArgumentNullException.ThrowIfNull(tags);
        // The spread copies the input, so later changes to the caller's collection never reach
        // this list.
        _tags = [.. tags];
    }

    /// <summary>
    /// The CollectionBuilder attribute sends collection expressions such as [] here.
    /// </summary>
    public static TagList Create(ReadOnlySpan<string> tags) => new(tags.ToArray());

    public static TagList Empty { get; } = new([]);

    public string this[int index] => _tags[index];
    public int Count => _tags.Length;
    public IEnumerator<string> GetEnumerator()
    {
        return ((IEnumerable<string>)_tags).GetEnumerator();
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Order and case both count: ["a","b"] differs from ["b","a"], and "Home" differs from "home".
    /// </summary>
    public bool Equals(TagList? other) => other is not null
        && _tags.AsSpan().SequenceEqual(other._tags, StringComparer.Ordinal);
    public override bool Equals(object? obj) => Equals(obj as TagList);
    public override int GetHashCode()
    {
        var hash = new HashCode();
        // Hashes with the same ordinal comparer as Equals, so equal lists always hash alike.
        foreach (var tag in _tags) hash.Add(tag, StringComparer.Ordinal);
        return hash.ToHashCode();
    }
    public override string ToString() => string.Join(", ", _tags);
}
