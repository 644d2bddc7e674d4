using System.Text.Json.Nodes;

namespace MelveLia.Crypto;

/// <summary>The result of a duplicate scan: duplicate groups and related accounts.</summary>
public sealed record DuplicateReport(IReadOnlyList<DuplicateGroup> Groups, IReadOnlyList<RelatedAccounts> Related);

/// <summary>
/// A file rescued from a binned login: its bytes plus the metadata record it
/// came with.
/// </summary>
public sealed record MergeFile(string FromId, JsonObject Record, Dkf1File File)
{
    /// <summary>The file's name, or "file" when none is stored.</summary>
    public string Name =>
        Record["name"] is JsonValue v && v.TryGetValue<string>(out var name) && !string.IsNullOrWhiteSpace(name) ? name : "file";

    /// <summary>The file's content type, or a generic binary type when none is stored.</summary>
    public string Type =>
        Record["type"] is JsonValue v && v.TryGetValue<string>(out var type) && type.Length > 0 ? type : "application/octet-stream";

    /// <summary>When the file was attached, or null when unknown.</summary>
    public long? AddedAtMs =>
        Record["added_at_ms"] is JsonValue v && v.TryGetValue<long>(out var ms) && ms > 0 ? ms : null;
}

/// <summary>The plan for merging a set of same-site logins into one: which to keep and its URL set.</summary>
/// <param name="Kept">The login to keep.</param>
/// <param name="Binned">The others, to be trashed.</param>
/// <param name="OtherUrls">The other logins' URLs.</param>
public sealed record DuplicateMerge(LoginEntry Kept, IReadOnlyList<LoginEntry> Binned, IReadOnlyList<string> OtherUrls)
{
    /// <summary>Files attached to the binned logins, to be re-homed onto the kept one.</summary>
    public IReadOnlyList<MergeFile> Files { get; init; } = [];
}
