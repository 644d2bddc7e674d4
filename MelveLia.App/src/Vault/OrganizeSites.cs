using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// <summary>
/// MelveLia's built-in site list, so no suggestion looks anything up: each site's name, the folder its
/// logins belong in, its hosts and the other names it goes by.
/// </summary>
internal static class OrganizeSites
{
    /// <summary>
    /// Aliases are compared with a title's Key, so each one must already be in keyed form: lower
    /// case, letters and digits only.
    /// </summary>
    internal sealed record Site(string Name, string Area, string[] Hosts, string[] Aliases);

    /// <summary>The folders the list files into, with the other names a folder of that sort is given.</summary>
    internal static readonly IReadOnlyDictionary<string, string[]> Areas = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["Email"] = ["mail", "emails", "webmail"],
        ["Banking"] = ["bank", "banks", "finance", "money"],
        ["Shopping"] = ["shop", "shops", "stores"],
        ["Social"] = ["socialmedia", "socialnetworks"],
        ["Entertainment"] = ["streaming", "media"],
        ["Work"] = ["job", "office"],
    };

    /// <summary>
    /// Of returns the first site with a matching host. A host matches a login's host exactly or as
    /// a parent domain, so "gmail.com" matches "x.gmail.com" but not "notgmail.com". Every host
    /// needs a dot, or Names throws when it cuts off the last label.
    /// </summary>
    private static readonly Site[] All =
    [
        new("Gmail", "Email", ["mail.google.com", "gmail.com"], ["googlemail"]),
        new("Outlook", "Email", ["outlook.com", "outlook.live.com", "hotmail.com", "live.com"], ["hotmail", "windowslive"]),
        new("Yahoo Mail", "Email", ["mail.yahoo.com"], ["yahoo", "ymail"]),
        new("Proton Mail", "Email", ["proton.me", "protonmail.com", "mail.proton.me"], ["protonmail", "proton"]),
        new("PayPal", "Banking", ["paypal.com"], []),
        new("Chase", "Banking", ["chase.com"], ["chasebank"]),
        new("Amazon", "Shopping", ["amazon.com", "amazon.co.uk", "amazon.de"], ["amazonshopping"]),
        new("eBay", "Shopping", ["ebay.com", "ebay.co.uk", "ebay.de"], []),
        new("Facebook", "Social", ["facebook.com"], ["fb"]),
        new("Instagram", "Social", ["instagram.com"], ["insta", "ig"]),
        new("X", "Social", ["x.com", "twitter.com"], ["twitter"]),
        new("LinkedIn", "Work", ["linkedin.com"], []),
        new("Slack", "Work", ["slack.com"], []),
        new("Netflix", "Entertainment", ["netflix.com"], []),
        new("Spotify", "Entertainment", ["spotify.com", "open.spotify.com"], []),
    ];

    /// <summary>The listed site a login's address is on, or null.</summary>
    public static Site? Of(LoginEntry entry)
        => OrganizeDuplicates.SiteOf(entry) is { } host
            ? All.FirstOrDefault(s => s.Hosts.Any(h => host == h || host.EndsWith("." + h, StringComparison.Ordinal)))
            : null;

    /// <summary>Whether a title is only another spelling or name of the site.</summary>
    public static bool Names(Site site, string title)
    {
        // A title of only spaces or punctuation keys to "" and never names a site.
        var key = Key(title);
        // Each host is tried whole and without its last label. For "amazon.co.uk" that gives keys
        // "amazoncouk" and "amazonco", and for "gmail.com" a title "G-Mail" keys to "gmail" and
        // matches.
        return key.Length > 0 && (key == Key(site.Name) || site.Aliases.Contains(key)
            || site.Hosts.Any(h => key == Key(h) || key == Key(h[..h.LastIndexOf('.')])));
    }

    /// <summary>A name with case, spaces and punctuation gone: how two spellings are told to be one.</summary>
    public static string Key(string text) => new([.. text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant)]);
}
