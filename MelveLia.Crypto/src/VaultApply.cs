namespace MelveLia.Crypto;

/// <summary>
/// What applying the account's items left: every entry, the items refused as older than this PC's, and
/// the entries kept as they are here because they changed after the sync planned against them.
/// </summary>
public sealed record VaultApply(IReadOnlyList<LoginEntry> Entries, IReadOnlyList<SeqRefusal> Refused,
    IReadOnlyList<LoginEntry> KeptLocal);
