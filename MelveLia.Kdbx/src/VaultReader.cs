namespace MelveLia.Kdbx;

/// <summary>
/// The one door into a vault export, whatever produced it.
/// </summary>
public static class VaultReader
{
    /// <summary>
    /// The formats an attachment is worth reading out of.
    /// </summary>
    public static readonly string[] FileFormats = { "kdbx4", "1pux", "bitwarden-zip" };

    /// <summary>
    /// Open the vault export at <paramref name="path"/> as the records of
    /// the requested format.
    /// </summary>
    /// <param name="format">
    /// A known format name, or <c>"auto"</c> to let the content decide.
    /// </param>
    /// <param name="path">The export itself.</param>
    /// <param name="password">
    /// The KeePass password for KDBX, or the account's for 1Password and
    /// Bitwarden.
    /// </param>
    /// <param name="keyFilePath">
    /// An optional KDBX key file paired with the password.
    /// </param>
    /// <param name="kinds">
    /// Whether to decide what each item is.
    /// </param>
    /// <param name="files">
    /// Whether to carry file attachments.
    /// </param>
    /// <param name="history">
    /// Whether to carry item history.
    /// </param>
    public static VaultContents Open(string format, string path, string password, string keyFilePath = null, bool kinds = false, bool files = false, bool history = false)
    {
        ArgumentNullException.ThrowIfNull(format);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(password);

        // "auto" is the caller saying it does not know, so it still has to be
        // knowable.
        if (format != "auto" && !VaultFormat.IsKnown(format))
        {
            // An unknown name is rejected before detection, so a misspelt format never falls
            // through to sniffing the file.
            throw new VaultException(VaultError.UnsupportedFormat, "unknown format: " + format, null);
        }
        // Detect may return a name with no arm below; the default arm reports it.
        string resolved = format == "auto" ? VaultFormat.Detect(path) : format;

        // A key file only exists for KeePass.
        if (keyFilePath is { Length: > 0 } && resolved != "kdbx4")
        {
            throw new VaultException(VaultError.UnsupportedFormat,
                "only a KeePass database uses a key file; this export is unlocked by its password alone", null);
        }

        // 1pux gets no password, and bitwarden-json gets no files flag, in line with its absence
        // from FileFormats.
        return resolved switch
        {
            "kdbx4" => OpenKdbx(path, password, keyFilePath, files, history),
            "1pux" => OnePuxReader.Open(path, kinds, files, history),
            "bitwarden-json" => BitwardenReader.Open(path, password, kinds, history),
            "bitwarden-zip" => BitwardenZipReader.Open(path, password, kinds, files, history),
            _ => throw new VaultException(VaultError.UnsupportedFormat, "unknown format: " + resolved, null),
        };
    }

    private static VaultContents OpenKdbx(string path, string password, string keyFilePath, bool files, bool history)
    {
        using KdbxCredentials credentials = keyFilePath is { Length: > 0 } keyFile
            ? KdbxCredentials.FromPasswordAndKeyFile(password.AsSpan(), keyFile)
            : KdbxCredentials.FromPassword(password.AsSpan());
        // The credentials are disposed as soon as this returns, so the reader must be finished
        // with them by then.
        return KdbxReader.Open(path, credentials, files, history);
    }
}

/// <summary>A URL an item answers for, with its match rule.</summary>
public sealed record VaultWebsite(string Url, string Match, string Was = "");
