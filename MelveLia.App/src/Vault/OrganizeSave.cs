using MelveLia.Crypto;

namespace MelveLia.App.Vault;

public static class OrganizeSave
{
    /// <summary>
    /// Merge loser copies go down first and are reverted if the save throws or applies nothing.
    /// Files comes back non-empty only when at least one change in the batch applied.
    /// </summary>
    public static async Task<(BatchSave Batch, IReadOnlyList<MergeFilesPlaced> Files)> AcceptAsync(
        PasswordVault vault,
        LoginFileSync sync,
        OrganizeBatch batch,
        Func<Dkf1File, Task<byte[]>> read,
        RemoteFileLimits limits)
    {
        ArgumentNullException.ThrowIfNull(vault);
        ArgumentNullException.ThrowIfNull(sync);
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(read);
        // Loser bytes land before the vault save: one that then failed would
        // settle the accepted merge over bytes still sitting where they were.
        IReadOnlyList<MergeFilesPlaced> placed = await MergeFileCopy
            .CopyEachAsync(vault, sync, batch.Merges, read, limits)
            .ConfigureAwait(false);
        BatchSave batchSave;
        try
        {
            batchSave = await vault.SaveBatchAsync(batch.Changes).ConfigureAwait(false);
        }
        catch
        {
            // Revert the copies before rethrowing so bytes placed for a failed save don't outlive
            // it.
            await MergeFileCopy.UndoEachAsync(vault, sync, placed).ConfigureAwait(false);
            throw;
        }
        if (placed.Count > 0 && !batchSave.Changed.Any(changed => changed))
        {
            // Nothing in the batch applied, so the settle that would have
            // removed the conflicted copies won't come; don't leave loser
            // bytes pointing at a merge the device that ran it still thinks
            // is unfinished.
            await MergeFileCopy.UndoEachAsync(vault, sync, placed).ConfigureAwait(false);
            // Callers record an empty list, so the undo trail never holds files that were already
            // reverted.
            placed = Array.Empty<MergeFilesPlaced>();
        }
        return (batchSave, placed);
    }

    /// <summary>
    /// If the vault save throws, the file revert never runs and the copies stay on file.
    /// </summary>
    public static async Task<BatchSave> UndoAsync(
        PasswordVault vault,
        LoginFileSync sync,
        OrganizeUndo last)
    {
        ArgumentNullException.ThrowIfNull(vault);
        ArgumentNullException.ThrowIfNull(sync);
        ArgumentNullException.ThrowIfNull(last);
        // The merge switch is reversed first: a crash then leaves the group
        // unmerged with the conflicted copies still on file, rather than the
        // other way round.
        BatchSave batch = await vault.SaveBatchAsync(last.Changes).ConfigureAwait(false);
        await MergeFileCopy.UndoEachAsync(vault, sync, last.Files).ConfigureAwait(false);
        return batch;
    }
}
