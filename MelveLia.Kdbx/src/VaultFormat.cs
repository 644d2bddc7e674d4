using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;

namespace MelveLia.Kdbx;

/// <summary>
/// How a vault file identifies itself, so the panel can say what it found ("KDBX 4, 318 entries") rather
/// than presenting a generic picker, and so an importer can refuse an unknown file up front rather than three layers down.
/// </summary>
public static class VaultFormat
{
    public static readonly string[] All = ["kdbx4", "1pux", "bitwarden-json", "bitwarden-zip"];

    public static bool IsKnown(string format) => Array.IndexOf(All, format) >= 0;

    public static string Detect(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var f = File.OpenRead(path);
        return Detect(f);
    }

    public static string Detect(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var head = new byte[8192];
        var read = 0;
        // Read may return fewer bytes than asked, so this loops until 8192 bytes or end of stream.
        // An empty file leaves the span empty and ends at the throw.
        while (read < head.Length) { var n = stream.Read(head, read, head.Length - read); if (n == 0) break; read += n; }

        var span = head.AsSpan(0, read);
        // Stripped before every check, so a JSON export saved with a BOM is still recognised.
        if (span.StartsWith(Utf8Bom)) span = span[Utf8Bom.Length..];

        if (span.Length >= 8 &&
            BinaryPrimitives.ReadUInt32LittleEndian(span) == 0x9AA2D903 &&
            BinaryPrimitives.ReadUInt32LittleEndian(span[4..]) == 0xB54BFB67)
            return "kdbx4";

        if (span.StartsWith(ZipSignature)) return WhichZip(stream);
        if (LooksLikeBitwardenJson(span)) return "bitwarden-json";

        throw new VaultException(VaultError.UnsupportedFormat,
            "MelveLia does not recognise that file. It reads KeePass .kdbx databases, 1Password .1pux exports, and Bitwarden .json and .zip exports.");
    }

    /// <summary>A 1Pux is a zip holding an <c>export.data</c>; a Bitwarden account export is the same container holding a <c>data.json</c>. Both read, so both are accepted here, and the panel shows whichever arrived.</summary>
    private static string WhichZip(Stream stream)
    {
        // Entries cannot be listed without seeking back to the start, so any zip from such a
        // stream is reported as 1pux.
        if (!stream.CanSeek)
            return "1pux";

        stream.Position = 0;
        ZipArchive archive;
        try { archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true); }
        catch (InvalidDataException) { return "1pux"; }
        using (archive)
        {
            // Checked first, so a zip holding both names is 1pux. Names must sit at the archive
            // root.
            if (archive.Entries.Any(e => e.FullName.Equals("export.data", StringComparison.OrdinalIgnoreCase)))
                return "1pux";
            if (archive.Entries.Any(e => e.FullName.Equals("data.json", StringComparison.OrdinalIgnoreCase)))
                return "bitwarden-zip";
        }

        throw new VaultException(VaultError.UnsupportedFormat,
            "that zip file is not an export MelveLia reads: it has neither a 1Password export.data nor a Bitwarden data.json in it");
    }

    /// <summary>Bitwarden's JSON exports name "encrypted" at the top level, and a password-protected one names "passwordProtected" or "encKeyValidation_DO_NOT_EDIT". A bare "{" is not enough to call it Bitwarden.</summary>
    private static bool LooksLikeBitwardenJson(ReadOnlySpan<byte> prefix)
    {
        // Not the final block, because the 8192-byte prefix may stop mid-document. Read then
        // returns false, so a marker past the prefix is missed.
        var reader = new Utf8JsonReader(prefix, isFinalBlock: false, state: default);
        try
        {
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
                return false;
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject && reader.CurrentDepth == 0) break;
                // Depth 1 holds the top-level object's own properties, so an "encrypted" inside a
                // nested item does not count.
                if (reader.TokenType == JsonTokenType.PropertyName && reader.CurrentDepth == 1 &&
                    (reader.ValueTextEquals("encrypted") || reader.ValueTextEquals("passwordProtected") || reader.ValueTextEquals("encKeyValidation_DO_NOT_EDIT")))
                    return true;
            }
        }
        catch (JsonException) { }
        return false;
    }

    private static readonly byte[] ZipSignature = [0x50, 0x4B, 0x03, 0x04];
    private static readonly byte[] Utf8Bom = [0xEF, 0xBB, 0xBF];
}
