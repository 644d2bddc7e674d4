using MelveLia.Crypto;

namespace MelveLia.App;

/// <summary>A login offered for the window, and why, as the picker says it.</summary>
public sealed record AutoTypeCandidate(LoginEntry Entry, string Reason);

/// <summary>Which logins belong to the window in front.</summary>
public static class AutoTypeMatcher
{
    // Shorter titles would turn up inside almost any window title.
    private const int ShortestTitle = 3;

    /// <summary>
    /// Logins whose title is in the window's title or is its program's name, or one of whose
    /// websites' host is in the window's title.
    /// </summary>
    public static IReadOnlyList<AutoTypeCandidate> Match(IEnumerable<LoginEntry> entries, string title, string processName)
    {
        List<AutoTypeCandidate> hits = [];
        foreach (var entry in entries.Where(e => e.IsLogin && !e.IsDeleted))
        {
            var name = entry.Title.Trim();
            // This is the first website, not marked Never, whose saved host is at least three
            // characters and appears in the title.
            var host = LoginWebsites.Of(entry)
                .Where(site => site.Match != WebsiteMatch.Never)
                .Select(site => NativeHostProtocol.SavedFor(site.Url))
                .FirstOrDefault(saved => saved.Length >= ShortestTitle && title.Contains(saved, StringComparison.OrdinalIgnoreCase));
            // A host match beats a title match, and a title match beats a program match, so each
            // entry is offered once with one reason.
            var reason = host is not null ? $"{host} in the window title"
                : name.Length >= ShortestTitle && title.Contains(name, StringComparison.OrdinalIgnoreCase) ? "matches the window title"
                : name.Length > 0 && string.Equals(name, processName, StringComparison.OrdinalIgnoreCase) ? "matches the program"
                : null;
            if (reason is not null)
                hits.Add(new AutoTypeCandidate(entry, reason));
        }

        return hits;
    }

    /// <summary>Logins that fill on the page's origin, as the browser fill would have them.</summary>
    public static IReadOnlyList<AutoTypeCandidate> MatchOrigin(IEnumerable<LoginEntry> entries, string? origin)
        => origin is null
            ? []
            : [.. entries.Where(e => e.IsLogin && !e.IsDeleted && NativeHostProtocol.FillsOnOrigin(origin, e))
                .Select(e => new AutoTypeCandidate(e, "for " + NativeHostProtocol.SavedFor(origin)))];
}
