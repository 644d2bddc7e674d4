using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// <summary>
/// Folder suggestions from MelveLia's site list: top-level folders that are one name spelled several ways, or
/// another name for one of the list's folders, become one; logins in no folder or in one of KeePass's
/// starting folders are filed by their site. Folders made by hand keep what is in them.
/// </summary>
public static class OrganizeFolders
{
    /// <summary>
    /// Compared ignoring case, against the whole trimmed folder: "general" counts as one of these,
    /// "General/Old" does not.
    /// </summary>
    private static readonly string[] KeePassFolders = ["General", "Windows", "Network", "Internet", "eMail", "Homebanking"];

    /// <summary>
    /// Deleted and archived entries take no part. The moves map an entry id to its new folder path.
    /// </summary>
    public static FolderReport Suggest(IEnumerable<LoginEntry> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        var live = items.Where(e => !e.IsDeleted && !VaultArchive.IsArchived(e)).ToList();
        // The first part of a trimmed path: " Mail/Work " gives "Mail", and no folder at all gives
        // "".
        static string Top(string folder) => folder.Trim().Split('/')[0];
        // Ordinal, so "email" and "Email" stay apart here and Proper can join them below.
        var tops = live.Select(e => Top(e.Folder)).Where(f => f.Length > 0).ToLookup(f => f, StringComparer.Ordinal);
        var own = tops.Select(t => t.Key).Where(f => !IsKeePass(f)).ToList();

        // Each folder's proper name: the list's folder it is another name for, else its most used spelling.
        string Proper(string folder)
        {
            var key = OrganizeSites.Key(folder);
            var area = OrganizeSites.Areas.FirstOrDefault(a => OrganizeSites.Key(a.Key) == key || a.Value.Contains(key)).Key;
            // A folder in the list of own folders always finds itself here, so First has something
            // to take. On a tie, the ordinal first spelling wins.
            return area ?? own.Where(f => OrganizeSites.Key(f) == key)
                .OrderByDescending(f => tops[f].Count()).ThenBy(f => f, StringComparer.Ordinal).First();
        }

        var moves = new Dictionary<string, string>(StringComparer.Ordinal);
        var renames = new List<FolderRename>();
        foreach (var group in own.Where(f => Proper(f) != f).GroupBy(Proper, StringComparer.Ordinal))
        {
            var target = group.Key;
            var sources = group.OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => new FolderSource(f, tops[f].Count(), live.Any(e => e.Folder.Trim().StartsWith(f + "/", StringComparison.Ordinal))))
                .ToList();
            // Area is set only when a source is another name for the list's folder, not merely
            // another spelling of it.
            var area = OrganizeSites.Areas.ContainsKey(target) && group.Any(f => OrganizeSites.Key(f) != OrganizeSites.Key(target))
                ? target.ToLowerInvariant() : null;
            renames.Add(new FolderRename(target, sources, tops.Contains(target), tops[target].Count(), area));
            foreach (var e in live.Where(e => sources.Any(s => s.Folder == Top(e.Folder))))
                moves[e.Id] = target + e.Folder.Trim()[Top(e.Folder).Length..];
        }

        var filings = new List<FolderFiling>();
        // Logins a rename already moves are not filed as well.
        var loose = live.Where(e => e.IsLogin && !moves.ContainsKey(e.Id) && (e.Folder.Trim().Length == 0 || IsKeePass(e.Folder.Trim())))
            .Select(e => (Entry: e, Site: OrganizeSites.Of(e))).Where(l => l.Site is not null);
        foreach (var area in loose.GroupBy(l => l.Site!.Area, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            // Into the list's folder, under its own name: a folder named another way is renamed onto it above.
            var named = own.Any(f => Proper(f) == area.Key);
            var target = area.Key;
            var logins = area.Select(l => new FiledLogin(l.Entry, new KnownSite(l.Site!.Name))).ToList();
            filings.Add(new FolderFiling(target, area.Key.ToLowerInvariant(), !named, logins));
            foreach (var l in logins) moves[l.Entry.Id] = target;
        }
        return new FolderReport(renames, filings, moves);
    }

    private static bool IsKeePass(string folder) => KeePassFolders.Contains(folder, StringComparer.OrdinalIgnoreCase);
}
