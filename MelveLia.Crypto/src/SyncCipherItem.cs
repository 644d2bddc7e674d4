namespace MelveLia.Crypto;

/// <summary>One sealed item as the account stores it: its id, revision, envelope and kind.</summary>
public sealed record SyncCipherItem(string Id, int Rev, string Payload, string? EntryKind, int PushedRev = 0);
