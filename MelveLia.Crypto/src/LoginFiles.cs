using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelveLia.Crypto;

/// <summary>
/// The file records an item keeps in its extras under "files": one object per file with its id, name,
/// type, size, digest, key and when it was added (<see cref="Dkf1File.ToRecord"/>).
/// </summary>
public static class LoginFiles
{
    public const string Key = "files";

    /// <summary>
    /// Counts object entries only; no extras or no "files" key give 0.
    /// </summary>
    public static int Count(string? extras) => Records(Parse(extras)).Count();

    /// <summary>
    /// Records with no id are skipped, so this can be shorter than Names, which has one entry per
    /// record.
    /// </summary>
    public static IReadOnlyList<string> Ids(string? extras) => [.. Records(Parse(extras)).Select(IdOf).OfType<string>()];

    public static IReadOnlyList<string> Names(string? extras) =>
        [.. Records(Parse(extras)).Select(r => Text(r["name"]) ?? "")];

    /// <summary>Each file's name, size and digest, in the order they are listed.</summary>
    public static IReadOnlyList<(string name, long size, string? digest)> Keys(string? extras) =>
        [.. Records(Parse(extras)).Select(r => (Text(r["name"]) ?? "", r["size"] is JsonValue v && v.TryGetValue(out long n) ? n : 0L,
                                                Text(r["digest"])))];

    /// <summary>
    /// An empty id counts as no id.
    /// </summary>
    public static string? IdOf(JsonObject record) => Text(record["id"]) is { Length: > 0 } id ? id : null;

    /// <summary>
    /// A deep clone, so the caller can change it without touching the parsed extras.
    /// </summary>
    public static JsonObject? RecordOf(string? extras, string id) =>
        Records(Parse(extras)).FirstOrDefault(r => IdOf(r) == id)?.DeepClone() as JsonObject;

    /// <summary><see cref="RecordOf"/> for each of <see cref="Ids"/>, from one reading of the extras.</summary>
    public static IReadOnlyList<JsonObject> FileRecords(string? extras)
    {
        List<JsonObject> records = [.. Records(Parse(extras))];
        // A repeated id yields the first record with that id each time.
        return [.. records.Select(IdOf).OfType<string>().Select(id => (JsonObject)records.First(r => IdOf(r) == id).DeepClone())];
    }

    /// <summary><paramref name="name"/>, or with " (2)", " (3)", ... before its extension when taken.</summary>
    public static string UniqueName(IEnumerable<string> used, string name)
    {
        HashSet<string> taken = new(used, StringComparer.Ordinal);
        if (!taken.Contains(name))
            return name;
        // e.g. "a.b.txt" becomes "a.b (2).txt", and "notes" becomes "notes (2)". The loop ends
        // since the taken set is finite.
        string stem = Path.GetFileNameWithoutExtension(name);
        string extension = Path.GetExtension(name);
        for (int n = 2; ; n++)
        {
            string candidate = $"{stem} ({n}){extension}";
            if (!taken.Contains(candidate))
                return candidate;
        }
    }

    public static string WithAdded(string? extras, JsonObject record, JsonSerializerOptions options)
    {
        JsonObject root = Parse(extras) ?? new JsonObject();
        // A "files" value that is not an array is replaced by one holding only the new record.
        JsonArray files = root[Key] as JsonArray ?? [];
        files.Add(record.DeepClone());
        // A clone is assigned, since the array may still be attached to root.
        root[Key] = files.DeepClone();
        return root.ToJsonString(options);
    }

    public static string WithRemoved(string? extras, string id, JsonSerializerOptions options)
    {
        JsonObject? root = Parse(extras);
        // When nothing is removed, the text comes back unchanged, or "" for null.
        if (root is null || !RemoveRecords(root, id))
            return extras ?? "";
        return root.ToJsonString(options);
    }

    public static string WithRenamed(string? extras, string id, string name, JsonSerializerOptions options)
    {
        JsonObject? root = Parse(extras);
        if (root is null)
            return extras ?? "";
        // Every record with the id is renamed; unparsable extras come back as they were.
        foreach (JsonObject record in Records(root).Where(r => IdOf(r) == id))
            record["name"] = name;
        return root.ToJsonString(options);
    }

