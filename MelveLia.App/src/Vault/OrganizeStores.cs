using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// <summary>
/// A local state file of the open vault: JSON with a MAC under the vault key, so a file another vault or
/// another program wrote reads as empty. Every call throws <see cref="InvalidOperationException"/> while the
/// vault is locked or when the file cannot be read or written.
/// </summary>
public abstract class LocalStateFile(string path, ILocalStateAuthenticator vault, string purpose)
{
    /// <summary>
    /// Loaded on first use of Body and kept for the life of this object.
    /// </summary>
    private JsonObject? _body;

    protected JsonObject Body
    {
        get
        {
            // A missing file, or one that fails to parse or to check, is replaced with a fresh
            // body and written straight away.
            if (_body is not null) return _body;
            var read = Read();
            // _body must be set before Save, because Save reads Body; saving first would reach
            // here again and recurse.
            _body = read ?? Fresh();
            if (read is null) Save();
            return _body;
        }
    }

    protected abstract JsonObject Fresh();

    /// <summary>
    /// The MAC covers the compact re-serialization of the body, so on read it is recomputed from
    /// the parsed body, not from the raw file text.
    /// </summary>
    private byte[] Signed(JsonObject body) => Encoding.UTF8.GetBytes(body.ToJsonString());

    /// <summary>
    /// A null MAC from the vault is taken to mean it is locked; nothing is read or written then.
    /// </summary>
    private string Mac(JsonObject body)
        => vault.LocalStateMac(purpose, Signed(body)) ?? throw new InvalidOperationException("The vault is locked.");

    private JsonObject? Read()
    {
        string text;
        try
        {
            if (!File.Exists(path)) return null;
            text = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // File errors are rethrown as InvalidOperationException, the one exception callers are
            // told to expect.
            throw new InvalidOperationException(ex.Message, ex);
        }
        try
        {
            if (JsonNode.Parse(text) is not JsonObject file || file["body"] is not JsonObject body
                || file["mac"]?.GetValue<string>() is not { } mac) return null;
            // The clone detaches the body from the parsed file object.
            return Mac(body) == mac ? (JsonObject)body.DeepClone() : null;
        }
        catch (Exception ex) when (ex is JsonException or FormatException) { return null; }
    }

    protected void Save()
    {
        // A JsonNode can have only one parent. Putting Body itself into the file object would
        // leave _body parented, and the next Save would fail to add it.
        var file = new JsonObject { ["body"] = Body.DeepClone(), ["mac"] = Mac(Body) };
        try { File.WriteAllText(path, file.ToJsonString()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(ex.Message, ex);
        }
    }
}

/// <summary>When each item was last used on this PC (Unix seconds), and since when that has been watched.</summary>
public sealed class LastUsedStore(string path, ILocalStateAuthenticator vault) : LocalStateFile(path, vault, "last used")
{
    /// <summary>
    /// "since" is the creation time. A file that fails its check starts over from now.
    /// </summary>
    protected override JsonObject Fresh() => new() { ["since"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["used"] = new JsonObject() };

    private JsonObject Used => Body["used"] as JsonObject ?? (JsonObject)(Body["used"] = new JsonObject());

    /// <summary>
    /// 0 when the body has no "since".
    /// </summary>
    public long Since => Body["since"]?.GetValue<long>() ?? 0;

    public long? LastUsed(string id) => Used[id]?.GetValue<long>();

    public void NoteUsed(string id, long at)
    {
        // A null last use compares as false, so the first use is always kept; a use no later than
        // the stored one is dropped without a write.
        if (LastUsed(id) >= at) return;
        Used[id] = at;
        Save();
    }

    /// <summary>The last uses an import brought, in Unix milliseconds as the import holds them; a later use stands.</summary>
    public void Seed(IEnumerable<KeyValuePair<string, long>> usedAtMs)
    {
        // Milliseconds are truncated to seconds, e.g. 1700000000999 becomes 1700000000. The file
        // is written once, even when nothing changed.
        foreach (var (id, ms) in usedAtMs)
            if (!(LastUsed(id) >= ms / 1000)) Used[id] = ms / 1000;
        Save();
    }
}

/// <summary>The Organize cards skipped on this PC, by their keys.</summary>
public sealed class OrganizeSkipStore(string path, ILocalStateAuthenticator vault) : LocalStateFile(path, vault, "organize skips")
{
    protected override JsonObject Fresh() => new() { ["skips"] = new JsonArray() };

    /// <summary>
    /// If the body holds something else under "skips", an empty array replaces it.
    /// </summary>
    private JsonArray Skips => Body["skips"] as JsonArray ?? (JsonArray)(Body["skips"] = new JsonArray());

    public bool Contains(string key) => Skips.Any(k => k?.GetValue<string>() == key);

    public void Add(string key)
    {
        // Keys are kept without duplicates.
        if (Contains(key)) return;
        Skips.Add(key);
        Save();
    }

    public void Remove(string key)
    {
        if (Skips.FirstOrDefault(k => k?.GetValue<string>() == key) is not { } found) return;
        Skips.Remove(found);
        Save();
    }
}
