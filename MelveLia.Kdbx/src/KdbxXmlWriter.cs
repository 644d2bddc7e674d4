using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace MelveLia.Kdbx;

/// <summary>
/// The KeePass XML of a new KDBX 4 database, the shape <see cref="KdbxXml"/> reads back: Meta, one
/// root group named for the database, folders as nested groups, and each entry's strings, tags,
/// times, attachment refs, browser setting and history.
/// </summary>
internal static class KdbxXmlWriter
{
    /// <summary>The document, and the warnings about what could not be written as it was.</summary>
    public static (XDocument Document, IReadOnlyList<string> Warnings) Build(string databaseName,
        IReadOnlyList<VaultWriteEntry> entries, long nowMs, Dictionary<int, int> refToPoolIndex)
    {
        // Packed once, so every group, default time and Meta share one instant.
        string now = KdbxTime.Pack(nowMs);
        var root = Group(databaseName, now);
        // The empty path maps to the root group, which takes entries with no folder.
        var folders = new Dictionary<string, XElement>(StringComparer.Ordinal) { [""] = root };
        var badCodes = 0;

        foreach (VaultWriteEntry item in entries)
        {
            var entry = Entry(item.Entry, item.CreatedAtEpochMs, item.UpdatedAtEpochMs, nowMs, refToPoolIndex, ref badCodes);
            var history = new XElement("History");
            // Stored oldest first, as KeePass keeps it; the model holds them newest first.
            foreach (VaultEntry version in item.Entry.History.Reverse())
            {
                // Unusable codes in history raise no warning.
                var ignored = 0;
                history.Add(Entry(version, item.CreatedAtEpochMs, version.UpdatedAtEpochMs, nowMs, refToPoolIndex, ref ignored));
            }
            if (history.HasElements) entry.Add(history);
            // Trimming slashes lets "/Work/" and "Work" share one group. Missing parents are made
            // first, so "A/B" makes "A" too.
            Folder(folders, item.Entry.Folder.Trim('/'), now).Add(entry);
        }

        var meta = new XElement("Meta",
            new XElement("Generator", "MelveLia"),
            new XElement("DatabaseName", databaseName),
            new XElement("DatabaseNameChanged", now),
            new XElement("RecycleBinEnabled", "False"));
        var document = new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
            new XElement("KeePassFile", meta, new XElement("Root", root, new XElement("DeletedObjects"))));
        IReadOnlyList<string> warnings = badCodes > 0 ? [UnreadableCodes.Line(badCodes)] : [];
        return (document, warnings);
    }

    /// <summary>Encrypts every protected value in document order, the order the reader decrypts them in.</summary>
    public static void Protect(XDocument document, uint innerStreamId, byte[] key)
    {
        // Document order again, matching the reader's Decrypt. Only the exact "True" that String
        // writes is matched.
        using var stream = ProtectedValueStream.Create(innerStreamId, key);
        foreach (var element in document.Descendants())
            if (element.Attribute("Protected")?.Value == "True")
                element.Value = stream.Encrypt(element.Value);
    }

    public static byte[] Serialise(XDocument document)
    {
        using var buffer = new MemoryStream();
        try
        {
            // UTF-8 without a byte-order mark.
            using (var writer = XmlWriter.Create(buffer, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                document.Save(writer);
            return buffer.ToArray();
        }
        finally { CryptographicOperations.ZeroMemory(buffer.GetBuffer()); }
    }

    private static XElement Folder(Dictionary<string, XElement> folders, string path, string now)
    {
        if (folders.TryGetValue(path, out var group)) return group;
        var slash = path.LastIndexOf('/');
        var parent = Folder(folders, slash < 0 ? "" : path[..slash], now);
        group = Group(path[(slash + 1)..], now);
        parent.Add(group);
        return folders[path] = group;
    }

    private static XElement Group(string name, string now) => new("Group",
        Uuid(), new XElement("Name", name), Times(now, now, now, 0));

    private static XElement Entry(VaultEntry entry, long createdMs, long updatedMs, long nowMs,
        Dictionary<int, int> pool, ref int badCodes)
    {
        // Zero or negative times fall back to now.
        string created = KdbxTime.Pack(createdMs > 0 ? createdMs : nowMs);
        string updated = KdbxTime.Pack(updatedMs > 0 ? updatedMs : nowMs);
        string used = KdbxTime.Pack(entry.UsedAtEpochMs > 0 ? entry.UsedAtEpochMs : nowMs);
        var element = new XElement("Entry", Uuid(), Times(created, updated, used, entry.ExpiresAtEpochMs),
            new XElement("Tags", string.Join(";", entry.Tags)),
            String("Title", entry.Title, false),
            String("UserName", entry.Username, false),
            String("Password", entry.Password, true),
            String("URL", entry.Url, false),
            String("Notes", entry.Notes, false));
        foreach (var (key, value) in entry.Fields)
            element.Add(String(key, value, entry.ConcealedFields.Contains(key)));
        if (entry.Totp.Trim().Length > 0)
        {
            // A code that cannot be used is kept as the field it came as, and said so.
            var usable = Totp.IsUsable(entry.Totp);
            if (!usable) badCodes++;
            // A usable code is normalised for the otp field, an unusable one written verbatim;
            // both are protected.
            element.Add(String("otp", usable ? Totp.ForOtpField(entry.Totp) : entry.Totp, true));
        }
        // Only current entries' files were pooled, so a version's ref outside them has no index
        // and is left out.
        foreach (var file in entry.Files)
            if (pool.TryGetValue(file.Ref, out var index))
                element.Add(new XElement("Binary", new XElement("Key", file.Name),
                    new XElement("Value", new XAttribute("Ref", index))));
        if (entry.HiddenFromBrowser)
            element.Add(new XElement("CustomData", new XElement("Item",
                new XElement("Key", "BrowserHideEntry"), new XElement("Value", "true"))));
        return element;
    }

    private static XElement String(string key, string value, bool protect) => new("String",
        new XElement("Key", key),
        protect ? new XElement("Value", new XAttribute("Protected", "True"), value) : new XElement("Value", value));

    private static XElement Times(string created, string updated, string used, long expiresMs) => new("Times",
        new XElement("CreationTime", created),
        new XElement("LastModificationTime", updated),
        new XElement("LastAccessTime", used),
        new XElement("ExpiryTime", expiresMs > 0 ? KdbxTime.Pack(expiresMs) : created),
        new XElement("Expires", expiresMs > 0 ? "True" : "False"),
        new XElement("UsageCount", 0),
        new XElement("LocationChanged", updated));

    /// <summary>
    /// Sixteen GUID bytes, the length RecycleBinUuid and IsUuid expect once decoded.
    /// </summary>
    private static XElement Uuid() => new("UUID", Convert.ToBase64String(Guid.NewGuid().ToByteArray()));
}
