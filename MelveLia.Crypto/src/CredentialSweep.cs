/*
 * Immutable records that group duplicate login entries under a shared key, and gather entries that
 * share a site key.
 */
namespace MelveLia.Crypto;

public sealed record DuplicateGroup(
    DuplicateBasis Basis,
    string Key,
    IReadOnlyList<LoginEntry> Copies,
    bool PasswordsMatch,
    bool NewestKnown,
    IReadOnlyList<string> OtherUrls,
    string? CannotMerge)
{
    /// <summary>
    /// The first copy is the one kept, so an empty Copies list makes this throw.
    /// </summary>
    public LoginEntry Keep => Copies[0];
    /// <summary>
    /// Any non-null CannotMerge text blocks merging.
    /// </summary>
    public bool CanMerge => CannotMerge is null;
}

public sealed record RelatedAccounts(string SiteKey, IReadOnlyList<LoginEntry> Entries);
