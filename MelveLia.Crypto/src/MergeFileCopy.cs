using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelveLia.Crypto;

/// <param name="KeepId">The host login these were copied onto.</param>
/// <param name="Copied">The file ids added there.</param>
/// <param name="Carried">The file ids whose content could not be read,
/// so their record was carried unchanged rather than re-encrypted.</param>
public sealed record MergeFilesPlaced(
    string KeepId,
    IReadOnlyList<string> Copied,
    IReadOnlyList<string> Carried)
{
    public static MergeFilesPlaced None(string keepId) => new(keepId, [], []);

    public bool IsEmpty => Copied.Count == 0 && Carried.Count == 0;
}

/// <param name="KeepId">The host login to receive the files.</param>
/// <param name="Files">The files to place there.</param>
public sealed record MergeFiles(string KeepId, IReadOnlyList<MergeFile> Files);

/// <summary>Placing a merge losers' files onto the winner: copying each file's
/// content under this vault's key, carrying its record unchanged when its content
/// can no longer be read, and restoring the vault when a change is undone.</summary>
public static class MergeFileCopy
{
    private static readonly JsonSerializerOptions JsonOpts = new();

    /// <summary>Copies one login's merge file group onto another.</summary>
    /// <remarks>
    /// A file whose content can no longer be read has its record carried
    /// unchanged. On any failure every file placed so far is removed,
    /// leaving the host as it was.
    /// </remarks>
    public static Task<MergeFilesPlaced> CopyAsync(
        PasswordVault vault,
        LoginFileSync sync,
        string keepId,
        IReadOnlyList<MergeFile> files,
        Func<Dkf1File, Task<byte[]>> read,
        RemoteFileLimits? limits)
    {
        ArgumentNullException.ThrowIfNull(vault);
        ArgumentNullException.ThrowIfNull(sync);
        ArgumentException.ThrowIfNullOrEmpty(keepId);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(read);
        // A copy of the limits, so the counting below never changes the caller's object.
        return CopyOneAsync(vault, sync, keepId, files, read, Fresh(limits));
    }

    /// <summary>Copies several logins' merge file groups in one pass, sharing
    /// one storage budget.</summary>
    public static async Task<IReadOnlyList<MergeFilesPlaced>> CopyEachAsync(
        PasswordVault vault,
        LoginFileSync sync,
        IReadOnlyList<MergeFiles> merges,
        Func<Dkf1File, Task<byte[]>> read,
        RemoteFileLimits? limits)
    {
        ArgumentNullException.ThrowIfNull(vault);
        ArgumentNullException.ThrowIfNull(sync);
        ArgumentNullException.ThrowIfNull(merges);
        ArgumentNullException.ThrowIfNull(read);
        List<MergeFilesPlaced> placed = [];
        // One copy serves every group, so bytes placed for an earlier group count against the
        // budget of the later ones.
        RemoteFileLimits? current = Fresh(limits);
        try
        {
            foreach (MergeFiles merge in merges)
            {
                ArgumentException.ThrowIfNullOrEmpty(merge.KeepId);
                // A group with no files adds no placement, so every entry in placed may have
                // changed a host.
                if (merge.Files.Count > 0)
                {
                    placed.Add(await CopyOneAsync(
                        vault, sync, merge.KeepId, merge.Files, read, current)
                        .ConfigureAwait(false));
                }
            }
        }
        catch
        {
            // Only finished groups are in placed. The group that failed has already undone its own
            // files in CopyOneAsync before rethrowing.
            await UndoEachAsync(vault, sync, placed).ConfigureAwait(false);
            throw;
        }
        return placed;
    }

