using System.Collections.Generic;
using MelveLia.Crypto;

namespace MelveLia.App.Vault;

// One shared record for a planned batch of vault changes: the planner builds
// one with no merges, the merger with its own.
public sealed record OrganizeBatch(
    string Summary,
    IReadOnlyList<VaultChange> Changes
)
{
    /// <summary>Empty for a batch with no merges - what the planner builds.</summary>
    public IReadOnlyList<MergeFiles> Merges { get; init; } = System.Array.Empty<MergeFiles>();
}
