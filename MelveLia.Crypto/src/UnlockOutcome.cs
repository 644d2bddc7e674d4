namespace MelveLia.Crypto;

/// <summary>
/// An unlock's result: the items, and when the account's changed keyring opened the vault instead of this
/// PC's wrap, that keyring and the wrap it replaced.
/// </summary>
public sealed record UnlockOutcome(IReadOnlyList<LoginEntry> Items, SyncKeyring? Adopted, string? ReplacedWrap);
