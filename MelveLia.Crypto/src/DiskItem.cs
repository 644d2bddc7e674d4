namespace MelveLia.Crypto;

/// <summary>One row of the store file: a sealed item, its revision and what sync knows of it.</summary>
public sealed record DiskItem(string Id, int Rev, string Payload, int PushedRev, bool DroppedBySync, string Kind);
