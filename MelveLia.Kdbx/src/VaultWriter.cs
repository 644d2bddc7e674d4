namespace MelveLia.Kdbx;

/// <summary>
/// The direction opposite <see cref="VaultReader"/>: records back to bytes a
/// client recognises.
/// </summary>
public static class VaultWriter
{
    /// <summary>The formats the writer is allowed to claim.</summary>
    public static readonly string[] Formats = { "kdbx4" };

    /// <summary>Whether <paramref name="format"/> has a writer at all.</summary>
    public static bool CanWrite(string format)
    {
        // Exact, case-sensitive match; a null format gives false rather than throwing.
        return Array.IndexOf(Formats, format) >= 0;
    }

    /// <summary>
    /// Serialize <paramref name="entries"/> in the requested format.
    /// </summary>
    public static VaultFile Write(string format, IReadOnlyList<VaultWriteEntry> entries, KdbxCredentials credentials,
        KdbxWriteOptions options = null,
        IReadOnlyDictionary<int, byte[]> files = null)
    {
        ArgumentNullException.ThrowIfNull(format);
        if (!CanWrite(format))
        {
            throw new VaultException(VaultError.UnsupportedFormat,
                "MelveLia cannot write that format: " + format, null);
        }
        // Only kdbx4 passes CanWrite, so the format needs no further dispatch here.
        return KdbxWriter.Write(entries, credentials, options, files);
    }
}
