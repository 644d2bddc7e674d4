using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace MelveLia.Crypto;

// The plain exports read in-process (CSV, TSV and KeePass XML), and the words and hand-over for what
// any import read, the importer process's included.
public static partial class VaultImport
{
    // Header names, folded (lower case, letters and digits only), that say which column is which. The
    // exports of KeePassXC, Bitwarden, 1Password, LastPass, Chrome, Firefox and MelveLia itself.
    private static readonly Dictionary<string, string> Columns = new(StringComparer.Ordinal)
    {
        ["title"] = "title", ["name"] = "title", ["account"] = "title",
        ["username"] = "username", ["loginusername"] = "username", ["login"] = "username", ["loginname"] = "username",
        ["password"] = "password", ["loginpassword"] = "password",
        ["url"] = "url", ["loginuri"] = "url", ["website"] = "url", ["uri"] = "url", ["webaddress"] = "url",
        ["notes"] = "notes", ["note"] = "notes", ["extra"] = "notes", ["comments"] = "notes",
        ["totp"] = "totp", ["logintotp"] = "totp", ["otp"] = "totp", ["otpauth"] = "totp",
        ["group"] = "folder", ["folder"] = "folder", ["grouping"] = "folder",
        ["tags"] = "tags", ["favorite"] = "favorite", ["fav"] = "favorite",
        ["type"] = "kind", ["kind"] = "kind", ["fields"] = "fields",
        ["lastmodified"] = "updated", ["timepasswordchanged"] = "updated", ["created"] = "created",
        ["timecreated"] = "created", ["timelastused"] = "used",
        // Bookkeeping of the source that no item keeps.
        ["icon"] = "", ["guid"] = "", ["httprealm"] = "", ["formactionorigin"] = "", ["reprompt"] = "", ["archived"] = "",
    };

    /// <summary>The file's text: UTF-16 with a byte order mark, else UTF-8 (with or without one), else Latin-1.</summary>
    public static string Decode(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // A UTF-16 byte order mark is skipped rather than decoded. Only these two orders are
        // checked.
        if (bytes.AsSpan().StartsWith((byte[])[0xFF, 0xFE])) return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        if (bytes.AsSpan().StartsWith((byte[])[0xFE, 0xFF])) return Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
        var start = bytes.AsSpan().StartsWith((byte[])[0xEF, 0xBB, 0xBF]) ? 3 : 0;
        // Strict UTF-8 throws on any invalid byte. The fallback then decodes the whole array as
        // Latin-1, which accepts every byte, so it cannot fail.
        try { return new UTF8Encoding(false, true).GetString(bytes, start, bytes.Length - start); }
        catch (DecoderFallbackException) { return Encoding.Latin1.GetString(bytes); }
    }

    /// <summary>Reads a CSV, TSV or KeePass XML export, by its name and, failing that, by its first line.</summary>
    public static ImportReport Parse(string text, string name)
    {
        ArgumentNullException.ThrowIfNull(text);
        var extension = Path.GetExtension(name ?? "").ToLowerInvariant();
        // A leading '<' means XML whatever the extension, so an XML file saved as .csv still reads
        // as KeePass.
        if (extension == ".xml" || text.TrimStart().StartsWith('<')) return Xml(text);
        var end = text.IndexOf('\n');
        var firstLine = text.AsSpan(0, end < 0 ? text.Length : end);
        // Tabs win only when the first line has more tabs than commas. "a\tb,c" has one of each
        // and reads as CSV.
        var tabs = extension == ".tsv" || firstLine.Count('\t') > firstLine.Count(',');
        return Delimited(text, tabs ? '\t' : ',', tabs ? "tsv" : "csv");
    }

    /// <summary>One line saying what was read, for the question asked before anything lands.</summary>
    public static string Describe(ImportReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        var count = report.Entries.Count;
        // Invariant grouping gives "1,234 logins read from a CSV export" on every machine.
        var line = $"{count.ToString("N0", CultureInfo.InvariantCulture)} {Noun(report.Entries, count)} read from {report.Format}";
        var files = report.Entries.Sum(e => e.Files.Count);
        return files == 0 ? line + "." : line + (files == 1 ? ", with 1 attached file." : $", with {files} attached files.");
    }

    /// <summary>The host name of a website, or "" when it has none.</summary>
    public static string HostOf(string? url)
    {
        var text = (url ?? "").Trim();
        if (text.Length == 0) return "";
        if (Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Host.Length > 0) return uri.Host;
        // Without a scheme, "example.com/login" gives "example.com". The dot test makes a bare
        // word such as "notes" give "".
        return Uri.TryCreate("https://" + text, UriKind.Absolute, out uri) && uri.Host.Contains('.') ? uri.Host : "";
    }

