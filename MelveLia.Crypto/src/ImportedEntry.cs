namespace MelveLia.Crypto;

/// <summary>One item an import read: the entry as read, its files, or the passkey it is.</summary>
public sealed record ImportedEntry(LoginEntry Entry)
{
    public IReadOnlyList<ImportedFile> Files { get; init; } = [];
    public ImportedPasskey? Passkey { get; init; }

    /// <summary>When the source last saw it used, epoch milliseconds, or 0 when it did not say.</summary>
    public long UsedAtEpochMs { get; init; }

    public string Title => Entry.Title;
    public string Url => Entry.Url;

    /// <summary>
    /// A row carrying a passkey never counts as a login, whatever its entry says.
    /// </summary>
    public bool IsLogin => Passkey is null && Entry.IsLogin;
}
