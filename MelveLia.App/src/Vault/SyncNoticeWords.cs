using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// <summary>
/// Words for the bar's "two PCs edited the same login" notice, gathered
/// here rather than left to the view. The quoting is QuotedName's.
/// </summary>
public static class SyncNoticeWords
{
    /// <summary>
    /// The titled copies made for genuine conflicts. A single login is named
    /// by <paramref name="keptName"/> when it can be quoted.
    /// </summary>
    public static string ConflictCopies(int count, string keptName)
    {
        // Quoting is tried only for a single login. If Quote returns null, the wording falls back
        // to the count, as in "Both PCs had changed 1 login."
        string? quoted = count == 1 ? QuotedName.Quote(keptName) : null;
        return quoted is null
            ? (count == 1
                ? "Both PCs had changed 1 login. Yours was kept and the other PC's version is saved beside it as a conflicted copy."
                : $"Both PCs had changed {count} logins. Yours were kept and the other PC's versions are saved beside them as conflicted copies.")
            : $"Both PCs had changed {quoted}. Yours was kept and the other PC's version is saved beside it as a conflicted copy.";
    }

    /// <summary>
    /// The clause for the merge that filed its loser in the recycle bin:
    /// one login, no copy, and the loser is still recoverable.
    /// </summary>
    public static string ReplacedToBin(string title)
    {
        string? quoted = QuotedName.Quote(title);
        // The leading space lets this clause follow a previous sentence directly. The bin name is
        // left out when it can't be quoted.
        return " Another device had changed the same fields; "
            + (quoted is null
                ? "its version is in the recycle bin."
                : $"its version is in the recycle bin as {quoted}.");
    }
}
