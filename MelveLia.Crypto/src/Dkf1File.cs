using System.Text.Json.Nodes;

namespace MelveLia.Crypto;

/// <summary>What opens one sealed file: its id, key, size and the digest of its contents.</summary>
public sealed record Dkf1File(string Id, byte[] Key, long Size, string Digest)
{
    /// <summary>The file record an item keeps in its extras.</summary>
    public JsonObject ToRecord(string name, string type, long addedAtMs) => new()
    {
        ["id"] = Id,
        ["name"] = name,
        ["type"] = type,
        ["size"] = Size,
        ["digest"] = Digest,
        ["key"] = Dkp1.B64(Key),
        ["added_at_ms"] = addedAtMs,
    };

    /// <summary>The file a record names, or null when the record does not hold one.</summary>
    public static Dkf1File? FromRecord(JsonObject record)
    {
        ArgumentNullException.ThrowIfNull(record);
        try
        {
            if (LoginFiles.IdOf(record) is not { } id || record["key"]?.GetValue<string>() is not { } key
                || record["size"]?.GetValue<long>() is not long size || record["digest"]?.GetValue<string>() is not { } digest)
                return null;
            byte[] bytes = Dkp1.Unb64(key);
            return bytes.Length == Dkp1.KeyBytes ? new Dkf1File(id, bytes, size, digest) : null;
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException)
        {
            return null;
        }
    }
}
