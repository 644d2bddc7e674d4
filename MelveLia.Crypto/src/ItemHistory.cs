/*
 * Keeps an item's earlier versions inside its own extras JSON, as a "history" array of full
 * pre-save item objects, each tagged with a random vid, plus a sorted "history_deleted" list of
 * removed vids. Every reader and rewriter first calls Parse and then TryRead, which deep-clones
 * the stored versions into lists; rewriters edit those lists and Write puts them back. When extras
 * cannot be parsed or the history is malformed, rewriters return the input unchanged
 * (WithoutOldest returns null). Merge joins two sides' histories using an optional common
 * ancestor, Open and Restored turn a stored version back into item content, and HeldFileIds and
 * WithFileGone track the attachments that old versions reference.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelveLia.Crypto;

/// <summary>
/// 修改历史：旧版本留在原条目自己的密文里。每个版本是一个保存前的完整 JSON；
/// 只要带着标签和自定义字段一起存，旧版本就能准确还原，用不着再单独记一份差量。
/// </summary>
public static class ItemHistory
{
    // 和条目自己的字段并排存在 extras 里。
    public const string Key = "history";
    /// <summary>
    /// Each removed vid stays listed here so that Merge can keep the other side of a sync from
    /// bringing that version back.
    /// </summary>
    public const string DeletedKey = "history_deleted";   // 删掉过的版本 id
    public const string VidKey = "vid";

    /// <summary>最多留几个旧版本。</summary>
    public const int MaxVersions = 10;

    /// <summary>条目 JSON 的字符数上限。</summary>
    public const int MaxSealedChars = 64 * 1024 - 1024;

    // 不算内容改动的字段：比较和还原时都跳过。
    public static readonly IReadOnlySet<string> BookkeepingKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        "updated_at_ms", "created_at_ms", "deleted_at_ms", "seq", "conflict_of",
        "favorite", "folder", "tags",
        "health_ignored", "android_apps", Key, DeletedKey,
    };

    /// <summary>
    /// The relaxed encoder writes non-ASCII text unescaped, and nothing is indented, so the stored
    /// JSON stays compact.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false,
    };

    // ---- 读写 ----

    /// <summary>条目里留存的旧版本，新的在前。</summary>
    public static IReadOnlyList<ItemVersion> Versions(string? extras)
    {
        // Parse turns null or empty extras into an empty object, so an item without extras yields
        // an empty list; the result is null only for invalid JSON or JSON that is not an object.
        var root = Parse(extras);
        if (root == null || !TryRead(root, out var versions, out _))
            return [];

        var all = new List<ItemVersion>();
        // The stored order is kept; writers store versions through Newest, so the newest comes
        // first. Each Json string still contains its vid.
        all.AddRange(versions.Select(v => new ItemVersion(Vid(v), UpdatedAt(v),
            v.ToJsonString(JsonOpts))));
        return all;
    }

    /// <summary>已删掉的版本 id。</summary>
    public static IReadOnlyList<string> DeletedIds(string? extras)
    {
        var root = Parse(extras);
        return root == null || !TryRead(root, out _, out var deleted) ? [] : deleted;
    }

    /// <summary>历史段能否读懂；为 false 表示历史段残缺。</summary>
    public static bool Readable(string? extras)
    {
        var root = Parse(extras);
        return root != null && TryRead(root, out _, out _);
    }

    /// <summary>把一个旧版本还原成条目（只在内存里）；回退就是拿这个去替换它。</summary>
    public static LoginEntry Open(LoginEntry item, ItemVersion version)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(version);
        // The vid is removed so that only item fields reach DecodeEntry. Id and Rev come from the
        // live item, DeletedAt is cleared, and the version's own timestamp is kept.
        var content = JsonNode.Parse(version.Json) as JsonObject
            ?? throw new CryptoException("invalid version json");
        content.Remove(VidKey);
        var bytes = System.Text.Encoding.UTF8.GetBytes(content.ToJsonString(JsonOpts));
        return PasswordVault.DecodeEntry(item.Id, item.Rev, bytes)
            with { DeletedAtEpochMs = 0, UpdatedAtEpochMs = version.UpdatedAtMs };
    }

    /// <summary>
    /// 两个条目之间内容不同的字段名；只读、不改动。比较前两边都去掉 extras 里的历史，
    /// 也不计记账字段。
    /// </summary>
    public static IReadOnlyList<string> ChangedKeys(LoginEntry older, LoginEntry newer)
    {
        ArgumentNullException.ThrowIfNull(older);
        ArgumentNullException.ThrowIfNull(newer);

        // History is stripped from extras before encoding, because a change to the history alone
        // would otherwise show up as a change to the content.
        var a = ContentOf(PasswordVault.EncodeEntry(older with { ExtrasJson = Without(older.ExtrasJson) })) ?? [];
        var b = ContentOf(PasswordVault.EncodeEntry(newer with { ExtrasJson = Without(newer.ExtrasJson) })) ?? [];
        // a[k] gives null both for a missing key and for a JSON null. The ContainsKey test catches
        // {"notes":null} on one side with notes absent on the other, which DeepEquals alone treats
        // as equal.
        return a.Select(p => p.Key)
            .Union(b.Select(p => p.Key), StringComparer.Ordinal)
            .Where(k => !JsonNode.DeepEquals(a[k], b[k]) || a.ContainsKey(k) != b.ContainsKey(k))
            .Order(StringComparer.Ordinal).ToList();
    }

    /// <summary>新版本的随机 id。</summary>
    internal static string NewVid() => Dkp1.B64(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));

    /// <summary>除记账字段外，两条条目 JSON 的内容是否相同。</summary>
    internal static bool SameContent(byte[] a, byte[] b)
    {
        var x = ContentOf(a);
        var y = ContentOf(b);
        // Bytes that are not a JSON object on either side count as different.
        return x != null && y != null && JsonNode.DeepEquals(x, y);
    }

    // ---- 改写 extras ----

    /// <summary>记一个新版本：把保存前的那份旧条目塞进去，只留最新的几个。</summary>
    internal static string WithVersion(string? extras, byte[] previous, string vid)
    {
        // The previous argument holds the item bytes from before the save. If the history cannot
        // be read, nothing is recorded.
        var root = Parse(extras);
        if (root == null || !TryRead(root, out var versions, out var deleted))
            return extras;   // 读不懂就原样放着

        // 旧版本里不再带历史，免得每多一版就把之前所有旧版本再存一份。
        if (JsonNode.Parse(previous) is not JsonObject current)
            return extras;
        current.Remove(Key);
        current.Remove(DeletedKey);
        // The new version is inserted at the front. Newest then sorts by updated_at_ms (newest
        // first, ties broken by vid) and keeps 10. With 10 versions already stored, the 11th
        // insert drops whichever has the smallest timestamp.
        current[VidKey] = vid;
        versions.Insert(0, current);
        Write(root, Newest(versions), deleted, always: true);
        return root.ToJsonString(JsonOpts);
    }

    /// <summary>删掉一个版本并记下来，供下次合并时沿用。没有则原样。</summary>
    internal static string WithDeleted(string? extras, string vid)
    {
        var root = Parse(extras);
        if (root == null || !TryRead(root, out var versions, out var deleted))
            return extras;
        // An unknown vid leaves everything untouched, including the deleted list, so no tombstone
        // is added for it.
        if (versions.RemoveAll(v => Vid(v) == vid) == 0)
            return extras;
        // Prevents duplicate tombstones when the same vid is deleted again.
        if (!deleted.Contains(vid, StringComparer.Ordinal))
            deleted.Add(vid);
        Write(root, versions, deleted, always: true);
        return root.ToJsonString(JsonOpts);
    }

    /// <summary>去掉最旧的一个版本；没有版本可去或读不懂时返回 null。</summary>
    internal static string? WithoutOldest(string? extras)
    {
        var root = Parse(extras);
        if (root == null || !TryRead(root, out var versions, out var deleted) || versions.Count == 0)
            return null;
        // The last element is the oldest because writers keep the array in the order Newest
        // produces.
        versions.RemoveAt(versions.Count - 1);
        Write(root, versions, deleted, always: true);
        return root.ToJsonString(JsonOpts);
    }

    /// <summary>
    /// 把给定的附件记录按 vid 补回对应的旧版本里，版本里已有的不重复添加。
    /// </summary>
    internal static string WithVersionFiles(string? extras,
        IReadOnlyDictionary<string, IReadOnlyList<JsonObject>> records,
        JsonSerializerOptions options)
    {
        var root = Parse(extras);
        if (root == null || !TryRead(root, out var versions, out var deleted))
            return extras;

        var changed = false;
        for (var i = 0; i < versions.Count; i++)
        {
            var vid = Vid(versions[i]);
            if (vid == null || !records.TryGetValue(vid, out var lost))
                continue;
            // The LoginFiles helpers work on strings, so each matched version is round-tripped
            // through its JSON text.
            var json = versions[i].ToJsonString(JsonOpts);
            // 只在记录确实缺着的时候放回去。
            foreach (var rec in lost)
            {
                // The record is cloned because a JsonNode can belong to only one parent, and the
                // caller's records must stay usable.
                if (rec.DeepClone() is not JsonObject copy)
                    continue;
                var id = copy["id"]?.GetValue<string>();
                // The ids are read again from the updated json on every pass, so two records with
                // the same id in the lost list are added only once.
                if (id == null || LoginFiles.Ids(json).Contains(id))
                    continue;
                json = LoginFiles.WithAdded(json, copy, options);
            }
            // Any version whose vid appears in records is marked as changed, even when every
            // record was already present.
            if (JsonNode.Parse(json) is JsonObject patched)
            {
                versions[i] = patched;
                changed = true;
            }
        }
        if (!changed)
            return extras;
        // Write does not reorder here, so each patched version keeps its position.
        Write(root, versions, deleted, always: true);
        return root.ToJsonString(JsonOpts);
    }

    /// <summary>只留历史段；没有历史时返回 null。</summary>
    internal static string? HistoryOnly(string? extras)
    {
        // Only the array is kept and deep-cloned out of the parsed tree. The deleted list is not
        // included, and null is returned if history is absent or not an array.
        var history = Parse(extras)?[Key] as JsonArray;
        return history == null ? null : new JsonObject { [Key] = history.DeepClone() }.ToJsonString(JsonOpts);
    }

    /// <summary>
    /// 去掉 vid，剩下的字段按键名排好序，便于比较是否同一条内容。
    /// </summary>
    internal static string WithoutVid(string versionJson)
    {
        if (JsonNode.Parse(versionJson) is not JsonObject content)
            return versionJson;
        // Keys are copied in ordinal order. Two versions that differ only in their vid or their
        // key order then give equal strings.
        content.Remove(VidKey);
        var copy = new JsonObject();
        foreach (var (name, node) in content.OrderBy(p => p.Key, StringComparer.Ordinal))
            copy[name] = node?.DeepClone();
        return copy.ToJsonString(JsonOpts);
    }

    /// <summary>丢掉指定 id 的旧版本。</summary>
    internal static string WithoutVersions(string? extras, IReadOnlySet<string> vids)
    {
        // An empty set returns early, without parsing anything.
        if (vids.Count == 0)
            return extras;
        var root = Parse(extras);
        if (root == null || !TryRead(root, out var versions, out var deleted))
            return extras;
        var kept = versions.Where(v => Vid(v) is not { } vid || !vids.Contains(vid)).ToList();
        // When nothing matched, the original string is returned rather than a re-serialized one.
        if (kept.Count == versions.Count)
            return extras;
        Write(root, kept, deleted, always: true);
        return root.ToJsonString(JsonOpts);
    }

    /// <summary>从 extras 里摘掉历史和删除记录。</summary>
    internal static string Without(string? extras)
    {
        var root = Parse(extras);
        // The && binds tighter than ||, so the input comes back as it is when it cannot be parsed
        // or carries neither key. Null extras therefore come back as null.
        if (root == null || !root.ContainsKey(Key) && !root.ContainsKey(DeletedKey))
            return extras;
        root.Remove(Key);
        root.Remove(DeletedKey);
        return root.ToJsonString(JsonOpts);
    }

    /// <summary>
    /// 按旧版本的内容重建这条数据；记账字段和历史自身沿用 <paramref name="current"/> 的。
    /// </summary>
    internal static byte[] Restored(byte[] current, string version)
    {
        var root = JsonNode.Parse(current) as JsonObject
            ?? throw new CryptoException("invalid item json");
        var old = JsonNode.Parse(version) as JsonObject
            ?? throw new CryptoException("invalid version json");

        // Every non-bookkeeping field of the current item is cleared first, so a field that the
        // old version lacks does not survive. For example, url is dropped when the version has
        // only a title.
        foreach (var key in root.Select(p => p.Key).Where(k => !BookkeepingKeys.Contains(k)).ToList())
            root.Remove(key);                       // 旧版本里没有的字段要消失
        foreach (var (key, node) in old)
        {
            // History keys are among the BookkeepingKeys, so the current history and tombstones
            // are kept. The vid belongs to the stored version only and is never copied into the
            // item.
            if (!BookkeepingKeys.Contains(key) && key != VidKey)
                root[key] = node?.DeepClone();
        }
        return System.Text.Encoding.UTF8.GetBytes(root.ToJsonString(JsonOpts));
    }

    // ---- 同步合并 ----

    /// <summary>
    /// 两份历史的合并 = 两边旧版本的并集（按 vid 去重）再扣掉任一边删过的那几个。
    /// </summary>
    internal static bool Merge(JsonObject into, JsonObject? opened, JsonObject mine, JsonObject theirs)
    {
        // 两边都没有历史就不碰 extras。
        if (!Has(mine) && !Has(theirs))
            return false;
        // Both sides must be readable. If only one side has a broken history, the whole history is
        // left alone instead of being half-merged.
        if (!TryRead(mine, out var a, out var aDeleted) || !TryRead(theirs, out var b, out var bDeleted))
            return false;   // 残缺的历史不碰 extras

        var ancestor = new List<JsonObject>();
        var ancestorDeleted = new List<string>();
        // An unreadable ancestor is treated as no ancestor, and the merge goes on.
        if (opened != null && !TryRead(opened, out ancestor, out ancestorDeleted))
            opened = null;

        // Tombstones from all three inputs are combined, so a deletion made on either side wins.
        var deleted = aDeleted.Concat(bDeleted).Concat(ancestorDeleted)
            .Distinct(StringComparer.Ordinal).ToList();
        var dropped = deleted.ToHashSet(StringComparer.Ordinal);
        // 共同祖先里有、而任一边已经没有的版本，也不再留下。
        if (opened != null)
        {
            var keptA = a.Select(Vid).ToHashSet(StringComparer.Ordinal);
            var keptB = b.Select(Vid).ToHashSet(StringComparer.Ordinal);
            // A version that is in the ancestor but missing on one side was removed there, for
            // example by the 10-version cap or by WithoutOldest, without a tombstone. Take
            // ancestor {v1,v2}, mine {v1,v2}, theirs {v2}: v1 is dropped.
            foreach (var vid in ancestor.Select(Vid))
                if (!keptA.Contains(vid) || !keptB.Contains(vid))
                    dropped.Add(vid!);
        }

        var versions = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        // Versions are deduplicated by vid. Mine is enumerated first, so its copy wins when both
        // sides hold the same vid.
        foreach (var v in a.Concat(b))
            if (!dropped.Contains(Vid(v)!))
                versions.TryAdd(Vid(v)!, v);

        // If either side had a history key, the history is written even when it is empty, so an
        // emptied history becomes [] instead of disappearing.
        Write(into, Newest([.. versions.Values]), deleted,
            mine.ContainsKey(Key) || theirs.ContainsKey(Key));
        return true;
    }

    /// <summary>合并三份 extras 里的历史；读不出就原样返回 <paramref name="result"/>。</summary>
    internal static string? Merge(string result, string? opened, string mine, string theirs)
    {
        // If any of the three inputs is not a JSON object, result is returned untouched. A null
        // opened means there is no ancestor.
        if (Parse(result) is not JsonObject into || Parse(mine) is not JsonObject m || Parse(theirs) is not JsonObject t)
            return result;
        var oldJson = opened == null ? null : Parse(opened);
        return Merge(into, oldJson, m, t) ? into.ToJsonString(JsonOpts) : result;
    }

    /// <summary>
    /// extras 里实际引用的每个附件：当前那版 + 所有仍登记着的旧版本各自带的。
    /// </summary>
    public static IReadOnlySet<string> HeldFileIds(string? extras) => HeldFileIds(extras, withItem: true);

    /// <summary>
    /// 旧版本引用的附件；<paramref name="withItem"/> 为 true 时连当前那版的一起算。
    /// </summary>
    internal static IReadOnlySet<string> HeldFileIds(string? extras, bool withItem)
    {
        // The current item's files are read from the whole extras string.
        var ids = withItem ? new HashSet<string>(LoginFiles.Ids(extras), StringComparer.Ordinal) : new HashSet<string>(StringComparer.Ordinal);
        var root = Parse(extras);
        // Version objects are read directly, without TryRead, so a malformed history still reports
        // the files it names. Entries that are not objects are skipped.
        if (root?[Key] is JsonArray versions)
            foreach (var v in versions.OfType<JsonObject>())
                ids.UnionWith(LoginFiles.Ids(v.ToJsonString(JsonOpts)));
        return ids;
    }

    /// <summary>两份 extras 的历史和删除记录是否相同；读不懂时按原文比较。</summary>
    internal static bool Same(string? a, string? b)
    {
        // x[Key] gives null for both an absent key and a JSON null, so the ContainsKey checks tell
        // those two cases apart. Versions are compared in array order.
        if (Parse(a) is not { } x || Parse(b) is not { } y)
            return string.Equals(a, b, StringComparison.Ordinal);
        return JsonNode.DeepEquals(x[Key], y[Key]) && JsonNode.DeepEquals(x[DeletedKey], y[DeletedKey])
            && x.ContainsKey(Key) == y.ContainsKey(Key) && x.ContainsKey(DeletedKey) == y.ContainsKey(DeletedKey);
    }

    private static bool Has(JsonObject o) => o.ContainsKey(Key) || o.ContainsKey(DeletedKey);

    /// <summary>
    /// 去掉一个附件，连同各旧版本里对它的记录。
    /// </summary>
    public static string WithFileGone(string? extras, string blobId, JsonSerializerOptions options)
    {
        // The attachment is removed from the current item first. If the history cannot be read,
        // only that removal is returned.
        var result = LoginFiles.WithRemoved(extras, blobId, options);
        var root = Parse(result);
        if (root == null || !TryRead(root, out var versions, out var deleted))
            return result;
        var changed = false;
        // The |= operator does not short-circuit, so every version is cleaned even after the first
        // change.
        foreach (var v in versions)
            changed |= LoginFiles.RemoveRecords(v, blobId);
        if (!changed)
            return result;
        Write(root, versions, deleted, always: true);
        return root.ToJsonString(options);
    }

    // ---- 解析 ----

    private static List<JsonObject> Newest(List<JsonObject> versions) => versions
        .OrderByDescending(UpdatedAt).ThenBy(v => Vid(v), StringComparer.Ordinal)
        .Take(MaxVersions).ToList();

    private static void Write(JsonObject o, List<JsonObject> versions, List<string> deleted, bool always)
    {
        // History is written when it is non-empty, when always is set, or when the key already
        // exists. The deleted list is written only when it is non-empty or already present, so an
        // existing list can be emptied to [].
        if (versions.Count > 0 || always || o.ContainsKey(Key))
            o[Key] = new JsonArray([.. versions.Select(v => v.DeepClone())]);
        // Tombstones are deduplicated and sorted ordinally, so the same set always serializes the
        // same way, which Same relies on.
        if (deleted.Count > 0 || o.ContainsKey(DeletedKey))
            o[DeletedKey] = new JsonArray([.. deleted.Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal).Select(d => (JsonNode)JsonValue.Create(d)!)]);
    }

    private static bool TryRead(JsonObject o, out List<JsonObject> versions, out List<string> deleted)
    {
        versions = [];
        deleted = [];
        // An absent key or a JSON null counts as an empty, readable history.
        if (o.TryGetPropertyValue(Key, out var node) && node != null)
        {
            if (node is not JsonArray arr) return false;
            foreach (var v in arr)
            {
                // Any entry that is not an object or lacks a non-empty string vid makes the whole
                // history unreadable. Later code relies on this, for example with Vid(v)! in
                // Merge.
                if (v is not JsonObject obj || Vid(obj) == null) return false;
                // The clones let callers edit the lists without touching the object until Write
                // runs.
                versions.Add((JsonObject)obj.DeepClone());
            }
        }
        if (o.TryGetPropertyValue(DeletedKey, out var dNode) && dNode != null)
        {
            if (dNode is not JsonArray arr) return false;
            foreach (var v in arr)
            {
                if (v is not JsonValue val || !val.TryGetValue<string>(out var s)) return false;
                deleted.Add(s);
            }
        }
        return true;
    }

    /// <summary>
    /// An empty string counts the same as a missing vid.
    /// </summary>
    private static string? Vid(JsonObject v) => v[VidKey] is JsonValue val && val.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;
    private static long UpdatedAt(JsonObject v)
    {
        // A missing or non-scalar timestamp is read as 0, so such a version sorts last in Newest
        // and is trimmed first.
        if (v["updated_at_ms"] is not JsonValue val) return 0;
        if (val.TryGetValue<long>(out var n)) return n;
        // 写成浮点数的时刻按整数取。
        return val.TryGetValue<double>(out var d) && d >= long.MinValue && d <= long.MaxValue ? (long)d : 0;
    }

    private static JsonObject? ContentOf(byte[] item)
    {
        if (JsonNode.Parse(item) is not JsonObject o) return null;
        // Removing the BookkeepingKeys also removes the history keys. The vid is not among them.
        foreach (var k in BookkeepingKeys) o.Remove(k);
        return o;
    }

    private static JsonObject? Parse(string? json)
    {
        if (string.IsNullOrEmpty(json)) return new JsonObject();
        // Invalid JSON, and valid JSON that is not an object (including a literal null), both come
        // back as null.
        try { return JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { return null; }
    }
}
