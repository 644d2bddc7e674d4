namespace MelveLia.Crypto;

/// <summary>
/// What a title check concluded about one entry, and the act of carrying it out.
/// </summary>
public sealed record TitleFix(LoginEntry Entry, string NewTitle, string ShownTitle,
    IReadOnlyList<TitleSecret> Secrets, KnownSite? Site, string? CannotFix)
{
    /// <summary>True when the fix moves secrets out of the title into fields.</summary>
    public bool MovesSecrets => Secrets.Count > 0;

    /// <summary>
    /// The same entry with the fix applied.
    /// </summary>
    /// <remarks>
    /// Fields are only added, never overwritten. A field with the same name and
    /// value is skipped; a field whose name is already taken is added with
    /// " (from title)" after its name.
    /// </remarks>
    public LoginEntry Fixed()
    {
        if (CannotFix is { } reason) throw new InvalidOperationException(reason);
        // With no secrets, only the title changes and the fields stay as they are.
        if (!MovesSecrets) return Entry with { Title = NewTitle };

        // A null field list is treated as empty, and existing fields are copied before any are
        // added.
        var fields = new List<CustomField>(Entry.CustomFields ?? FieldList.Empty);
        foreach (var secret in Secrets)
            if (!fields.Any(f => string.Equals(f.Name.Trim(), secret.Field, StringComparison.OrdinalIgnoreCase)
                              && f.Value == secret.Value))
            {
                // Names match after trimming and ignoring case, so an existing " pin " holding
                // 1234 and a secret PIN 5678 yields "PIN (from title)". Secrets added earlier in
                // this loop count too.
                var collides = fields.Any(f => string.Equals(f.Name.Trim(), secret.Field, StringComparison.OrdinalIgnoreCase));
                fields.Add(new CustomField(collides ? $"{secret.Field} (from title)" : secret.Field, secret.Value, true));
            }
        return Entry with { Title = NewTitle, CustomFields = new FieldList(fields) };
    }
}
