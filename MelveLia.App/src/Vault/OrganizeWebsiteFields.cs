using System.Text.RegularExpressions;
using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// <summary>A login whose other websites are kept in fields named like "URL 2" or "KP2A_URL".</summary>
public sealed record WebsiteFieldFix(LoginEntry Entry, IReadOnlyList<WebsiteFieldFix.Field> Fields)
{
    public sealed record Field(string Name, string Url);

    /// <summary>The login with those fields gone and each address one of its websites, matched on its whole site.</summary>
    public LoginEntry Fixed()
    {
        // Fields are removed by their exact, untrimmed name, which is why Find keeps the original
        // name.
        var names = Fields.Select(f => f.Name).ToHashSet(StringComparer.Ordinal);
        var websites = LoginWebsites.Of(Entry).ToList();
        // An address already among the websites, compared after trimming, is not added twice.
        foreach (var f in Fields)
            if (!websites.Any(w => w.Url.Trim() == f.Url)) websites.Add(new Website(f.Url, WebsiteMatch.WholeSite));
        // Every custom field carrying one of those names goes, including repeats of the same name.
        var kept = (Entry.CustomFields ?? FieldList.Empty).Where(c => !names.Contains(c.Name)).ToList();
        return LoginWebsites.With(Entry, websites) with { CustomFields = new FieldList(kept) };
    }
}

public static partial class OrganizeWebsiteFields
{
    /// <summary>
    /// Matches "URL 2", "url2", "KP2A_URL" and "KP2A_URL_3", but not a plain "URL".
    /// </summary>
    [GeneratedRegex(@"^(?:URL\s*\d+|KP2A_URL(?:_\d+)?)$", RegexOptions.IgnoreCase)]
    private static partial Regex Name();

    public static IReadOnlyList<WebsiteFieldFix> Find(IEnumerable<LoginEntry> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // A name is trimmed only for matching. Fields with a blank value are neither moved nor
        // removed.
        return [.. items.Where(e => !e.IsDeleted && e.IsLogin)
            .Select(e => new WebsiteFieldFix(e, [.. (e.CustomFields ?? FieldList.Empty)
                .Where(f => Name().IsMatch(f.Name.Trim()) && f.Value.Trim().Length > 0)
                .Select(f => new WebsiteFieldFix.Field(f.Name, f.Value.Trim()))]))
            .Where(w => w.Fields.Count > 0)];
    }
}
