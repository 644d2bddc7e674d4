using System.Text.Json.Nodes;

namespace MelveLia.Crypto;

/// <summary>
/// Classifies a vault's items: weak and reused passwords among the live logins, breached ones from
/// the last breach check, and expired items of any kind. A notice the item's extras mark as ignored
/// ("health_ignored") is left out.
/// </summary>
public static class VaultHealth
{
    public static Report Assess(IEnumerable<LoginEntry> logins, IEnumerable<LoginEntry> items,
        IReadOnlySet<string>? breached, long nowMs, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(logins);
        ArgumentNullException.ThrowIfNull(items);
        // Weak, reused and breached look only at live logins that have a password. Expired uses
        // the items list, of any kind.
        var live = logins.Where(e => !e.IsDeleted && e.IsLogin && e.Password.Length > 0).ToList();
        var weak = live.Where(e => PasswordGenerator.ScorePassphrase(e.Password) < PassphraseStrength.Fair
                                   && !Ignored(e, "weak")).Select(e => e.Id);
        // Reuse means an exact ordinal match, and every login in a group is flagged. With three
        // logins sharing one password, Reused is 3. Ignoring the notice on one of them leaves the
        // other two flagged.
        var reused = live.GroupBy(e => e.Password, StringComparer.Ordinal).Where(g => g.Count() > 1)
            .SelectMany(g => g).Where(e => !Ignored(e, "reused")).Select(e => e.Id);
        // A null set means no breach check has run, so nothing is breached.
        var breachedIds = breached is null ? [] : live.Where(e => breached.Contains(e.Id)).Select(e => e.Id);
        var expired = items.Where(e => !e.IsDeleted && ItemExpiry.IsExpired(e, nowMs, zone) && !Ignored(e, "expired"))
            .Select(e => e.Id);
        return new Report([.. weak], [.. reused], [.. breachedIds], [.. expired]);
    }

    private static bool Ignored(LoginEntry entry, string notice)
    {
        // The substring test skips the JSON parse for the many items with no ignore list.
        if (string.IsNullOrEmpty(entry.ExtrasJson) || !entry.ExtrasJson.Contains("health_ignored", StringComparison.Ordinal))
            return false;
        try
        {
            // An unparsable body, or a "health_ignored" that is not an array, counts as not
            // ignored.
            return JsonNode.Parse(entry.ExtrasJson)?["health_ignored"] is JsonArray ignored
                && ignored.Any(n => n is JsonValue v && v.TryGetValue<string>(out var name) && name == notice);
        }
        catch (System.Text.Json.JsonException) { return false; }
    }

    /// <summary>The ids under each notice, and how many there are.</summary>
    public sealed class Report(HashSet<string> weak, HashSet<string> reused, HashSet<string> breached, HashSet<string> expired)
    {
        public static readonly Report Empty = new([], [], [], []);

        public int Weak => weak.Count;
        public int Reused => reused.Count;
        public int Breached => breached.Count;
        public int Expired => expired.Count;

        public bool IsWeak(string id) => weak.Contains(id);
        public bool IsReused(string id) => reused.Contains(id);
        public bool IsBreached(string id) => breached.Contains(id);
        public bool IsExpired(string id) => expired.Contains(id);
    }
}
