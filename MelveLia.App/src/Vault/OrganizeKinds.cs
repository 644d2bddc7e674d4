using System.Text.RegularExpressions;
using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// <summary>A login that is really another kind of item, and what it becomes.</summary>
/// <param name="Kind">The kind it becomes.</param>
/// <param name="Shown">What the card says of it, without a secret.</param>
/// <param name="CannotFix">Why it cannot change, or null.</param>
/// <param name="Converted">The item as that kind, its notes left as they are: a new item, as an item cannot change kind.</param>
public sealed record KindFix(LoginEntry Entry, string Kind, string Shown, string? CannotFix, LoginEntry Converted);

/// <summary>
/// Logins of the wrong kind: a card number that passes the Luhn check, a Wi-Fi network by its title, a
/// product key, or notes and nothing else. A login with a web address, a one-time code or files stays a login.
/// </summary>
public static partial class OrganizeKinds
{
    [GeneratedRegex(@"\b(?:wi-?fi|wlan|wireless|ssid)\b", RegexOptions.IgnoreCase)]
    private static partial Regex WifiTitle();

    [GeneratedRegex(@"\b(?:licen[cs]e|serial|product key)\b", RegexOptions.IgnoreCase)]
    private static partial Regex LicenceTitle();

    /// <summary>
    /// Case-sensitive: four or more groups of 4 to 6 capitals or digits, as "ABCD-1234-EFGH-5678".
    /// </summary>
    [GeneratedRegex(@"\b[A-Z0-9]{4,6}(?:-[A-Z0-9]{4,6}){3,}\b")]
    private static partial Regex ProductKey();

    /// <summary>
    /// Multiline, so $ ends each line. The name stops there, with its trailing spaces dropped.
    /// </summary>
    [GeneratedRegex(@"\bSSID\s*[:=]\s*(?<name>\S.*?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex Ssid();

    /// <summary>
    /// Month 1 to 12, with or without a leading zero, and a year of 2 or 4 digits. "3/27" gives
    /// month "03" and year "2027".
    /// </summary>
    [GeneratedRegex(@"\b(?<m>0?[1-9]|1[0-2])\s*/\s*(?<y>\d{4}|\d{2})\b")]
    private static partial Regex Expiry();

    /// <summary>
    /// Only live logins with no web address, one-time code or file are looked at.
    /// </summary>
    public static IReadOnlyList<KindFix> Find(IEnumerable<LoginEntry> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        var fixes = new List<KindFix>();
        foreach (var e in items.Where(e => !e.IsDeleted && e.IsLogin && e.Url.Trim().Length == 0 && e.TotpSecret.Trim().Length == 0
            && LoginFiles.Count(e.ExtrasJson) == 0))
        {
            if (Convert(e) is not { } found) continue;
            var (kind, shown, data) = found;
            // Username and password are cleared because the new kind keeps them in its data. An
            // entry whose fields cannot be read is offered but cannot change.
            fixes.Add(new KindFix(e, kind, shown, e.FieldsUnreadable() ? OrganizeTitles.NewerFields : null,
                ItemDuplicate.Of(e, "") with { Kind = kind, Data = new ItemData(data), Username = "", Password = "" }));
        }
        return fixes;
    }

    /// <summary>
    /// Tried in this order: card, Wi-Fi, product key, notes only. The first that fits decides, and
    /// null means none fits.
    /// </summary>
    private static (string Kind, string Shown, Dictionary<string, string> Data)? Convert(LoginEntry e)
    {
        var user = e.Username.Trim();
        var pass = e.Password.Trim();
        // The username is tried before the password.
        var number = new[] { user, pass }.FirstOrDefault(IsCardNumber);
        if (number is not null)
        {
            var data = new Dictionary<string, string>(StringComparer.Ordinal) { ["number"] = Digits(number) };
            var other = number == user ? pass : user;
            // The other field becomes the security code only when it is 3 or 4 ASCII digits.
            if (other.Length is 3 or 4 && other.All(char.IsAsciiDigit)) data["code"] = other;
            if (Expiry().Match(e.Notes) is { Success: true } exp)
            {
                data["exp_month"] = exp.Groups["m"].Value.PadLeft(2, '0');
                data["exp_year"] = exp.Groups["y"].Value.Length == 2 ? "20" + exp.Groups["y"].Value : exp.Groups["y"].Value;
            }
            // A card number has at least 13 digits, so the last four are always there.
            return (ItemKinds.Card, "card ending " + Digits(number)[^4..], data);
        }
        if (WifiTitle().IsMatch(e.Title))
        {
            var name = user.Length > 0 ? user : Ssid().Match(e.Notes) is { Success: true } m ? m.Groups["name"].Value : e.Title.Trim();
            return (ItemKinds.Wifi, name, new(StringComparer.Ordinal) { ["network_name"] = name, ["password"] = e.Password });
        }
        // For a key the password is tried first, then the username, then the notes of a login
        // titled as a licence.
        var key = new[] { pass, user }.FirstOrDefault(v => ProductKey().IsMatch(v))
            ?? (LicenceTitle().IsMatch(e.Title) && ProductKey().Match(e.Notes) is { Success: true } k ? k.Value : null);
        if (key is not null)
        {
            // Only the matched key is kept, not any text around it.
            var data = new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = e.Title.Trim(), ["license_key"] = ProductKey().Match(key).Value };
            if (user.Length > 0 && user != key) data["licensed_to"] = user;
            return (ItemKinds.SoftwareLicense, "product key", data);
        }
        // Checked last, so a card, network or key found first wins over notes only.
        if (e.Notes.Trim().Length > 0 && user.Length == 0 && pass.Length == 0 && (e.CustomFields?.Count ?? 0) == 0)
        {
            return (ItemKinds.Note, "notes only", new(StringComparer.Ordinal));
        }
        return null;
    }

    /// <summary>
    /// Keeps ASCII digits only: "4111-1111" gives "41111111".
    /// </summary>
    private static string Digits(string text) => new([.. text.Where(char.IsAsciiDigit)]);

    // 13 to 19 digits, spaces or dashes between, passing the Luhn check.
    private static bool IsCardNumber(string text)
    {
        if (text.Length == 0 || !text.All(c => char.IsAsciiDigit(c) || c is ' ' or '-')) return false;
        var digits = Digits(text);
        if (digits.Length is < 13 or > 19) return false;
        var sum = 0;
        for (var i = 0; i < digits.Length; i++)
        {
            // Luhn from the rightmost digit: every second one is doubled, less 9 when above 9, so
            // 7 gives 5. "4111 1111 1111 1111" sums to 30 and passes.
            var d = digits[digits.Length - 1 - i] - '0';
            if (i % 2 == 1) d = d * 2 > 9 ? d * 2 - 9 : d * 2;
            sum += d;
        }
        return sum % 10 == 0;
    }
}
