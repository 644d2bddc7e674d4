using System;
using System.Collections.Generic;
using System.Linq;
using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// <summary>
/// Deciding which entries a sidebar selection and the search box show.
/// Pure: the store assembles one, this only reads it.
/// </summary>
public static class VaultListing
{
    /// <summary>Whether an entry belongs under a sidebar entry. The bin takes deleted
    /// items and only those; every other filter takes live items only.</summary>
    public static bool InFilter(LoginEntry entry, VaultFilter filter, VaultHealth.Report health)
    {
        // The bin test must come before the deleted test, or the bin would never see a deleted
        // item.
        bool deleted = entry.IsDeleted;

        if (filter.Kind is VaultFilterKind.Bin)
        {
            return deleted;
        }

        // Live items only from here on.
        if (deleted)
        {
            return false;
        }

        return filter.Kind switch
        {
            VaultFilterKind.Favorites => entry.IsFavorite,
            VaultFilterKind.Totp => !string.IsNullOrWhiteSpace(entry.TotpSecret),
            VaultFilterKind.Weak => health.IsWeak(entry.Id),
            VaultFilterKind.Reused => health.IsReused(entry.Id),
            VaultFilterKind.Breached => health.IsBreached(entry.Id),
            VaultFilterKind.Expired => health.IsExpired(entry.Id),
            VaultFilterKind.Folder when VaultArchive.IsArchivedFolder(filter.Folder) =>
                // The archive folder shows the archived items.
                VaultArchive.IsArchived(entry),
            VaultFilterKind.Folder =>
                // Compares as names, so the row carrying the item and the tree
                // row carrying the filter agree about where an item is.
                string.Equals(VaultFilter.FolderName(entry.Folder), VaultFilter.FolderName(filter.Folder),
                              StringComparison.OrdinalIgnoreCase),
            VaultFilterKind.Type =>
                // Exactly, not after normalising.
                string.Equals(entry.Kind, filter.ItemKind, StringComparison.Ordinal),
            VaultFilterKind.Tag =>
                filter.Tag is { } tag && ItemTags.Has(entry.Tags, tag),
            VaultFilterKind.All =>
                // Archived items are left out of the full list.
                !VaultArchive.IsArchived(entry),
            _ => true
        };
    }