    /// <summary>"login" or "logins" when every item is a login, else "item" or "items", agreeing with <paramref name="count"/>.</summary>
    public static string Noun(IReadOnlyList<ImportedEntry> entries, int count)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var noun = entries.All(e => e.IsLogin) ? "login" : "item";
        return count == 1 ? noun : noun + "s";
    }

    /// <summary>What the vault's import takes: the items as stored, the passkeys, and each login's files by its id.</summary>
    public static ImportBatch ToBatch(IReadOnlyList<ImportedEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var logins = new List<LoginEntry>();
        var passkeys = new List<ImportedPasskeyRow>();
        var files = new Dictionary<string, ImportedLoginFiles>(StringComparer.Ordinal);
        var usedAt = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var row in entries)
        {
            // A passkey row becomes only a passkey: continue means it adds no item, files or
            // last-used time.
            if (row.Passkey is { } passkey)
            {
                passkeys.Add(new ImportedPasskeyRow(passkey)
                {
                    Notes = row.Entry.Notes,
                    Folder = row.Entry.Folder,
                    Favorite = row.Entry.IsFavorite,
                    CreatedAtEpochMs = row.Entry.CreatedAtEpochMs,
                    UpdatedAtEpochMs = row.Entry.UpdatedAtEpochMs,
                    DeletedAtEpochMs = row.Entry.DeletedAtEpochMs,
                });
                continue;
            }
            var entry = AsStored(row);
            logins.Add(entry);
            // Only logins take files. Files on other kinds are not handed over.
            if (row.IsLogin && row.Files.Count > 0)
                files[entry.Id] = new ImportedLoginFiles(entry.Title, entry.IsDeleted, row.Files, 0);
            // A zero time means the source had none, so no entry is made.
            if (row.UsedAtEpochMs > 0) usedAt[entry.Id] = row.UsedAtEpochMs;
        }
        return new ImportBatch(logins, passkeys, files) { UsedAt = usedAt };
    }

    /// <summary>Zeroes the bytes of every file an import read.</summary>
    public static void WipeFiles(IReadOnlyList<ImportedEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        foreach (var row in entries)
            foreach (var file in row.Files)
                CryptographicOperations.ZeroMemory(file.Bytes);
    }

    private static ImportReport Delimited(string text, char delimiter, string format)
    {
        var rows = Rows(text, delimiter);
        var name = $"a {format.ToUpperInvariant()} export";
        // Empty text gives an empty report and skips the header check.
        if (rows.Count == 0) return new ImportReport(name, []) { SourceFormat = format };
        // An unknown header becomes "field:" plus its trimmed text and turns into a custom field.
        // A header mapped to "" is dropped at the TryAdd below.
        var header = rows[0].Select(h => Columns.GetValueOrDefault(Fold(h), "field:" + h.Trim())).ToList();
        // At least one of these columns must be named. A file with only Title and Notes is
        // refused.
        if (!header.Contains("password") && !header.Contains("username") && !header.Contains("url"))
            throw new ImportFormatException($"That {format.ToUpperInvariant()} has no Password, Username or URL column, so MelveLia cannot tell "
                + "which column is which. Export it again with its header row.");

        var entries = new List<ImportedEntry>();
        var repeated = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var masked = false;
        foreach (var row in rows.Skip(1))
        {
            // Blank lines, including the single empty cell a bare line break makes, are skipped.
            if (row.All(string.IsNullOrWhiteSpace)) continue;
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            var fields = new List<CustomField>();
            // A short row leaves its later columns unset. Cells past the header's width are
            // dropped.
            for (var i = 0; i < header.Count && i < row.Count; i++)
            {
                if (header[i].StartsWith("field:", StringComparison.Ordinal))
                {
                    if (row[i].Length > 0) fields.Add(new CustomField(header[i][6..], row[i], false));
                }
                else if (header[i].Length > 0) values.TryAdd(header[i], row[i]);
            }
            // Each "Name: value" line splits at its first ": ". A line that starts with ": " or
            // has none is skipped.
            if (values.GetValueOrDefault("fields") is { Length: > 0 } lines)
                foreach (var line in lines.Split('\n'))
                    if (line.IndexOf(": ", StringComparison.Ordinal) is var at and > 0)
                        fields.Add(new CustomField(line[..at], line[(at + 2)..].TrimEnd('\r'), false));
            // Set before the repeat test, so a repeated row with fields still sets it.
            masked |= fields.Count > 0;
            var entry = Entry(values, fields);
            // The raw cells are joined with U+001F so cell boundaries stay apart: ["a,b","c"] and
            // ["a","b,c"] differ. Only an exact repeat is caught, and the first copy is kept.
            if (!seen.Add(string.Join('\u001f', row))) { repeated.Add(entry.Title); continue; }
            entries.Add(new ImportedEntry(entry) { UsedAtEpochMs = Time(values.GetValueOrDefault("used")) });
        }
        return new ImportReport(name, entries)
        {
            SourceFormat = format,
            Repeated = repeated,
            MaskedUnknown = masked,
        };
    }

    // One row's columns as an item; a known kind other than a login takes the fields that are its own.
    private static LoginEntry Entry(Dictionary<string, string> values, List<CustomField> fields)
    {
        string Value(string key) => values.GetValueOrDefault(key, "");
        // "1" and "2" are numeric type codes. An unknown kind reads as a login rather than failing
        // the row.
        var kind = Value("kind").Trim().ToLowerInvariant() switch
        {
            "" or "login" or "1" => ItemKinds.Login,
            "note" or "securenote" or "2" => ItemKinds.Note,
            var named when ItemKinds.IsKnown(named) => named,
            _ => ItemKinds.Login,
        };
        var own = ItemKinds.Find(kind)?.Fields.Select(f => f.Key).ToHashSet(StringComparer.Ordinal) ?? [];
        // A login keeps every field as a custom field. Another kind moves the fields its
        // definition names into Data.
        var data = fields.Where(f => kind != ItemKinds.Login && own.Contains(f.Name)).ToDictionary(f => f.Name, f => f.Value);
        var rest = fields.Where(f => !data.ContainsKey(f.Name)).ToList();
        var tags = ItemTags.Split(Value("tags")).ToList();
        // A true-looking favorite cell becomes the favorite tag.
        if (Value("favorite").Trim().ToLowerInvariant() is "1" or "true" or "yes" or "x") tags.Add(ItemTags.FavoriteTag);
        return new LoginEntry
        {
            Id = Guid.NewGuid().ToString(),
            Kind = kind,
            Title = Value("title"),
            Username = Value("username"),
            Password = Value("password"),
            Url = Value("url"),
            Notes = Value("notes"),
            TotpSecret = Value("totp"),
            Folder = Value("folder").Trim('/'),
            Tags = new TagList(tags),
            Data = data.Count == 0 ? ItemData.Empty : new ItemData(data),
            CustomFields = rest.Count == 0 ? null : new FieldList(rest),
            UpdatedAtEpochMs = Time(Value("updated")),
            CreatedAtEpochMs = Time(Value("created")),
        };
    }

    // A time as the exports write it: epoch seconds or milliseconds, or an ISO 8601 date.
    private static long Time(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        // NumberStyles.None refuses signs and spaces, so such text falls through to the date
        // parse.
        if (long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
            return number < 100_000_000_000 ? number * 1000 : number;
        // A date with no offset is taken as UTC. Text that parses as neither gives 0.
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            ? at.ToUnixTimeMilliseconds() : 0;
    }

    /// <summary>
    /// "Login Username" and "login_username" both fold to "loginusername".
    /// </summary>
    private static string Fold(string header) =>
        new([.. header.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant)]);

    // RFC 4180: quoted cells may hold the delimiter, quotes doubled, and line breaks.
    private static List<List<string>> Rows(string text, char delimiter)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                // Inside quotes, a doubled quote is one quote, and a lone quote closes the cell.
                // Later text before the delimiter is still appended.
                if (c != '"') cell.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"' && cell.Length == 0) quoted = true;
            else if (c == delimiter) { row.Add(cell.ToString()); cell.Clear(); }
            else if (c == '\n' || c == '\r')
            {
                // CRLF is one break, and a lone CR also ends the row.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(cell.ToString()); cell.Clear();
                rows.Add(row); row = [];
            }
            else cell.Append(c);
        }
        // Keeps a last row with no final line break. A trailing delimiter adds an empty last cell.
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
        // An unclosed quote would otherwise swallow the rest of the file into one cell.
        if (quoted) throw new ImportFormatException("That file ends inside a quoted cell, so it was cut short. Export it again.");
        return rows;
    }

    // KeePass 2 and KeePassXC "Unencrypted XML": groups become folders, protected strings concealed
    // fields, the recycle bin's entries binned items, and attachments files.
    private static ImportReport Xml(string text)
    {
        XDocument document;
        try { document = XDocument.Parse(text); }
        catch (XmlException e) { throw new ImportFormatException("That XML file could not be read: " + e.Message); }
        // The root must be KeePassFile, with a Root holding a top Group. The top group's own name
        // never becomes a folder.
        if (document.Root?.Name != "KeePassFile" || document.Root.Element("Root")?.Element("Group") is not { } top)
            throw new ImportFormatException("That XML file is not a KeePass export. In KeePassXC use Database ▸ Export ▸ Unencrypted XML.");

        var meta = document.Root.Element("Meta");
        var bin = meta?.Element("RecycleBinUUID")?.Value;
        var binaries = meta?.Element("Binaries")?.Elements("Binary")
            .ToDictionary(b => (string?)b.Attribute("ID") ?? "", Binary) ?? [];
        var entries = new List<ImportedEntry>();
        var shortened = 0;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        void Walk(XElement group, string folder, bool binned)
        {
            foreach (var item in group.Elements("Entry"))
            {
                var strings = item.Elements("String").ToDictionary(s => s.Element("Key")?.Value ?? "", s => s.Element("Value"));
                string Value(string key) => strings.GetValueOrDefault(key)?.Value ?? "";
                var times = item.Element("Times");
                // The standard keys fill the item itself. Any other string becomes a custom field,
                // concealed when ProtectInMemory is "True".
                var fields = strings.Where(s => s.Key is not ("Title" or "UserName" or "Password" or "URL" or "Notes" or "otp") && s.Value is not null)
                    .Select(s => new CustomField(s.Key, s.Value!.Value, (string?)s.Value.Attribute("ProtectInMemory") == "True")).ToList();
                var files = item.Elements("Binary")
                    .Select(b => (Name: b.Element("Key")?.Value ?? "", Ref: (string?)b.Element("Value")?.Attribute("Ref") ?? ""))
                    .Where(b => binaries.ContainsKey(b.Ref))
                    .Select(b => new ImportedFile(b.Name, binaries[b.Ref].LongLength, (byte[])binaries[b.Ref].Clone())).ToList();
                // History entries are not imported. The count feeds the shortened warning.
                if (item.Element("History")?.Elements("Entry").Any() == true) shortened++;
                var entry = new LoginEntry
                {
                    Id = Guid.NewGuid().ToString(),
                    Title = Value("Title"),
                    Username = Value("UserName"),
                    Password = Value("Password"),
                    Url = Value("URL"),
                    Notes = Value("Notes"),
                    TotpSecret = Value("otp"),
                    Folder = folder,
                    Tags = new TagList(ItemTags.Split(item.Element("Tags")?.Value)),
                    CustomFields = fields.Count == 0 ? null : new FieldList(fields),
                    CreatedAtEpochMs = XmlTime(times?.Element("CreationTime")),
                    UpdatedAtEpochMs = XmlTime(times?.Element("LastModificationTime")),
                    ExpiresAtMs = times?.Element("Expires")?.Value == "True" ? XmlTime(times.Element("ExpiryTime")) : 0,
                    DeletedAtEpochMs = binned ? Math.Max(1, Math.Min(now, XmlTime(times?.Element("LocationChanged")))) : 0,
                };
                entries.Add(new ImportedEntry(entry) { Files = files, UsedAtEpochMs = XmlTime(times?.Element("LastAccessTime")) });
            }
            foreach (var child in group.Elements("Group"))
            {
                var name = child.Element("Name")?.Value ?? "";
                // Folders nest with "/". Everything below the recycle bin group stays binned, and
                // with no bin UUID nothing is.
                Walk(child, folder.Length == 0 ? name : folder + "/" + name, binned || (bin is { Length: > 0 } && child.Element("UUID")?.Value == bin));
            }
        }

        Walk(top, "", false);
        return new ImportReport("a KeePass XML export", entries)
        {
            SourceFormat = "keepass-xml",
            FilesInExport = entries.Sum(e => e.Files.Count),
            Shortened = shortened,
            Warnings = shortened == 0 ? [] : [ImportLimits.ShortenedLine(shortened)],
        };
    }

    // A KeePass attachment: Base64, gzipped when it says so.
    private static byte[] Binary(XElement binary)
    {
        var bytes = Convert.FromBase64String(binary.Value.Trim());
        // Only Compressed="True" is gunzipped. Any other value returns the Base64 bytes as they
        // are.
        if ((string?)binary.Attribute("Compressed") != "True") return bytes;
        using var unzip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
        using var plain = new MemoryStream();
        unzip.CopyTo(plain);
        return plain.ToArray();
    }

    // KeePass writes times either as ISO 8601 or, in KDBX 4 files, as Base64 seconds since the year 1.
    private static long XmlTime(XElement? time)
    {
        var text = time?.Value.Trim();
        if (string.IsNullOrEmpty(text)) return 0;
        // Times before 1970 clamp to 0.
        if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at))
            return Math.Max(0, at.ToUnixTimeMilliseconds());
        var raw = new byte[8];
        // Only exactly 8 decoded bytes, little-endian, are taken as the binary form.
        if (!Convert.TryFromBase64String(text, raw, out var length) || length != 8) return 0;
        // 62135596800 is the seconds from the year 1 to 1970, so that value itself gives 0, which
        // means unset.
        var seconds = BinaryPrimitives.ReadInt64LittleEndian(raw) - 62135596800L;
        return seconds > 0 ? seconds * 1000 : 0;
    }
}
