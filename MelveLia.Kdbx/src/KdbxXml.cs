using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace MelveLia.Kdbx;

/// <summary>
/// The decrypted payload of a KeePass file: an XML tree of groups and
/// entries. Wire format = KeePass 2.x KDBX3 and KDBX4, where the XML is
/// the same in both.
///
/// The format, abridged to what reading needs:
///
/// <code>
/// &lt;Root&gt;
///   &lt;Group&gt;                      top-level folders (plus the implicit root group)
///     &lt;Name&gt;, &lt;Notes&gt;, &lt;UUID&gt;, &lt;IconID&gt;, &lt;Times&gt;, &lt;Group&gt;*, &lt;Entry&gt;*
///   &lt;Entry&gt;
///     &lt;UUID&gt;, &lt;String&gt;*             Key / Value / Protected="True"
///     &lt;AutoType&gt;, &lt;History&gt;, ~ Times
/// </code>
/// Entries and groups can live in nested groups. A value marked
/// <c>Protected="True"</c> is encrypted in the file and is decrypted
/// here, in document order.
/// </summary>
internal static class KdbxXml
{
    /// <summary>Keys that carry a code, in the order they're tried.</summary>
    internal static readonly string[] TotpKeys =
        ["otp", "TimeOtp-Secret-Base32", "TOTP Seed", "TOTP"];

    /// <summary>
    /// Fields about a code rather than the entry's. Kept out of the flat
    /// custom fields once a code has been made from them.
    /// </summary>
    internal static readonly string[] OtpKeys =
        [..TotpKeys, "TOTP Settings", "TimeOtp-Period", "TimeOtp-Length", "TimeOtp-Algorithm"];

    /// <summary>Standard keys we map to first-class fields; everything else is custom.</summary>
    internal static readonly HashSet<string> StandardKeys =
        ["Title", "UserName", "Password", "URL", "Notes"];

    /// <summary>
    /// Parses the decrypted payload: the live entries first, in file order,
    /// then whatever the recycle bin holds.
    /// </summary>
    /// <remarks>
    /// <paramref name="history"/> false still drains the previous versions'
    /// protected values from the stream, but blanks their nodes.
    ///
    /// <para>
    /// The attachment count is only taken when no pool is given.
    /// </para>
    /// </remarks>
    public static (IReadOnlyList<VaultEntry> Entries, IReadOnlyList<string> Unreadable, int Attachments) Read(
        Stream stream, ProtectedValueStream protectedValues, byte[][]? pool = null, bool history = false)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(protectedValues);

        XDocument document = Load(stream);
        // Decryption runs over the whole document first, history and recycle bin included, because
        // the stream is positional.
        Decrypt(document, protectedValues, history);

        XElement root = document.Root
            ?? throw new VaultException(VaultError.Corrupt, "this database's contents are empty");
        // The depth check comes before Walk, which recurses once per group level.
        if (NestsTooDeeply(root))
            throw new VaultException(VaultError.Corrupt, "That file nests its groups too deeply.");

        // Root holds Group elements directly; some writers omit the wrapper
        // and put groups straight under KeePassFile.
        var topGroups = Descend(root, "Root").SelectMany(r => Children(r, "Group")).ToList();
        if (topGroups.Count == 0)
            topGroups = Children(root, "Group").ToList();

        var all = new List<VaultEntry>();
        var badTotp = 0;
        var recycled = 0;

        // Null means no group is treated as the bin.
        var recycleBin = RecycleBinUuid(root);
        // Import time, used as the deletion time when a binned entry carries no usable time.
        var gone = Deletion.Now();

        foreach (var group in topGroups)
        {
            // A top-level group can itself be the bin, and then everything under it counts as
            // deleted.
            Walk(group, "", IsUuid(group, recycleBin), Resolve(group, HideOption.Inherit), all, recycleBin, gone,
                pool, history, ref badTotp, ref recycled);
        }

