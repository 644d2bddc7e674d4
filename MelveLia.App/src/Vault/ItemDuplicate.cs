using System.Text.Json;
using System.Text.Json.Nodes;
using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// <summary>A saved item as a new one: the same fields under a new id, without its files, history or sync marks.</summary>
public static class ItemDuplicate
{
    public static LoginEntry Of(LoginEntry source, string id)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Every sync and time mark goes back to zero, so none of the source's state carries over
        // to the copy.
        return source with
        {
            Id = id, Rev = 0, Seq = 0, PushedRev = 0, DroppedBySync = false, ConflictOfId = null,
            CreatedAtEpochMs = 0, UpdatedAtEpochMs = 0, DeletedAtEpochMs = 0, ExtrasJson = Extras(source.ExtrasJson),
        };
    }

    // The files stay with their item on the account, and the history and health marks are the old item's.
    private static string? Extras(string? extras)
    {
        // Null or empty extras are returned as they came.
        if (string.IsNullOrEmpty(extras)) return extras;
        try
        {
            // Extras that are not a JSON object, or that do not parse, are copied unchanged, keys
            // and all.
            if (JsonNode.Parse(extras) is not JsonObject row) return extras;
            foreach (var key in new[] { LoginFiles.Key, ItemHistory.Key, ItemHistory.DeletedKey, ItemHistory.VidKey, "health_ignored" })
                row.Remove(key);
            return row.ToJsonString();
        }
        catch (JsonException) { return extras; }
    }
}
