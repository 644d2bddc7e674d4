namespace MelveLia.Crypto;

/// <summary>The words around a CSV export, which leaves every password in the clear.</summary>
public static class CsvExportWords
{
    /// <summary>Said before the passphrase is asked for.</summary>
    public static string Warning(string contents) =>
        $"The CSV file will hold {contents} in plain text, passwords included. Anyone and any program that can " +
        "open the file can read them. Import it where it is going, then delete it.";

    /// <summary>Said once the file is written: what it holds, where, and what it left out.</summary>
    public static string Wrote(CsvExportSet set, string fileName)
    {
        ArgumentNullException.ThrowIfNull(set);
        var said = $"Wrote {set.Contents()} to {fileName}. It is not encrypted: delete it once it has done its job.";
        return set.LeftOut() is { } left ? said + "\n" + left : said;
    }

    /// <summary>Whether the file was saved inside one of the synced folders (OneDrive and the like).</summary>
    public static bool InSyncedFolder(string path, IEnumerable<string?> syncedFolders)
    {
        ArgumentNullException.ThrowIfNull(syncedFolders);
        string full = Path.GetFullPath(path);
        return syncedFolders.Where(f => !string.IsNullOrWhiteSpace(f)).Any(folder =>
            full.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder!)) + Path.DirectorySeparatorChar,
                            StringComparison.OrdinalIgnoreCase));
    }
}
