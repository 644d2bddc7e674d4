/*
 * Opens a Bitwarden ZIP export, reads data.json with a size limit, and indexes attachment entries
 * by the item id in their path. With files off, the JSON goes to BitwardenReader.Read with no
 * attachment lookup, and only the number of attachment entries is reported. With files on, Read
 * calls back with each item id, and that item's attachments are taken into a ZipFilePool. The
 * pool's contents go into the result, or are wiped if reading fails.
 */
using System.IO.Compression;

namespace MelveLia.Kdbx;

/// <summary>
/// Reads a Bitwarden ZIP export: <c>data.json</c>, the JSON export, and each item's attachments under
/// <c>attachments/{item id}/{file name}</c>, read through a <see cref="ZipFilePool"/>.
/// </summary>
internal static class BitwardenZipReader
{
    /// <summary>
    /// Caps the archive on disk at 512 MiB; data.json has its own 64 MiB cap, the same as a plain
    /// JSON export.
    /// </summary>
    private const long MaxFileBytes = 512L * 1024 * 1024;
    private const long MaxDataBytes = 64L * 1024 * 1024;
    private const string Attachments = "attachments/";

    public static VaultContents Open(string path, string password, bool kinds, bool files, bool history)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("export not found", path);
        if (info.Length > MaxFileBytes)
            throw new VaultException(VaultError.TooLarge, "that export is implausibly large");

        using var stream = File.OpenRead(path);
        try
        {
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            // Matches by full name, ignoring case, so only a data.json at the archive's root
            // counts; the first match wins.
            var json = archive.Entries.FirstOrDefault(e => e.FullName.Equals("data.json", StringComparison.OrdinalIgnoreCase))
                ?? throw new VaultException(VaultError.UnsupportedFormat, "that zip file has no data.json in it, so it is not a Bitwarden export");
            var data = ReadData(json);

            // The item id is the path between "attachments/" and the file name:
            // "attachments/abc/doc.pdf" gives "abc". Directory entries have an empty Name and are
            // skipped, and the prefix match is case-sensitive.
            var index = archive.Entries
                .Where(e => e.FullName.StartsWith(Attachments, StringComparison.Ordinal) && e.Name.Length > 0)
                .Select(e => (Entry: e, Item: e.FullName[Attachments.Length..^(e.Name.Length + 1)]))
                .ToLookup(e => e.Item, e => e.Entry, StringComparer.Ordinal);

            // Without a pool, the count of indexed attachment entries goes to VaultContents in
            // place of the files.
            if (!files)
            {
                var (entries, warnings, leftOut, vault) = BitwardenReader.Read(data, password, kinds, history, null);
                return new VaultContents(vault with { Format = "bitwarden-zip" }, entries, warnings,
                    index.Sum(g => g.Count()), leftOut: leftOut);
            }

            var pool = new ZipFilePool();
            try
            {
                var (entries, warnings, leftOut, vault) = BitwardenReader.Read(data, password, kinds, history,
                    id => [.. index[id].Select(e => pool.Take(e, e.Name)).Where(a => a is not null)]);
                return new VaultContents(vault with { Format = "bitwarden-zip" }, entries, warnings, 0, pool.ToArray(), leftOut);
            }
            catch
            {
                // Attachments already taken are wiped before rethrowing; on success they pass to
                // the result through ToArray.
                pool.Wipe();
                throw;
            }
        }
        catch (InvalidDataException e)
        {
            // Archive read errors become Corrupt; VaultExceptions thrown above pass through
            // unchanged.
            throw new VaultException(VaultError.Corrupt, "that Bitwarden export is not a readable zip archive", e);
        }
    }

    private static byte[] ReadData(ZipArchiveEntry entry)
    {
        // The declared size comes from the archive itself, so it is checked first, and
        // LimitedStream also bounds the bytes actually read.
        if (entry.Length > MaxDataBytes)
            throw new VaultException(VaultError.TooLarge, "that export's contents are implausibly large");
        using var input = new LimitedStream(entry.Open(), MaxDataBytes);
        using var output = new MemoryStream();
        input.CopyTo(output);
        return output.ToArray();
    }
}
