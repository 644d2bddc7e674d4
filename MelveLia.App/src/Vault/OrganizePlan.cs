using System;
using System.Collections.Generic;
using System.Linq;
using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// <summary>The suggestions in the order they are applied, each as a <see cref="OrganizeBatch"/>.</summary>
/// <remarks>
/// The crypto layer owns what each suggestion changes; this owns how the answer reads back and what the result is named.
/// </remarks>
public static class OrganizePlan
{
    /// <summary>Folds the other copies of a login into the one kept.</summary>
    public static OrganizeBatch Merge(DuplicateGroup group, string keepId)
    {
        ArgumentNullException.ThrowIfNull(group);
        var merge = OrganizeDuplicates.Merge(group, keepId);
        return new OrganizeBatch(
            "Merged " + OrganizePreview.Count(group.Copies.Count, "copy", "copies") + " of " + OrganizePreview.Quote(OrganizePreview.Heading(group)),
            OrganizeAccept.Merge(group, merge))
        {
            // The other copies' files go with the batch, to be copied onto the kept login.
            Merges = [new MergeFiles(merge.Kept.Id, merge.Files)],
        };
    }

    /// <summary>Renames a folder onto another, or merges it in; only the ticked folders move when some are unticked.</summary>
    public static OrganizeBatch Rename(FolderRename rename, IEnumerable<LoginEntry> items, Func<string, bool>? ticked = null)
    {
        ArgumentNullException.ThrowIfNull(rename);
        if (ticked is not null)
        {
            // Ticks here are by folder path, not entry id. Only the ticked sources are renamed or
            // merged.
            rename = rename with { Sources = rename.Sources.Where(s => ticked(s.Folder)).ToList() };
        }

        var sources = OrganizePreview.List(rename.Sources.Select(s => OrganizePreview.Quote(VaultFilter.FolderName(s.Folder))));
        var target = OrganizePreview.Quote(VaultFilter.FolderName(rename.Target));
        // IsMerge picks the wording: moving into a folder, or taking a new name.
        var what = rename.IsMerge ? "Merged " + sources + " into " + target : "Renamed " + sources + " to " + target;
        return new OrganizeBatch(what, OrganizeAccept.Rename(rename, items));
    }

    /// <summary>Moves the logins with nowhere to go into the sole well-named folder.</summary>
    public static OrganizeBatch File(FolderFiling filing, Func<string, bool>? ticked = null)
    {
        ArgumentNullException.ThrowIfNull(filing);
        if (ticked is not null)
        {
            // Ticks here are by entry id, and the summary counts only the ticked logins.
            filing = filing with { Logins = filing.Logins.Where(l => ticked(l.Entry.Id)).ToList() };
        }

        return new OrganizeBatch(
            "Filed " + OrganizePreview.Count(filing.Logins.Count, "login", null) + " in " + OrganizePreview.Quote(VaultFilter.FolderName(filing.Target)),
            OrganizeAccept.File(filing, null));
    }

    /// <summary>Moves the secrets stuffed into a title back into the fields they belong in.</summary>
    public static OrganizeBatch Secrets(TitleFix fix)
    {
        ArgumentNullException.ThrowIfNull(fix);
        // Two secrets from one field name that field once.
        var fields = OrganizePreview.List(fix.Secrets.Select(s => "the " + OrganizePreview.Noun(s.Field)).Distinct(StringComparer.Ordinal));
        return new OrganizeBatch("Moved " + fields + " out of the title of " + OrganizePreview.Quote(fix.NewTitle), OrganizeAccept.Title(fix));
    }

    /// <summary>Renames suspect titles to their site's name; only the ticked ones change.</summary>
    public static OrganizeBatch SiteNames(KnownSite site, IReadOnlyList<TitleFix> fixes, Func<string, bool>? ticked = null)
    {
        ArgumentNullException.ThrowIfNull(site);
        ArgumentNullException.ThrowIfNull(fixes);
        // Fixes that cannot be made are left out whatever is ticked, and are not counted in the
        // summary.
        var chosen = fixes.Where(f => f.CannotFix is null && (ticked is null || ticked(f.Entry.Id))).ToList();
        return new OrganizeBatch(
            "Renamed " + OrganizePreview.Count(chosen.Count, "title", null) + " to " + OrganizePreview.Quote(site.Name),
            chosen.SelectMany(OrganizeAccept.Title).ToList());
    }

    /// <summary>Converts one login kind's supported items into the right kind; only the ticked ones change.</summary>
    public static OrganizeBatch Kinds(string kind, IReadOnlyList<KindFix> fixes, Func<string, bool>? ticked = null)
    {
        ArgumentNullException.ThrowIfNull(kind);
        ArgumentNullException.ThrowIfNull(fixes);
        // Fixes that cannot be made are left out whatever is ticked, and are not counted.
        var chosen = fixes.Where(f => f.CannotFix is null && (ticked is null || ticked(f.Entry.Id))).ToList();
        return new OrganizeBatch(
            "Converted " + OrganizePreview.Count(chosen.Count, "login", null) + " to " + KindPhrase(kind, chosen.Count),
            chosen.SelectMany(OrganizeAccept.Kind).ToList());
    }

