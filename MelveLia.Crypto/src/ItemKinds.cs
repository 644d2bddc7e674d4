namespace MelveLia.Crypto;

/// <summary>One field of an item kind: its key in the item, its label on screen, and whether it is a secret
/// (hidden on screen and left out of search).</summary>
public sealed record ItemField(string Key, string Label, bool Concealed = false);

/// <summary>A kind of item this build can open and save, and its fields in display order.</summary>
public sealed record ItemKind(string Id, string Name, IReadOnlyList<ItemField> Fields);

/// <summary>The catalogue of item kinds. A kind not in it is carried as it came, never edited.</summary>
public static class ItemKinds
{
    /// <summary>
    /// Items store these ids; changing one leaves existing items unknown to Find, carried as they
    /// came.
    /// </summary>
    public const string Login = "login";
    public const string Note = "note";
    public const string Card = "card";
    public const string Identity = "identity";
    public const string Wifi = "wifi";
    public const string SoftwareLicense = "software_license";
    public const string SshKey = "ssh_key";
    public const string BankAccount = "bank_account";

    /// <summary>
    /// Fields are listed in display order; Login and Note list none here.
    /// </summary>
    public static IReadOnlyList<ItemKind> All { get; } =
    [
        new(Login, "Login", []),
        new(Note, "Secure note", []),
        new(Card, "Card", Fields(("cardholder_name", "Cardholder name"), ("brand", "Brand"), ("number", "Card number"),
            ("code", "Security code"), ("exp_month", "Expiry month"), ("exp_year", "Expiry year"), ("pin", "PIN"))),
        new(Identity, "Identity", Fields(("first_name", "First name"), ("middle_name", "Middle name"),
            ("last_name", "Last name"), ("company", "Company"), ("email", "Email"), ("phone", "Phone"),
            ("username", "Username"), ("address", "Address"), ("license_number", "Driver's licence number"),
            ("passport_number", "Passport number"), ("ssn", "Social security number"))),
        new(Wifi, "Wi-Fi network", Fields(("network_name", "Network name"), ("password", "Password"),
            ("security", "Security"))),
        new(SoftwareLicense, "Software licence", Fields(("product", "Product"), ("version", "Version"),
            ("license_key", "Licence key"), ("licensed_to", "Licensed to"), ("registered_email", "Registered email"),
            ("company", "Company"), ("download_url", "Download page"), ("order_number", "Order number"),
            ("purchase_date", "Purchase date"), ("expires", "Expires"))),
        new(SshKey, "SSH key", Fields(("key_type", "Key type"), ("public_key", "Public key"),
            ("private_key", "Private key"), ("fingerprint", "Fingerprint"), ("passphrase", "Passphrase"))),
        new(BankAccount, "Bank account", Fields(("bank_name", "Bank name"), ("account_holder", "Account holder"),
            ("account_type", "Account type"), ("routing_number", "Routing number"),
            ("account_number", "Account number"), ("swift", "SWIFT"), ("iban", "IBAN"), ("pin", "PIN"),
            ("branch_phone", "Branch phone"), ("branch_address", "Branch address"))),
    ];

    /// <summary>
    /// An ordinal match, so "Card" does not find "card".
    /// </summary>
    public static ItemKind? Find(string kind) =>
        All.FirstOrDefault(k => string.Equals(k.Id, kind, StringComparison.Ordinal));

    public static bool IsKnown(string kind) => Find(kind) is not null;

    /// <summary>
    /// Concealment goes by key alone: "pin" is hidden in both Card and BankAccount. A new secret
    /// key must be added to this list as well.
    /// </summary>
    private static IReadOnlyList<ItemField> Fields(params (string Key, string Label)[] fields) =>
        [.. fields.Select(f => new ItemField(f.Key, f.Label, f.Key is "number" or "code" or "pin" or "password"
            or "license_key" or "private_key" or "passphrase" or "account_number" or "ssn"))];
}
