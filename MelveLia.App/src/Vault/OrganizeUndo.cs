/*
 * Carries the changes that UndoAsync saves before it undoes the placed merge Files.
 */
using MelveLia.Crypto;

namespace MelveLia.App.Vault;

public sealed record OrganizeUndo(
    string Summary,
    IReadOnlyList<VaultChange> Changes)
{
    public IReadOnlyList<MergeFilesPlaced> Files { get; init; } = Array.Empty<MergeFilesPlaced>();
}
