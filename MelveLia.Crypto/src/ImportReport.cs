namespace MelveLia.Crypto;

/// <summary>
/// What reading one file found, before any of it lands: the items, what the file was, and what was
/// left behind or said along the way. The import page words it; <see cref="VaultImport.ToBatch"/> hands
/// the items to the vault.
/// </summary>
public sealed record ImportReport(string Format, IReadOnlyList<ImportedEntry> Entries)
{
    /// <summary>The format name the file was read as ("csv", "keepass-xml", "kdbx4", "1pux", …).</summary>
    public string SourceFormat { get; init; } = "";

    /// <summary>
    /// Messages gathered while reading the file, for the import page to show; empty when reading
    /// said nothing.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>The titles of rows the file held more than once, read once.</summary>
    public IReadOnlyList<string> Repeated { get; init; } = [];

    /// <summary>Whether the file could not say which custom fields are concealed.</summary>
    public bool MaskedUnknown { get; init; }

    /// <summary>Every file the source carried.</summary>
    public int FilesInExport { get; init; }

    /// <summary>Files on items other than logins, which are not kept.</summary>
    public int FilesOnItems { get; init; }

    /// <summary>Files on passkeys, which are not kept.</summary>
    public int FilesOnPasskeys { get; init; }

    /// <summary>Items that came with less than the file held (earlier versions left behind).</summary>
    public int Shortened { get; init; }
}
