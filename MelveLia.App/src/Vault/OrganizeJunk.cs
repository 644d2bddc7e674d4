using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// <summary>Why an entry holds nothing worth keeping; the cards come in this order.</summary>
public enum JunkReason { KeePassSample, Empty, Placeholder }

public sealed record JunkItem(LoginEntry Entry, JunkReason Reason);

/// <summary>
/// Entries with nothing worth keeping: KeePass's two sample entries, empty ones (a web address at most), and
/// placeholders (a title like "New entry" or "test", no password but the title, and nothing else).
/// </summary>
public static class OrganizeJunk
{
    private static readonly (string Title, string User)[] KeePassSamples = [("Sample Entry", "User Name"), ("Sample Entry #2", "Michael321")];

    private static readonly string[] Placeholders = ["new entry", "new login", "new item", "new", "entry", "test", "untitled", "asdf"];

    public static IReadOnlyList<JunkItem> Find(IEnumerable<LoginEntry> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        var junk = new List<JunkItem>();
        // A favourite, a field, a one-time code, any data or a file keeps an entry out of every
        // reason.
        foreach (var e in items.Where(e => !e.IsDeleted && !e.IsFavorite && (e.CustomFields?.Count ?? 0) == 0
            && e.TotpSecret.Trim().Length == 0 && e.Data.Values.All(v => v.Trim().Length == 0) && LoginFiles.Count(e.ExtrasJson) == 0))
        {
            var title = e.Title.Trim();
            // Checked in the reasons' order, so a sample entry never reads as a placeholder. The
            // password is not trimmed, so one made of spaces is a password.
            var reason = KeePassSamples.Contains((title, e.Username.Trim())) ? JunkReason.KeePassSample
                : title.Length == 0 && e.Username.Trim().Length == 0 && e.Password.Length == 0 && e.Notes.Trim().Length == 0 ? JunkReason.Empty
                : Placeholders.Contains(title.ToLowerInvariant()) && e.Url.Trim().Length == 0 && e.Notes.Trim().Length == 0
                    && (e.Password.Length == 0 || e.Password == title) ? JunkReason.Placeholder
                : (JunkReason?)null;
            if (reason is { } r) junk.Add(new JunkItem(e, r));
        }
        return junk;
    }
}
