using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// <summary>
/// What the Organize suggestions say, and the rules that decide it, kept apart
/// from the page so they can be tested.
/// </summary>
public static class OrganizePreview
{
    /// <summary>What the notice at the top of the page says.</summary>
    public const string Intro = "Suggestions for tidying your vault, worked out on this PC. "
        + "Nothing changes until you accept one, and each accept can be undone until MelveLia locks.";

    /// <summary>A copy's role in a merge: it survives. Printed on its card.</summary>
    public const string Kept = "Kept";

    /// <summary>A copy's role in a merge: it goes in the bin. Printed on its card.</summary>
    public const string ToBin = "To the recycle bin";

    /// <summary>What the account-level notice under Related accounts says.</summary>
    public const string RelatedStatus = "Different usernames on one site are separate accounts, so these are never merged.";

    /// <summary>A line's role in a rename: it takes the new name.</summary>
    public const string FolderRenamed = "Renamed";

    /// <summary>A line's role in a rename onto an existing folder: it moves in.</summary>
    public const string FolderMovesIn = "Moves in";

    /// <summary>
    /// What the Folders suggestions explain. They are for importers that kept
    /// their own names and for KeePass's starting folders, so they earn a word.
    /// </summary>
    public const string FoldersIntro = "Folder suggestions come from a list of sites built into MelveLia, "
        + "so nothing is looked up. Folders you made keep what is in them, "
        + "and only messy names are tidied. Logins in no folder, "
        + "or in one of KeePass's starting folders, are filed by their site. "
        + "Logins on sites the list does not know stay where they are.";

    /// <summary>What the Titles suggestions explain. Titles appear everywhere.</summary>
    public const string TitlesIntro = "A title is shown everywhere a login is listed, so a PIN or an old password "
        + "written into one is on show. These move into hidden fields. "
        + "Titles that are only another spelling or name of the login's site "
        + "take the site's name, when the login's address proves which site it is.";

    /// <summary>What the Item kinds suggestions explain.</summary>
    public const string KindsIntro = "Some logins are really another type of item: a card, a Wi-Fi network, "
        + "a software licence or a note. Each becomes that type, with its details "
        + "moved to where that type keeps them and its notes left as they are. "
        + "A login with a web address or a one-time code always stays a login.";

    /// <summary>What the Junk suggestions explain.</summary>
    public const string JunkIntro = "Entries with nothing worth keeping. They are offered for the recycle bin, "
        + "which keeps them until it is emptied, so any of them can be put back.";

    /// <summary>What the Websites suggestions explain.</summary>
    public const string WebsitesIntro = "Logins brought in before MelveLia kept more than one website have their other websites "
        + "in fields named “URL 2”, “URL 3” or “KP2A_URL”. Moved, each becomes one of "
        + "the login's websites and fills like the first. A field you named that way "
        + "yourself looks the same, so untick any login whose fields are not websites.";

    /// <summary>What the last-used-date suggestions explain.</summary>
    public const string UnusedIntro = "Logins not used for a while, offered for the Archive. "
        + "A use is a copy, a reveal, Auto-Type or a browser fill on this PC, "
        + "or a last use brought in by an import. The Archive keeps them out of "
        + "All items, Auto-Type and browser suggestions, and using one on its "
        + "own site brings it back. Favorites are never offered.";

    /// <summary>The label under the archive threshold slider.</summary>
    public const string UnusedThresholdLabel = "Offer logins not used for";

    /// <summary>A login's role on an Archive card.</summary>
    public const string ToArchive = "To the Archive";

    /// <summary>What a line or control says when its entry cannot be changed.</summary>
    public const string CannotChange = "Cannot change";

    /// <summary>On a card with nothing to undo: Skip was pressed on it.</summary>
    public const string Skip = "Skip";

    /// <summary>Printed on a card Skip was pressed on, in place of its lines.</summary>
    public const string SkippedNote = "Skipped on this PC.";

    /// <summary>On a card Skip was pressed on: brings it back into the page.</summary>
    public const string Unskip = "Undo skip";

    /// <summary>
    /// On the undone notice that replaced the accepted cards. Names what
    /// accepting them was, not merely that something was undone.
    /// </summary>
    public const string UndoLastBatch = "Undo last batch";

    /// <summary>
    /// What the page says above the cards a tap can choose between. Organize
    /// names nobody, so the copy that stays is the one the user picks.
    /// </summary>
    public const string PickHint = "Pick the copy to keep. The others go to the recycle bin, where you can restore them.";

    /// <summary>The warning before one older copy with a different password is deleted for good.</summary>
    public const string PurgeWarning = "This is an older copy of a login you still have, with a different password. "
        + "Deleting it destroys that older password for good.";

    /// <summary>The heading over titles that might hold a secret.</summary>
    public const string NearMissesSection = "Might hold a secret";

    /// <summary>What the card for titles that might hold a secret says.</summary>
    public const string NearMissesStatus = "Each has a word like PIN, password or answer beside what looks like a value, "
        + "but MelveLia could not tell which part is the secret, so it suggests nothing. "
        + "Only those words are shown here, and X stands for everything else. "
        + "Open one to check its title yourself.";

    /// <summary>
    /// The warning before the bin is emptied, when it holds older copies of
    /// logins that are still there with a different password.
    /// </summary>
    public static string EmptyBinWarning(int olderPasswords)
        => olderPasswords switch
        {
            <= 0 => null!,
            1 => "1 of these is an older copy of a login you still have, with a different password. "
                + "Emptying the bin destroys that older password for good.",
            _ => $"{olderPasswords} of these are older copies of logins you still have, with a different password. "
                + "Emptying the bin destroys those older passwords for good.",
        };

    /// <summary>
    /// The same warning, counted in files instead of older passwords: the
    /// files only the entries in the bin have.
    /// </summary>
    public static string EmptyBinFilesWarning(int files)
        => files switch
        {
            <= 0 => null!,
            1 => "1 file is only on a login in the bin. Emptying the bin deletes that file for good.",
            _ => $"{files} files are only on logins in the bin. Emptying the bin deletes those files for good.",
        };

