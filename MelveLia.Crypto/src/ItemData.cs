/*
 * A read-only string map of an item's fields. The constructor copies the given map with ordinal
 * keys, With returns a changed copy and leaves this one alone, and equality and hashing look only
 * at the pairs held, not at their order.
 */
using System.Collections;

namespace MelveLia.Crypto;

/// <summary>The fields of a non-login kind (card number, network name, ...) by their keys.</summary>
public sealed class ItemData : IReadOnlyDictionary<string, string>, IEquatable<ItemData>
{
    private readonly Dictionary<string, string> _values;

    public ItemData(IReadOnlyDictionary<string, string> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Copying means later changes to the caller's dictionary do not show through here. Ordinal
        // keys make "Pin" and "pin" two different fields.
        _values = new Dictionary<string, string>(values, StringComparer.Ordinal);
    }

    public static ItemData Empty { get; } = new(new Dictionary<string, string>());

    /// <summary>A copy with one field set.</summary>
    public ItemData With(string key, string value) =>
        new(new Dictionary<string, string>(_values, StringComparer.Ordinal) { [key] = value });

    public string this[string key] => _values[key];
    public IEnumerable<string> Keys => _values.Keys;
    public IEnumerable<string> Values => _values.Values;
    public int Count => _values.Count;
    public bool ContainsKey(string key) => _values.ContainsKey(key);
    public bool TryGetValue(string key, out string value) => _values.TryGetValue(key, out value!);
    public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => _values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Equal counts, plus every pair here found in the other with the ordinally equal value, mean
    /// both hold exactly the same pairs.
    /// </summary>
    public bool Equals(ItemData? other) => other is not null && other.Count == Count
        && _values.All(p => other._values.TryGetValue(p.Key, out string? v) && string.Equals(v, p.Value, StringComparison.Ordinal));
    public override bool Equals(object? obj) => Equals(obj as ItemData);
    public override int GetHashCode()
    {
        int hash = 0;
        // XOR of per-pair hashes does not depend on enumeration order, so maps that are equal hash
        // alike however they were filled.
        foreach (var (key, value) in _values) hash ^= HashCode.Combine(key, value);
        return hash;
    }
}