    /// <summary>The extras with no file records, for a copy that must not share its files.</summary>
    public static string? Without(string? extras, JsonSerializerOptions options)
    {
        JsonObject? root = Parse(extras);
        if (root is null || !root.Remove(Key))
            return extras;
        return root.ToJsonString(options);
    }

    /// <summary>Removes the records of one file from an object's "files"; true when there were any.</summary>
    public static bool RemoveRecords(JsonObject root, string id)
    {
        if (root[Key] is not JsonArray files)
            return false;
        // Collected first, because the array cannot change while it is enumerated.
        List<JsonNode?> gone = [.. files.Where(n => n is JsonObject r && IdOf(r) == id)];
        foreach (JsonNode? node in gone)
            files.Remove(node);
        return gone.Count > 0;
    }

    /// <summary>
    /// Compares only the "files" values; both missing counts as the same.
    /// </summary>
    public static bool Same(string? a, string? b) => JsonNode.DeepEquals(Parse(a)?[Key], Parse(b)?[Key]);

    /// <summary>Whether two objects hold the same record for a file, or both none.</summary>
    public static bool SameRecord(JsonObject a, JsonObject b, string id) =>
        JsonNode.DeepEquals(Records(a).FirstOrDefault(r => IdOf(r) == id), Records(b).FirstOrDefault(r => IdOf(r) == id));

    /// <summary>
    /// <paramref name="result"/>'s extras holding every file either side holds; a file both hold
    /// differently takes theirs where <paramref name="preferTheirs"/> says so.
    /// </summary>
    public static string Merge(string? result, string? mine, string? theirs, Func<string, bool> preferTheirs,
                               JsonSerializerOptions options)
    {
        // If any of the three is not a JSON object, the result comes back untouched.
        if (Parse(result) is not { } into || Parse(mine) is not { } m || Parse(theirs) is not { } t)
            return result ?? "";
        Union(into, m, t, preferTheirs);
        return into.ToJsonString(options);
    }

    /// <summary>
    /// Sets <paramref name="merged"/>'s files to those of mine and theirs; for a file both hold,
    /// theirs when <paramref name="takeTheirs"/> says so, else mine.
    /// </summary>
    public static void Union(JsonObject merged, JsonObject mine, JsonObject theirs, Func<string, bool> takeTheirs)
    {
        // From theirs, the first record per id wins.
        Dictionary<string, JsonObject> t = Records(theirs).Where(r => IdOf(r) is not null).GroupBy(r => IdOf(r)!)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        List<JsonObject> all = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        // Mine's order is kept, and theirs' new files follow. Records without an id are dropped
        // from the merge.
        foreach (JsonObject record in Records(mine))
        {
            if (IdOf(record) is not { } id || !seen.Add(id))
                continue;
            all.Add(t.TryGetValue(id, out JsonObject? other) && takeTheirs(id) ? other : record);
        }
        foreach (JsonObject record in Records(theirs))
        {
            if (IdOf(record) is { } id && seen.Add(id))
                all.Add(record);
        }
        // No key is written when neither side had one; an empty array on either side keeps an
        // empty array.
        if (all.Count == 0 && !mine.ContainsKey(Key) && !theirs.ContainsKey(Key))
        {
            merged.Remove(Key);
            return;
        }
        merged[Key] = new JsonArray([.. all.Select(r => r.DeepClone())]);
    }

    /// <summary>Drops from <paramref name="merged"/> the files the opened copy held and either side removed.</summary>
    public static void DropRemoved(JsonObject merged, JsonObject mine, JsonObject opened, JsonObject theirs)
    {
        HashSet<string> m = [.. Records(mine).Select(IdOf).OfType<string>()];
        HashSet<string> t = [.. Records(theirs).Select(IdOf).OfType<string>()];
        foreach (string id in Records(opened).Select(IdOf).OfType<string>())
        {
            // Only files the opened copy held are considered. Such a file goes when either side
            // lacks it, even if the other keeps it.
            if (!m.Contains(id) || !t.Contains(id))
                RemoveRecords(merged, id);
        }
    }

    /// <summary>
    /// A "files" value that is not an array reads as no files.
    /// </summary>
    private static IEnumerable<JsonObject> Records(JsonObject? root) =>
        root?[Key] is JsonArray files ? files.OfType<JsonObject>() : [];

    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    private static JsonObject? Parse(string? extras) => PasswordVault.ParseObject(extras);
}
