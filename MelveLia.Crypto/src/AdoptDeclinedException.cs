namespace MelveLia.Crypto;

/// <summary>The user said no to adopting the account's vault; nothing was changed.</summary>
public sealed class AdoptDeclinedException(AdoptCounts counts)
    : Exception("The account's vault was not adopted. Nothing on this PC was changed.")
{
    public AdoptCounts Counts { get; } = counts;
}
