namespace MelveLia.Crypto;

/// <summary>Entries another device purged while this PC held unsent changes, put in the bin here instead.</summary>
public sealed record BinnedResurrection(IReadOnlyList<LoginEntry> Binned)
{
    public static BinnedResurrection None { get; } = new([]);
}