    /// <summary>Moves the untitled, empty entries to the recycle bin; only the ticked ones change.</summary>
    public static OrganizeBatch Junk(IReadOnlyList<JunkItem> junk, Func<string, bool>? ticked = null)
    {
        ArgumentNullException.ThrowIfNull(junk);
        if (ticked is not null)
        {
            junk = junk.Where(j => ticked(j.Entry.Id)).ToList();
        }

        return new OrganizeBatch(
            "Moved " + OrganizePreview.Count(junk.Count, "entry", "entries") + " to the recycle bin",
            junk.SelectMany(OrganizeAccept.Junk).ToList());
    }

    /// <summary>Moves the websites stuffed into a field onto the login; only the ticked ones change.</summary>
    public static OrganizeBatch Websites(IReadOnlyList<WebsiteFieldFix> websites, Func<string, bool>? ticked = null)
    {
        ArgumentNullException.ThrowIfNull(websites);
        if (ticked is not null)
        {
            websites = websites.Where(w => ticked(w.Entry.Id)).ToList();
        }

        return new OrganizeBatch(
            "Moved websites out of fields on " + OrganizePreview.Count(websites.Count, "login", null),
            websites.SelectMany(OrganizeAccept.Websites).ToList());
    }

    /// <summary>Moves the unused items to the Archive folder; only the ticked ones change.</summary>
    public static OrganizeBatch Unused(IReadOnlyList<UnusedItem> unused, Func<string, bool>? ticked = null)
    {
        ArgumentNullException.ThrowIfNull(unused);
        if (ticked is not null)
        {
            unused = unused.Where(u => ticked(u.Entry.Id)).ToList();
        }

        return new OrganizeBatch(
            "Moved " + OrganizePreview.Count(unused.Count, "login", null) + " to the Archive",
            unused.SelectMany(OrganizeAccept.Archive).ToList());
    }

    /// <summary>The summary an applied batch reports, with whatever the save could not be honest about alongside.</summary>
    public static string Done(string summary, BatchSave save, bool pushing)
    {
        ArgumentNullException.ThrowIfNull(summary);
        ArgumentNullException.ThrowIfNull(save);
        return summary + (pushing ? ", and synced." : ".") + Afterwards(save);
    }

    /// <summary>The summary an undone batch reports.</summary>
    public static string Undone(string summary, BatchSave save, bool pushing)
    {
        ArgumentNullException.ThrowIfNull(summary);
        ArgumentNullException.ThrowIfNull(save);
        // Only the first letter is lowered, so "Merged 2 copies" reads "Undone: merged 2 copies".
        return "Undone: " + Lower(summary) + (pushing ? ", and synced." : ".") + Afterwards(save);
    }

    /// <summary>The last change, as the Organize view says it.</summary>
    public static string LastChange(string summary) => "Last change: " + summary + ".";

    /// <summary>Several batches as one, so a section's accept writes and syncs once rather than per card.</summary>
    /// <remarks>
    /// One item a second card also wanted to change comes in through the first alone: taking the same item twice would write
    /// it twice and undo it as one, leaving the second half of what was taken in the vault.
    /// </remarks>
    public static OrganizeBatch All(string section, IEnumerable<OrganizeBatch> batches)
    {
        ArgumentNullException.ThrowIfNull(section);
        ArgumentNullException.ThrowIfNull(batches);
        var taken = new HashSet<string>(StringComparer.Ordinal);
        var changes = new List<VaultChange>();
        var merges = new List<MergeFiles>();
        var accepted = 0;
        foreach (var batch in batches)
        {
            // Changes with an empty id claim nothing, so they never keep another batch out.
            var ids = batch.Changes.Select(c => c.Id).Where(id => id.Length > 0).ToList();
            // A batch with no changes, or sharing any id with a batch already taken, is left out
            // whole, never in part.
            if (batch.Changes.Count == 0 || ids.Any(taken.Contains))
            {
                continue;
            }

            taken.UnionWith(ids);
            changes.AddRange(batch.Changes);
            merges.AddRange(batch.Merges);
            // Only the batches taken are counted, so the summary matches what is written.
            accepted++;
        }

        // The merges travel with the combined changes, so their files are still copied.
        return new OrganizeBatch("Accepted " + OrganizePreview.Count(accepted, "suggestion", null) + " in " + OrganizePreview.Quote(section), changes) { Merges = merges };
    }

    private static string Afterwards(BatchSave save)
    {
        var notes = "";
        // Each note is added only when its case happened. With neither, nothing is added.
        if (save.Missing > 0)
        {
            notes += save.Missing == 1
                ? " 1 item was no longer on this PC, so it was left out."
                : $" {save.Missing} items were no longer on this PC, so they were left out.";
        }

        if (save.Replaced.Count > 0)
        {
            notes += save.Replaced.Count == 1
                ? " Another device had changed the same item; that device's version is in the recycle bin."
                : $" Another device had changed {save.Replaced.Count} of the same items; that device's versions are in the recycle bin.";
        }

        return notes;
    }

    /// <summary>
    /// The known kinds read as phrases, with an article when single. Any other kind falls back to
    /// its plural name.
    /// </summary>
    private static string KindPhrase(string kind, int count) => kind switch
    {
        "card" => count == 1 ? "a card" : "cards",
        "wifi" => count == 1 ? "a Wi-Fi network" : "Wi-Fi networks",
        "software_license" => count == 1 ? "a software licence" : "software licences",
        "note" => count == 1 ? "a secure note" : "secure notes",
        _ => ItemKindView.Plural(kind),
    };

    /// <summary>
    /// An empty summary stays empty.
    /// </summary>
    private static string Lower(string text) => text.Length == 0 ? text : char.ToLowerInvariant(text[0]) + text[1..];
}