    /// <summary>Undoes several placements, newest first.</summary>
    public static async Task UndoEachAsync(
        PasswordVault vault,
        LoginFileSync sync,
        IReadOnlyList<MergeFilesPlaced> placed)
    {
        ArgumentNullException.ThrowIfNull(placed);
        // Undone in reverse order of placing, the last placement first.
        for (int i = placed.Count - 1; i >= 0; i--)
        {
            await UndoAsync(vault, sync, placed[i]).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Null means no limits are passed on and nothing is counted.
    /// </summary>
    private static RemoteFileLimits? Fresh(RemoteFileLimits? limits) =>
        limits == null
            ? null
            : new()
            {
                MaxFileBytes = limits.MaxFileBytes,
                StorageLimitBytes = limits.StorageLimitBytes,
                StorageUsedBytes = limits.StorageUsedBytes,
            };

    /// <summary>Copies one login's merge file group onto another, undoing it if any file fails.</summary>
    private static async Task<MergeFilesPlaced> CopyOneAsync(
        PasswordVault vault,
        LoginFileSync sync,
        string keepId,
        IReadOnlyList<MergeFile> files,
        Func<Dkf1File, Task<byte[]>> read,
        RemoteFileLimits? current)
    {
        // Declared out here so the rollback below can see everything done so far.
        byte[]? plain = null;
        List<string> copied = [];
        List<string> carried = [];
        try
        {
            foreach (MergeFile file in files)
            {
                try
                {
                    // Only the two exceptions below mean the content is unreadable. Any other
                    // failure from read reaches the outer catch and undoes the group.
                    plain = await read(file.File).ConfigureAwait(false);
                }
                catch (Exception ex)
                    when (ex is LoginFileGoneException or Dkf1RefusedException)
                {
                    // The file's content can no longer be read here, so its
                    // record is carried across unchanged instead.
                    if (await CarryAsync(vault, keepId, file.Record)
                        .ConfigureAwait(false))
                    {
                        // A record already on the host returns false and is not listed, so undoing
                        // never unbinds a record that was there before the merge.
                        carried.Add(file.File.Id);
                    }

                    continue;
                }
                try
                {
                    JsonObject copy = await sync.CopyAsync(
                            vault, keepId, file.Name, file.Type, file.AddedAtMs,
                            plain, current)
                        .ConfigureAwait(false);
                    copied.Add(copy["id"]!.GetValue<string>());
                    // This counts the stored blob's length rather than the plain length, so later
                    // files in the pass are measured against what this one took.
                    count(plain.Length);
                }
                finally
                {
                    // Whatever happens, no copy of the content outlives this
                    // iteration but the one already sent.
                    Array.Clear(plain);
                }
                plain = null;

                void count(int length)
                {
                    if (current != null)
                    {
                        current.StorageUsedBytes += Dkf1.BlobLength(length);
                    }
                }
            }
        }
        catch
        {
            // The undo covers carried records as well as copies, since both were bound to the host
            // before the failure.
            await UndoAsync(
                    vault,
                    sync,
                    new MergeFilesPlaced(keepId, copied, carried))
                .ConfigureAwait(false);
            throw;
        }
        return new(keepId, copied, carried);
    }

    /// <summary>Removes a merge's copied files, and unbinds its carried ones.</summary>
    public static async Task UndoAsync(
        PasswordVault vault,
        LoginFileSync sync,
        MergeFilesPlaced placed)
    {
        ArgumentNullException.ThrowIfNull(vault);
        ArgumentNullException.ThrowIfNull(sync);
        ArgumentNullException.ThrowIfNull(placed);
        foreach (string id in placed.Copied)
        {
            await sync.RemoveAsync(vault, placed.KeepId, id).ConfigureAwait(false);
        }
        // A carried file has no copied twin to remove: unbinding it is what
        // returns the login to its unmerged state.
        foreach (string id in placed.Carried)
        {
            // Each carried id is taken out of the host's file list. Nothing else on the host
            // changes.
            await vault.ChangeFilesAsync(
                    placed.KeepId,
                    current => LoginFiles.WithRemoved(current.ExtrasJson, id, JsonOpts),
                    edit: false)
                .ConfigureAwait(false);
        }
    }

    /// <summary>Binds a file record from another item onto this one without
    /// re-encrypting it, unless a record with its id is already here.</summary>
    private static async Task<bool> CarryAsync(
        PasswordVault vault,
        string keepId,
        JsonObject record)
    {
        string? id = LoginFiles.IdOf(record);
        bool carried = false;
        await vault.ChangeFilesAsync(
            keepId,
            current =>
            {
                // If the id is already on the host, nothing is bound and carried stays false. A
                // record with no id is always bound.
                if (id != null && LoginFiles.Ids(current.ExtrasJson).Contains(id))
                {
                    return current.ExtrasJson;
                }
                // Cloned so the caller's record is neither renamed nor given a second parent,
                // which JsonNode does not allow.
                JsonObject copy = (JsonObject)record.DeepClone();
                // The host may already list this name, so the carried record
                // gets a unique one.
                if (copy["name"] is JsonValue { } nameNode
                    && nameNode.TryGetValue(out string? name))
                {
                    copy["name"] = LoginFiles.UniqueName(
                        LoginFiles.Names(current.ExtrasJson),
                        name);
                }
                // Set only on the path that adds, so the result tells whether this change bound
                // the record.
                carried = true;
                return LoginFiles.WithAdded(current.ExtrasJson, copy, JsonOpts);
            },
            edit: false).ConfigureAwait(false);
        return carried;
    }
}
