using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// <summary>A login not used within the threshold.</summary>
/// <param name="LastSeen">Its last recorded use, in Unix seconds; 0 when none was recorded.</param>
/// <param name="Recorded">Whether a use was recorded at all.</param>
public sealed record UnusedItem(LoginEntry Entry, long LastSeen, bool Recorded);

/// <summary>How long a login goes unused before it is offered for the Archive.</summary>
public enum UnusedThreshold { SixMonths, OneYear, TwoYears, ThreeYears }

/// <summary>
/// Logins not used for a while, from the last-used store: favorites, archived items and anything edited
/// within the threshold are never offered, and a login with no use recorded only once the store has been
/// watching for longer than the threshold.
/// </summary>
public static class OrganizeUnused
{
    private const string FileName = "organize-unused.txt";

    public static IReadOnlyList<UnusedThreshold> Thresholds { get; } = Enum.GetValues<UnusedThreshold>();

    public static string Label(UnusedThreshold threshold) => threshold switch
    {
        UnusedThreshold.SixMonths => "6 months",
        UnusedThreshold.OneYear => "1 year",
        UnusedThreshold.TwoYears => "2 years",
        _ => "3 years",
    };

    public static IReadOnlyList<UnusedItem> Find(IEnumerable<LoginEntry> items, Func<string, long?> lastUsed, long since,
        long now, UnusedThreshold threshold)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(lastUsed);
        // Months are calendar months; 31 August minus 6 months lands on the last day of February.
        var cutoff = DateTimeOffset.FromUnixTimeSeconds(now).AddMonths(-Months(threshold)).ToUnixTimeSeconds();
        var unused = new List<UnusedItem>();
        foreach (var e in items.Where(e => e.IsLogin && !e.IsDeleted && !e.IsFavorite && !VaultArchive.IsArchived(e)))
        {
            var used = lastUsed(e.Id);
            // A login counts as used at its last recorded use, or at "since" when none is
            // recorded, and as edited at its last update. For example, a login last used two years
            // ago but edited last month is not offered.
            if (Math.Max(used ?? since, e.UpdatedAtEpochMs / 1000) < cutoff)
                unused.Add(new UnusedItem(e, used ?? 0, used is not null));
        }
        return unused;
    }

    /// <summary>The threshold kept in the vault's folder; a year when none was set or it cannot be read.</summary>
    public static UnusedThreshold ReadSetting(string directory)
    {
        // IsDefined is needed because Enum.TryParse also accepts numeric text such as "7".
        return Enum.TryParse<UnusedThreshold>(SettingFile.Read(Path.Combine(directory, FileName)), out var t)
            && Enum.IsDefined(t) ? t : UnusedThreshold.OneYear;
    }

    /// <summary>Keeps the threshold; a folder that refuses the write leaves it for this session only.</summary>
    public static void WriteSetting(string directory, UnusedThreshold threshold)
    {
        // Failures are swallowed, so the chosen threshold holds only in memory.
        try { File.WriteAllText(Path.Combine(directory, FileName), threshold.ToString()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Any value not listed, ThreeYears included, counts as 36 months.
    /// </summary>
    private static int Months(UnusedThreshold threshold) => threshold switch
    {
        UnusedThreshold.SixMonths => 6,
        UnusedThreshold.OneYear => 12,
        UnusedThreshold.TwoYears => 24,
        _ => 36,
    };
}
