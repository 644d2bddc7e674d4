namespace MelveLia.Crypto;

/// <summary>
/// Only empty or null text skips the pause; whitespace-only text still waits Interval.
/// </summary>
public static class SearchPause
{
    /// <summary>The pause before a search query is applied.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(250);

    /// <summary>Clearing the search is the one thing that must land now: a pause would leave the filtered list up after the query has emptied.</summary>
    public static bool AppliesAtOnce(string text) => string.IsNullOrEmpty(text);
}
