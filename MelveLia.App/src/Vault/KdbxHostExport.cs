/*
 * Builds an encrypted database by trading length-prefixed JSON requests with the helper, then
 * returns the fetched bytes along with what the helper reported about how they are protected. The
 * run shares state across entries: a running file reference ties each set of attach calls to the
 * entry that lists it, and a pending batch collects entries until it is large enough or the last
 * entry is reached. Progress is reported as Adding after each batch, then Encrypting, then
 * Receiving for each chunk. Stream failures surface as ExportFailedException, errors the helper
 * answers with as KdbxHostException, and cancellation as the token's exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading;
using MelveLia.Crypto;

namespace MelveLia.App.Vault;

// The app's half of an export through melvelia-kdbx: hello, create, each file attached in chunks, the
// entries added in batches, save, the file fetched back chunk by chunk and checked, close. The helper
// never writes a file: the caller writes what this returns.
public static class KdbxHostExport
{
    /// <summary>
    /// 262,144 bytes become 349,528 base64 characters, so one attach frame stays far below the 4
    /// MiB frame limit.
    /// </summary>
    private const int ChunkBytes = 256 * 1024;

    // A batch of entries stays well inside one 4 MiB frame.
    private const int BatchChars = 1024 * 1024;

    public static KdbxExportResult Run(Stream input, Stream output, KdbxCreateRequest request,
        IReadOnlyList<LoginEntry> entries, Action<ExportProgress>? progress, CancellationToken token,
        Func<Dkf1File, byte[]>? readFile = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(entries);
        // Each stream failure reads as a whole sentence, e.g. "The exporter stopped before it
        // answered. Nothing was written."
        var host = new KdbxFrames(input, output, token,
            static what => new ExportFailedException($"The exporter {what}. Nothing was written."));
        host.Hello();
        host.Ask(new JsonObject { ["type"] = "create", ["password"] = request.Password, ["name"] = request.Name });

        // Counts only files that were actually attached, across all entries, so the refs 0, 1, 2…
        // in `files` match the attach calls sent; a file that could not be read uses no ref.
        var reference = 0;
        var filesLeftOut = 0;
        var batch = new JsonArray();
        var batchChars = 0;
        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            var files = new JsonArray();
            foreach (var (name, file) in FilesOf(entry))
            {
                byte[]? bytes = null;
                // With no readFile, bytes stays null and every file is counted as left out.
                try { bytes = readFile?.Invoke(file); }
                catch (Exception e) when (e is not OperationCanceledException) { }
                if (bytes is null) { filesLeftOut++; continue; }
                // The plaintext file bytes are zeroed even when Attach throws.
                try { Attach(host, reference, bytes); }
                finally { CryptographicOperations.ZeroMemory(bytes); }
                files.Add(new JsonObject { ["name"] = name, ["ref"] = reference++ });
            }
            var item = Item(entry, files);
            batch.Add(item);
            // The size is measured in characters of the JSON text. With entries of 400,000
            // characters, the first two leave 800,000 pending and the third reaches 1,200,000, so
            // one add carries all three.
            batchChars += item.ToJsonString().Length;
            // The last-index test sends whatever remains; with no entries at all, no add is sent
            // and Adding is never reported.
            if (batchChars >= BatchChars || i == entries.Count - 1)
            {
                host.Ask(new JsonObject { ["type"] = "add", ["items"] = batch });
                batch = [];
                batchChars = 0;
                progress?.Invoke(ExportProgress.Adding(i + 1, entries.Count));
            }
        }

        progress?.Invoke(ExportProgress.Encrypting());
        var saved = host.Ask(new JsonObject { ["type"] = "save" });
        // A missing or non-numeric field reads as 0, which gives an empty buffer and no chunk
        // requests.
        var length = (int)KdbxFrames.Number(saved, "bytes");
        var chunks = (int)KdbxFrames.Number(saved, "chunks");
        var database = new byte[length];
        var at = 0;
        for (var index = 0; index < chunks; index++)
        {
            var data = host.Ask(new JsonObject { ["type"] = "chunk", ["index"] = index }).GetProperty("data").GetBytesFromBase64();
            // Stops a chunk from writing past the buffer sized from the save reply.
            if (at + data.Length > length) throw new ExportFailedException("The exporter sent more than the file it saved. Nothing was written.");
            data.CopyTo(database, at);
            at += data.Length;
            progress?.Invoke(ExportProgress.Receiving(index + 1, chunks));
        }
        // A short delivery fails on the length, and any change fails on the lowercase hex SHA-256;
        // a reply without sha256 compares against "" and also fails.
        if (at != length || Convert.ToHexString(SHA256.HashData(database)).ToLowerInvariant() != KdbxFrames.Text(saved, "sha256"))
            throw new ExportFailedException("The file the exporter sent did not arrive intact. Nothing was written.");
        // Close is sent only after the file has checked out, so a failed check throws without
        // closing.
        host.Close();

        return new KdbxExportResult(database, (int)KdbxFrames.Number(saved, "entries"), KdbxFrames.Texts(saved, "warnings"))
        {
            Cipher = KdbxFrames.Text(saved, "cipher"),
            Kdf = KdbxFrames.Text(saved, "kdf"),
            KdfMemoryMiB = (int)KdbxFrames.Number(saved, "kdfMemoryMiB"),
            KdfIterations = (int)KdbxFrames.Number(saved, "kdfIterations"),
            FilesLeftOut = filesLeftOut,
        };
    }

    // A login's files as its extras record them, each with the key that opens it.
    private static IEnumerable<(string Name, Dkf1File File)> FilesOf(LoginEntry entry)
    {
        foreach (var record in LoginFiles.FileRecords(entry.ExtrasJson))
            if (Dkf1File.FromRecord(record) is { } file)
                yield return (record["name"]?.GetValue<string>() ?? "file", file);
    }

    private static void Attach(KdbxFrames host, int reference, byte[] bytes)
    {
        // Rounds up: 600,000 bytes give 3 chunks, the last holding 75,712 bytes. An empty file
        // still sends one empty chunk marked last.
        var chunks = Math.Max(1, (bytes.Length + ChunkBytes - 1) / ChunkBytes);
        for (var index = 0; index < chunks; index++)
        {
            var at = index * ChunkBytes;
            host.Ask(new JsonObject
            {
                ["type"] = "attach",
                ["ref"] = reference,
                ["index"] = index,
                ["data"] = Convert.ToBase64String(bytes, at, Math.Min(ChunkBytes, bytes.Length - at)),
                ["last"] = index == chunks - 1,
            });
        }
    }

    // One entry as `add` takes it. A kind other than a login keeps its details as fields.
    private static JsonObject Item(LoginEntry entry, JsonArray files)
    {
        var fields = new JsonObject();
        if (!entry.IsLogin)
            foreach (var (key, value) in entry.Data) fields[key] = value;
        foreach (var field in entry.CustomFields ?? FieldList.Empty) fields[field.Name] = field.Value;
        var item = new JsonObject
        {
            ["title"] = entry.Title,
            ["username"] = entry.Username,
            ["password"] = entry.Password,
            ["url"] = entry.Url,
            ["notes"] = entry.Notes,
            ["totp"] = entry.TotpSecret,
            ["folder"] = entry.Folder,
            ["fields"] = fields,
            ["tags"] = new JsonArray([.. entry.Tags.Select(t => (JsonNode)t)]),
            ["files"] = files,
        };
        // Zero means unset, and unset times are left out of the item.
        if (entry.ExpiresAtMs > 0) item["expiresAt"] = entry.ExpiresAtMs;
        if (entry.UpdatedAtEpochMs > 0) item["updatedAt"] = entry.UpdatedAtEpochMs;
        if (entry.CreatedAtEpochMs > 0) item["createdAt"] = entry.CreatedAtEpochMs;
        return item;
    }
}

// What the helper saved: the file, how many entries it holds, and how it is protected.
public sealed record KdbxExportResult(byte[] File, int Entries, IReadOnlyList<string> Warnings)
{
    public string Cipher { get; init; } = "";
    public string Kdf { get; init; } = "";
    public int KdfMemoryMiB { get; init; }
    public int KdfIterations { get; init; }
    public int FilesLeftOut { get; init; }

    // "AES-256 with Argon2id (64 MiB, 3 passes)", or "" when the helper did not say.
    public string Protection()
    {
        // Known identifiers get display names; anything else is shown as the helper sent it.
        var cipher = Cipher switch { "aes256-cbc" => "AES-256", "chacha20" => "ChaCha20", _ => Cipher };
        var kdf = Kdf switch { "argon2id" => "Argon2id", "argon2d" => "Argon2d", "aes-kdf" => "AES-KDF", _ => Kdf };
        // Without a cipher nothing is said, even when a KDF is known.
        if (cipher.Length == 0) return "";
        // The cost shows only when memory is reported, e.g. "chacha20", "argon2id", 64, 3 give
        // "ChaCha20 with Argon2id (64 MiB, 3 passes)".
        var cost = KdfMemoryMiB > 0 ? $" ({KdfMemoryMiB.ToString(CultureInfo.InvariantCulture)} MiB, {KdfIterations.ToString(CultureInfo.InvariantCulture)} passes)" : "";
        return kdf.Length == 0 ? cipher : $"{cipher} with {kdf}{cost}";
    }

    public string? FilesLeftOutLine() => FilesLeftOut switch
    {
        0 => null,
        1 => "1 attached file could not be read, so it is not in the file.",
        _ => $"{FilesLeftOut} attached files could not be read, so they are not in the file.",
    };
}

// What the export's progress line shows.
public sealed record ExportProgress(string Headline, string Status, double Fraction = 0, bool IsDeterminate = false)
{
    public static ExportProgress Preparing() => new("Preparing the export", "Starting the exporter…");

    /// <summary>
    /// With no entries the bar shows full rather than dividing by zero.
    /// </summary>
    public static ExportProgress Adding(int done, int total) =>
        new("Building the database", $"{done} of {total} entries", total == 0 ? 1 : (double)done / total, true);

    public static ExportProgress Encrypting() => new("Encrypting the database", "Deriving the key from your passphrase…");

    public static ExportProgress Receiving(int done, int total) =>
        new("Encrypting the database", $"Receiving the file, part {done} of {total}", total == 0 ? 1 : (double)done / total, true);

    public static ExportProgress Writing(string fileName) => new("Saving", $"Writing {fileName}…");
}
