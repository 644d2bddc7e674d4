/*
 * Reads a Bitwarden JSON export into vault entries, with warnings and counts of what was left out.
 * Open checks the file and passes its bytes to Read, which the ZIP reader also calls. For an
 * encrypted export, Read gets a 64-byte key from DeriveKey, tests it on the validation string with
 * Decrypt, then decrypts and parses the inner export. Map walks folders and items and builds
 * VaultEntry values, using Match and Kind to translate Bitwarden's numeric codes. The derived key,
 * the password's bytes, the master key and the decrypted export are zeroed in finally blocks.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Konscious.Security.Cryptography;
using J = MelveLia.Kdbx.OnePuxJson;

namespace MelveLia.Kdbx;

/// <summary>
/// Reads a Bitwarden JSON export: the plain one, or one protected with a password of its own
/// (<c>passwordProtected</c>), whose <c>data</c> is the plain export sealed under a key derived from that
/// password. An export sealed with the account's own key cannot be opened without the account.
/// </summary>
internal static class BitwardenReader
{
    /// <summary>
    /// Size cap of 64 MiB, checked before the whole file is read into memory.
    /// </summary>
    private const long MaxFileBytes = 64L * 1024 * 1024;

    public static VaultContents Open(string path, string password, bool kinds, bool history)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("export not found", path);
        if (info.Length > MaxFileBytes)
            throw new VaultException(VaultError.TooLarge, "that export is implausibly large");
        // A null attachment lookup leaves every entry's Files empty.
        var (entries, warnings, leftOut, vault) = Read(File.ReadAllBytes(path), password, kinds, history, null);
        // The format tag is set here rather than in Read, so the ZIP reader can set its own on the
        // same result.
        return new VaultContents(vault with { Format = "bitwarden-json" }, entries, warnings, leftOut: leftOut);
    }

    /// <summary>
    /// The entries of an export's JSON. <paramref name="files"/> gives an item's attachments by its id,
    /// for the ZIP export, which keeps them beside the JSON.
    /// </summary>
    internal static (IReadOnlyList<VaultEntry> Entries, IReadOnlyList<string> Warnings, VaultContents.LeftOut LeftOut, VaultInfo Info)
        Read(byte[] utf8, string password, bool kinds, bool history, Func<string, IReadOnlyList<VaultAttachment>>? files)
    {
        // The using keeps the parsed document alive until Map has finished reading its elements.
        using var document = Parse(utf8);
        var root = document.RootElement;
        // Unless "encrypted" is flagged, the root is mapped as it stands, and the VaultInfo
        // records "none" for both cipher and key derivation.
        if (!J.Flag(root, "encrypted"))
            return (Map(root, kinds, history, files, out var left, out var notes), notes, left, new VaultInfo("", "none", "none"));
        // An export that is encrypted but not password-protected is sealed with the account's key,
        // which this reader cannot get, so it is rejected with advice.
        if (!J.Flag(root, "passwordProtected"))
            throw new VaultException(VaultError.UnsupportedFormat,
                "that Bitwarden export is sealed with the account's key; export it again as a password-protected or unencrypted file");

        // DeriveKey throws for an empty password or for an unknown or out-of-range KDF. The
        // 64-byte key is zeroed by the outer finally on every path.
        var (kdf, key) = DeriveKey(root, password);
        try
        {
            // The validation value is there to tell a wrong password from a damaged file.
            var check = Decrypt(J.Text(root, "encKeyValidation_DO_NOT_EDIT"), key);
            // Null means the validation value's MAC did not match, so the password is wrong. A
            // malformed string throws Corrupt from Decrypt instead.
            if (check is null) throw new VaultException(VaultError.BadCredentials, "wrong password for that export");
            CryptographicOperations.ZeroMemory(check);
            // Once the validation value has passed, a MAC failure on data points to a damaged
            // file, not a wrong password.
            var plain = Decrypt(J.Text(root, "data"), key)
                ?? throw new VaultException(VaultError.Corrupt, "that Bitwarden export is damaged");
            try
            {
                using var inner = Parse(plain);
                // Records the KDF name that DeriveKey reported alongside the cipher.
                return (Map(inner.RootElement, kinds, history, files, out var left, out var notes), notes, left,
                    new VaultInfo("", "aes256-cbc-hmac", kdf));
            }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    // The 64-byte key (encryption, then MAC) Bitwarden stretches out of the export's password.
    private static (string Name, byte[] Key) DeriveKey(JsonElement root, string password)
    {
        // An empty password fails here, before any costly derivation.
        if (password.Length == 0) throw new VaultException(VaultError.BadCredentials, "that export needs its password");
        // The salt is the UTF-8 bytes of the salt text as written, not a decoded value.
        var salt = Encoding.UTF8.GetBytes(J.Text(root, "salt"));
        // Number gives -1 when the value is missing, so a missing count fails the range checks
        // below.
        var iterations = Number(root, "kdfIterations");
        var secret = Encoding.UTF8.GetBytes(password);
        byte[] master;
        string name;
        try
        {
            // Any kdfType other than the two handled cases is rejected by the default branch.
            switch ((BitwardenKdf)Number(root, "kdfType"))
            {
                case BitwardenKdf.Pbkdf2Sha256:
                    // Iterations are bounded to 1 through 10,000,000, so the int cast fits and
                    // derivation time stays bounded.
                    if (iterations is < 1 or > 10_000_000)
                        throw new VaultException(VaultError.UnsupportedKdf, "that export's key derivation is out of range");
                    // Produces a 32-byte master key.
                    master = Rfc2898DeriveBytes.Pbkdf2(secret, salt, (int)iterations, HashAlgorithmName.SHA256, 32);
                    name = "pbkdf2-sha256";
                    break;
                case BitwardenKdf.Argon2id:
                    var memory = Number(root, "kdfMemory");
                    var lanes = Number(root, "kdfParallelism");
                    // kdfMemory is in MiB and is multiplied by 1024 below, because the Argon2
                    // library takes KiB. A value of 64 becomes 65536 KiB, and the cap of 1024
                    // limits memory to 1 GiB.
                    if (iterations is < 1 or > 100 || memory is < 1 or > 1024 || lanes is < 1 or > 64)
                        throw new VaultException(VaultError.UnsupportedKdf, "that export's key derivation is out of range");
                    using (var argon = new Argon2id(secret))
                    {
                        // The Argon2 salt is the SHA-256 hash of the salt bytes, not the bytes
                        // themselves.
                        argon.Salt = SHA256.HashData(salt);
                        argon.Iterations = (int)iterations;
                        argon.MemorySize = (int)memory * 1024;
                        argon.DegreeOfParallelism = (int)lanes;
                        master = argon.GetBytes(32);
                    }
                    name = "argon2id";
                    break;
                default:
                    throw new VaultException(VaultError.UnsupportedKdf, "that export uses a key derivation MelveLia cannot read");
            }
        }
        finally { CryptographicOperations.ZeroMemory(secret); }

        try
        {
            // HKDF-Expand runs without an extract step and splits the key into halves: info "enc"
            // fills bytes 0 to 31 and "mac" fills bytes 32 to 63. Decrypt relies on this layout.
            var key = new byte[64];
            HKDF.Expand(HashAlgorithmName.SHA256, master, key.AsSpan(0, 32), "enc"u8);
            HKDF.Expand(HashAlgorithmName.SHA256, master, key.AsSpan(32), "mac"u8);
            return (name, key);
        }
        finally { CryptographicOperations.ZeroMemory(master); }
    }

    // A type-2 EncString, "2.iv|data|mac": AES-256-CBC under the first half of the key, HMAC-SHA256
    // of iv and data under the second. Null when the MAC does not match.
    private static byte[]? Decrypt(string sealedText, byte[] key)
    {
        // Only type 2 is accepted; any other prefix yields no parts and the Corrupt error. For
        // "2.a|b|c", the text after "2." splits into iv a, data b and mac c.
        var parts = sealedText.StartsWith("2.", StringComparison.Ordinal) ? sealedText[2..].Split('|') : [];
        if (parts.Length != 3) throw new VaultException(VaultError.Corrupt, "that Bitwarden export is damaged");
        byte[] iv, data, mac;
        try { (iv, data, mac) = (Convert.FromBase64String(parts[0]), Convert.FromBase64String(parts[1]), Convert.FromBase64String(parts[2])); }
        catch (FormatException) { throw new VaultException(VaultError.Corrupt, "that Bitwarden export is damaged"); }
        // AES-CBC needs a 16-byte IV, so the length is checked before any cryptography.
        if (iv.Length != 16) throw new VaultException(VaultError.Corrupt, "that Bitwarden export is damaged");

        // The MAC over iv followed by data is checked in constant time before decrypting. A
        // mismatch returns null, so the caller can tell a wrong password from damage.
        if (!CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(key.AsSpan(32), [.. iv, .. data]), mac))
            return null;
        using var aes = Aes.Create();
        aes.Key = key[..32];
        // DecryptCbc removes PKCS7 padding by default, so bad padding behind a good MAC is
        // reported as Corrupt.
        try { return aes.DecryptCbc(data, iv); }
        catch (CryptographicException) { throw new VaultException(VaultError.Corrupt, "that Bitwarden export is damaged"); }
    }

    private static IReadOnlyList<VaultEntry> Map(JsonElement root, bool kinds, bool history,
        Func<string, IReadOnlyList<VaultAttachment>>? files, out VaultContents.LeftOut leftOut, out IReadOnlyList<string> warnings)
    {
        // Applies to both a plain root and a decrypted inner root.
        if (root.ValueKind != JsonValueKind.Object)
            throw new VaultException(VaultError.Corrupt, "that export's contents are not in a shape MelveLia recognises");
        // tally.Damaged feeds both the damage warning and the LeftOut counts.
        using var tally = JsonText.Count();
        var folders = new Dictionary<string, string>(StringComparer.Ordinal);
        // Folder names are keyed by id, and a repeated id keeps the last name. An item whose
        // folderId matches no folder gets an empty folder.
        foreach (var folder in J.Array(root, "folders"))
            folders[J.Text(folder, "id")] = J.CleanFolder(J.Text(folder, "name"));

        var entries = new List<VaultEntry>();
        int trashed = 0, unknown = 0, passkeys = 0, skipped = 0;
        // Items that are not JSON objects are skipped without being counted.
        foreach (var item in J.Array(root, "items").Where(i => i.ValueKind == JsonValueKind.Object))
        {
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            var concealed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var field in J.Array(item, "fields"))
            {
                // 0 text, 1 hidden, 2 boolean; 3 links to another field and holds nothing of its own.
                var type = Number(field, "type");
                // A missing or non-string value counts as empty.
                var value = field.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.String ? JsonText.String(v) : "";
                // Linked fields (type 3) are counted as left out. Blank fields of other types are
                // dropped without counting.
                if (type == 3 || value.Trim().Length == 0) { if (type == 3) skipped++; continue; }
                // A blank name becomes "Field". The hidden set records the name AddField returns,
                // so concealment follows the field as it was stored.
                var used = J.AddField(fields, J.Text(field, "name").Trim() is { Length: > 0 } n ? n : "Field", value);
                if (type == 1) concealed.Add(used);
            }

            var login = J.Object(item, "login");
            // URIs are trimmed and blanks dropped, so the first remaining one becomes Url. With
            // three URIs, the second and third become fields "URL 2" and "URL 3", and their stored
            // names go into WebsiteFields.
            var uris = J.Array(login, "uris").Select(u => (Url: J.Text(u, "uri").Trim(), Match: Match(u)))
                .Where(u => u.Url.Length > 0).ToList();
            var extra = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 1; i < uris.Count; i++) extra.Add(J.AddField(fields, "URL " + (i + 1), uris[i].Url));
            // Passkeys are only counted for LeftOut and are never imported.
            passkeys += J.Array(login, "fido2Credentials").Count();

            // A missing type reads as -1, which Kind's default branch turns into a null kind.
            var (kind, data) = Kind((int)Number(item, "type"), item);
            // Unknown types are counted only when kinds are kept; either way the entry falls back
            // to a plain kind.
            if (kind is null) { if (kinds) unknown++; kind = ""; }
            // With kinds off, the typed half is folded into custom fields and the entry is kept as
            // a plain one.
            if (!kinds)
            {
                foreach (var (name, value) in data) J.AddField(fields, name, value);
                kind = "";
                data = [];
            }

            // A missing or unreadable deletedDate gives 0, which marks the entry as live.
            var deleted = Deletion.Iso(J.Text(item, "deletedDate")) ?? 0;
            if (deleted > 0) trashed++;
            var id = J.Text(item, "id");
            var entry = new VaultEntry
            {
                Title = J.Text(item, "name").Trim(),
                Username = J.Text(login, "username"),
                Password = J.Text(login, "password"),
                Url = uris.Count > 0 ? uris[0].Url : "",
                Websites = [.. uris.Select(u => new VaultWebsite(u.Url, u.Match.Match, u.Match.Was))],
                WebsiteFields = extra,
                Notes = J.Text(item, "notes"),
                Totp = J.Text(login, "totp").Trim(),
                Folder = folders.GetValueOrDefault(J.Text(item, "folderId"), ""),
                Fields = fields,
                ConcealedFields = concealed,
                Favorite = J.Flag(item, "favorite"),
                Kind = kind,
                Data = data,
                Files = files is null || id.Length == 0 ? [] : files(id),
                DeletedAtEpochMs = deleted,
                UpdatedAtEpochMs = Deletion.Iso(J.Text(item, "revisionDate")) ?? 0,
                CreatedAtEpochMs = Deletion.Iso(J.Text(item, "creationDate")) ?? 0,
            };
            // Entries with nothing in them are dropped before history is attached.
            if (entry.IsEmpty) continue;
            // Each history record copies the finished entry, replacing only the password and the
            // time, and is never marked deleted. Records with empty passwords are dropped, and the
            // ten newest by lastUsedDate are kept; an undated record counts as 0 and sorts last.
            if (history)
                entry = entry with
                {
                    History = [.. J.Array(item, "passwordHistory")
                        .Select(p => entry with { Password = J.Text(p, "password"), UpdatedAtEpochMs = Deletion.Iso(J.Text(p, "lastUsedDate")) ?? 0, DeletedAtEpochMs = 0 })
                        .Where(p => p.Password.Length > 0)
                        .OrderByDescending(p => p.UpdatedAtEpochMs).Take(10)],
                };
            entries.Add(entry);
        }

        var notes = new List<string>();
        if (trashed > 0) notes.Add(trashed + " item(s) were in the trash and are in MelveLia's recycle bin.");
        if (skipped > 0) notes.Add(skipped + " field(s) MelveLia has nowhere to put were left out.");
        if (JsonText.DamagedWarning(tally.Damaged) is { } damaged) notes.Add(damaged);
        warnings = notes;
        // The fourth count is always zero in this reader.
        leftOut = new VaultContents.LeftOut(unknown, tally.Damaged, passkeys, 0, skipped);
        // Deletion.LiveFirst sets the final order of the list.
        return Deletion.LiveFirst(entries);
    }

    // Bitwarden's URI match: null or 0 by domain, 1 host, 2 starts with, 3 exact, 4 regex, 5 never.
    private static (string Match, string Was) Match(JsonElement uri) =>
        uri.TryGetProperty("match", out var m) && m.ValueKind == JsonValueKind.Number ? m.GetInt32() switch
        {
            1 => ("exact", "host"),
            2 => ("exact", "starts_with"),
            3 => ("exact", ""),
            4 => ("exact", "regex"),
            5 => ("never", ""),
            _ => ("site", ""),
        } : ("site", "");

    // What a typed item is, and its non-login half; null for a type this reader does not know.
    private static (string? Kind, Dictionary<string, string> Data) Kind(int type, JsonElement item)
    {
        var data = new Dictionary<string, string>(StringComparer.Ordinal);
        // Copy stores each source property under the vault's snake_case key through J.Put.
        void Copy(JsonElement from, params (string Source, string Key)[] pairs)
        {
            foreach (var (source, key) in pairs) J.Put(data, key, J.Text(from, source));
        }
        switch (type)
        {
            // A login (type 1) has no typed half, so it gets the empty kind with no data.
            case 1: return ("", data);
            case 2: return ("note", data);
            case 3:
                Copy(J.Object(item, "card"), ("cardholderName", "cardholder_name"), ("brand", "brand"), ("number", "number"),
                    ("code", "code"), ("expMonth", "exp_month"), ("expYear", "exp_year"));
                return ("card", data);
            case 4:
                Copy(J.Object(item, "identity"), ("firstName", "first_name"), ("middleName", "middle_name"), ("lastName", "last_name"),
                    ("company", "company"), ("email", "email"), ("phone", "phone"), ("username", "username"),
                    ("address1", "address1"), ("city", "city"), ("state", "state"), ("postalCode", "postal_code"),
                    ("country", "country"), ("ssn", "ssn"), ("passportNumber", "passport_number"), ("licenseNumber", "license_number"));
                return ("identity", data);
            case 5:
                // keyFingerprint is stored under "fingerprint".
                Copy(J.Object(item, "sshKey"), ("privateKey", "private_key"), ("publicKey", "public_key"), ("keyFingerprint", "fingerprint"));
                return ("ssh_key", data);
            // An unknown type yields a null kind with empty data, which Map counts or flattens.
            default: return (null, data);
        }
    }

    /// <summary>
    /// Returns -1 when the parent is not an object, or the property is missing, not a number, or
    /// outside the long range. Callers depend on -1 failing their range checks or matching no known
    /// type.
    /// </summary>
    private static long Number(JsonElement parent, string property) =>
        parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(property, out var value)
            && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) ? number : -1;

    private static JsonDocument Parse(byte[] utf8)
    {
        // A parse failure is reported as Corrupt, with the JSON error kept as the inner exception.
        try { return JsonDocument.Parse(utf8); }
        catch (JsonException e) { throw new VaultException(VaultError.Corrupt, "that Bitwarden export could not be read as JSON", e); }
    }
}
