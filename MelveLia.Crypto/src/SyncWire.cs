using System.Text.Json.Serialization;

namespace MelveLia.Crypto;

/// <summary>One wrapped entry as a page of the entry transfer carries it.</summary>
public sealed record RemoteEntry(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("rev")] int Rev,
    [property: JsonPropertyName("payload")] string Payload,
    [property: JsonPropertyName("kind")] string? Kind = null);

/// <summary>How one id of a batch fared, e.g. <c>deleted</c> or <c>rev_conflict</c>.</summary>
public sealed record BatchDeleteResult(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("result")] string Result);

/// <summary>
/// How one id of a create batch fared, in the same id and result shape as BatchDeleteResult.
/// </summary>
public sealed record BatchCreateResult(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("result")] string Result);

/// <summary>
/// How one id of a put batch fared, shaped like the delete and create results.
/// </summary>
public sealed record BatchPutResult(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("result")] string Result);

/// <summary>The self-merging levels a sync can take, from nothing to do to both ways.</summary>
public enum SyncKind { InStep, Pull, Push, Merge }

/// <summary>What a keyring write does to the account's recovery wrap.</summary>
public enum RecoveryWrite { Keep, Set, Removed }
