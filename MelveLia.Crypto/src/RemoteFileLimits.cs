namespace MelveLia.Crypto;

/// <summary>The account's limits on files, as it last said; -1 means no limit.</summary>
public sealed class RemoteFileLimits
{
    public long MaxFileBytes { get; set; } = -1;
    public long StorageLimitBytes { get; set; } = -1;
    /// <summary>
    /// Unlike the two limits, this has no -1 sentinel and starts at zero.
    /// </summary>
    public long StorageUsedBytes { get; set; }
}
