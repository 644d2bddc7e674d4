using System.Globalization;

namespace MelveLia.Crypto;

/// <summary>The lines an import says about what it skipped, left behind or would replace.</summary>
public static class ImportLimits
{
    /// <summary>
    /// How many titles are named before "and N more".
    /// </summary>
    private const int Named = 5;

    /// <summary>
    /// Null for zero, so callers skip the line entirely.
    /// </summary>
    public static string? RepeatedLine(int count) => count switch
    {
        0 => null,
        1 => "1 was in the file twice and was imported once.",
        _ => $"{N(count)} were in the file more than once and were imported once each.",
    };

    public static string? AlreadyLine(int count) => count switch
    {
        0 => null,
        1 => "1 was already in your vault and was skipped.",
        _ => $"{N(count)} were already in your vault and were skipped.",
    };

    public static string? CompletedLine(int count) => count switch
    {
        0 => null,
        1 => "1 already in your vault got the files it was missing.",
        _ => $"{N(count)} already in your vault got the files they were missing.",
    };

    /// <summary>The repeated, already-here and completed lines, each naming its first few items.</summary>
    public static IEnumerable<string> SkippedLines(IReadOnlyList<string> repeated, IReadOnlyList<string> alreadyHere, int completedWithFiles)
    {
        ArgumentNullException.ThrowIfNull(repeated);
        ArgumentNullException.ThrowIfNull(alreadyHere);
        // Titles go after the sentence. The completed line gets none, since only its count is
        // known.
        if (RepeatedLine(repeated.Count) is { } r) yield return r + Names(repeated);
        if (AlreadyLine(alreadyHere.Count) is { } a) yield return a + Names(alreadyHere);
        if (CompletedLine(completedWithFiles) is { } c) yield return c;
    }

    /// <summary>The files that did not come along, and why.</summary>
    public static IEnumerable<string> FileLines(ImportFilesOutcome files, int onPasskeys, int onItems)
    {
        ArgumentNullException.ThrowIfNull(files);
        if (files.TooLarge > 0)
            yield return $"{Files(files.TooLarge)} larger than {Size(files.MaxBytes)} and not added.";
        if (files.StorageFull > 0)
            yield return $"{Files(files.StorageFull)} did not fit in your account's storage and were not added.";
        foreach (var (title, left) in files.PastCap)
            yield return $"{QuotedName.Quote(title) ?? "A login"}: {Files(left)} over the limit for one login and left out.";
        if (onPasskeys > 0)
            yield return $"{Files(onPasskeys)} on passkeys were not kept: a passkey holds no files here.";
        if (onItems > 0)
            yield return $"{Files(onItems)} on items other than logins were not kept: only logins hold files.";
    }

    /// <summary>The line for items whose earlier versions stayed behind in the file.</summary>
    public static string ShortenedLine(int count) => count == 1
        ? "1 of these had earlier versions in the file. Only its current version is imported."
        : $"{N(count)} of these had earlier versions in the file. Only the current version of each is imported.";

    /// <summary>Whether a warning of the report only informs (nothing current was lost) rather than warns.</summary>
    public static bool IsNotice(ImportReport report, string warning)
    {
        ArgumentNullException.ThrowIfNull(report);
        // Matched by exact text, so this only works while the warning was built by ShortenedLine
        // with the same count.
        return report.Shortened > 0 && warning == ShortenedLine(report.Shortened);
    }

    /// <summary>What ticking "Replace everything" does to the <paramref name="here"/> items already in the vault.</summary>
    public static string ReplaceWarning(int here, bool withFiles) =>
        (here == 1 ? "The 1 item now in this vault goes" : $"All {N(here)} items now in this vault go")
        + " to the recycle bin, where they can still be restored."
        + (withFiles ? " Files attached to them go with them." : "");

    private static string Names(IReadOnlyList<string> titles)
    {
        // Unnameable titles are dropped and duplicates named once. Example: 7 distinct titles show
        // 5, then "and 2 more".
        var named = titles.Select(QuotedName.Quote).OfType<string>().Distinct(StringComparer.Ordinal).ToList();
        // With no nameable title, nothing is appended.
        if (named.Count == 0) return "";
        var shown = string.Join(", ", named.Take(Named));
        return " (" + (named.Count > Named ? $"{shown} and {N(named.Count - Named)} more" : shown) + ")";
    }

    private static string Files(int count) => count == 1 ? "1 file" : $"{N(count)} files";

    /// <summary>
    /// Integer division truncates. 1,572,864 bytes shows "1 MB"; 1,048,575 shows "1,023 KB".
    /// </summary>
    private static string Size(long bytes) => bytes >= 1024 * 1024
        ? (bytes / (1024 * 1024)).ToString("N0", CultureInfo.InvariantCulture) + " MB"
        : (bytes / 1024).ToString("N0", CultureInfo.InvariantCulture) + " KB";

    /// <summary>
    /// Invariant grouping, so 1234 shows "1,234" whatever the culture.
    /// </summary>
    private static string N(int count) => count.ToString("N0", CultureInfo.InvariantCulture);
}
