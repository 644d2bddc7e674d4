using System.IO.Compression;
using System.Text.Json;

namespace MelveLia.Kdbx;

/// <summary>
/// Reads a 1Password 1PUX export: a zip whose content lives in
/// <c>export.data</c>. Nothing in it is encrypted by 1Password - the
/// export is a plain interchange format, and a password manager's own
/// locked file is not part of it.
/// </summary>
public static class OnePuxReader
{
    /// <summary>
    /// Bounds the file on disk, and also caps the attachment pool.
    /// </summary>
    private const long MaxFileBytes = 512L * 1024 * 1024;
    /// <summary>
    /// Bounds export.data once unpacked.
    /// </summary>
    private const long MaxExportDataBytes = 64L * 1024 * 1024;
    private const string ExportData = "export.data";
    private const string Files = "files/";

    /// <summary>Reads an export from a file.</summary>
    public static VaultContents Open(string path, bool kinds = false, bool files = false,
        bool history = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        FileInfo info = new(path);
        if (!info.Exists)
        {
            throw new FileNotFoundException("export not found", path);
        }

        // A 1Password export is the user's own content, and is larger than a
        // single secrets file because the item contents are inline. Bound it
        // anyway - an unbounded decompression is how zip files are turned
        // into memory exhaustion.
        if (info.Length > MaxFileBytes)
        {
            throw new VaultException(VaultError.TooLarge,
                "that export is implausibly large");
        }

        using FileStream stream = File.OpenRead(path);
        return Open(stream, kinds, files, history);
    }

    /// <summary>Reads an export from a stream.</summary>
    public static VaultContents Open(Stream stream, bool kinds = false, bool files = false,
        bool history = false)
    {
        ArgumentNullException.ThrowIfNull(stream);
        try
        {
            // An InvalidDataException from any stage of reading is reported as a damaged file.
            return ReadArchive(stream, kinds, files, history);
        }
        catch (InvalidDataException ex)
        {
            throw new VaultException(VaultError.Corrupt,
                "that .1pux file is damaged", ex);
        }
    }

    private static VaultContents ReadArchive(Stream stream, bool kinds, bool files,
        bool history)
    {
        using ZipArchive archive = OpenArchive(stream);
        byte[] utf8 = ReadExportData(archive);
        using JsonDocument document = Parse(utf8);

        VaultInfo info = new("1pux", "none", "none");
        // Without files, no resolver is passed and no pool is made, so every attachment is only
        // counted.
        if (!files)
        {
            (IReadOnlyList<VaultEntry> entries, IReadOnlyList<string> uncertain, int attachments,
                    VaultContents.LeftOut leftOut) =
                OnePuxJson.Read(document.RootElement, kinds, file: null, history);
            return new VaultContents(info, entries, uncertain, attachments, null, leftOut);
        }

        // Any failure wipes whatever the pool has gathered so far; on success its contents pass to
        // the result.
        ZipFilePool pool = new(MaxFileBytes);
        try
        {
            Dictionary<string, List<(ZipArchiveEntry Entry, string Name)>> index = Index(archive);
            (IReadOnlyList<VaultEntry> entries, IReadOnlyList<string> uncertain, int attachments,
                VaultContents.LeftOut leftOut) =
                OnePuxJson.Read(document.RootElement, kinds,
                    descriptor => Take(descriptor, index, pool), history);
            return new VaultContents(info, entries, uncertain, attachments, pool.ToArray(), leftOut);
        }
        catch
        {
            pool.Wipe();
            throw;
        }
    }

    /// <summary>
    /// Opens an export as a zip, naming one that will not open as damaged.
    /// </summary>
    internal static ZipArchive OpenArchive(Stream stream)
    {
        try
        {
            // The caller's stream stays open after the archive is disposed; the stream's owner
            // closes it.
            return new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        }
        catch (InvalidDataException ex)
        {
            throw new VaultException(VaultError.Corrupt,
                "that .1pux file is not a readable zip archive", ex);
        }
    }

