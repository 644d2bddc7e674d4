using System.Text.Json.Nodes;

namespace MelveLia.Crypto;

/// <summary>
/// A login's websites. The first is the login's <see cref="LoginEntry.Url"/>, matched as the extras'
/// "url_match" says (the whole site when absent); the others are in the extras' "urls" array.
/// </summary>
public static class LoginWebsites
{
    public const string MatchKey = "url_match";
    public const string OthersKey = "urls";

    public static IReadOnlyList<Website> Of(LoginEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Extras that are absent or do not parse read as empty, so the first website then matches
        // the whole site and there are no others.
        JsonObject extras = Parse(entry.ExtrasJson) ?? new JsonObject();
        List<Website> sites = [];
        if (!string.IsNullOrWhiteSpace(entry.Url))
            sites.Add(new Website(entry.Url, MatchOf(Text(extras[MatchKey]))));
        if (extras[OthersKey] is JsonArray others)
        {
            // Entries that are not objects, or that have no non-blank "url", are skipped rather
            // than failing the whole read.
            foreach (JsonObject site in others.OfType<JsonObject>())
            {
                if (Text(site["url"]) is { } url && !string.IsNullOrWhiteSpace(url))
                    sites.Add(new Website(url, MatchOf(Text(site["match"]))));
            }
        }
        return sites;
    }

    public static LoginEntry With(LoginEntry entry, IEnumerable<Website> websites)
    {
        ArgumentNullException.ThrowIfNull(entry);
        List<Website> all = [.. websites];
        // Extras that do not parse are kept as they are; only the first website is then held.
        if (Parse(entry.ExtrasJson) is not { } extras)
            return entry with { Url = all.Count > 0 ? all[0].Url : "" };
        extras.Remove(MatchKey);
        extras.Remove(OthersKey);
        // The whole site is what an absent key means, so it is left out rather than stored;
        // MatchOf reads it back the same.
        if (all.Count > 0 && all[0].Match != WebsiteMatch.WholeSite)
            extras[MatchKey] = NameOf(all[0].Match);
        // Every further website stores its "match", even "site", because each entry is read on its
        // own.
        if (all.Count > 1)
            extras[OthersKey] = new JsonArray([.. all.Skip(1).Select(w => (JsonNode)new JsonObject
            {
                ["url"] = w.Url,
                ["match"] = NameOf(w.Match),
            })]);
        return entry with
        {
            Url = all.Count > 0 ? all[0].Url : "",
            ExtrasJson = extras.Count == 0 && string.IsNullOrEmpty(entry.ExtrasJson)
                ? entry.ExtrasJson : extras.ToJsonString(PasswordVault.JsonOpts),
        };
    }

    /// <summary>The match's name as stored and exchanged: site, exact or never.</summary>
    public static string NameOf(WebsiteMatch match) => match switch
    {
        WebsiteMatch.ThisAddress => "exact",
        WebsiteMatch.Never => "never",
        _ => "site",
    };

    /// <summary>The match a stored or exchanged name stands for: the whole site unless exact or never.</summary>
    public static WebsiteMatch MatchOf(string? name) => name switch
    {
        "exact" => WebsiteMatch.ThisAddress,
        "never" => WebsiteMatch.Never,
        _ => WebsiteMatch.WholeSite,
    };

    /// <summary>
    /// Only a JSON string counts. A number, boolean or object reads as null, so a non-string match
    /// means the whole site.
    /// </summary>
    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    private static JsonObject? Parse(string? extras) => PasswordVault.ParseObject(extras);
}
