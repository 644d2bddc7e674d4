namespace MelveLia.Crypto;

/// <summary>An item's custom fields in order, compared by value.</summary>
public sealed class FieldList(IEnumerable<CustomField> fields) : EquatableList<CustomField>(fields)
{
    /// <summary>
    /// One shared empty list; it stands in wherever an entry's fields are null.
    /// </summary>
    public static FieldList Empty { get; } = new([]);
}
