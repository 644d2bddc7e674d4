using System.Text.RegularExpressions;
using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// <summary>A title with a word like PIN or password beside what may be a value, shown only as those words.</summary>
/// <param name="Shape">The title with everything but those words as X.</param>
public sealed record TitleNearMiss(LoginEntry Entry, string Shape);

/// <summary>
/// Titles to tidy: a PIN, old password or answer written at the end of a title moves into a hidden field,
/// and a title that is only another spelling or name of the login's site takes the site's name.
/// </summary>
public static partial class OrganizeTitles
{
    /// <summary>
    /// Shown as the reason a title fix cannot be carried out when the item's fields cannot be read.
    /// </summary>
    internal const string NewerFields = "It has fields saved by a newer version of MelveLia, which this version cannot add to.";

    /// <summary>
    /// Must hold every word Secret() can match. Ignoring case matters because the regex matches
    /// case-insensitively, so the word may come back as "PIN" or "Pin".
    /// </summary>
    private static readonly Dictionary<string, string> Fields = new(StringComparer.OrdinalIgnoreCase)
    {
        ["pin"] = "PIN", ["password"] = "Old password", ["passwort"] = "Old password", ["pwd"] = "Old password",
        ["pw"] = "Old password", ["passcode"] = "Passcode", ["answer"] = "Security answer",
    };

    /// <summary>
    /// The lazy head stops before separators and the word. The value is one run without spaces or
    /// parentheses, and a closing parenthesis may follow it. For example, "Bank (PIN 1234)" gives
    /// head "Bank", word "PIN" and value "1234".
    /// </summary>
    [GeneratedRegex(@"^(?<head>.*?)[\s\-–:,;(|/]*\b(?<word>pin|passwort|password|passcode|pwd|pw|answer)\b(?<sep>\s*(?:is\s+|[=:]\s*|-\s*)|\s+)(?<value>[^\s()]+)\)?\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex Secret();

    /// <summary>
    /// The same words as Secret(), used to find titles it could not read.
    /// </summary>
    [GeneratedRegex(@"\b(?:pin|passwort|password|passcode|pwd|pw|answer)\b", RegexOptions.IgnoreCase)]
    internal static partial Regex Word();

    public static IReadOnlyList<TitleFix> Find(IEnumerable<LoginEntry> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        var fixes = new List<TitleFix>();
        foreach (var e in items.Where(e => !e.IsDeleted))
        {
            // Only logins are matched to a site.
            var site = e.IsLogin ? OrganizeSites.Of(e) : null;
            if (Of(e) is { } found)
            {
                var (head, word, value) = found;
                // With nothing before the word, the site's name becomes the title: "PIN 1234" on a
                // gmail.com login becomes "Gmail". With no site, the entry's label without a title
                // is used.
                var named = head.Length == 0 && site is not null;
                var title = head.Length > 0 ? head : named ? site!.Name : (e with { Title = "" }).ListLabel();
                // The before-text masks the value, e.g. "Bank PIN ••••". Trimming drops the
                // leading space when the head is empty.
                fixes.Add(new TitleFix(e, title, (head + " " + word + " ••••").Trim(), [new TitleSecret(Fields[word], value)],
                    named ? new KnownSite(site!.Name) : null, e.FieldsUnreadable() ? NewerFields : null));
            }
            else if (site is not null && e.Title.Trim() != site.Name && OrganizeSites.Names(site, e.Title))
            {
                // Only reached when the title is not already the site's exact name.
                fixes.Add(new TitleFix(e, site.Name, e.Title.Trim(), [], new KnownSite(site.Name), null));
            }
        }
        return fixes;
    }

    // The secret at the end of a title: its word and a value that looks like one (PINs are digits, a
    // password holds a digit or sign, an answer follows a colon or equals sign).
    internal static (string Head, string Word, string Value)? Of(LoginEntry entry)
    {
        var m = Secret().Match(entry.Title.Trim());
        if (!m.Success) return null;
        var word = m.Groups["word"].Value;
        var value = m.Groups["value"].Value;
        // A PIN is 4 to 8 ASCII digits. An answer must follow "=" or ":", as in "answer: blue".
        // Every other word needs 4 or more characters with at least one that is not a letter, so
        // "pw hunter" is refused.
        var ok = Fields[word] switch
        {
            "PIN" => value.Length is >= 4 and <= 8 && value.All(char.IsAsciiDigit),
            "Security answer" => m.Groups["sep"].Value.Trim() is "=" or ":",
            _ => value.Length >= 4 && value.Any(c => !char.IsLetter(c)),
        };
        return ok ? (m.Groups["head"].Value.Trim(), word, value) : null;
    }
}

/// <summary>Titles with a secret's word and a digit that <see cref="OrganizeTitles"/> could not read a secret from.</summary>
public static class OrganizeNearMisses
{
    public static IReadOnlyList<TitleNearMiss> Find(IEnumerable<LoginEntry> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // A near miss has a secret's word and a digit, but no secret could be read from it.
        return [.. items.Where(e => !e.IsDeleted && OrganizeTitles.Word().IsMatch(e.Title) && e.Title.Any(char.IsDigit)
                && OrganizeTitles.Of(e) is null)
            .Select(e => new TitleNearMiss(e, Shape(e.Title)))];
    }

    /// <summary>
    /// For example, "Bank PIN 12" becomes "X PIN X": each stretch between words is shown as one X,
    /// so no value is shown.
    /// </summary>
    private static string Shape(string title)
    {
        var words = OrganizeTitles.Word().Matches(title);
        var parts = new List<string>();
        var at = 0;
        foreach (Match w in words)
        {
            // Blank stretches, such as the space between two adjacent words, add no X.
            if (title[at..w.Index].Trim().Length > 0) parts.Add("X");
            parts.Add(w.Value);
            at = w.Index + w.Length;
        }
        if (title[at..].Trim().Length > 0) parts.Add("X");
        return string.Join(' ', parts);
    }
}
