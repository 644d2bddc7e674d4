using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace MelveLia.Kdbx;

/// <summary>
/// One entry. A plain record so the table is easy to shape, to audit, and to test without a file on
/// disk: the reader builds the same thing whether it came from a KDBX, a 1Pux, or a Bitwarden export,
/// and the writer takes the same thing back.
/// </summary>
public sealed record VaultEntry
{
    /// <summary>
    /// Every string property defaults to "" rather than null, so IsEmpty and the host writer read
    /// Length and write values without null checks.
    /// </summary>
    public string Title { get; init; } = "";
    public string Username { get; init; } = "";
    public string Password { get; init; } = "";
    public string Url { get; init; } = "";
    public string Notes { get; init; } = "";
    /// <summary>An otpauth:// URI, or bare base32.</summary>
    public string Totp { get; init; } = "";

    /// <summary>A group path like <c>Work/Servers/Prod</c>; empty for an entry at the root. Uses / as the separator on every format.</summary>
    public string Folder { get; init; } = "";

    /// <summary>
    /// Everything else the entry carried. Concealed fields are flagged in <see cref="ConcealedFields"/>:
    /// that flag is what makes the phone redact them, and it has to survive a round trip.
    /// </summary>
    public IReadOnlyDictionary<string, string> Fields { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// These are names of Fields entries to redact. The host lists only those also among the fields
    /// it writes, in the fields' order.
    /// </summary>
    public IReadOnlySet<string> ConcealedFields { get; init; } = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>Every website the entry names.</summary>
    public IReadOnlyList<VaultWebsite> Websites { get; init; } = [];

    /// <summary>
    /// These are names of Fields entries the host leaves out of "fields" whenever it writes the
    /// websites list for this entry.
    /// </summary>
    public IReadOnlySet<string> WebsiteFields { get; init; } = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>Every tag this entry carries, preserved verbatim: a KDBX "Tags" string split on its ';' separators, or a Bitwarden "tags" array.</summary>
    public IReadOnlyList<string> Tags { get; init; } = [];

    /// <summary>The literal name the source used for this entry's tags in the catch-all <see cref="Fields"/> map, or ""; the writer re-keys the normalized <see cref="Tags"/> onto it so a "tags" round-trip stays byte-identical.</summary>
    public string TagsField { get; init; } = "";

    /// <summary>Whether this entry is marked hidden from the source's browser integration.</summary>
    public bool HiddenFromBrowser { get; init; }

    /// <summary>Whether the source marked this entry a favourite.</summary>
    public bool Favorite { get; init; }

    /// <summary>Whether this is a 1Password passkey item, which is "hidden" only ever to KeePass and a browser extension, not a human.</summary>
    public bool IsPasskey { get; init; }

    /// <summary>When this item was moved to the recycle bin (epoch milliseconds), or 0 if it never was.</summary>
    public long DeletedAtEpochMs { get; init; }

    /// <summary>When this (resolved) item was last changed, epoch milliseconds; 0 if the source did not say.</summary>
    public long UpdatedAtEpochMs { get; init; }

    /// <summary>
    /// This is in epoch milliseconds, and 0 when unknown. The host writes no createdAt for 0.
    /// </summary>
    public long CreatedAtEpochMs { get; init; }

    /// <summary>When this item was last used (1Password's <c>last_used_time</c>, or a KeePass entry's last-access time), or 0 if the source did not say.</summary>
    public long UsedAtEpochMs { get; init; }

    /// <summary>
    /// Kinds the table draws itself. "login" and "database" have typed columns because they are what people
    /// come for; everything else keeps its own shape in <see cref="Data"/>, because pretending a secure note
    /// is a login with empty fields is how a vault reader loses half its audience after a year.
    /// </summary>
    public string Kind { get; init; } = "";

    /// <summary>The non-secret half of a typed entry: server names, ports, account numbers, that sort of thing.</summary>
    public IReadOnlyDictionary<string, string> Data { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// File attachments: SSH keys, backup codes, recovery keys.
    /// </summary>
    public IReadOnlyList<VaultAttachment> Files { get; init; } = [];

    /// <summary>Expiry in epoch milliseconds, or 0 if the item does not report one.</summary>
    public long ExpiresAtEpochMs { get; init; }

    /// <summary>Prior versions, newest first. Kept, because a password manager that forgets what the old password was is not one.</summary>
    public IReadOnlyList<VaultEntry> History { get; init; } = [];

    /// <summary>An entry with nothing in it, which a header line or a stray newline can produce.</summary>
    public bool IsEmpty => Files.Count == 0 && Title.Length == 0 && Notes.Trim().Length == 0 &&
        Fields.Count == 0 && (Kind.Length > 0 ? Data.Count == 0 :
            Username.Length == 0 && Password.Length == 0 && Url.Length == 0 && Totp.Trim().Length == 0);

    /// <summary>An entry the source itself has thrown away, kept while the source still knows about it.</summary>
    public bool IsDeleted => DeletedAtEpochMs > 0;
}

/// <summary>
/// The exception carries a VaultError so the API reports a fixed code string rather than the
/// message.
/// </summary>
public sealed class VaultException(VaultError error, string message, Exception? cause = null) : Exception(message, cause)
{
    /// <summary>
    /// Any value without a case in Code, including an integer cast to VaultError, reports
    /// "internal".
    /// </summary>
    public VaultError Error { get; } = error;
    /// <summary>
    /// How the API names each error: "bad_credentials" is the answer to a typed password and wants to read
    /// as a correction, the others are answers to the file itself and want the whole panel.
    /// </summary>
    public string Code => Error switch
    {
        VaultError.BadCredentials => "bad_credentials",
        VaultError.UnsupportedFormat => "unsupported_format",
        VaultError.UnsupportedCipher => "unsupported_cipher",
        VaultError.UnsupportedKdf => "unsupported_kdf",
        VaultError.Corrupt => "corrupt",
        VaultError.TooLarge => "too_large",
        VaultError.BadRequest => "bad_request",
        VaultError.Malformed => "malformed",
        _ => "internal",
    };
}

/// <summary>An entry as it goes into a vault rather than comes out of one, with the times it carries.</summary>
public sealed record VaultWriteEntry
{
    /// <summary>
    /// This defaults to an empty entry, never null.
    /// </summary>
    public VaultEntry Entry { get; init; } = new();
    /// <summary>
    /// The add parser puts an item's times here and leaves Entry's own time fields at 0. A 0 here
    /// means the request gave none.
    /// </summary>
    public long UpdatedAtEpochMs { get; init; }
    public long CreatedAtEpochMs { get; init; }
}
