namespace MelveLia.Crypto;

/// <summary>What one import hands the vault: the entries, passkeys and files it read.</summary>
public sealed record ImportBatch(IReadOnlyList<LoginEntry> Logins, IReadOnlyList<ImportedPasskeyRow> Passkeys,
    IReadOnlyDictionary<string, ImportedLoginFiles> Files)
{
    /// <summary>Whether the source could not say which custom fields are concealed.</summary>
    public bool MaskedUnknown { get; init; }

    /// <summary>When each entry was last used in the source, by the entry's id there.</summary>
    public IReadOnlyDictionary<string, long> UsedAt { get; init; } = new Dictionary<string, long>();

    /// <summary>
    /// Only logins and passkeys count; files ride on logins.
    /// </summary>
    public int Count => Logins.Count + Passkeys.Count;

    /// <summary>Zero the file contents read into memory.</summary>
    public void WipeFiles()
    {
        // Zeroes the bytes in place. Read them before this, since afterwards they hold zeros.
        foreach (ImportedLoginFiles login in Files.Values)
            foreach (ImportedFile file in login.Files)
                file.Bytes.Wipe();
    }
}
