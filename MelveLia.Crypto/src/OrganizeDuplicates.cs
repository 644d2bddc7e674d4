namespace MelveLia.Crypto;

/// <summary>
/// Duplicates: copies of one login (the same site and username, or, with no website, the same kind, title
/// and username), the sites with several accounts, and the merge that keeps one copy.
/// </summary>
public static class OrganizeDuplicates
{
    /// <summary>Why a set with a copy whose fields this version cannot read is not merged.</summary>
    public const string NewerFields = "A copy has fields saved by a newer version of MelveLia, which this version cannot merge.";

    public static DuplicateReport Find(IEnumerable<LoginEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // Deleted entries take no part in either duplicates or related accounts.
        var live = entries.Where(e => !e.IsDeleted).ToList();
        var groups = new List<DuplicateGroup>();
        // Entries with no website, title or username are junk, not copies of one another.
        var named = live.Where(e => SiteOf(e) is not null || e.Title.Trim().Length + e.Username.Trim().Length > 0);
        // A key shared by only one entry is not a duplicate.
        foreach (var copies in named.GroupBy(CopyKey, StringComparer.Ordinal).Where(g => g.Count() > 1))
        {
            // Newest first, with ties broken by Id so the order is the same on every run.
            // sorted[0] names the group and supplies the URL the others are compared to.
            var sorted = copies.OrderByDescending(c => c.UpdatedAtEpochMs).ThenBy(c => c.Id, StringComparer.Ordinal).ToList();
            // This counts distinct non-empty passwords, so a copy with no password never counts as
            // differing.
            var passwords = sorted.Select(c => c.Password).Where(p => p.Length > 0).Distinct(StringComparer.Ordinal).Count();
            var dated = sorted.Where(c => c.Password.Length > 0).ToList();
            // These are the copies sharing the latest update time among those with a password. For
            // example, A at 200, A at 200 and B at 100 give passwords = 2, but the newest agree,
            // so the fifth argument is true.
            var newest = dated.Count == 0 ? [] : dated.Where(c => c.UpdatedAtEpochMs == dated[0].UpdatedAtEpochMs).ToList();
            var basis = SiteOf(sorted[0]) is null ? DuplicateBasis.Fields : DuplicateBasis.Site;
            groups.Add(new DuplicateGroup(
                basis,
                basis == DuplicateBasis.Fields ? sorted[0].ListLabel() : SiteOf(sorted[0])!,
                sorted,
                passwords <= 1,
                passwords <= 1 || newest.Select(c => c.Password).Distinct(StringComparer.Ordinal).Count() == 1,
                [.. sorted.Skip(1).Select(c => c.Url.Trim()).Where(u => u.Length > 0 && u != sorted[0].Url.Trim()).Distinct(StringComparer.Ordinal)],
                sorted.Any(c => c.FieldsUnreadable()) ? NewerFields : null));
        }
        // Related accounts are logins on one site whose trimmed, case-folded usernames differ.
        // They are sorted by site so the list keeps a stable order.
        var related = live.Where(e => e.IsLogin && SiteOf(e) is not null)
            .GroupBy(e => SiteOf(e)!, StringComparer.Ordinal)
            .Where(g => g.Select(e => User(e)).Distinct(StringComparer.Ordinal).Count() > 1)
            .Select(g => new RelatedAccounts(g.Key, [.. g]))
            .OrderBy(r => r.SiteKey, StringComparer.Ordinal)
            .ToList();
        return new DuplicateReport(groups, related);
    }