        // Files no entry refers to are zeroed and let go.
        if (pool != null)
            LetGoOfUnnamed(pool, all);

        var unreadable = new List<string>();
        if (badTotp > 0) unreadable.Add(UnreadableCodes.Line(badTotp));
        if (recycled > 0) unreadable.Add($"{recycled} entry(s) were in the database's recycle bin and are in MelveLia's recycle bin.");

        // Zero whenever a pool is given.
        var attachments = pool == null ? Attachments(root) : 0;
        return (Deletion.LiveFirst(all), unreadable, attachments);
    }

    /// <summary>
    /// The files an entry holds: a filename, and where the file has already
    /// been pulled out into the pool. An entry may name the same file more
    /// than once — each is its own row.
    /// </summary>
    private static IReadOnlyList<VaultAttachment> Files(XElement element, byte[][] pool)
    {
        var files = new List<VaultAttachment>();
        foreach (var binary in Children(element, "Binary"))
        {
            var value = Children(binary, "Value").FirstOrDefault();
            var reference = value?.Attribute("Ref");
            // NumberStyles.None admits no sign, so negative refs never parse; refs past the pool's
            // end are skipped.
            if (reference == null || !int.TryParse(reference.Value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var index)
                || index >= pool.Length) continue;
            var held = pool[index];
            // A slot already zeroed and nulled yields no row.
            if (held != null) files.Add(new VaultAttachment(Value(binary, "Key"), index, held.Length));
        }
        return files;
    }

    /// <summary>
    /// Gives back pool entries nothing in the vault refers to. The pool is
    /// numbered by file; entries point into it by that number; so the entries
    /// are the only account of which numbers are ours.
    /// </summary>
    private static void LetGoOfUnnamed(byte[][] pool, List<VaultEntry> entries)
    {
        // Versions only keep refs their current entry holds, so the current entries' files are the
        // full set. Files of entries skipped as empty are let go too.
        var referenced = new HashSet<int>(entries.SelectMany(e => e.Files).Select(f => f.Ref));

        for (int i = 0; i < pool.Length; i++)
            if (!referenced.Contains(i) && pool[i] is { } held)
            {
                CryptographicOperations.ZeroMemory(held);
                pool[i] = null;
            }
    }

    /// <summary>
    /// The file rows on every entry, previous versions left out.
    /// </summary>
    private static int Attachments(XElement root)
        => root.Descendants()
            .Where(e => e.Name.LocalName == "Entry" && !InHistory(e))
            .Sum(e => Children(e, "Binary").Count());

    /// <summary>
    /// Which group, if any, is the recycle bin. UUID is base64 of sixteen
    /// bytes, so comparing decoded bytes is safer than comparing strings.
    ///
    /// <para>
    /// Empty or all zeroes means never set, and no group is taken for the bin.
    /// </para>
    /// </summary>
    private static byte[]? RecycleBinUuid(XElement root)
    {
        var meta = Children(root, "Meta").FirstOrDefault();
        if (meta == null) return null;
        var text = Value(meta, "RecycleBinUUID").Trim();
        if (text.Length == 0) return null;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(text); }
        catch (FormatException) { return null; }
        // Anything but exactly 16 bytes, or all zeroes, marks no bin.
        if (bytes.Length != 16 || Array.TrueForAll(bytes, b => b == 0)) return null;
        return bytes;
    }

    private static XDocument Load(Stream stream)
    {
        try
        {
            // A DOCTYPE makes the reader throw, which is reported as corrupt; whitespace is kept
            // because values may depend on it.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreWhitespace = false,
            };
            using var reader = XmlReader.Create(stream, settings);
            return XDocument.Load(reader);
        }
        catch (XmlException e)
        {
            throw new VaultException(VaultError.Corrupt, "this database's contents could not be read", e);
        }
    }

    /// <summary>
    /// Replaces protected values with their plaintext, in place. The
    /// attribute is removed so the model never carries wire markers.
    /// </summary>
    /// <remarks>
    /// Every protected value is drained from the stream in document order, so
    /// the stream stays in step. With <paramref name="history"/> false, values
    /// inside a <c>History</c> are blanked instead of kept. Values that are
    /// kept carry a <see cref="WasProtected"/> annotation.
    /// </remarks>
    private static void Decrypt(XDocument document, ProtectedValueStream protectedValues, bool history)
    {
        // Descendants yields document order, the order the writer encrypted in. Skipping one
        // protected value would shift every later value onto the wrong keystream.
        foreach (var element in document.Descendants())
        {
            var attribute = element.Attribute("Protected");
            // Any casing of "True" counts as protected.
            if (attribute == null || !string.Equals(attribute.Value, "True", StringComparison.OrdinalIgnoreCase))
                continue;

            var wire = element.Value.Trim();
            if (!history && InHistory(element))
            {
                // Still decrypted so the stream advances; only the result is dropped.
                protectedValues.Decrypt(wire);
                element.Value = "";
            }
            else
            {
                element.Value = protectedValues.Decrypt(wire);
                element.AddAnnotation(WasProtected.Instance);
            }
            // With the marker gone, a later pass cannot decrypt the same node twice.
            attribute.Remove();
        }
    }

    private static bool InHistory(XElement element)
        => element.Ancestors().Any(a => string.Equals(a.Name.LocalName, "History", StringComparison.Ordinal));

    /// <summary>
    /// Whether any group sits 64 or more groups deep.
    ///
    /// The XML here is already materialised, so the check is cheap: at most
    /// 64 ancestor steps per group.
    /// </summary>
    internal static bool NestsTooDeeply(XElement root)
    {
        foreach (var group in root.Descendants().Where(e => e.Name.LocalName == "Group"))
        {
            var depth = 0;
            // Only Group ancestors count; the group with 64 of them, 65 levels down, stops the
            // scan.
            for (var parent = group.Parent; parent is not null; parent = parent.Parent)
                if (parent.Name.LocalName == "Group" && ++depth >= 64)
                    return true;
        }
        return false;
    }

    /// <summary>
    /// What a group has to say about hiding its entries: nothing of its own
    /// (inherit the parent's), hide, or show.
    /// </summary>
    private enum HideOption { Inherit, Enable, Disable }

    /// <summary>
    /// Depth-first walk. <paramref name="path"/> is the folder chain with
    /// the top-level group's own name left out, and the recycle bin adds
    /// no folder of its own.
    ///
    /// <para>
    /// <paramref name="inBin"/> carries down the tree: everything below the
    /// recycle bin counts as deleted. <paramref name="hide"/> is the setting
    /// inherited from the groups above.
    /// </para>
    /// </summary>
    private static void Walk(XElement group, string path, bool inBin, HideOption hide,
        List<VaultEntry> entries, byte[]? recycleBin, long importedAtMs,
        byte[][]? pool, bool history,
        ref int badTotp, ref int recycled)
    {
        foreach (var child in Children(group, "Entry"))
        {
            var entry = ReadEntry(child, path, inBin, hide, importedAtMs, pool, ref badTotp);
            if (history) entry = entry with { History = Versions(child, entry, hide, importedAtMs, pool) };
            // History is attached before an empty entry is dropped.
            if (entry.IsEmpty) continue;
            entries.Add(entry);
            // Only kept entries count as recycled.
            if (inBin) recycled++;
        }

        foreach (var child in Children(group, "Group"))
        {
            // Only the first bin on a path is the bin; a group below it with the same UUID is an
            // ordinary folder.
            var isBin = !inBin && IsUuid(child, recycleBin);
            var name = Value(child, "Name").Trim();
            // The bin adds no segment: a bin inside "Work" leaves its entries in "Work".
            var here = isBin ? path
                : path.Length == 0 ? name : path + "/" + name;
            // Each level is cleaned, so a leading "root" segment never reaches the entry.
            Walk(child, CleanFolder(here), inBin || isBin, Resolve(child, hide),
                entries, recycleBin, importedAtMs, pool, history, ref badTotp, ref recycled);
        }
    }

    private static bool IsUuid(XElement group, byte[]? expected)
    {
        if (expected == null) return false;
        var text = Value(group, "UUID").Trim();
        if (text.Length == 0) return false;
        // Text that is not base64 never matches.
        try { return Convert.FromBase64String(text).AsSpan().SequenceEqual(expected); }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// When an entry left for the bin. <c>DeletionTime</c> first, then
    /// <c>LocationChanged</c>, then the import time.
    /// </summary>
    private static long DeletedAt(XElement element, long importedAtMs)
    {
        var times = Children(element, "Times").FirstOrDefault();
        // No Times element falls straight back to the import time.
        if (times == null) return importedAtMs;
        return Deletion.OrImportTime(
            Deletion.Kdbx(Value(times, "DeletionTime"))
            ?? Deletion.Kdbx(Value(times, "LocationChanged")),
            importedAtMs);
    }

    /// <summary>
    /// Tags as they round-trip: trimmed, comma or semicolon separated.
    /// </summary>
    internal static IReadOnlyList<string> SplitTags(string tags)
    {
        if (tags.Length == 0) return [];
        var parts = new List<string>();
        // Empty pieces are dropped: "a;;b , c" gives a, b and c.
        foreach (var piece in tags.Split([',', ';']))
        {
            var trimmed = piece.Trim();
            if (trimmed.Length > 0) parts.Add(trimmed);
        }
        return parts;
    }

    private static VaultEntry ReadEntry(XElement element, string folder, bool inBin,
        HideOption hide, long importedAtMs, byte[][]? pool, ref int badTotp)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        var protectedKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var stringElement in Children(element, "String"))
        {
            var key = Value(stringElement, "Key").Trim();
            if (key.Length == 0) continue;
            var valueElement = Children(stringElement, "Value").FirstOrDefault();
            if (valueElement == null) continue;
            // With a repeated key the last String wins, and its protection mark replaces the
            // earlier one's.
            fields[key] = valueElement.Value;
            // The mark Decrypt put on the node is the only record left that
            // the value was protected in the file.
            if (valueElement.Annotation<WasProtected>() != null) protectedKeys.Add(key);
            else protectedKeys.Remove(key);
        }

        // The code is read first because custom fields leave out the code keys only once a code
        // was made.
        var (code, codeUnreadable) = Code(fields);
        if (codeUnreadable) badTotp++;

        // Exact name first; fall back to any case.
        var standard = StandardKeys.ToDictionary(name => name, name => KeyFor(fields, name), StringComparer.Ordinal);
        var custom = CustomFields(fields, standard.Values, code.Length > 0);

        var result = new VaultEntry
        {
            Title = Field(fields, standard["Title"]).Trim(),
            Username = Field(fields, standard["UserName"]),
            Password = Field(fields, standard["Password"]),
            Url = Field(fields, standard["URL"]).Trim(),
            Notes = Field(fields, standard["Notes"]),
            Totp = code,
            Folder = folder,
            Fields = custom,
            ConcealedFields = Concealed(custom, protectedKeys),
            Tags = SplitTags(Value(element, "Tags")),
            // The group's setting wins; with none, the entry's own item decides.
            HiddenFromBrowser = HiddenFromBrowser(element, hide),

            DeletedAtEpochMs = inBin ? DeletedAt(element, importedAtMs) : 0,
            UpdatedAtEpochMs = Time(element, "LastModificationTime"),
            CreatedAtEpochMs = Time(element, "CreationTime"),
            UsedAtEpochMs = Time(element, "LastAccessTime"),
            ExpiresAtEpochMs = Expiry(element),
        };

        // No pool: a listing, which names no files.
        result = result with { Files = pool == null ? [] : Files(element, pool) };

        return result;
    }

    /// <summary>
    /// An entry's previous versions, newest first, at most ten.
    ///
    /// <para>
    /// A version keeps whatever files it shared with the current entry and no
    /// others.
    /// </para>
    /// </summary>
    private static IReadOnlyList<VaultEntry> Versions(XElement element, VaultEntry entry,
        HideOption hide, long importedAtMs, byte[][]? pool)
    {
        // Order by time, not by position; ties go to the later one in the file.
        var held = entry.Files.Select(f => f.Ref).ToHashSet();
        var versions = new List<(VaultEntry Version, int Index)>();
        var index = 0;
        foreach (var history in Children(element, "History"))
        foreach (var node in Children(history, "Entry"))
        {
            var ignored = 0;
            // Versions are never marked deleted, and their unreadable codes are not counted.
            var version = ReadEntry(node, entry.Folder, false, hide, importedAtMs, pool, ref ignored);
            // Counted before the empty test so positions follow the file.
            index++;
            if (version.IsEmpty) continue;

            versions.Add((version with
            {
                Files = [.. version.Files.Where(f => held.Contains(f.Ref))],
            }, index));
        }
        // Ties on modification time go to the later node in the file.
        return [.. versions.OrderByDescending(v => v.Version.UpdatedAtEpochMs)
            .ThenByDescending(v => v.Index).Take(10).Select(v => v.Version)];
    }

    /// <summary>
    /// The expiry date when <c>Expires</c> is set, zero otherwise. KeePass
    /// writes an <c>ExpiryTime</c> there regardless, so the flag decides.
    /// </summary>
    private static long Expiry(XElement element)
    {
        var times = Children(element, "Times").FirstOrDefault();
        return times != null && string.Equals(Value(times, "Expires").Trim(), "True", StringComparison.OrdinalIgnoreCase)
            ? Time(element, "ExpiryTime")
            : 0;
    }

    /// <summary>
    /// The group's setting when it has one; otherwise the entry's own
    /// <c>BrowserHideEntry</c> item.
    /// </summary>
    private static bool HiddenFromBrowser(XElement element, HideOption hide) => hide switch
    {
        HideOption.Enable => true,
        HideOption.Disable => false,
        _ => HideValue(element) == "true",
    };

    private static HideOption Resolve(XElement group, HideOption parent) => HideValue(group) switch
    {
        null => parent,
        "true" => HideOption.Enable,
        _ => HideOption.Disable,
    };

    private static string? HideValue(XElement element)
        => Children(element, "CustomData")
            .SelectMany(data => Children(data, "Item"))
            .Where(item => string.Equals(Value(item, "Key"), "BrowserHideEntry", StringComparison.Ordinal))
            .Select(item => Value(item, "Value"))
            .LastOrDefault();

    private static long Time(XElement element, string name)
    {
        var times = Children(element, "Times").FirstOrDefault();
        // A zero or unreadable time reads as 0.
        return times != null && Deletion.Kdbx(Value(times, name)) is { } ms && ms > 0 ? ms : 0;
    }

    /// <summary>
    /// Every non-blank string value that isn't a standard field, nor a code
    /// field once a code was made from it.
    /// </summary>
    private static IReadOnlyDictionary<string, string> CustomFields(
        Dictionary<string, string> fields, IEnumerable<string?> standard, bool madeCode)
    {
        var taken = new HashSet<string>(standard.OfType<string>(), StringComparer.Ordinal);
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in fields)
        {
            // Only the key matched to a standard field is taken, so with both "Title" and "title"
            // present, "title" stays custom.
            if (taken.Contains(key)) continue;
            // Code keys match in any case, and only when a code was made.
            if (madeCode && OtpKeys.Contains(key, StringComparer.OrdinalIgnoreCase)) continue;
            // Blank values are dropped; kept values stay untrimmed.
            if (value.Trim().Length != 0) result[key] = value;
        }
        return result;
    }

    private static IReadOnlySet<string> Concealed(IReadOnlyDictionary<string, string> custom, HashSet<string> protectedKeys)
    {
        // Custom fields whose value was protected in the file.
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (var key in custom.Keys)
            if (protectedKeys.Contains(key)) result.Add(key);
        return result;
    }

    private static string CleanFolder(string raw)
    {
        // "\Work\Sites/" becomes "Work/Sites"; "root/Work" becomes "Work"; "Root" alone becomes
        // "".
        var cleaned = raw.Trim().Replace('\\', '/').Trim('/');
        if (cleaned.Length == 0) return "";
        // A leading group called "root" is the database's own top group, not a folder.
        var slash = cleaned.IndexOf('/');
        if (slash > 0 && cleaned[..slash].Equals("root", StringComparison.OrdinalIgnoreCase))
            cleaned = cleaned[(slash + 1)..];
        return cleaned.Equals("root", StringComparison.OrdinalIgnoreCase) ? "" : cleaned;
    }

    /// <summary>
    /// The first code key with a value decides: its code when usable,
    /// otherwise no code, reported as unreadable.
    /// </summary>
    internal static (string code, bool unreadable) Code(Dictionary<string, string> fields)
    {
        foreach (var alias in TotpKeys)
        {
            var primary = KeyFor(fields, alias);
            // A blank alias does not decide; the next one is tried.
            if (primary == null || !fields.TryGetValue(primary, out var raw) || raw == null || raw.Trim().Length == 0)
                continue;
            var value = raw.Trim();

            // Seeds whose settings live in other fields.
            var coded = alias switch
            {
                "TOTP Seed" => Totp.WithLegacySettings(value, Field(fields, KeyFor(fields, "TOTP Settings"))),
                "TimeOtp-Secret-Base32" => Totp.WithTimeOtpSettings(value, Field(fields, KeyFor(fields, "TimeOtp-Period")),
                    Field(fields, KeyFor(fields, "TimeOtp-Length")), Field(fields, KeyFor(fields, "TimeOtp-Algorithm"))),
                _ => value,
            };
            // The first non-blank alias decides even when unusable; later aliases are not tried.
            if (coded == null || !Totp.IsUsable(coded)) return ("", true);
            return (coded, false);
        }
        return ("", false);
    }

    private static string Field(Dictionary<string, string> fields, string? key)
        => key != null && fields.TryGetValue(key, out var value) ? value : "";

    private static string? KeyFor(Dictionary<string, string> fields, string name)
        => fields.ContainsKey(name)
            ? name
            : fields.Keys.FirstOrDefault(key => string.Equals(key, name, StringComparison.OrdinalIgnoreCase));

    private static IEnumerable<XElement> Children(XElement parent, string name)
        => parent.Elements().Where(e => string.Equals(e.Name.LocalName, name, StringComparison.Ordinal));

    /// <summary>
    /// Children of <c>parent</c> named <paramref name="name"/>, or — if
    /// <c>parent</c> is itself named so — <c>parent</c> alone. Handles
    /// both nestings KeePass writers produce.
    /// </summary>
    private static IEnumerable<XElement> Descend(XElement parent, string name)
        => string.Equals(parent.Name.LocalName, name, StringComparison.Ordinal)
            ? [parent]
            : Children(parent, name);

    private static string Value(XElement parent, string name)
        => Children(parent, name).FirstOrDefault()?.Value ?? "";

    /// <summary>
    /// An XElement annotation marking a string node as having been
    /// <c>Protected="True"</c> — see <see cref="KdbxXml.Decrypt"/>.
    /// </summary>
    private sealed class WasProtected
    {
        /// <summary>
        /// A private constructor keeps Instance the only mark, and Annotation&lt;WasProtected&gt;
        /// finds it by type.
        /// </summary>
        private WasProtected()
        {
        }

        public static readonly WasProtected Instance = new();
    }
}
