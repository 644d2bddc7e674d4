/*
 * Turns the JSON text exchanged with the Swift side into typed requests, and typed results back
 * into JSON text. Parse checks that the input is one object, switches on its "type", and builds a
 * Request with a set of small readers. Every rejection from those readers is a ProtocolException
 * with code "bad_request". The reply builders all go through Write, which wraps what they write in
 * one outer object and returns it as a UTF-8 string. Attachment is the exception: it writes its
 * own object into a buffer sized ahead of time. The only shared state is the static format lists,
 * which are set once and only read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace MelveLia.Kdbx.Host;

/// <summary>
/// The wire shape of the Swift ↔ .NET protocol. Kept separate from the vault layer so it can be
/// tested without a vault, and so the vault layer never learns about JSON at all.
/// </summary>
internal static class HostProtocol
{
    /// <summary>Every format name the Swift side could ask to open this host build can decode.</summary>
    public static readonly string[] Formats = VaultFormat.All;

    /// <summary>The formats this host can write.</summary>
    public static readonly string[] Writes = VaultWriter.Formats;

    /// <summary>The file formats this host can read attachments out of.</summary>
    public static readonly string[] FileFormats = VaultReader.FileFormats;

    /// <summary>The formats whose history this host understands well enough to show or remove.</summary>
    public static readonly string[] HistoryFormats = VaultFormat.All;

    /// <summary>
    /// Every parse rejection goes through here, so all of them share the code "bad_request" and
    /// differ only in the message.
    /// </summary>
    public static ProtocolException BadRequest(string message) => new("bad_request", message);

    /// <summary>
    /// Returns a Request built only from copied strings, numbers and bytes, so nothing in it
    /// depends on the JsonDocument, which is disposed before this returns.
    /// </summary>
    public static Request Parse(string json)
    {
        JsonDocument root;
        // Malformed text throws JsonException; it is rethrown as a bad request so the caller has
        // one exception type to handle.
        try { root = JsonDocument.Parse(json); }
        catch (JsonException e) { throw BadRequest("not JSON: " + e.Message); }

        // Disposing the document returns its pooled memory. Every value is read out with
        // GetString, TryGetInt32 and similar calls before this block ends.
        using (root)
        {
            var obj = root.RootElement;
            if (obj.ValueKind != JsonValueKind.Object) throw BadRequest("request must be an object");
            // A type that is present but not a string, such as 5, reads as null here and so gets
            // the same "needs a type" error as a missing one.
            var type = OptionalString(obj, "type") ?? throw BadRequest("request needs a type");
            switch (type)
            {
                case "hello":
                    return Request.Hello.Instance;

                // Format falls back to "auto" and password to "". Each flag is true only for a
                // literal JSON true: "yes", 1 or a missing key all give false, and none of them is
                // an error.
                case "open":
                    return new Request.Open(
                        Format: OptionalString(obj, "format") ?? "auto",
                        Path: RequiredString(obj, "path"),
                        Password: OptionalString(obj, "password") ?? "",
                        KeyfilePath: OptionalString(obj, "keyfilePath"),
                        WantKinds: obj.TryGetProperty("kinds", out var k) && k.ValueKind == JsonValueKind.True,
                        WantWebsites: obj.TryGetProperty("websites", out var w) && w.ValueKind == JsonValueKind.True,
                        WantFiles: obj.TryGetProperty("files", out var f) && f.ValueKind == JsonValueKind.True,
                        obj.TryGetProperty("tags", out var t) && t.ValueKind == JsonValueKind.True,
                        obj.TryGetProperty("history", out var h) && h.ValueKind == JsonValueKind.True,
                        obj.TryGetProperty("favorite", out var fv) && fv.ValueKind == JsonValueKind.True,
                        obj.TryGetProperty("passkeys", out var p) && p.ValueKind == JsonValueKind.True);

                case "entries":
                    var offset = OptionalInt(obj, "offset") ?? 0;
                    // A missing or non-integer limit becomes 100, and any value is then clamped
                    // into 1..200. For example, 0 becomes 1, 500 becomes 200 and 150 stays 150.
                    var limit = System.Math.Clamp(OptionalInt(obj, "limit") ?? 100, 1, 200);
                    // Unlike the open flags, history here goes through OptionalBool. It defaults
                    // to true, but a value that is present and not a boolean throws.
                    return new Request.Entries(offset, limit, OptionalBool(obj, "history") ?? true);

                case "create":
                    // RequiredString rejects a whitespace-only password. An empty or missing name
                    // falls back to "MelveLia", and the format defaults to "kdbx4".
                    return new Request.Create(
                        Format: OptionalString(obj, "format") ?? "kdbx4",
                        Password: RequiredString(obj, "password"),
                        Name: OptionalString(obj, "name") is { Length: > 0 } n ? n : "MelveLia");

                case "add":
                    return new Request.Add(Items(obj));

                case "save":
                    return Request.Save.Instance;

                case "chunk":
                    // OptionalInt gives null both for a missing index and for one that is not an
                    // integer, such as 2.5, so both cases report "index is required".
                    return new Request.Chunk(OptionalInt(obj, "index") ?? throw BadRequest("index is required"));

                case "attachment":
                    // Both values are required, but unlike in Attach, no negative check is made
                    // here.
                    var reference = OptionalInt(obj, "ref") ?? throw BadRequest("ref is required");
                    var index = OptionalInt(obj, "index") ?? throw BadRequest("index is required");
                    return new Request.Attachment(reference, index);

                case "attach":
                    return Attach(obj);

                case "close":
                    return Request.Close.Instance;

                default:
                    throw BadRequest("unknown request type");
            }
        }
    }

    /// <summary>
    /// Reads an <c>attach</c> request: one chunk of one attachment, Base64-encoded like every other
    /// byte the host is handed. Rejects a chunk the host would not want to hold onto, rather than
    /// letting it be chunked by whatever sent it.
    /// </summary>
    private static Request.Attach Attach(JsonElement root)
    {
        // Fields are checked in this order, so an input with several problems reports only the
        // first one found.
        var reference = OptionalInt(root, "ref") ?? throw BadRequest("ref is required");
        var index = OptionalInt(root, "index") ?? throw BadRequest("index is required");
        if (reference < 0 || index < 0) throw BadRequest("ref and index must not be negative");
        // last must be a real JSON boolean. A missing last and a null last both give "last is
        // required", while a string or number gives "must be true or false".
        var last = OptionalBool(root, "last") ?? throw BadRequest("last is required");
        if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.String)
            throw BadRequest("data is required");

        byte[] bytes;
        // GetBytesFromBase64 throws FormatException on text that is not valid Base64; that is
        // turned into a bad request.
        try { bytes = data.GetBytesFromBase64(); }
        catch (FormatException) { throw BadRequest("data must be Base64"); }
        // The limit applies to the decoded bytes. At the limit of 262144 bytes, the Base64 text is
        // ceil(262144 / 3) × 4 = 349528 characters long.
        if (bytes.Length > 262144)
        {
            // The decoded bytes are wiped before the error is thrown, so an oversized chunk's
            // content does not stay in memory until it is collected.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
            throw BadRequest("a chunk holds at most " + 262144 + " bytes");
        }
        return new Request.Attach(reference, index, bytes, last);
    }

    /// <summary>The files an entry carries, each named and pointed at its bytes by reference.</summary>
    private static IReadOnlyList<VaultAttachment> Files(JsonElement item)
    {
        // A missing or null files value means no attachments, not an error; any other non-array
        // value is rejected on the next line.
        if (!item.TryGetProperty("files", out var fs) || fs.ValueKind == JsonValueKind.Null)
            return System.Array.Empty<VaultAttachment>();
        if (fs.ValueKind != JsonValueKind.Array) throw BadRequest("files must be an array");
        var list = new List<VaultAttachment>(fs.GetArrayLength());
        foreach (var file in fs.EnumerateArray())
        {
            if (file.ValueKind != JsonValueKind.Object) throw BadRequest("each file must be an object");
            var name = OptionalString(file, "name") ?? throw BadRequest("a file needs a name");
            var reference = OptionalInt(file, "ref") ?? throw BadRequest("a file needs a ref");
            // Only the name and the reference come from the request. The third value is always 0
            // at this point, and ref is not checked for being negative.
            list.Add(new VaultAttachment(name, reference, 0));
        }
        return list;
    }

    /// <summary>The entries an add carries.</summary>
    private static IReadOnlyList<VaultWriteEntry> Items(JsonElement root)
    {
        // Unlike the other arrays, items is required. An empty array is accepted and gives an
        // empty list.
        if (!root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            throw BadRequest("items must be an array");
        var list = new List<VaultWriteEntry>(items.GetArrayLength());
        foreach (var item in items.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) throw BadRequest("each item must be an object");
            // A deleted entry is in no vault this host writes, and silently dropping it would lose it.
            if (item.TryGetProperty("deletedAt", out var deleted) && deleted.ValueKind != JsonValueKind.Null)
                throw BadRequest("a deleted entry cannot be written to a database; filter the recycle bin first");
            // A missing timestamp becomes 0. Folder, Files and CreatedAt are read only for the
            // top-level entry; Versions reads none of them for past versions.
            list.Add(new VaultWriteEntry
            {
                Entry = new VaultEntry
                {
                    Title = OptionalString(item, "title") ?? "",
                    Username = OptionalString(item, "username") ?? "",
                    Password = OptionalString(item, "password") ?? "",
                    Url = OptionalString(item, "url") ?? "",
                    Notes = OptionalString(item, "notes") ?? "",
                    Totp = OptionalString(item, "totp") ?? "",
                    Folder = OptionalString(item, "folder") ?? "",
                    Fields = Fields(item),
                    Tags = Tags(item),
                    HiddenFromBrowser = OptionalBool(item, "hidden") ?? false,
                    Files = Files(item),
                    ExpiresAtEpochMs = OptionalLong(item, "expiresAt") ?? 0,
                    History = Versions(item),
                },
                UpdatedAtEpochMs = OptionalLong(item, "updatedAt") ?? 0,
                CreatedAtEpochMs = OptionalLong(item, "createdAt") ?? 0,
            });
        }
        return list;
    }

    /// <summary>An entry's previous versions, in the order they arrive.</summary>
    private static IReadOnlyList<VaultEntry> Versions(JsonElement item)
    {
        // Each version is read as a flat entry. A history key inside a version is not read, so
        // nesting stops at one level.
        if (!item.TryGetProperty("history", out var versions) || versions.ValueKind == JsonValueKind.Null)
            return System.Array.Empty<VaultEntry>();
        if (versions.ValueKind != JsonValueKind.Array) throw BadRequest("history must be an array");
        var list = new List<VaultEntry>(versions.GetArrayLength());
        foreach (var version in versions.EnumerateArray())
        {
            if (version.ValueKind != JsonValueKind.Object) throw BadRequest("each version must be an object");
            list.Add(new VaultEntry
            {
                Title = OptionalString(version, "title") ?? "",
                Username = OptionalString(version, "username") ?? "",
                Password = OptionalString(version, "password") ?? "",
                Url = OptionalString(version, "url") ?? "",
                Notes = OptionalString(version, "notes") ?? "",
                Totp = OptionalString(version, "totp") ?? "",
                Fields = Fields(version),
                Tags = Tags(version),
                HiddenFromBrowser = OptionalBool(version, "hidden") ?? false,
                ExpiresAtEpochMs = OptionalLong(version, "expiresAt") ?? 0,
                UpdatedAtEpochMs = OptionalLong(version, "updatedAt") ?? 0,
            });
        }
        return list;
    }

    private static IReadOnlyList<string> Tags(JsonElement item)
    {
        // A missing or null tags value gives an empty list. Duplicate tags are kept as they
        // arrive, in order.
        if (!item.TryGetProperty("tags", out var tags) || tags.ValueKind == JsonValueKind.Null) return System.Array.Empty<string>();
        if (tags.ValueKind != JsonValueKind.Array) throw BadRequest("tags must be an array");
        var list = new List<string>(tags.GetArrayLength());
        foreach (var tag in tags.EnumerateArray())
        {
            if (tag.ValueKind != JsonValueKind.String) throw BadRequest("each tag must be a string");
            // The value kind was just checked to be String, so GetString does not return null
            // here; the ?? "" only satisfies the nullable type.
            list.Add(tag.GetString() ?? "");
        }
        return list;
    }

    /// <summary>An entry's custom fields, read in the order they arrive.</summary>
    private static IReadOnlyDictionary<string, string> Fields(JsonElement item)
    {
        // Ordinal, to match every other name-keyed lookup in the vault layer, rather than silently
        // merging two names that differ only by case.
        var fields = new Dictionary<string, string>(System.StringComparer.Ordinal);
        // A missing or null fields value still returns a new empty dictionary, so callers never
        // receive null.
        if (!item.TryGetProperty("fields", out var value) || value.ValueKind == JsonValueKind.Null) return fields;
        if (value.ValueKind != JsonValueKind.Object) throw BadRequest("fields must be an object");
        foreach (var field in value.EnumerateObject())
        {
            if (field.Value.ValueKind != JsonValueKind.String) throw BadRequest("custom field values must be strings");
            // Assigning through the indexer means a repeated name keeps its last value instead of
            // throwing. For example, {"a":"1","a":"2"} gives a = "2".
            fields[field.Name] = field.Value.GetString() ?? "";
        }
        return fields;
    }

    /// <summary>
    /// The version string and the protocol number are fixed values. formats and history come from
    /// the same list (VaultFormat.All), so those two arrays are always equal.
    /// </summary>
    public static string Hello() => Write(w =>
    {
        w.WriteString("hostVersion", "1.6.2");
        w.WriteNumber("protocol", 1);
        w.WritePropertyName("formats");
        w.WriteStartArray();
        foreach (var f in Formats) w.WriteStringValue(f);
        w.WriteEndArray();
        w.WritePropertyName("writes");
        w.WriteStartArray();
        foreach (var f in Writes) w.WriteStringValue(f);
        w.WriteEndArray();
        w.WritePropertyName("files");
        w.WriteStartArray();
        foreach (var f in FileFormats) w.WriteStringValue(f);
        w.WriteEndArray();
        w.WritePropertyName("history");
        w.WriteStartArray();
        foreach (var f in HistoryFormats) w.WriteStringValue(f);
        w.WriteEndArray();
    });

    /// <summary>
    /// The count, format, cipher and kdf keys are always written. attachments and each leftOut
    /// count appear only when above zero, and warnings is always written, even as an empty array.
    /// </summary>
    public static string Opened(int count, VaultInfo info, IReadOnlyList<string> warnings,
        int attachments = 0, VaultContents? leftOut = null) => Write(w =>
        {
            w.WriteNumber("count", count);
            w.WriteString("format", info.Format);
            w.WriteString("cipher", info.Cipher);
            w.WriteString("kdf", info.Kdf);
            if (attachments > 0) w.WriteNumber("attachments", attachments);
            if (leftOut is not null)
            {
                WriteCount("unknownKinds", leftOut.UnknownKinds, w);
                WriteCount("damagedText", leftOut.DamagedText, w);
                WriteCount("passkeysUnsupported", leftOut.PasskeysUnsupported, w);
                WriteCount("passkeysUnreadable", leftOut.PasskeysUnreadable, w);
                WriteCount("fieldsLeftOut", leftOut.FieldsLeftOut, w);
            }
            w.WritePropertyName("warnings");
            w.WriteStartArray();
            foreach (var x in warnings) w.WriteStringValue(x);
            w.WriteEndArray();
        });

    /// <summary>
    /// Past versions are written only when both history and versions are true. For example, history
    /// = false with versions = true gives no history arrays. nextOffset is left out when null.
    /// </summary>
    public static string Entries(IReadOnlyList<VaultEntry> page, int? nextOffset,
        bool websites = false, bool tags = false, bool history = false, bool versions = true, bool favorite = false) => Write(w =>
    {
        w.WritePropertyName("items");
        w.WriteStartArray();
        foreach (var e in page) WriteEntry(w, e, websites, tags, history, versions: history && versions, favorite);
        w.WriteEndArray();
        if (nextOffset is int n) w.WriteNumber("nextOffset", n);
    });

    /// <summary>
    /// One entry. Its expiry is written only when <paramref name="history"/> is set, and its previous
    /// versions only when <paramref name="versions"/> is.
    /// </summary>
    private static void WriteEntry(Utf8JsonWriter w, VaultEntry entry, bool websites, bool tags, bool history, bool versions, bool favorite = false)
    {
        // The seven text properties are always written, even when empty. Every key after them is
        // optional and depends on the entry or on the flags.
        w.WriteStartObject();
        w.WriteString("title", entry.Title);
        w.WriteString("username", entry.Username);
        w.WriteString("password", entry.Password);
        w.WriteString("url", entry.Url);
        w.WriteString("notes", entry.Notes);
        w.WriteString("totp", entry.Totp);
        w.WriteString("folder", entry.Folder);
        // deletedAt is written only for a deleted entry. Items rejects any incoming entry that
        // carries deletedAt, so such an entry cannot be sent back unchanged.
        if (entry.IsDeleted) w.WriteNumber("deletedAt", entry.DeletedAtEpochMs);
        if (entry.UpdatedAtEpochMs > 0) w.WriteNumber("updatedAt", entry.UpdatedAtEpochMs);
        if (entry.CreatedAtEpochMs > 0) w.WriteNumber("createdAt", entry.CreatedAtEpochMs);
        // Written only when known, rather than a zero for "never".
        if (entry.UsedAtEpochMs > 0) w.WriteNumber("usedAt", entry.UsedAtEpochMs);
        // A KeeAgent private key or an SSH Agent key: what it is, and what the agent needs to read
        // it back — the file the key is stored in, and the file that is kept alongside it.
        if (entry.Kind.Length > 0)
        {
            // data is written only inside this kind branch, so an entry with no kind never has
            // data written, whatever Data holds.
            w.WriteString("kind", entry.Kind);
            if (entry.Data.Count > 0)
            {
                w.WritePropertyName("data");
                w.WriteStartObject();
                foreach (var (name, value) in entry.Data) w.WriteString(name, value);
                w.WriteEndObject();
            }
        }
        // Written only when explicitly asked for, and then only where it says something A URL does
        // not: a site matched exactly has no "match" to record, and only one site can be edited here.
        if (websites && entry.Websites.Count > 0
            && (entry.Websites.Count > 1 || entry.Websites[0].Match != "site"))
        {
            w.WritePropertyName("websites");
            w.WriteStartArray();
            foreach (var site in entry.Websites)
            {
                w.WriteStartObject();
                w.WriteString("url", site.Url);
                w.WriteString("match", site.Match);
                // was is written only when it is non-empty.
                if (site.Was.Length > 0) w.WriteString("was", site.Was);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }
        // hidden depends on the websites flag, not on a flag of its own. Without websites it is
        // never written, even when it is set.
        if (websites && entry.HiddenFromBrowser) w.WriteBoolean("hidden", true);
        // Written only when the browse index was asked to carry it, so the plain listing — and every
        // caller that wants titles and usernames — costs nothing for KeePassXC's by-properties data.
        if (favorite && entry.Favorite) w.WriteBoolean("favorite", true);
        // Tags are written only when asked for and when there is at least one.
        if (tags && entry.Tags.Count > 0)
        {
            w.WritePropertyName("tags");
            w.WriteStartArray();
            foreach (var tag in entry.Tags) w.WriteStringValue(tag);
            w.WriteEndArray();
        }
        // Files are written whatever flags are set. Each one carries the ref that an attachment
        // request uses to fetch its bytes.
        if (entry.Files.Count > 0)
        {
            w.WritePropertyName("files");
            w.WriteStartArray();
            foreach (var file in entry.Files)
            {
                w.WriteStartObject();
                w.WriteString("name", file.Name);
                w.WriteNumber("ref", file.Ref);
                w.WriteNumber("bytes", file.Bytes);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }
        // With websites set, fields named in WebsiteFields are left out of fields; with tags set,
        // the field named TagsField is left out too. With both flags off, every field is written.
        var rest = entry.Fields
            .Where(f => !websites || !entry.WebsiteFields.Contains(f.Key))
            .Where(f => !tags || !string.Equals(f.Key, entry.TagsField, StringComparison.Ordinal))
            .ToList();
        if (rest.Count > 0)
        {
            w.WritePropertyName("fields");
            w.WriteStartObject();
            foreach (var (key, value) in rest) w.WriteString(key, value);
            w.WriteEndObject();

            // concealed names only fields that survive the filter, in the same order as fields, so
            // a concealed field removed above is not named here.
            if (rest.Any(f => entry.ConcealedFields.Contains(f.Key)))
            {
                w.WritePropertyName("concealed");
                w.WriteStartArray();
                foreach (var (key, _) in rest)
                    if (entry.ConcealedFields.Contains(key)) w.WriteStringValue(key);
                w.WriteEndArray();
            }
        }
        // For a top-level entry, expiry follows the history flag. Past versions are written with
        // history: true, so they always carry their expiry.
        if (history && entry.ExpiresAtEpochMs > 0) w.WriteNumber("expiresAt", entry.ExpiresAtEpochMs);
        if (versions && entry.History.Count > 0)
        {
            w.WritePropertyName("history");
            w.WriteStartArray();
            // versions: false stops the recursion after one level, and favorite takes its default
            // of false, so past versions never carry favorite.
            foreach (var past in entry.History) WriteEntry(w, past, websites, tags, history: true, versions: false);
            w.WriteEndArray();
        }
        w.WriteEndObject();
    }

    /// <summary>
    /// Produces {"created":true}.
    /// </summary>
    public static string Created() => Write(w => w.WriteBoolean("created", true));

    public static string Added(int accepted, int total) => Write(w =>
    {
        w.WriteNumber("accepted", accepted);
        w.WriteNumber("total", total);
    });

    /// <summary>
    /// bytes is the length of the whole saved file; chunks is given by the caller and is not
    /// derived here.
    /// </summary>
    public static string Saved(VaultFile file, int chunks) => Write(w =>
    {
        w.WriteNumber("bytes", file.Bytes.Length);
        w.WriteString("sha256", file.Sha256);
        w.WriteNumber("chunks", chunks);
        w.WriteNumber("entries", file.EntryCount);
        w.WriteNumber("files", file.Files);
        w.WriteString("format", file.Info.Format);
        w.WriteString("cipher", file.Info.Cipher);
        w.WriteString("kdf", file.Info.Kdf);
        w.WriteNumber("kdfMemoryMiB", file.KdfMemoryMiB);
        w.WriteNumber("kdfIterations", file.KdfIterations);
        w.WritePropertyName("warnings");
        w.WriteStartArray();
        foreach (var x in file.Warnings) w.WriteStringValue(x);
        w.WriteEndArray();
    });

    /// <summary>
    /// The raw bytes are Base64-encoded by the writer; the receiver decodes them and uses last to
    /// know when the file is complete.
    /// </summary>
    public static string Chunk(int index, byte[] data, bool last) => Write(w =>
    {
        w.WriteNumber("index", index);
        w.WriteBase64String("data", data);
        w.WriteBoolean("last", last);
    });

    /// <summary>
    /// Writes its own object instead of using Write, so the buffer can be sized from the chunk
    /// length and the copy made by ToArray is avoided.
    /// </summary>
    public static string Attachment(int reference, int index, ReadOnlySpan<byte> data, bool last)
    {
        // The Base64 data, plus room for the keys written next to it.
        using var buffer = new MemoryStream(data.Length * 4 / 3 + 96);
        using (var w = new Utf8JsonWriter(buffer))
        {
            w.WriteStartObject();
            w.WriteNumber("ref", reference);
            w.WriteNumber("index", index);
            w.WriteBase64String("data", data);
            w.WriteBoolean("last", last);
            w.WriteEndObject();
        }
        // GetBuffer returns the stream's backing array, which can be longer than what was written,
        // so the length is passed explicitly. checked throws if that length does not fit in an
        // int.
        return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, checked((int)buffer.Length));
    }

    /// <summary>
    /// Reports how many bytes were received for one chunk of an attachment, using the same ref,
    /// index and last values as the request.
    /// </summary>
    public static string Attached(int reference, int index, long bytes, bool last) => Write(w =>
    {
        w.WriteNumber("ref", reference);
        w.WriteNumber("index", index);
        w.WriteNumber("bytes", bytes);
        w.WriteBoolean("last", last);
    });

    public static string Closed() => Write(w => w.WriteBoolean("closed", true));

    /// <summary>
    /// The error sits in a nested object, so the reply is {"error":{"code":…,"message":…}} and has
    /// no other top-level keys.
    /// </summary>
    public static string Error(string code, string message) => Write(w =>
    {
        w.WritePropertyName("error");
        w.WriteStartObject();
        w.WriteString("code", code);
        w.WriteString("message", message);
        w.WriteEndObject();
    });

    /// <summary>
    /// Every reply built through here is a single JSON object; body writes only the properties
    /// inside it.
    /// </summary>
    private static string Write(System.Action<Utf8JsonWriter> body)
    {
        using var buffer = new MemoryStream();
        // The inner using disposes the writer, which flushes its pending output, before the buffer
        // is read. Reading the buffer any earlier could return incomplete JSON.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            body(writer);
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>One count on the opened message, written only when there is something to count.</summary>
    private static void WriteCount(string name, int value, Utf8JsonWriter w)
    {
        // A zero or negative count is skipped, so a missing key means zero.
        if (value > 0) w.WriteNumber(name, value);
    }

    /// <summary>
    /// A missing key, a value that is not a string, an empty string and a whitespace-only string
    /// all give the same "is required" error.
    /// </summary>
    private static string RequiredString(JsonElement obj, string name) =>
        OptionalString(obj, name) is { } v && !string.IsNullOrWhiteSpace(v)
            ? v
            : throw BadRequest(name + " is required");

    private static string? OptionalString(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// A lenient reader: a missing value, one of the wrong kind, one outside int range and a
    /// fraction such as 2.5 all give null without an error. OptionalLong and OptionalBool throw in
    /// those cases instead.
    /// </summary>
    private static int? OptionalInt(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;

    /// <summary>A time in epoch milliseconds — always written as a whole number — or null when absent.</summary>
    private static long? OptionalLong(JsonElement obj, string name)
    {
        // Absent and null both give null. A string such as "123", or a fraction, throws.
        if (!obj.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) return null;
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var number))
            throw BadRequest(name + " must be a whole number of milliseconds");
        return number;
    }

    /// <summary>
    /// Absent and null give null, true and false map directly, and any other kind, including 1 or
    /// "true", throws.
    /// </summary>
    private static bool? OptionalBool(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null) return null;
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw BadRequest(name + " must be true or false"),
        };
    }
}

/// <summary>
/// Carries a short code for the error reply alongside the usual exception message; Error writes the
/// two together.
/// </summary>
internal sealed class ProtocolException(string code, string message) : System.Exception(message)
{
    public string Code { get; } = code;
}