    /// <summary>
    /// The merge of a set into <paramref name="keepId"/> (the newest copy when null): what the kept copy lacks
    /// comes from the others, newest first, its notes and fields are combined, and the others' websites and
    /// files join it.
    /// </summary>
    public static DuplicateMerge Merge(DuplicateGroup group, string? keepId)
    {
        ArgumentNullException.ThrowIfNull(group);
        // A set holding unreadable fields is refused before anything is built.
        if (group.CannotMerge is { } reason) throw new InvalidOperationException(reason);
        var keep = keepId is null ? group.Keep : group.Copies.FirstOrDefault(c => c.Id == keepId)
            ?? throw new ArgumentException("The copy to keep is not in the set.", nameof(keepId));
        // keep is one of the Copies objects, so comparing by reference excludes exactly that copy.
        var others = group.Copies.Where(c => !ReferenceEquals(c, keep)).ToList();
        string First(Func<LoginEntry, string> field)
            => field(keep).Trim().Length > 0 ? field(keep) : others.Select(field).FirstOrDefault(v => v.Trim().Length > 0) ?? field(keep);
        // Keep's note comes first. Notes are trimmed, and blank ones and exact repeats are
        // dropped. When only keep's own note remains, it is left untouched, whitespace included.
        var notes = group.Copies.OrderBy(c => ReferenceEquals(c, keep) ? 0 : 1).Select(c => c.Notes.Trim())
            .Where(n => n.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        var fields = new List<CustomField>(keep.CustomFields ?? FieldList.Empty);
        // The others' fields that keep lacks are appended once each, with equality as CustomField
        // defines it.
        fields.AddRange(others.SelectMany(c => c.CustomFields ?? FieldList.Empty).Where(f => !fields.Contains(f)).Distinct().ToList());
        var kept = keep with
        {
            Title = First(c => c.Title),
            Username = First(c => c.Username),
            Password = First(c => c.Password),
            Url = First(c => c.Url),
            Folder = First(c => c.Folder),
            TotpSecret = First(c => c.TotpSecret),
            Notes = notes.Count == 0 || (notes.Count == 1 && keep.Notes.Trim() == notes[0]) ? keep.Notes : string.Join("\n\n", notes),
            CustomFields = fields.Count == 0 ? keep.CustomFields : new FieldList(fields),
            ConflictOfId = null,
        };
        // HashSet.Add returns false for a URL already held, so each new website joins once even
        // when several copies carry it.
        var have = LoginWebsites.Of(kept).Select(w => w.Url.Trim()).ToHashSet(StringComparer.Ordinal);
        var added = others.SelectMany(LoginWebsites.Of).Where(w => have.Add(w.Url.Trim())).ToList();
        if (added.Count > 0) kept = LoginWebsites.With(kept, LoginWebsites.Of(kept).Concat(added.Select(w => w with { Url = w.Url.Trim() })));
        // A record that does not read as a file is skipped rather than failing the merge.
        var files = others.SelectMany(c => LoginFiles.FileRecords(c.ExtrasJson)
            .Select(r => Dkf1File.FromRecord(r) is { } file ? new MergeFile(c.Id, r, file) : null)).OfType<MergeFile>().ToList();
        return new DuplicateMerge(kept, others, [.. added.Select(w => w.Url.Trim())]) { Files = files };
    }

    /// <summary>The entries in <paramref name="bin"/> that are older copies of a live login with a different password.</summary>
    public static IReadOnlyList<LoginEntry> OlderPasswordsInBin(IEnumerable<LoginEntry> live, IEnumerable<LoginEntry> bin)
    {
        var kept = live.Where(e => !e.IsDeleted).ToLookup(CopyKey, StringComparer.Ordinal);
        // A bin entry counts only if it has a password and a live entry with the same key has
        // another Id, another password, and a time no older than the bin entry's.
        return [.. bin.Where(b => b.Password.Length > 0 && kept[CopyKey(b)]
            .Any(k => k.Id != b.Id && k.Password != b.Password && k.UpdatedAtEpochMs >= b.UpdatedAtEpochMs))];
    }

    /// <summary>How many files are held only by entries in the bin: emptying it deletes them.</summary>
    public static int FilesOnlyInBin(IEnumerable<LoginEntry> items, IEnumerable<LoginEntry> bin)
    {
        // Files are matched by digest, or by name when there is no digest. A bin file also held by
        // a live entry is not counted.
        var live = items.Where(e => !e.IsDeleted).SelectMany(e => LoginFiles.Keys(e.ExtrasJson)).Select(k => k.digest ?? k.name).ToHashSet(StringComparer.Ordinal);
        return bin.SelectMany(e => LoginFiles.Keys(e.ExtrasJson)).Count(k => !live.Contains(k.digest ?? k.name));
    }

    /// <summary>
    /// Usernames match after trimming and case-folding, so " Bob" and "bob" are one user.
    /// </summary>
    private static string User(LoginEntry entry) => entry.Username.Trim().ToLowerInvariant();

    // The same login: its site and username, or without a website its kind, title, username and a kind's fields.
    private static string CopyKey(LoginEntry entry)
        => SiteOf(entry) is { } site
            ? "site\n" + site + "\n" + User(entry)
            : "fields\n" + entry.Kind + "\n" + entry.Title.Trim().ToLowerInvariant() + "\n" + User(entry)
              + string.Concat(entry.Data.OrderBy(d => d.Key, StringComparer.Ordinal).Select(d => "\n" + d.Key + "=" + d.Value));

    /// <summary>The host a login fills on, without "www.", or null when it has no website.</summary>
    public static string? SiteOf(LoginEntry entry)
    {
        var text = entry.Url.Trim();
        if (text.Length == 0) return null;
        if (!text.Contains("://", StringComparison.Ordinal)) text = "https://" + text;
        // Text that does not parse still groups, by its own lowercased form.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Host.Length == 0) return entry.Url.Trim().ToLowerInvariant();
        var host = uri.Host.ToLowerInvariant();
        return host.StartsWith("www.", StringComparison.Ordinal) ? host[4..] : host;
    }
}