    /// <summary>
    /// What it says, out loud, when a merge is refused because the other
    /// copies' files could not be copied. A full storage and a file too large
    /// each say what they need, a server that cannot be reached says so, and
    /// any other error is said as it came.
    /// </summary>
    public static string MergeFilesFailed(Exception ex) => ex switch
    {
        FileAddRefusedException refused when refused.Reason == FileAddRefusal.StorageFull =>
            "Nothing was merged. Your MelveLia storage is full, and the other copies' files have to be "
            + "copied onto the login you keep.",
        FileAddRefusedException refused when refused.Reason == FileAddRefusal.TooLarge =>
            "Nothing was merged. A file on another copy is larger than your plan allows for one file, "
            + "so it can't be copied onto the login you keep.",
        PasswordSyncException or PasswordApiException or HttpRequestException =>
            "Nothing was merged. MelveLia cannot reach the server to copy the other copies' files. "
            + "Try again when this PC is online.",
        _ => "Nothing was merged. MelveLia could not copy the other copies' files: " + ex.Message,
    };

    /// <summary>A number with its noun, plural unless the number is one.</summary>
    internal static string Count(int n, string one, string? many = null)
        => n.ToString(System.Globalization.CultureInfo.InvariantCulture)
           + " " + (n == 1 ? one : many ?? one + "s");

