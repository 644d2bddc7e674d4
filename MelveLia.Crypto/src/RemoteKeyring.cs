using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelveLia.Crypto;

/// <summary>The keyring as the server serves it: base64 for the binary wrapped key texts, ints for
/// the KDF parameters. Carries only non-secret data, safe to cache.</summary>
public sealed class RemoteKeyring
{
    /// <summary>
    /// These defaults survive deserialization when a field is absent, so missing strings read as
    /// empty rather than null.
    /// </summary>
    [JsonPropertyName("salt_b64")] public string SaltB64 { get; set; } = "";
    [JsonPropertyName("kdf")] public RemoteKdf Kdf { get; set; } = new RemoteKdf();
    [JsonPropertyName("wrapped_dek")] public string WrappedDek { get; set; } = "";

    /// <summary>Optional second wrap of the same DEK under the recovery password; empty once recovery is retired.</summary>
    [JsonPropertyName("wrapped_recovery")] public string WrappedRecovery { get; set; } = "";
    [JsonPropertyName("rev")] public long Rev { get; set; }

    /// <summary>Random id of the DEK the password wraps belong to; empty or missing for a server that predates it.</summary>
    [JsonPropertyName("dek_id")] public string DekId { get; set; }

    /// <summary>A local view of this keyring, for the open flow that wants one type.</summary>
    public SyncKeyring ToSync()
    {
        // Empty and missing optional fields both become null here, so the open flow sees one form
        // for "absent".
        return new SyncKeyring(
            SaltB64, "", 0, WrappedDek, Rev,
            DekId: string.IsNullOrEmpty(DekId) ? null : DekId,
            WrappedRecovery: string.IsNullOrEmpty(WrappedRecovery) ? null : WrappedRecovery)
            .WithKdf(KeyringKdf.FromWire(Kdf.Alg, Kdf.Iterations, Kdf.MemoryKib, Kdf.Time, Kdf.Parallelism));
    }
}

/// <summary>The KDF parameters as they ride alongside the keyring.</summary>
public sealed class RemoteKdf
{
    [JsonPropertyName("alg")] public string Alg { get; set; } = "";
    /// <summary>
    /// Nullable so that a parameter the algorithm does not use stays null instead of reading as
    /// zero.
    /// </summary>
    [JsonPropertyName("iterations")] public int? Iterations { get; set; }
    [JsonPropertyName("m_kib")] public int? MemoryKib { get; set; }
    [JsonPropertyName("t")] public int? Time { get; set; }
    [JsonPropertyName("p")] public int? Parallelism { get; set; }

    /// <summary>The wire form of <paramref name="kdf"/>: only the parameters its algorithm uses.</summary>
    public static RemoteKdf Of(KeyringKdf kdf)
    {
        // Only the parameters of the chosen algorithm are set; the others stay null.
        return kdf.IsArgon2id
            ? new RemoteKdf { Alg = kdf.Alg, MemoryKib = kdf.MemoryKib, Time = kdf.Time, Parallelism = kdf.Parallelism }
            : new RemoteKdf { Alg = kdf.Alg, Iterations = kdf.Iterations };
    }
}

/// <summary>One page of the entry transfer: the wrapped entries, and the deleted ids (or the whole bootstrap).
/// <see cref="Cursor"/> resumes the same log; <see cref="NextAfter"/> resumes a bootstrap if interrupted.</summary>
public sealed class RemoteEntryList
{
    [JsonPropertyName("bootstrap")] public bool Bootstrap { get; set; }
    [JsonPropertyName("cursor")] public string Cursor { get; set; } = "";
    /// <summary>
    /// Unlike Cursor this has no default, so an absent value deserializes to null.
    /// </summary>
    [JsonPropertyName("next_after")] public string NextAfter { get; set; }
    /// <summary>
    /// When the field is absent, a page without entries or deletions yields empty lists rather than
    /// null.
    /// </summary>
    [JsonPropertyName("entries")] public List<RemoteEntry> Entries { get; set; } = new List<RemoteEntry>();

    [JsonPropertyName("deleted_ids")] public List<string> DeletedIds { get; set; } = new List<string>();
}

/// <summary>The reply of the batch calls, one list per kind of operation.</summary>
internal sealed class BatchReply
{
    /// <summary>
    /// An absent kind of operation reads as an empty list, so callers can iterate all three without
    /// null checks.
    /// </summary>
    [JsonPropertyName("delete")] public List<BatchDeleteResult> Delete { get; set; } = new List<BatchDeleteResult>();

    [JsonPropertyName("create")] public List<BatchCreateResult> Create { get; set; } = new List<BatchCreateResult>();

    [JsonPropertyName("put")] public List<BatchPutResult> Put { get; set; } = new List<BatchPutResult>();
}
