namespace MelveLia.Crypto;

/// <summary>A passkey as an import brings it: the relying party, the credential and its private key.</summary>
public sealed record ImportedPasskey(string RpId, string CredentialId, string UserHandle, string UserName,
    string PrivateKey, string Title);

/// <summary>An imported passkey with the item fields it came with.</summary>
public sealed record ImportedPasskeyRow(ImportedPasskey Passkey)
{
    public string Notes { get; init; } = "";
    public string Folder { get; init; } = "";
    public bool Favorite { get; init; }
    /// <summary>
    /// These times are epoch milliseconds, like UsedAtEpochMs on ImportedEntry.
    /// </summary>
    public long CreatedAtEpochMs { get; init; }
    public long UpdatedAtEpochMs { get; init; }
    public long DeletedAtEpochMs { get; init; }
}