    /// <summary>Whether an entry matches the search text, case-insensitively.
    /// Type fields and custom field values are searched only when they are not
    /// concealed; custom field names and shown tags are searched too.</summary>
    public static bool Matches(LoginEntry entry, string query)
    {
        // The query is used as given; an empty query would match every entry, so Search only calls
        // this while searching.
        bool Has(string value) => value.Contains(query, StringComparison.OrdinalIgnoreCase);

        if (Has(entry.Title) || Has(entry.Username) || Has(entry.Url) || Has(entry.Notes) ||
            Has(entry.Folder))
        {
            return true;
        }

        // Non-sensitive fields only, exactly like custom fields.
        if (!entry.IsLogin && ItemKinds.Find(entry.Kind) is { } meta)
        {
            // Only non-login kinds found in ItemKinds are searched field by field.
            foreach (var spec in meta.Fields)
            {
                if (!spec.Concealed && Has(entry.Field(spec.Key)))
                {
                    return true;
                }
            }
        }

        // Names too, not only the values.
        foreach (var field in entry.CustomFields ?? FieldList.Empty)
        {
            // A concealed field is still found by its name, never by its value.
            if (Has(field.Name) || (!field.Concealed && Has(field.Value)))
            {
                return true;
            }
        }

        // TagsShown, not Tags.
        foreach (var tag in entry.TagsShown)
        {
            if (Has(tag))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The entries a sidebar filter and a search show, sorted.
    /// Deleted items are hidden from every filter except the bin itself, which takes the
    /// deleted ones and only those, most recently deleted first. Everything else sorts by
    /// name.</summary>
    public static IReadOnlyList<LoginEntry> Apply(IReadOnlyList<LoginEntry> entries,
                                                  VaultFilter filter,
                                                  VaultHealth.Report health,
                                                  IReadOnlyList<LoginEntry>? bin = null)
        => Search(entries, filter, health, bin).Shown;

    /// <summary>
    /// What a filter and the search box show, with how many other matches of the search
    /// lie outside the selection: among the live items, and in the bin.
    /// </summary>
    public static Listing Search(IReadOnlyList<LoginEntry> entries, VaultFilter filter,
                                 VaultHealth.Report health,
                                 IReadOnlyList<LoginEntry>? bin = null)
    {
        // A null filter is treated as the full list.
        VaultFilter active = filter ?? VaultFilter.All;
        // A query of only whitespace counts as no search.
        string query = (active.Query ?? "").Trim();
        bool searching = query.Length > 0;
        bool binShown = active.Kind == VaultFilterKind.Bin;
        // Searching under All matches every live item, archived ones too, since InFilter's All arm
        // is skipped; moreInAll then stays 0.
        bool allElsewhere = active.Kind == VaultFilterKind.All && searching;

        var shown = new List<LoginEntry>();
        int moreInAll = 0;
        int moreInBin = 0;

        foreach (var entry in entries)
        {
            // Deleted entries in `entries` are skipped here; only the separate bin list can show
            // them.
            if (entry.IsDeleted)
            {
                continue; // deleted items appear in the bin and nowhere else
            }

            // With the bin selected no live entry is in the filter, so live matches are counted in
            // moreInAll instead.
            bool inFilter = !binShown && (allElsewhere || InFilter(entry, active, health));

            if (!searching)
            {
                if (inFilter)
                {
                    shown.Add(entry);
                }
            }
            else if (Matches(entry, query))
            {
                if (inFilter)
                {
                    shown.Add(entry);
                }
                else
                {
                    // Counted only while searching; without a query nothing outside the selection
                    // is tallied.
                    moreInAll++;
                }
            }
        }

        // The bin's items are passed in separately from `entries`.
        foreach (var entry in bin ?? Array.Empty<LoginEntry>())
        {
            // Entries in the bin list that are not deleted are ignored.
            if (!InFilter(entry, VaultFilter.Bin, health))
            {
                continue;
            }

            // Without a search the bin's items appear only when the bin is selected, and moreInBin
            // stays 0.
            if (!searching || Matches(entry, query))
            {
                if (binShown)
                {
                    shown.Add(entry);
                }
                else if (searching)
                {
                    moreInBin++;
                }
            }
        }

        // Bin order: newest deletion first, equal times by label ignoring case.
        var ordered = binShown
            ? shown.OrderByDescending(e => e.DeletedAtEpochMs)
                   .ThenBy(e => e.ListLabel(), StringComparer.OrdinalIgnoreCase).ToList()
            : shown.OrderBy(e => e.ListLabel(), StringComparer.OrdinalIgnoreCase).ToList();

        return new Listing(ordered, moreInAll, moreInBin);
    }

    /// <summary>What a sidebar selection and a search box show.</summary>
    public sealed record Listing(IReadOnlyList<LoginEntry> Shown, int MoreInAll, int MoreInBin)
    {
        /// <summary>Nothing shown, and nothing found elsewhere.</summary>
        public static readonly Listing Empty = new(Array.Empty<LoginEntry>(), 0, 0);
    }

    /// <summary>
    /// Where the highlight ends up after the list under it changes: the same item
    /// if it is still shown, otherwise the first row, or nothing on an empty list.
    /// </summary>
    public static string? Reselect(IReadOnlyList<LoginEntry> shown, string? selectedId)
    {
        // Shown ids [a, b], selected c: the highlight moves to a; shown empty: null.
        if (selectedId is not null && shown.Any(e => e.Id == selectedId))
        {
            return selectedId;
        }
        return shown.Count > 0 ? shown[0].Id : null;
    }

    /// <summary>
    /// What a sidebar filter and the search box show after a lock: back to the
    /// full list, with the query cleared.
    /// </summary>
    public static VaultFilter AfterLock() => VaultFilter.All;
}