    /// <summary>
    /// Whether a card shows a tick on each line: when it has several lines to
    /// tick, or when one is switched off and can be switched back on.
    /// </summary>
    public static bool ShowsTicks(IReadOnlyList<OrganizeLine> lines, Func<string, bool> ticked)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(ticked);
        var ticks = lines.Where(l => l.Tick is not null).Select(l => l.Tick!).ToList();
        // A single ticked line shows no tick. A line that is switched off keeps the ticks, so it
        // can be switched back on.
        return ticks.Count >= 2 || ticks.Any(t => !ticked(t));
    }

    /// <summary>
    /// One tickable line's place in the card's key. The line is a member with
    /// its own destination, exactly as an id is, so switching it off forgets
    /// the card the same way deciding it does — and the next scan's card does
    /// not inherit what was ticked here.
    /// </summary>
    public static string TickKey(string cardKey, string tick)
    {
        ArgumentNullException.ThrowIfNull(cardKey);
        ArgumentNullException.ThrowIfNull(tick);
        // A card key is what, about and members, one to a line.
        var parts = cardKey.Split('\n');
        // Keeps what and about, and puts the tick in place of the members: "file\nWork\na\nb" with
        // tick "a" gives "file\nWork\na". A key with no newline gets an empty about.
        return parts[0] + "\n" + (parts.Length > 1 ? parts[1] : "") + "\n" + tick;
    }

    /// <summary>
    /// What the Accept control on a card says. On a card with some lines
    /// switched off the control accepts only the ticked lines, and the word
    /// says so, because "Accept renames" with three of six lines switched off
    /// accepts the other three.
    /// </summary>
    public static string AcceptTicked(string accept, int ticked, int lines)
    {
        ArgumentNullException.ThrowIfNull(accept);
        // Added only when some lines are off and the card has an accept word, as "Merge folders (3
        // of 6)". A card with no action keeps its empty word.
        return ticked < lines && accept.Length > 0
            ? accept + " (" + ticked.ToString(System.Globalization.CultureInfo.InvariantCulture) + " of "
                + lines.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")"
            : accept;
    }

    /// <summary>
    /// What the button that accepts every card on the page says, with the
    /// number of cards its tap decides.
    /// </summary>
    public static string AcceptAll(int cards)
        => "Accept all (" + cards.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";

    /// <summary>
    /// A section tab's label, with its count of cards, or the bare name when
    /// there are none. Every tab counts the same way, so the nudge's per-kind
    /// numbers and the tabs beneath it cannot disagree about one of them.
    /// </summary>
    public static string TabLabel(string name, int count)
        => count == 0 ? name
            : name + " (" + count.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";

    /// <summary>
    /// How many cards each kind of suggestion has, by the same routing Refresh
    /// puts them in. The nudge and the page call this one, so they cannot
    /// disagree about what is there.
    /// </summary>
    public static OrganizeCounts Counts(
        DuplicateReport duplicates, FolderReport folders,
        IReadOnlyList<TitleFix> titles, IReadOnlyList<KindFix> kinds,
        IReadOnlyList<JunkItem> junk, IReadOnlyList<UnusedItem> unused,
        IReadOnlyList<WebsiteFieldFix> websites,
        Func<string, bool>? skipped = null)
    {
        ArgumentNullException.ThrowIfNull(duplicates);
        ArgumentNullException.ThrowIfNull(folders);
        ArgumentNullException.ThrowIfNull(titles);
        ArgumentNullException.ThrowIfNull(kinds);
        ArgumentNullException.ThrowIfNull(junk);
        ArgumentNullException.ThrowIfNull(unused);
        ArgumentNullException.ThrowIfNull(websites);
        // Skipped cards are not offered, so they are not counted: a nudge that
        // still said "3 suggestions" after the last card was skipped away would
        // be showing for something the page no longer has to say.
        bool shown(string key) => skipped is null || !skipped(key);
        // Each count groups and keys its cards the same way the page does, so a skipped card's key
        // is the one looked up here.
        var dup = duplicates.Groups.Count(g => shown(Key(g)));
        var folder = folders.Renames.Count(r => shown(Key(r))) + folders.Filings.Count(f => shown(Key(f)));
        var titleCards = SecretFixes(titles).Count(f => shown(Key(f)))
            + SiteNameGroups(titles).Count(g => shown(Key(g.Key, g)));
        var kindCount = KindGroups(kinds).Count(g => shown(Key(g.Key, g)));
        var junkCount = JunkGroups(junk).Count(g => shown(Key(g.Key, g)));
        var unusedCount = UnusedGroups(unused).Count(g => shown(Key(g)));
        // All the websites fixes make one card, counted once when there are any.
        var websiteCount = websites.Count > 0 && shown(Key(websites)) ? 1 : 0;
        return new OrganizeCounts(dup, folder, titleCards, kindCount, junkCount, unusedCount, websiteCount);
    }

    /// <summary>A duplicates card's place in the queue, from what it proposes.</summary>
    public static string Key(DuplicateGroup group) => Key("duplicates", "",
        group.Copies.Select(c => c.Id));

    /// <summary>A related account card's place in the queue.</summary>
    public static string Key(RelatedAccounts related)
        => Key("related", related.SiteKey, related.Entries.Select(e => e.Id));

    /// <summary>A folder rename or merge card's place in the queue.</summary>
    public static string Key(FolderRename rename) => Key("rename", rename.Target,
        rename.Sources.Select(s => s.Folder));

    /// <summary>A filing card's place in the queue.</summary>
    public static string Key(FolderFiling filing) => Key("file", filing.Target,
        filing.Logins.Select(l => l.Entry.Id));

    /// <summary>A message-shaped title's place in the queue, from its entry.</summary>
    public static string Key(TitleFix fix) => Key("secret", "", [fix.Entry.Id]);

    /// <summary>A site's name card's place in the queue, from its entries.</summary>
    public static string Key(KnownSite site, IEnumerable<TitleFix> fixes)
        => Key("names", site.Name, fixes.Select(f => f.Entry.Id));

    /// <summary>A wrong-type group's place in the queue, from its entries.</summary>
    public static string Key(string kind, IEnumerable<KindFix> fixes)
        => Key("kind", kind, fixes.Select(f => f.Entry.Id));

    /// <summary>A junk group's place in the queue, from its entries.</summary>
    public static string Key(JunkReason reason, IEnumerable<JunkItem> junk)
        => Key("junk", reason.ToString(), junk.Select(j => j.Entry.Id));

    /// <summary>The websites-as-fields card's place in the queue, from its entries.</summary>
    public static string Key(IEnumerable<WebsiteFieldFix> websites)
        => Key("websites", "", websites.Select(w => w.Entry.Id));

    /// <summary>An unused bucket's place in the queue, from its entries.</summary>
    public static string Key(UnusedGroup group)
        => Key("unused", group.Year?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "none",
            group.Items.Select(u => u.Entry.Id));

    /// <summary>
    /// Members are sorted ordinally, so the key does not hang on the order they arrived in: kind
    /// "card" with members "b", "a" gives "kind\ncard\na\nb".
    /// </summary>
    private static string Key(string what, string about, IEnumerable<string> members)
        => what + "\n" + about + "\n" + string.Join("\n", members.Order(StringComparer.Ordinal));

    /// <summary>What it says, out loud, about the duplicates found.</summary>
    public static string Summary(DuplicateReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        var sets = report.Groups.Count;
        var copies = report.Groups.Sum(g => g.Copies.Count);
        // With no sets the related note is still added: "No duplicates found, and 2 sites with
        // more than one account."
        var head = sets == 0
            ? "No duplicates found"
            : $"{Count(sets, "set")} of duplicates ({Count(copies, "entry", "entries")})";
        var related = report.Related.Count == 0
            ? ""
            : $", and {Count(report.Related.Count, "site")} with more than one account";
        return head + related + ".";
    }

    /// <summary>What it says, out loud, about titles to tidy.</summary>
    public static string TitleSummary(IReadOnlyList<TitleFix> fixes, int nearMisses = 0)
    {
        ArgumentNullException.ThrowIfNull(fixes);
        // Each fix counts once, either as a secret to move or as a name to change.
        var holds = fixes.Count(f => f.MovesSecrets);
        var betterNames = fixes.Count(f => !f.MovesSecrets);
        var said = new List<string>();
        if (holds > 0)
        {
            said.Add(Count(holds, "title") + (holds == 1 ? " holds" : " hold") + " a secret");
        }

        if (betterNames > 0)
        {
            said.Add(Count(betterNames, "title") + " to change to " + (betterNames == 1 ? "its site's name" : "their site's name"));
        }

        if (nearMisses > 0)
        {
            var note = Count(nearMisses, "title") + " might hold a secret MelveLia could not read.";
            // The near-miss note stands as a sentence of its own, after the others or alone.
            return said.Count == 0 ? note : Capital(string.Join(", and ", said)) + ". " + note;
        }

        return said.Count == 0 ? "No titles to tidy." : Capital(string.Join(", and ", said)) + ".";
    }

    /// <summary>A near-miss card's place in the queue.</summary>
    public static string Key(IEnumerable<TitleNearMiss> misses)
        => Key("nearmiss", "", misses.Select(m => m.Entry.Id));

    /// <summary>
    /// The card for titles that might hold a secret MelveLia could not pick
    /// out. It suggests nothing; each line can only be opened and checked.
    /// </summary>
    public static OrganizeCard Describe(IReadOnlyList<TitleNearMiss> misses)
    {
        ArgumentNullException.ThrowIfNull(misses);
        // No line has a tick and the accept word is empty, so nothing on this card can be
        // accepted.
        var lines = misses.Select(m => new OrganizeLine(
            m.Entry.Id, m.Shape,
            OrganizePreview.Join(VaultFilter.FolderName(m.Entry.Folder),
                m.Entry.Url.Trim().Length == 0 ? "" : OrganizePreview.Place(m.Entry.Url),
                m.Entry.IsLogin ? "" : (ItemKinds.Find(m.Entry.Kind)?.Name ?? "")),
            "", null)).ToList();
        return new OrganizeCard(
            Key(misses),
            "Titles to check",
            OrganizePreview.Count(misses.Count, "title"),
            "Check",
            NearMissesStatus,
            OrganizeTone.Info,
            lines,
            Array.Empty<string>(),
            "");
    }

    /// <summary>What it says, out loud, about logins of the wrong type.</summary>
    public static string KindSummary(IReadOnlyList<KindFix> kinds)
    {
        ArgumentNullException.ThrowIfNull(kinds);
        return kinds.Count == 0
            ? "No logins of the wrong type."
            : $"{Count(kinds.Count, "login")} {(kinds.Count == 1 ? "is" : "are")} really another type of item.";
    }

    /// <summary>What it says, out loud, about junk logins.</summary>
    public static string JunkSummary(IReadOnlyList<JunkItem> junk)
    {
        ArgumentNullException.ThrowIfNull(junk);
        return junk.Count == 0
            ? "No junk."
            : $"{Count(junk.Count, "entry", "entries")} {(junk.Count == 1 ? "holds" : "hold")} nothing worth keeping.";
    }

    /// <summary>What the websites-kept-as-fields suggestion says.</summary>
    public static string WebsitesSummary(IReadOnlyList<WebsiteFieldFix> websites)
    {
        ArgumentNullException.ThrowIfNull(websites);
        return websites.Count == 0
            ? "No websites kept in fields."
            : $"{Count(websites.Count, "login")} {(websites.Count == 1 ? "keeps" : "keep")} other websites in fields.";
    }

    /// <summary>What the last-used suggestions say, out loud.</summary>
    public static string UnusedSummary(IReadOnlyList<UnusedItem> unused, UnusedThreshold threshold)
    {
        ArgumentNullException.ThrowIfNull(unused);
        var age = OrganizeUnused.Label(threshold);
        return unused.Count == 0
            ? "No login has gone unused for " + age + "."
            : $"{Count(unused.Count, "login")} {(unused.Count == 1 ? "has" : "have")} not been used for {age} or more.";
    }

    /// <summary>
    /// One stretch per year, oldest first, and one last for the entries whose
    /// last use is unknown.
    /// </summary>
    public static IReadOnlyList<UnusedGroup> UnusedGroups(
        IReadOnlyList<UnusedItem> unused, TimeZoneInfo? zone = null)
    {
        ArgumentNullException.ThrowIfNull(unused);
        // Years are counted in the local zone unless another zone is given.
        zone ??= TimeZoneInfo.Local;
        // The year is taken in the given zone, so a use near the turn of a year can land in a
        // different year than in UTC. False sorts before true, so the group with no use recorded
        // comes last, after the years in rising order.
        return unused
            .GroupBy(u => u.Recorded
                ? TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds(u.LastSeen), zone).Year
                : (int?)null)
            .OrderBy(g => g.Key is null) // dated years first, oldest first
            .ThenBy(g => g.Key)
            .Select(g => new UnusedGroup(g.Key, g.ToList()))
            .ToList();
    }

    /// <summary>
    /// A year's card, or the card for the logins with no use recorded.
    /// </summary>
    public static OrganizeCard Describe(UnusedGroup group, long since)
    {
        ArgumentNullException.ThrowIfNull(group);
        string title, why;
        if (group.Year is { } year)
        {
            title = "Last used in " + year.ToString(System.Globalization.CultureInfo.InvariantCulture);
            why = "Each was last used in " + year.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + ", and not since.";
        }
        else
        {
            title = "No use seen";
            why = "No use was recorded for these on this PC, and no last use came with them in an import. "
                + "MelveLia started watching on " + Date(since * 1000) + ".";
        }

        // Each line's tick is its entry id, which Unused filters on.
        var lines = group.Items.Select(u => new OrganizeLine(
            u.Entry.Id,
            u.Entry.ListLabel(),
            Join(VaultFilter.FolderName(u.Entry.Folder), Sighting(u, since)),
            ToArchive,
            u.Entry.Id)).ToList();

        return new OrganizeCard(
            Key(group),
            title,
            Count(group.Items.Count, "login"),
            "Archive",
            why,
            OrganizeTone.Ready,
            lines,
            Array.Empty<string>(),
            "Move to the Archive");
    }

    /// <summary>
    /// When the item was last seen: its recorded use, or its last edit if that
    /// came after MelveLia started watching, or nothing at all.
    /// </summary>
    private static string Sighting(UnusedItem item, long since)
        => item.Recorded
            ? "last used " + Date(item.LastSeen * 1000)
            : item.Entry.UpdatedAtEpochMs / 1000 > since
                ? "edited " + Date(item.Entry.UpdatedAtEpochMs)
                : "";

    /// <summary>One card per kind name, whatever order its fixes arrived in.</summary>
    public static IReadOnlyList<IGrouping<string, KindFix>> KindGroups(IReadOnlyList<KindFix> fixes)
        => fixes.GroupBy(f => f.Kind, StringComparer.Ordinal)
            .OrderBy(g => ItemKinds.All.Select(k => k.Id).ToList().FindIndex(k => k == g.Key))
            .ToList();

    /// <summary>One card per reason, whatever order its entries arrived in.</summary>
    public static IReadOnlyList<IGrouping<JunkReason, JunkItem>> JunkGroups(IReadOnlyList<JunkItem> junk)
        => junk.GroupBy(j => j.Reason).OrderBy(g => g.Key).ToList();

    /// <summary>
    /// The card for one wrong type: what converting does, and how many of its
    /// logins cannot change. Each of those keeps its own line.
    /// </summary>
    public static OrganizeCard Describe(string kind, IReadOnlyList<KindFix> fixes)
    {
        ArgumentNullException.ThrowIfNull(kind);
        ArgumentNullException.ThrowIfNull(fixes);
        // The four kinds this page finds are explained in full. Any other kind says only what it
        // becomes.
        var why = kind switch
        {
            "card" => "Each holds a card number that passes the card-number check, "
                            + "and no web address. Each becomes a card: the number and security code "
                            + "go to the card's hidden fields, a PIN to a hidden field of its own, "
                            + "and an expiry date in the notes is copied across.",
            "wifi" => "Each is titled as a Wi-Fi network and has no web address. "
                            + "Each becomes a Wi-Fi network: the username, or an SSID in the notes, "
                            + "becomes the network name, and the password stays its password.",
            "software_license" => "Each holds a product key, or is titled as a licence and keeps its key in the notes. "
                            + "Each becomes a software licence: the key goes to the licence key field, "
                            + "and the title names the product.",
            "note" => "Each has notes and nothing else: no username, password or web address. Each becomes a secure note.",
            _ => "Each becomes " + (ItemKinds.Find(kind)?.Name ?? kind) + ".",
        };
        var blocked = fixes.Count(f => f.CannotFix is not null);
        if (blocked > 0)
        {
            why += " " + Count(blocked, "of them", "of them")
                + " cannot change: It has fields saved by a newer version of MelveLia, which this version cannot add to.";
        }

        // A line that cannot change says so and has no tick, so it cannot be chosen.
        var actions = fixes.Select(f => new OrganizeLine(
            f.Entry.Id,
            f.Entry.ListLabel(),
            Join(VaultFilter.FolderName(f.Entry.Folder), f.Shown),
            f.CannotFix is null ? "" : CannotChange,
            f.CannotFix is null ? f.Entry.Id : null)).ToList();
        var convertible = fixes.Count - blocked;
        // The tone is blocked only when every fix is blocked. The accept word is empty when none
        // can change, and carries the number when only some can, as "Convert 2".
        return new OrganizeCard(
            Key(kind, fixes),
            ItemKindView.Plural(kind),
            Count(fixes.Count, "login"),
            "Convert",
            why,
            blocked == fixes.Count ? OrganizeTone.Blocked : OrganizeTone.Ready,
            actions,
            Array.Empty<string>(),
            convertible == 0
                ? ""
                : blocked == 0
                    ? "Convert"
                    : "Convert " + convertible.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>One card per reason an entry is junk.</summary>
    public static OrganizeCard Describe(JunkReason reason, IReadOnlyList<JunkItem> junk)
    {
        ArgumentNullException.ThrowIfNull(junk);
        // Any reason but the first two reads as a placeholder.
        var (title, why) = reason switch
        {
            JunkReason.KeePassSample => ("KeePass sample entries",
                "KeePass puts these in every new database. They are examples, not accounts."),
            JunkReason.Empty => ("Empty entries", "No title, username, password or notes. At most a web address."),
            _ => ("Placeholders", "A placeholder title such as “New entry” or “test”, and nothing worth keeping: "
                + "no web address, notes or one-time code, and no password but the title itself."),
        };

        // Each line's tick is its entry id, which Junk filters on.
        var actions = junk.Select(j => new OrganizeLine(
            j.Entry.Id,
            j.Entry.ListLabel(),
            VaultFilter.FolderName(j.Entry.Folder),
            ToBin,
            j.Entry.Id)).ToList();
        return new OrganizeCard(
            Key(reason, junk),
            title,
            Count(junk.Count, "entry", "entries"),
            "Bin",
            why,
            OrganizeTone.Ready,
            actions,
            Array.Empty<string>(),
            "Move to the recycle bin");
    }

    /// <summary>
    /// The logins whose other websites are in fields, on one card. Each line
    /// shows the login's fields beside its name, so a field the user named
    /// that way can be told apart and its login unticked.
    /// </summary>
    public static OrganizeCard Describe(IReadOnlyList<WebsiteFieldFix> websites)
    {
        ArgumentNullException.ThrowIfNull(websites);
        var actions = websites.Select(w => new OrganizeLine(
            w.Entry.Id,
            w.Entry.ListLabel(),
            Join(VaultFilter.FolderName(w.Entry.Folder), WebsiteFieldsShown(w)),
            "",
            w.Entry.Id)).ToList();
        // Counts every field, those whose address is already a website too.
        var fields = websites.Sum(w => w.Fields.Count);
        const string why = "Each field becomes a website of its login, after the ones it has, at "
            + "Whole site, as an import makes them now. A field whose address the login "
            + "already has is removed, not added twice.";
        return new OrganizeCard(
            Key(websites),
            "Websites kept as fields",
            Count(websites.Count, "login") + ", " + Count(fields, "field"),
            "Move",
            why,
            OrganizeTone.Ready,
            actions,
            Array.Empty<string>(),
            "Move to websites");
    }

    private static string WebsiteFieldsShown(WebsiteFieldFix fix)
    {
        // A field whose address the login already has takes no website —
        // said so next to it, because the preview is where the user sees it.
        var have = LoginWebsites.Of(fix.Entry).Select(w => w.Url.Trim()).ToHashSet(StringComparer.Ordinal);
        // Compared ordinally, the login's websites trimmed and the field's address as it stands.
        return string.Join(", ", fix.Fields.Select(f =>
            f.Name + ": " + f.Url + (have.Contains(f.Url) ? " (already a website)" : "")));
    }

    /// <summary>The title fixes that move a secret out of the title, one card each.</summary>
    public static IReadOnlyList<TitleFix> SecretFixes(IReadOnlyList<TitleFix> fixes)
        => fixes.Where(f => f.MovesSecrets).ToList();

    /// <summary>How many cards the title fixes make.</summary>
    public static int TitleCards(IReadOnlyList<TitleFix> fixes)
        => SecretFixes(fixes).Count + SiteNameGroups(fixes).Count;

    /// <summary>The titles that take their site's name, one card per site, by the site's name.</summary>
    public static IReadOnlyList<IGrouping<KnownSite, TitleFix>> SiteNameGroups(IReadOnlyList<TitleFix> fixes)
        => fixes.Where(f => !f.MovesSecrets && f.Site is not null)
            .GroupBy(f => f.Site!)
            .OrderBy(g => g.Key.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>The card for a title that holds a secret: what moves where, and the new title.</summary>
    public static OrganizeCard Describe(TitleFix fix)
    {
        ArgumentNullException.ThrowIfNull(fix);
        // Each field is named once, however many secrets go into it.
        var fields = fix.Secrets.Select(s => s.Field).Distinct(StringComparer.Ordinal).ToList();
        var what = List(fix.Secrets.Select(s => "the " + Noun(s.Field)).Distinct(StringComparer.Ordinal));
        // A fix that cannot be made says why, in place of what would move.
        var status = fix.CannotFix is { } reason
            ? "Cannot be changed. " + reason
            : $"Moves {what} out of the title into {(fields.Count == 1 ? "a hidden field" : "hidden fields")} named "
              + List(fields.Select(Quote)) + ". The title becomes “" + fix.NewTitle + "”"
              + (fix.Site is not null ? ", its site's name." : ".");
        // The line has no tick, so the card is accepted whole.
        var line = new OrganizeLine(
            fix.Entry.Id,
            fix.ShownTitle,
            Join(VaultFilter.FolderName(fix.Entry.Folder),
                fix.Entry.IsLogin ? "" : (ItemKinds.Find(fix.Entry.Kind)?.Name ?? "")),
            "",
            null);
        return new OrganizeCard(
            Key(fix),
            fix.NewTitle,
            "Now “" + fix.ShownTitle + "”",
            fix.CannotFix is null ? "Hide" : CannotChange,
            status,
            fix.CannotFix is null ? OrganizeTone.Ready : OrganizeTone.Blocked,
            [line],
            Array.Empty<string>(),
            fix.CannotFix is null ? "Move to hidden fields" : "");
    }

    /// <summary>The card for titles that are another spelling or name of their site.</summary>
    public static OrganizeCard Describe(KnownSite site, IReadOnlyList<TitleFix> fixes)
    {
        ArgumentNullException.ThrowIfNull(site);
        ArgumentNullException.ThrowIfNull(fixes);
        // Sorted by title ignoring case, then by id, so equal titles keep a steady order. Lines
        // that cannot change get no tick.
        var lines = fixes
            .OrderBy(f => f.Entry.Title.Trim(), StringComparer.OrdinalIgnoreCase)
            .ThenBy(f => f.Entry.Id, StringComparer.Ordinal)
            .Select(f => new OrganizeLine(
                f.Entry.Id,
                f.Entry.ListLabel(),
                Join(VaultFilter.FolderName(f.Entry.Folder), f.Entry.Username.Trim()),
                f.CannotFix is null ? "" : CannotChange,
                f.CannotFix is null ? f.Entry.Id : null)).ToList();
        var one = fixes.Count == 1;
        return new OrganizeCard(
            Key(site, fixes),
            site.Name,
            Count(fixes.Count, "login"),
            "Rename",
            $"{(one ? "This title is another spelling or name" : "These titles are other spellings or names")} "
            + $"for {site.Name}, and {(one ? "the login's address proves" : "each login's address proves")} "
            + $"the site. {(one ? "It becomes" : "They become")} “{site.Name}”.",
            OrganizeTone.Ready,
            lines,
            Array.Empty<string>(),
            one ? "Rename title" : "Rename titles");
    }

    /// <summary>A field's name as a noun in a sentence: lower case, but acronyms keep their capitals.</summary>
    internal static string Noun(string field)
    {
        var words = field.Split(' ');
        for (var i = 0; i < words.Length; i++)
        {
            // A word longer than one letter whose letters after the first are all capitals is left
            // as it is. "Recovery PIN" gives "recovery PIN", and a lone "A" is lowered.
            if (words[i].Length > 1 && words[i].Skip(1).All(char.IsUpper))
            {
                continue;
            }

            words[i] = words[i].ToLowerInvariant();
        }

        return string.Join(' ', words);
    }

    /// <summary>What the folder suggestions say, out loud.</summary>
    public static string FolderSummary(FolderReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        // Counts the folders to rename or merge, not the items in them.
        var folders = report.Renames.Sum(r => r.Sources.Count);
        var logins = report.Filings.Sum(f => f.Logins.Count);
        var said = new List<string>();
        if (folders > 0)
        {
            said.Add(Count(folders, "folder") + " to rename or merge");
        }

        if (logins > 0)
        {
            said.Add(Count(logins, "login") + " to file in folders");
        }

        return said.Count == 0 ? "No folder changes to suggest." : Capital(string.Join(", and ", said)) + ".";
    }

    /// <summary>
    /// The notice for sets whose newest copy cannot be told, or null when
    /// there are none.
    /// </summary>
    public static string? UndatedNotice(DuplicateReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        // Only sets that can merge are counted, since a blocked set has no copy to pick.
        var undated = report.Groups.Count(g => g.CanMerge && !g.NewestKnown);
        return undated == 0
            ? null
            : "In " + Count(undated, "set") + " the copies have different passwords but were all last changed "
              + "at the same moment, which is what an import without dates looks like. MelveLia cannot tell "
              + "which password is newest there, so you will pick the copy to keep.";
    }

    /// <summary>The card for a set of duplicates, with no copy picked.</summary>
    public static OrganizeCard Describe(DuplicateGroup group)
        => Describe(group, null);

    /// <summary>The heading a merge card is filed under, by the basis its key was matched on.</summary>
    internal static string Heading(DuplicateGroup group)
        // Same entry on address and name — what the user knows the login as, and
        // the same title the card's line gives that copy.
        => group.Basis != DuplicateBasis.Fields ? group.Keep.ListLabel() : group.Key;

    /// <summary>
    /// The card for a set of duplicates, with the copy the user picked to keep,
    /// if any. What the user picked is a copy's Id, never its password; the
    /// passwords are shown only as letters.
    /// </summary>
    public static OrganizeCard Describe(DuplicateGroup group, string? keepId)
    {
        ArgumentNullException.ThrowIfNull(group);
        // Letters are keyed by copy id, so no password leaves PasswordLetters.
        var letters = PasswordLetters(group.Copies);
        var title = Heading(group);
        var subtitle = (group.Keep.Username.Trim() is { Length: > 0 } user ? user : "No username")
            + " · " + Count(group.Copies.Count, "copy", "copies");
        // An id that matches none of the copies counts as no pick.
        var chosen = keepId is null ? null : group.Copies.FirstOrDefault(c => c.Id == keepId);
        // When the newest copy cannot be told, nothing merges until the user picks.
        var mergeable = group.CanMerge && (group.NewestKnown || chosen is not null);
        var merge = mergeable ? OrganizeDuplicates.Merge(group, chosen?.Id) : null;
        // The copy as it was before merging, found by the merged login's id.
        var keep = merge is null ? null : group.Copies.First(c => c.Id == merge.Kept.Id);
        // The merged password may come from another copy, so its letter is taken from the first
        // copy with that password. A kept login with no password has no letter.
        var keptLetter = merge is null || merge.Kept.Password.Length == 0
            ? null
            : letters[group.Copies.First(c => c.Password == merge.Kept.Password).Id];
        string status;
        string why;
        OrganizeTone tone;
        // A set that cannot merge says only that, whatever its passwords.
        if (group.CannotMerge is { } reason)
        {
            status = "Cannot be merged. " + reason;
            why = "Cannot merge";
            tone = OrganizeTone.Blocked;
        }
        else if (!group.NewestKnown)
        {
            status = "The passwords differ and every copy was last changed at the same moment, "
                     + "so MelveLia cannot tell which is newest. " + (merge is null
                        ? "You will pick the copy to keep."
                        : "Password " + keptLetter + ", from the copy you picked, is kept.");
            why = "You choose";
            tone = OrganizeTone.Attention;
        }
        else if (group.PasswordsMatch)
        {
            // Someone who picked the copy to keep should be told they overrode the rule.
            status = "Every copy has the same password. "
                     + (ReferenceEquals(keep, group.Keep) ? "The newest copy" : "The copy you picked")
                     + " is kept.";
            why = "Same password";
            tone = OrganizeTone.Ready;
        }
        else
        {
            // The copies are read newest first here: the first copy with a password gives the
            // newest letter.
            var newestLetter = letters[group.Copies.First(c => c.Password.Length > 0).Id];
            status = keptLetter == newestLetter
                ? $"The passwords differ. The newest, password {newestLetter}, is kept."
                : $"The passwords differ. You picked password {keptLetter}, which is not the newest. "
                  + $"The newest, password {newestLetter}, goes to the recycle bin with the other copies.";
            why = "Passwords differ";
            tone = OrganizeTone.Attention;
        }

        var lines = group.Copies.Select(c => new OrganizeLine(
            c.Id,
            c.ListLabel(),
            CopyDetail(c, group.PasswordsMatch ? null : letters.GetValueOrDefault(c.Id)),
            keep is null ? "" : ReferenceEquals(c, keep) ? Kept : ToBin)).ToList();
        // A mergeable set with no pick says that what it combines depends on the pick. A set that
        // cannot merge says nothing.
        var changes = merge is null
            ? group.CanMerge ? new[] { "What is combined depends on the copy you keep." } : Array.Empty<string>()
            : Changes(group, merge);
        return new OrganizeCard(Key(group), title, subtitle, why, status, tone, lines, changes,
            group.CanMerge ? "Merge" : "");
    }

    /// <summary>The card for a site with several accounts: a note, no action.</summary>
    public static OrganizeCard Describe(RelatedAccounts related)
    {
        ArgumentNullException.ThrowIfNull(related);
        // Usernames are counted once ignoring case, and entries with no username count as one.
        var users = related.Entries.Select(e => e.Username.Trim().ToLowerInvariant()).Distinct(StringComparer.Ordinal).Count();
        var lines = related.Entries.OrderBy(e => e.Username.Trim(), StringComparer.OrdinalIgnoreCase).ThenBy(e => e.ListLabel(), StringComparer.OrdinalIgnoreCase)
            .Select(e => new OrganizeLine(
                e.Id,
                e.ListLabel(),
                Join(e.Username.Trim().Length == 0 ? "No username" : e.Username.Trim(),
                    VaultFilter.FolderName(e.Folder)),
                "")).ToList();
        return new OrganizeCard(
            Key(related),
            related.SiteKey,
            Count(users, "username"),
            "Related",
            RelatedStatus,
            OrganizeTone.Info,
            lines,
            Array.Empty<string>(),
            "");
    }

    /// <summary>The card for a misnamed folder: old name to new, with what moves.</summary>
    public static OrganizeCard Describe(FolderRename rename)
    {
        ArgumentNullException.ThrowIfNull(rename);
        var leaf = VaultFilter.FolderName(rename.Target);
        // The target counts as a folder only when it already exists.
        var folders = rename.Sources.Count + (rename.TargetExists ? 1 : 0);
        var items = rename.Sources.Sum(s => s.Items) + rename.TargetItems;
        var many = rename.Sources.Count > 1;
        var names = List(rename.Sources.Select(s => Quote(VaultFilter.FolderName(s.Folder))));

        string status;
        // Area is set when the sources are other names for the list's folder. Otherwise they are
        // another spelling of it.
        if (rename.Area is { } area)
        {
            status = $"{names} {(many ? "are names" : "is a name")} for {area}.";
        }
        else
        {
            status = $"{names} {(many ? "are" : "is")} “{Leaf(leaf)}” spelled another way.";
        }

        var change = rename.IsMerge
            ? $" {(many ? "Their" : "Its")} items move into “{leaf}”{(rename.TargetExists ? ", which is already there" : "")}."
            : " It becomes “" + leaf + "”.";
        var subfolders = rename.Sources.Any(s => s.HasSubfolders)
            ? " The folders inside " + (many ? "them" : "it") + " move too."
            : "";
        var lines = new List<OrganizeLine>();
        if (rename.TargetExists)
        {
            // The existing target has no id and no tick: it is always kept.
            lines.Add(new OrganizeLine("", leaf, Count(rename.TargetItems, "item"), Kept));
        }

        lines.AddRange(rename.Sources.Select(s => new OrganizeLine(
            "",
            VaultFilter.FolderName(s.Folder),
            Join(Count(s.Items, "item"), s.HasSubfolders ? "has folders inside" : ""),
            rename.IsMerge ? FolderMovesIn : FolderRenamed,
            s.Folder)));
        return new OrganizeCard(
            Key(rename),
            leaf,
            Count(folders, "folder") + " · " + Count(items, "item"),
            rename.IsMerge ? "Merge" : "Rename",
            status + change + subfolders,
            OrganizeTone.Ready,
            lines,
            Array.Empty<string>(),
            rename.IsMerge ? "Merge folders" : "Rename folder");
    }

    /// <summary>The filing card: count, destination, what will be applied.</summary>
    public static OrganizeCard Describe(FolderFiling filing)
    {
        ArgumentNullException.ThrowIfNull(filing);
        var leaf = VaultFilter.FolderName(filing.Target);
        var lines = filing.Logins.Select(l => new OrganizeLine(
            l.Entry.Id,
            l.Entry.ListLabel(),
            Join(VaultFilter.FolderName(l.Entry.Folder), l.Site.Name),
            "",
            l.Entry.Id)).ToList();
        return new OrganizeCard(
            Key(filing),
            leaf,
            Count(filing.Logins.Count, "login") + (filing.NewFolder ? " · new folder" : ""),
            "File",
            "These logins are in no folder, or in one of KeePass's starting folders, "
            + $"and MelveLia's site list puts their sites under {filing.Area}. "
            + $"They move into “{leaf}”" + (filing.NewFolder ? ", a new folder." : "."),
            OrganizeTone.Ready,
            lines,
            Array.Empty<string>(),
            filing.Logins.Count == 1 ? "File login" : "File logins");
    }

    internal static IReadOnlyList<string> Changes(DuplicateGroup group, DuplicateMerge merge)
    {
        var kept = merge.Kept;
        // The copy before merging: each way the merged login differs from it is something taken
        // from the others.
        var keep = group.Copies.First(c => c.Id == kept.Id);
        var changes = new List<string>();
        if (kept.Title != keep.Title)
        {
            changes.Add("Takes the title “" + kept.Title + "” from another copy.");
        }

        if (kept.Username != keep.Username)
        {
            changes.Add("Takes the username from another copy.");
        }

        if (kept.Password != keep.Password)
        {
            changes.Add("Takes its password from the newest copy that has one.");
        }

        if (kept.Url != keep.Url)
        {
            changes.Add("Takes the website from another copy.");
        }

        if (kept.Folder != keep.Folder)
        {
            changes.Add("Moves into the folder “" + VaultFilter.FolderName(kept.Folder) + "”.");
        }

        if (kept.TotpSecret != keep.TotpSecret)
        {
            changes.Add("Takes the one-time code from another copy.");
        }

        if (kept.Notes != keep.Notes)
        {
            // Counts every copy with notes, the kept one too.
            var noted = group.Copies.Count(c => c.Notes.Trim().Length > 0);
            changes.Add("Combines the notes of " + Count(noted, "copy", "copies") + ".");
        }

        var before = keep.CustomFields ?? FieldList.Empty;
        // Fields on the merged login that the kept copy lacked, each named once ignoring case,
        // with blank names left out.
        var fromOthers = (kept.CustomFields ?? FieldList.Empty).Where(f => !before.Contains(f))
            .Select(f => f.Name.Trim()).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (fromOthers.Count > 0)
        {
            changes.Add((fromOthers.Count == 1 ? "Adds the field " : "Adds the fields ")
                        + string.Join(", ", fromOthers.Select(Quote)) + ".");
        }

        if (merge.OtherUrls.Count > 0)
        {
            // Shown as a website: the user sees what fills, not how it is stored.
            changes.Add((merge.OtherUrls.Count == 1 ? "Takes the website " : "Takes the websites ")
                        + string.Join(", ", merge.OtherUrls.Select(Place)) + " from the other copies.");
        }

        if (merge.Files.Count > 0)
        {
            changes.Add(merge.Files.Count == 1
                ? "Takes the file from another copy."
                : $"Takes {merge.Files.Count} files from the other copies.");
        }

        // Said only when the merge clears the conflict mark, not when it sets one.
        if (keep.IsConflictCopy && !kept.IsConflictCopy)
        {
            changes.Add("Stops being marked as a conflict copy.");
        }

        // A merge that adds nothing still says so, so the card is never without a line.
        if (changes.Count == 0)
        {
            changes.Add("The other copies add nothing this one lacks.");
        }

        return changes;
    }

    /// <summary>
    /// Letters for passwords in the order the copies first show them, so that
    /// the card is readable without anybody's password appearing.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> PasswordLetters(IReadOnlyList<LoginEntry> copies)
    {
        var letters = new Dictionary<string, string>(StringComparer.Ordinal);
        var byCopy = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var copy in copies)
        {
            // A copy with no password gets no letter.
            if (copy.Password.Length == 0)
            {
                continue;
            }

            // One letter per distinct password, in the order of first showing: passwords p, q, p
            // give A, B, A.
            if (!letters.TryGetValue(copy.Password, out var letter))
            {
                letters[copy.Password] = letter = Letter(letters.Count);
            }

            byCopy[copy.Id] = letter;
        }

        return byCopy;
    }

    /// <summary>
    /// After Z the letters become numbers: the 27th password is "#27".
    /// </summary>
    private static string Letter(int index) => index < 26 ? ((char)('A' + index)).ToString() : "#" + (index + 1);

    private static string CopyDetail(LoginEntry copy, string? letter)
    {
        var parts = new List<string> { VaultFilter.FolderName(copy.Folder), "modified " + Date(copy.UpdatedAtEpochMs) };
        if (letter is not null)
        {
            parts.Add("password " + letter);
        }
        else if (copy.Password.Length == 0)
        {
            parts.Add("no password");
        }

        if (copy.Notes.Trim().Length > 0)
        {
            parts.Add("notes");
        }

        var fields = copy.CustomFields?.Count ?? 0;
        if (fields > 0)
        {
            parts.Add(Count(fields, "field"));
        }

        if (copy.TotpSecret.Length > 0)
        {
            parts.Add("one-time code");
        }

        return Join(parts.ToArray());
    }

    /// <summary>
    /// Shown in this PC's local time, the month abbreviated in English whatever the culture.
    /// </summary>
    internal static string Date(long epochMs)
        => DateTimeOffset.FromUnixTimeMilliseconds(epochMs).ToLocalTime().ToString("MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The domain a link is for: what a user reads as a site. A bare
    /// "example.com" reads as a domain rather than a file, whatever it is.
    /// </summary>
    internal static string Place(string url)
    {
        var text = url.Trim();
        // A bare "example.com" gets https, so Uri reads it as a host and not a relative path.
        if (!text.Contains("://", StringComparison.Ordinal))
        {
            text = "https://" + text;
        }

        // Anything that does not parse, or has no host, is shown as it was typed, trimmed.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Host.Length == 0)
        {
            return url.Trim();
        }

        var host = uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host[4..] : uri.Host;
        return (uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort)
            ? host
            : uri.Scheme + "://" + host + (uri.IsDefaultPort ? "" : ":" + uri.Port);
    }

    /// <summary>The name inside curly double quotes — one mark, one name.</summary>
    internal static string Quote(string text) => QuotedName.Quote(text) ?? "“”";

    internal static string List(IEnumerable<string> items)
    {
        var list = items.ToList();
        // "a", "b", "c" give "a, b and c". An empty list gives "".
        return list.Count <= 1 ? string.Concat(list) : string.Join(", ", list.Take(list.Count - 1)) + " and " + list[^1];
    }

    /// <summary>
    /// The part after the last slash, or the whole name when there is no slash.
    /// </summary>
    private static string Leaf(string folder) => folder[(folder.LastIndexOf('/') + 1)..];

    private static string Capital(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>
    /// Empty parts are dropped, so no separator is doubled or left at an end.
    /// </summary>
    private static string Join(params string[] parts) => string.Join(" · ", parts.Where(p => p.Length > 0));
}
