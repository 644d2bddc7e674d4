/*
 * Runs one import over a request and reply channel to a helper on the other end of input and
 * output, turning its replies into ImportedEntry rows and an ImportReport. Run greets the helper,
 * opens the source, then asks for entries one page at a time. Row converts each item and, for a
 * login, calls Fetch, which asks for all of that file's chunks before the next page is requested.
 * Every request goes through the one KdbxFrames instance, so the requests run strictly one after
 * another. If anything fails after opening, the files gathered so far are wiped before the error
 * is rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using MelveLia.Crypto;

namespace MelveLia.App.Vault;

// The app's half of an import through melvelia-kdbx: hello, open, every page of entries, each login's
// files, close. What it reads is kept in memory only.
public static class KdbxHostImport
{
    // The formats that are someone's export rather than a database they keep using.
    private static readonly string[] Exports = ["1pux", "bitwarden-json", "bitwarden-zip"];

    /// <summary>
    /// This is the first page size; once a retry halves it, the smaller size stays for every later
    /// page.
    /// </summary>
    private const int Page = 100;

    /// <summary>
    /// The match is exact and case-sensitive against the export format names.
    /// </summary>
    public static bool IsExport(string sourceFormat) => Array.IndexOf(Exports, sourceFormat) >= 0;

    public static ImportReport Run(Stream input, Stream output, KdbxOpenRequest request, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(request);
        var host = new KdbxFrames(input, output, token,
            static what => new ImportFormatException($"The importer {what}. Nothing was imported."));
        host.Hello();
        // The open reply is kept so the format, warnings, attachment total and left-out counts can
        // be read after the loop.
        var opened = host.Ask(new JsonObject
        {
            ["type"] = "open",
            ["path"] = request.Path,
            ["password"] = request.Password,
            ["keyfilePath"] = request.KeyFilePath,
            ["kinds"] = true,
            ["websites"] = true,
            ["files"] = true,
            ["tags"] = true,
            ["history"] = true,
            ["favorite"] = true,
        });

        var entries = new List<ImportedEntry>();
        int shortened = 0, filesOnItems = 0;
        try
        {
            // The loop ends when offset becomes null, which happens when a page carries no
            // nextOffset.
            for (int? offset = 0, limit = Page; offset is int at;)
            {
                JsonElement page;
                // Worked example: if 100 fails, 50 is asked at the same offset, then 25. Once
                // limit is 1, a malformed reply is no longer caught and it ends the import.
                try { page = host.Ask(new JsonObject { ["type"] = "entries", ["offset"] = at, ["limit"] = limit }); }
                // A page too big for one frame is asked for again, smaller.
                catch (KdbxHostException e) when (e.Code == "malformed" && limit > 1) { limit /= 2; continue; }
                foreach (var item in page.GetProperty("items").EnumerateArray())
                {
                    var row = Row(item, host);
                    // An item with a non-empty history counts once toward Shortened, however many
                    // versions it had.
                    if (item.TryGetProperty("history", out var versions) && versions.GetArrayLength() > 0) shortened++;
                    // Files on non-login items are never fetched, only counted for the report.
                    if (!row.IsLogin) filesOnItems += Files(item).Count();
                    entries.Add(row);
                }
                offset = page.TryGetProperty("nextOffset", out var next) ? next.GetInt32() : null;
            }
            // Close sits inside the try, so a failure while closing also wipes what was read.
            host.Close();
        }
        catch
        {
            // Rows built so far hold fetched file bytes, and they are wiped before the same
            // exception goes on.
            VaultImport.WipeFiles(entries);
            throw;
        }

        var format = KdbxFrames.Text(opened, "format");
        var warnings = KdbxFrames.Texts(opened, "warnings").ToList();
        // LeftOut gives null when every count is zero, so no empty line is added.
        if (LeftOut(opened) is { } left) warnings.Add(left);
        if (shortened > 0) warnings.Add(ImportLimits.ShortenedLine(shortened));
        // FilesInExport is the total from the open reply, not the number of files actually
        // fetched.
        return new ImportReport(FormatName(format), entries)
        {
            SourceFormat = format,
            Warnings = warnings,
            FilesInExport = (int)KdbxFrames.Number(opened, "attachments"),
            FilesOnItems = filesOnItems,
            Shortened = shortened,
        };
    }

    /// <summary>
    /// A format with no entry here is shown as its own string.
    /// </summary>
    private static string FormatName(string format) => format switch
    {
        "kdbx4" => "a KeePass database",
        "1pux" => "a 1Password export",
        "bitwarden-json" or "bitwarden-zip" => "a Bitwarden export",
        _ => format,
    };

    // The counts the helper gives of what it could not bring, as one line.
    private static string? LeftOut(JsonElement opened)
    {
        var parts = new List<string>();
        void Add(string key, string words)
        {
            // Zero counts are skipped; for example, unknownKinds 2 and damagedText 1 give "Not
            // imported: 2 items of a kind MelveLia does not know, 1 items with damaged text."
            if (KdbxFrames.Number(opened, key) is var n and > 0) parts.Add($"{n} {words}");
        }
        Add("unknownKinds", "items of a kind MelveLia does not know");
        Add("damagedText", "items with damaged text");
        Add("passkeysUnsupported", "passkeys MelveLia cannot keep");
        Add("passkeysUnreadable", "passkeys that could not be read");
        Add("fieldsLeftOut", "fields that could not be kept");
        return parts.Count == 0 ? null : "Not imported: " + string.Join(", ", parts) + ".";
    }

    /// <summary>
    /// An item without a files array gives no files.
    /// </summary>
    private static IEnumerable<JsonElement> Files(JsonElement item) =>
        item.TryGetProperty("files", out var files) ? files.EnumerateArray() : [];

    private static ImportedEntry Row(JsonElement item, KdbxFrames host)
    {
        string Text(string name) => KdbxFrames.Text(item, name);
        // An empty or unrecognised kind falls back to Login, and that is why the data loop below
        // turns a login's data into fields.
        var kind = Text("kind") is { Length: > 0 } named && ItemKinds.IsKnown(named) ? named : ItemKinds.Login;
        // Field names listed in concealed, matched exactly, are marked concealed; data turned into
        // fields never are.
        var concealed = KdbxFrames.Texts(item, "concealed").ToHashSet(StringComparer.Ordinal);
        var fields = new List<CustomField>();
        if (item.TryGetProperty("fields", out var f))
            foreach (var field in f.EnumerateObject())
                fields.Add(new CustomField(field.Name, field.Value.GetString() ?? "", concealed.Contains(field.Name)));
        var data = new Dictionary<string, string>(StringComparer.Ordinal);
        if (item.TryGetProperty("data", out var d))
            foreach (var value in d.EnumerateObject())
            {
                // A kind this build does not know keeps its details as fields of a login.
                if (kind == ItemKinds.Login) fields.Add(new CustomField(value.Name, value.Value.GetString() ?? "", false));
                else data[value.Name] = value.Value.GetString() ?? "";
            }
        var tags = KdbxFrames.Texts(item, "tags").ToList();
        // Only a JSON true counts, so a false or a string value adds no favourite tag.
        if (item.TryGetProperty("favorite", out var favorite) && favorite.ValueKind == JsonValueKind.True) tags.Add(ItemTags.FavoriteTag);

        // Each run makes fresh ids, so importing the same source twice gives separate items.
        var entry = new LoginEntry
        {
            Id = Guid.NewGuid().ToString(),
            Kind = kind,
            Title = Text("title"),
            Username = Text("username"),
            Password = Text("password"),
            Url = Text("url"),
            Notes = Text("notes"),
            TotpSecret = Text("totp"),
            Folder = Text("folder"),
            Tags = new TagList(tags),
            Data = data.Count == 0 ? ItemData.Empty : new ItemData(data),
            CustomFields = fields.Count == 0 ? null : new FieldList(fields),
            CreatedAtEpochMs = KdbxFrames.Number(item, "createdAt"),
            UpdatedAtEpochMs = KdbxFrames.Number(item, "updatedAt"),
            DeletedAtEpochMs = KdbxFrames.Number(item, "deletedAt"),
            ExpiresAtMs = KdbxFrames.Number(item, "expiresAt"),
        };
        if (item.TryGetProperty("websites", out var sites))
            entry = LoginWebsites.With(entry, sites.EnumerateArray().Select(site => new Website(KdbxFrames.Text(site, "url"),
                LoginWebsites.MatchOf(KdbxFrames.Text(site, "match")))));

        // Only a login keeps files, so only a login's are fetched.
        var files = entry.IsLogin
            ? Files(item).Select(file => Fetch(host, KdbxFrames.Text(file, "name"), (int)KdbxFrames.Number(file, "ref"))).ToList()
            : [];
        // UsedAtEpochMs is carried on the ImportedEntry, not on the LoginEntry.
        return new ImportedEntry(entry) { Files = files, UsedAtEpochMs = KdbxFrames.Number(item, "usedAt") };
    }

    // One file, chunk by chunk until the helper says it was the last.
    private static ImportedFile Fetch(KdbxFrames host, string name, int reference)
    {
        using var bytes = new MemoryStream();
        // Chunks are asked for by rising index until a reply sets last, so a file of one chunk
        // takes one request.
        for (var index = 0; ; index++)
        {
            var chunk = host.Ask(new JsonObject { ["type"] = "attachment", ["ref"] = reference, ["index"] = index });
            var data = chunk.GetProperty("data").GetBytesFromBase64();
            bytes.Write(data);
            // Each decoded chunk is zeroed once it has been copied into the stream.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(data);
            if (chunk.GetProperty("last").GetBoolean()) break;
        }
        var file = bytes.ToArray();
        // ToArray has already copied the bytes, so the stream's whole buffer, unused capacity
        // included, can be zeroed before it is disposed.
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes.GetBuffer());
        // HostRef keeps the helper's reference next to the bytes.
        return new ImportedFile(name, file.LongLength, file) { HostRef = reference };
    }
}
