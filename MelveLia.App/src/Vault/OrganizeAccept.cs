using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// <summary>What accepting each Organize suggestion changes in the vault, and the changes that undo a saved batch.</summary>
public static class OrganizeAccept
{
    /// <summary>The kept copy takes the merge; the others go to the bin.</summary>
    public static IReadOnlyList<VaultChange> Merge(DuplicateGroup group, DuplicateMerge merge)
    {
        ArgumentNullException.ThrowIfNull(group);
        ArgumentNullException.ThrowIfNull(merge);
        // First throws unless the kept copy is one of the group's copies. Its copy as it was is
        // what the edit is made against.
        return [VaultChange.Edit(merge.Kept, group.Copies.First(c => c.Id == merge.Kept.Id)),
            .. merge.Binned.Select(b => VaultChange.Bin(b.Id))];
    }

    /// <summary>Every item in a source folder, or a folder inside it, moves under the target.</summary>
    public static IReadOnlyList<VaultChange> Rename(FolderRename rename, IEnumerable<LoginEntry> items)
    {
        ArgumentNullException.ThrowIfNull(rename);
        ArgumentNullException.ThrowIfNull(items);
        var changes = new List<VaultChange>();
        foreach (var item in items)
        {
            var folder = item.Folder.Trim();
            // Adding "/" keeps "Work" from matching "Workshop". Only the first matching source is
            // used. For example, source "Work" with target "Jobs" turns "Work/Tax" into
            // "Jobs/Tax".
            if (rename.Sources.FirstOrDefault(s => folder == s.Folder || folder.StartsWith(s.Folder + "/", StringComparison.Ordinal)) is { } source)
                changes.Add(VaultChange.Edit(item with { Folder = rename.Target + folder[source.Folder.Length..] }, item));
        }
        return changes;
    }

    /// <summary>The filed logins (those <paramref name="ticked"/> takes, when given) move into the target folder.</summary>
    public static IReadOnlyList<VaultChange> File(FolderFiling filing, Func<string, bool>? ticked)
    {
        ArgumentNullException.ThrowIfNull(filing);
        // With no ticked, every filed login moves.
        return [.. filing.Logins.Where(l => ticked is null || ticked(l.Entry.Id))
            .Select(l => VaultChange.Edit(l.Entry with { Folder = filing.Target }, l.Entry))];
    }

    public static IReadOnlyList<VaultChange> Title(TitleFix fix) => [VaultChange.Edit(fix.Fixed(), fix.Entry)];

    /// <summary>An item cannot change kind, so the converted one is created and the login goes to the bin.</summary>
    public static IReadOnlyList<VaultChange> Kind(KindFix fix)
    {
        // A fix that cannot be made throws before any change is produced.
        if (fix.CannotFix is { } reason) throw new InvalidOperationException(reason);
        // The converted item is created before the login is binned.
        return [VaultChange.Create(fix.Converted), VaultChange.Bin(fix.Entry.Id)];
    }

    public static IReadOnlyList<VaultChange> Junk(JunkItem junk) => [VaultChange.Bin(junk.Entry.Id)];

    public static IReadOnlyList<VaultChange> Websites(WebsiteFieldFix fix) => [VaultChange.Edit(fix.Fixed(), fix.Entry)];

    public static IReadOnlyList<VaultChange> Archive(UnusedItem unused)
        => [VaultChange.Edit(unused.Entry with { Folder = VaultArchive.Into(unused.Entry.Folder) }, unused.Entry)];

    /// <summary>
    /// The changes that put back what a saved batch changed, last first: an edit returns to the fields it
    /// was opened with, a move to the bin is restored, a restore binned, and a created item binned.
    /// </summary>
    public static IReadOnlyList<VaultChange> Undo(IReadOnlyList<VaultChange> changes, BatchSave save)
    {
        ArgumentNullException.ThrowIfNull(changes);
        ArgumentNullException.ThrowIfNull(save);
        var undo = new List<VaultChange>();
        // Walking backwards undoes later changes first.
        for (var i = changes.Count - 1; i >= 0; i--)
        {
            // Changes that were not saved, or have no saved result, are left out of the undo.
            if (!save.Changed[i] || save.Results[i] is not { } saved) continue;
            var change = changes[i];
            undo.Add(change.Kind switch
            {
                VaultChangeKind.Edit => VaultChange.Edit(change.Opened! with { Rev = saved.Rev, Seq = saved.Seq }, saved),
                VaultChangeKind.Bin => VaultChange.Restore(change.Id),
                _ => VaultChange.Bin(saved.Id),
            });
        }
        return undo;
    }
}
