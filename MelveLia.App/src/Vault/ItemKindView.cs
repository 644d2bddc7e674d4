#nullable enable
using System.Linq;
using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// <summary>
/// The labels, glyph and headline secret of every kind of item in the vault, with no WinUI
/// reference.
/// </summary>
public static class ItemKindView
{
    /// <summary>
    /// A login, or any kind not listed, gets the password glyph.
    /// </summary>
    public static string Icon(string kind) => kind switch
    {
        ItemKinds.Note => "Document",
        ItemKinds.Card => "Card",
        ItemKinds.Identity => "IdCard",
        ItemKinds.Wifi => "Wifi",
        ItemKinds.SoftwareLicense => "Key",
        ItemKinds.SshKey => "Terminal",
        ItemKinds.BankAccount => "Bank",
        _ => "Password",
    };

    public static string Plural(string kind) => kind switch
    {
        ItemKinds.Login => "Logins",
        ItemKinds.Note => "Secure notes",
        ItemKinds.Card => "Cards",
        ItemKinds.Identity => "Identities",
        ItemKinds.Wifi => "Wi-Fi networks",
        ItemKinds.SoftwareLicense => "Software licences",
        ItemKinds.SshKey => "SSH keys",
        ItemKinds.BankAccount => "Bank accounts",
        // A kind added to the catalogue after this app last shipped: name it by its own name until
        // these are recompiled.
        _ => ItemKinds.Find(kind)?.Name ?? kind,
    };

    /// <summary>
    /// The field one row's copy command takes — the key to the network, the number on the card.
    /// Null for a kind that has none.
    /// </summary>
    public static ItemField? QuickCopy(string kind)
    {
        var key = kind switch
        {
            ItemKinds.Card => "number",
            ItemKinds.Wifi => "password",
            ItemKinds.SoftwareLicense => "license_key",
            ItemKinds.SshKey => "public_key",
            ItemKinds.BankAccount => "account_number",
            _ => null,
        };
        // A key whose field the catalogue does not carry for that kind also gives null.
        return key is null ? null : ItemKinds.Find(kind)?.Fields.FirstOrDefault(f => f.Key == key);
    }

    /// <summary>
    /// The line under the title in a row — the username for a login, otherwise the most identifying
    /// fields the kind has, or the kind's name when there are none.
    /// </summary>
    public static string Subtitle(LoginEntry entry)
    {
        // A login returns its username as is, empty included. The kind-name fallback below is only
        // for other kinds.
        if (entry.IsLogin) return entry.Username;
        // Values are trimmed, blank ones skipped, the rest joined by " · ". A card with brand
        // "Visa" and no cardholder reads "Visa".
        string Line(params string[] keys) => string.Join(" · ", keys
            .Select(k => entry.Field(k).Trim()).Where(v => v.Length > 0));
        var line = entry.Kind switch
        {
            ItemKinds.Note => "",
            ItemKinds.Card => Line("brand", "cardholder_name"),
            ItemKinds.Identity => Name(entry) is { Length: > 0 } name ? name : Line("email"),
            ItemKinds.Wifi => Line("network_name", "security"),
            ItemKinds.SoftwareLicense => Line("product", "version"),
            ItemKinds.SshKey => Line("key_type", "fingerprint"),
            ItemKinds.BankAccount => Line("bank_name", "account_type"),
            _ => "",
        };
        // If every field is blank, the kind's catalogue name is shown instead. A kind the
        // catalogue lacks gives an empty line.
        return line.Length > 0 ? line : (ItemKinds.Find(entry.Kind)?.Name ?? "");
    }

    /// <summary>
    /// Blank parts are skipped, so a missing middle name still leaves a single space between first
    /// and last.
    /// </summary>
    private static string Name(LoginEntry entry) => string.Join(" ", new[] { "first_name", "middle_name", "last_name" }
        .Select(k => entry.Field(k).Trim()).Where(v => v.Length > 0));
}