    private static byte[] ReadExportData(ZipArchive archive)
    {
        // The name match ignores case, and the first such entry wins.
        ZipArchiveEntry entry = archive.Entries
            .FirstOrDefault(e => string.Equals(e.FullName, ExportData, StringComparison.OrdinalIgnoreCase))
            ?? throw new VaultException(VaultError.UnsupportedFormat,
                "that zip file has no export.data in it, so it is not a 1Password 1PUX export");

        // The declared size is only a cheap early refusal. The archive's own header cannot be
        // relied on, so LimitedStream bounds the bytes actually unpacked.
        if (entry.Length > MaxExportDataBytes)
        {
            throw new VaultException(VaultError.TooLarge,
                "that export's contents are implausibly large");
        }

        try
        {
            using LimitedStream input = new(entry.Open(), MaxExportDataBytes);
            using MemoryStream output = new();
            input.CopyTo(output);
            return output.ToArray();
        }
        catch (InvalidDataException ex)
        {
            throw new VaultException(VaultError.Corrupt,
                "that .1pux file's contents could not be unpacked", ex);
        }
    }

    /// <summary>
    /// Indexes the <c>files/</c> part of the archive by the document each
    /// one belongs to. A file is stored as
    /// <c>files/{documentId}_{name}</c>, so its owner is recovered from its
    /// name rather than from where it sits.
    /// </summary>
    private static Dictionary<string, List<(ZipArchiveEntry Entry, string Name)>> Index(
        ZipArchive archive)
    {
        Dictionary<string, List<(ZipArchiveEntry Entry, string Name)>> index =
            new(StringComparer.Ordinal);

        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // The prefix match ignores case. The folder entry itself and names with no id before
            // an underscore are skipped.
            if (!entry.FullName.StartsWith(Files, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            string name = entry.FullName[Files.Length..];
            int separator = name.IndexOf('_');
            if (separator <= 0)
            {
                continue;
            }
            // Split at the first underscore, so an id cannot hold one but a file name can:
            // "files/abc_report_v2.pdf" gives id "abc" and name "report_v2.pdf".
            string documentId = name[..separator];
            if (!index.TryGetValue(documentId, out List<(ZipArchiveEntry, string)>? items))
            {
                index[documentId] = items = [];
            }
            // The rest of the name is the file's own name, as it was held in 1Password.
            items.Add((entry, name[separator..].TrimStart('_')));
        }
        return index;
    }

    /// <summary>
    /// Opens the file a descriptor points at: found by its document id,
    /// then by its file name among that document's files.
    /// </summary>
    private static VaultAttachment? Take(JsonElement descriptor,
        Dictionary<string, List<(ZipArchiveEntry Entry, string Name)>> index, ZipFilePool pool)
    {
        string documentId = String(descriptor, "documentId").Trim();
        if (documentId.Length == 0
            || !index.TryGetValue(documentId, out List<(ZipArchiveEntry Entry, string Name)>? items))
        {
            return null;
        }

        string wanted = String(descriptor, "fileName");
        (ZipArchiveEntry Entry, string Name) match = items.FirstOrDefault(
            i => string.Equals(i.Name, wanted, StringComparison.Ordinal));
        if (match.Entry is null && items.Count == 1)
        {
            // A document with a single file is that file, whatever name it
            // was given.
            match = items[0];
        }
        if (match.Entry is null)
        {
            return null;
        }

        return pool.Take(match.Entry,
            wanted.Trim().Length > 0 ? wanted : match.Name);
    }

    private static string String(JsonElement parent, string property)
    {
        // Callers pass only objects, which TryGetProperty requires.
        return parent.TryGetProperty(property, out JsonElement element)
               && element.ValueKind == JsonValueKind.String
            ? JsonText.String(element)
            : "";
    }

    private static JsonDocument Parse(byte[] utf8)
    {
        try
        {
            return JsonDocument.Parse(utf8);
        }
        catch (JsonException ex)
        {
            throw new VaultException(VaultError.Corrupt,
                "that export's export.data could not be read as JSON", ex);
        }
    }
}
