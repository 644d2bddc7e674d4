namespace MelveLia.Crypto;

/// <summary>
/// Numbered by position: Create is 0, Restore is 3. Reordering changes stored numbers.
/// </summary>
public enum VaultChangeKind { Create, Edit, Bin, Restore }
