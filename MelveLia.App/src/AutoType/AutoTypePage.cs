using MelveLia.Crypto;

namespace MelveLia.App;

public enum AutoTypePageKind { NotChecked, Website, NotAWebsite, NotConfirmed }

/// <summary>
/// What the browsers said about the window Auto-Type is to type into. Only a browser window is
/// asked about; any other window, or no browser answering, is <see cref="NotChecked"/> and is
/// matched by its title.
/// </summary>
public sealed record AutoTypePage(AutoTypePageKind Kind, string? Origin = null)
{
    // The browsers the native host is registered for (Chrome and Chromium run as chrome.exe).
    private static readonly string[] Browsers = ["chrome", "msedge", "brave"];

    public static AutoTypePage NotChecked { get; } = new(AutoTypePageKind.NotChecked);

    /// <summary>A browser named the page: match by its origin only.</summary>
    public bool IsChecked => Kind == AutoTypePageKind.Website;

    /// <summary>Title and program matching belongs to windows nobody vouched for; a page the browser
    /// answered about, or could not confirm, never falls back to it.</summary>
    public bool MatchesByTitle => Kind == AutoTypePageKind.NotChecked;

    /// <summary>
    /// The page in the window of <paramref name="processName"/>, now titled <paramref name="tab"/>, from
    /// each trusted browser's focused tab. Answers that disagree cannot tell which browser is in front,
    /// and a window that lost its title has gone: both leave the page unconfirmed.
    /// </summary>
    public static AutoTypePage Decide(IReadOnlyList<NativeHostAutoTypeListeners.Tab> claims, string tab, string processName)
    {
        // A window not run by a listed browser, or one no browser answered for, is matched by its
        // title.
        if (claims.Count == 0 || !Browsers.Contains(processName, StringComparer.OrdinalIgnoreCase))
            return NotChecked;
        // Origins are compared ignoring case, so browsers giving the same origin in different case
        // agree.
        var origins = claims.Select(c => c.Origin).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // NotConfirmed never falls back to title matching, so a doubtful page gets no candidates
        // by title.
        if (string.IsNullOrWhiteSpace(tab) || origins.Count > 1)
            return new(AutoTypePageKind.NotConfirmed);
        // A single answer that is not a page origin still counts as answered: it is NotAWebsite,
        // not NotChecked.
        return NativeHostProtocol.TryParsePageOrigin(origins[0], out var origin)
            ? new(AutoTypePageKind.Website, origin)
            : new(AutoTypePageKind.NotAWebsite);
    }
}
