using System.Globalization;
using System.Text.Json;

namespace MelveLia.Kdbx;

/// <summary>
/// Reads the JSON document inside a 1Password .1pux export.
/// </summary>
/// <remarks>
/// <c>export.data</c> holds the accounts, each with the vaults it had and,
/// inside those, the items. An item's fields live under <c>details</c>, listed
/// by <c>loginFields</c> and <c>sections</c>, and its title, URLs and tags live
/// under <c>overview</c>. The two are joined here into one entry.
/// </remarks>
internal static class OnePuxJson
{
    /// <summary>
    /// Keyed by the trimmed categoryUuid and consulted only when kinds is asked for; otherwise an
    /// item gets kind "" and an empty map, and every field stays an ordinary field. Each inner map
    /// goes from a field id to a data key. Keys starting with "@" are worked out in KindValue
    /// rather than stored as they stand.
    /// </summary>
    private static readonly Dictionary<string, (string Kind, Dictionary<string, string> Fields)> Kinds = new(StringComparer.Ordinal)
    {
        ["002"] = ("card", new Dictionary<string, string>
        {
            ["cardholder"] = "cardholder_name", ["type"] = "brand", ["ccnum"] = "number", ["cvv"] = "code", ["expiry"] = "@expiry"
        }),
        ["003"] = ("note", new Dictionary<string, string>()),
        ["004"] = ("identity", new Dictionary<string, string>
        {
            ["firstname"] = "first_name", ["initial"] = "middle_name", ["lastname"] = "last_name",
            ["company"] = "company", ["defphone"] = "phone", ["email"] = "email", ["username"] = "username",
            ["address"] = "@address"
        }),
        ["100"] = ("software_license", new Dictionary<string, string>
        {
            ["product_version"] = "version", ["reg_code"] = "license_key", ["reg_name"] = "licensed_to",
            ["reg_email"] = "registered_email", ["company"] = "company", ["download_link"] = "download_url",
            ["order_number"] = "order_number", ["order_date"] = "purchase_date"
        }),
        ["101"] = ("bank_account", new Dictionary<string, string>
        {
            ["bankName"] = "bank_name", ["owner"] = "account_holder", ["accountType"] = "account_type",
            ["routingNo"] = "routing_number", ["accountNo"] = "account_number", ["swift"] = "swift",
            ["iban"] = "iban", ["telephonePin"] = "pin", ["branchPhone"] = "branch_phone",
            ["branchAddress"] = "branch_address"
        }),
        ["103"] = ("identity", new Dictionary<string, string> { ["fullname"] = "@name", ["address"] = "@address", ["number"] = "license_number" }),
        ["106"] = ("identity", new Dictionary<string, string> { ["fullname"] = "@name", ["number"] = "passport_number" }),
        ["108"] = ("identity", new Dictionary<string, string> { ["name"] = "@name", ["number"] = "ssn" }),
        ["109"] = ("wifi", new Dictionary<string, string> { ["network_name"] = "network_name", ["wireless_password"] = "password", ["wireless_security"] = "security" }),
        ["114"] = ("ssh_key", new Dictionary<string, string> { ["private_key"] = "@ssh_key" }),
    };

    /// <summary>
    /// Matched without regard to case on the trimmed text; a brand not listed is stored as written.
    /// </summary>
    private static readonly Dictionary<string, string> Brands = new(StringComparer.OrdinalIgnoreCase)
    {
        ["visa"] = "Visa", ["mc"] = "Mastercard", ["mastercard"] = "Mastercard",
        ["amex"] = "Amex", ["discover"] = "Discover", ["diners"] = "Diners Club", ["jcb"] = "JCB",
        ["unionpay"] = "UnionPay", ["maestro"] = "Maestro"
    };

    /// <summary>
    /// Each source property under an address object, with the data key it fills.
    /// </summary>
    private static readonly (string Source, string Key)[] AddressParts =
    {
        ("street", "address1"), ("city", "city"), ("state", "state"),
        ("zip", "postal_code"), ("country", "country")
    };

    private sealed class Counts
    {
        public int BadTotp { get; set; }
        public int Trashed { get; set; }
        public int Archived { get; set; }
        public int Attachments { get; set; }
        public int SkippedFields { get; set; }
    }

    /// <summary>
    /// Collects an item's attachments. Each descriptor is resolved through the
    /// caller's lookup; one that cannot be resolved is counted rather than
    /// carried.
    /// </summary>
    private sealed class ItemFiles(Func<JsonElement, VaultAttachment?>? file, Counts counts)
    {
        private readonly Func<JsonElement, VaultAttachment?>? _resolve = file;
        private readonly Counts _counts = counts;
        private List<VaultAttachment>? _files;

        /// <summary>
        /// No list is made until a file is actually carried.
        /// </summary>
        public IReadOnlyList<VaultAttachment> Files => _files ?? (IReadOnlyList<VaultAttachment>)System.Array.Empty<VaultAttachment>();

        public void Take(JsonElement descriptor)
        {
            // A descriptor that is not an object, a reader with no resolver (files not asked for),
            // or one the resolver cannot find is only counted. Attachments therefore counts what
            // was left behind, not what was carried.
            if (descriptor.ValueKind == JsonValueKind.Object &&
                _resolve?.Invoke(descriptor) is { } attachment)
            {
                (_files ??= new()).Add(attachment);
                return;
            }
            _counts.Attachments++;
        }
    }

    public static (IReadOnlyList<VaultEntry> Entries, IReadOnlyList<string> Notes, int Attachments, VaultContents.LeftOut Left) Read(
        JsonElement root, bool kinds = false, Func<JsonElement, VaultAttachment?>? file = null, bool history = false)
    {
        if (root.ValueKind != JsonValueKind.Object)
            throw new VaultException(VaultError.Corrupt, "that export's contents are not in a shape MelveLia recognises");
        // The tally must stay alive until its Damaged count has been read into the notes and the
        // result.
        using var tally = JsonText.Count();
        var accounts = Array(root, "accounts").ToList();
        var entries = new List<VaultEntry>();
        var counts = new Counts();
        // Taken once so every trashed item from one import gets the same deletion time.
        long importedAt = Deletion.Now();
        // Account names become part of the folder only when more than one account is present. For
        // example, account "Home" with vault "Private" gives "Home/Private", with an empty vault
        // name just "Home", and a single account keeps "Private".
        bool combine = accounts.Count > 1;
        foreach (var account in accounts)
        {
            string accountName = CleanFolder(Text(Attrs(account), "accountName"));
            foreach (var vault in Array(account, "vaults"))
            {
                string vaultName = CleanFolder(Text(Attrs(vault), "name"));
                string folder = combine && accountName.Length > 0 ? Join(accountName, vaultName) : vaultName;
                foreach (var item in Array(vault, "items"))
                    ReadItem(item, folder, importedAt, kinds, history, entries, counts, file);
            }
        }

        var notes = new List<string>();
        if (counts.BadTotp > 0) notes.Add(UnreadableCodes.Line(counts.BadTotp));
        if (counts.Trashed > 0) notes.Add(counts.Trashed + " item(s) were in the trash and are in MelveLia's recycle bin.");
        if (counts.Archived > 0) notes.Add(counts.Archived + " archived item(s) were included.");
        if (counts.SkippedFields > 0) notes.Add(counts.SkippedFields + " field(s) MelveLia has nowhere to put were left out.");
        string? damaged = JsonText.DamagedWarning(tally.Damaged);
        if (damaged != null) notes.Add(damaged);
        return (Deletion.LiveFirst(entries), notes, counts.Attachments,
            new VaultContents.LeftOut(0, tally.Damaged, 0, 0, counts.SkippedFields));
    }

    private static void ReadItem(JsonElement item, string folder, long importedAtMs, bool kinds, bool history,
        List<VaultEntry> entries, Counts counts, Func<JsonElement, VaultAttachment?>? file)
    {
        if (item.ValueKind != JsonValueKind.Object) return;
        // The category id is trimmed before lookup, so padding does not lose the kind.
        var (kind, keys) = kinds && Kinds.TryGetValue(Text(item, "categoryUuid").Trim(), out var known)
            ? known
            : (Kind: "", new Dictionary<string, string>());
        var data = new Dictionary<string, string>(StringComparer.Ordinal);
        string state = Text(item, "state").Trim();
        // Either the flag or the state marks an item trashed; a trashed item is not also counted
        // as archived.
        bool trashed = Flag(item, "trashed") || state.Equals("trashed", StringComparison.OrdinalIgnoreCase);
        if (!trashed && state.Equals("archived", StringComparison.OrdinalIgnoreCase)) counts.Archived++;
        var details = Object(item, "details");
        var overview = Object(item, "overview");
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        var concealed = new HashSet<string>(StringComparer.Ordinal);
        string username = "", password = "";
        foreach (var login in Array(details, "loginFields"))
        {
            string designation = Text(login, "designation").Trim();
            // The first non-empty username and password designations win; later ones are ignored,
            // and the match ignores case.
            if (designation.Equals("username", StringComparison.OrdinalIgnoreCase) && username.Length == 0) username = Text(login, "value");
            else if (designation.Equals("password", StringComparison.OrdinalIgnoreCase) && password.Length == 0) password = Text(login, "value");
        }
        // Falls back to details.password when no login field carried one.
        if (password.Length == 0) password = Text(details, "password");
        var files = new ItemFiles(file, counts);
        var documentAttributes = Object(details, "documentAttributes");
        // The document's own file is taken before any section files, so it comes first in Files.
        if (documentAttributes.ValueKind == JsonValueKind.Object) files.Take(documentAttributes);
        string totp = ReadSections(details, overview, fields, concealed, keys, data, counts, files);
        var tags = Tags(overview);
        string? tagsField = tags.Count > 0 ? AddField(fields, "Tags", string.Join(", ", tags)) : null;
        var (website, websites, websiteFields) = Urls(overview, fields);
        var entry = new VaultEntry
        {
            Title = Text(overview, "title").Trim(),
            Username = username,
            Password = password,
            Url = website,
            Websites = websites,
            WebsiteFields = websiteFields,
            Notes = Text(details, "notesPlain"),
            Totp = totp,
            Folder = folder,
            Fields = fields,
            ConcealedFields = concealed,
            Tags = tags,
            TagsField = tagsField,
            Kind = kind,
            Data = data,
            Files = files.Files,
            DeletedAtEpochMs = trashed ? importedAtMs : 0,
            Favorite = item.TryGetProperty("favIndex", out var favorite) && favorite.ValueKind == JsonValueKind.Number
                       && favorite.TryGetInt64(out long rank) && rank > 0,
            UpdatedAtEpochMs = Seconds(item, "updatedAt"),
            CreatedAtEpochMs = Seconds(item, "createdAt"),
        };
        // An empty item is dropped before its history is built and before it counts as trashed.
        if (entry.IsEmpty) return;
        if (history)
            entry = entry with { History = PasswordHistory(details, entry) };
        entries.Add(entry);
        if (trashed) counts.Trashed++;
    }

    /// <summary>
    /// What an item's record holds of itself, as entries fit to be read on
    /// their own. Each is the live record with its password puts: the
    /// username, the notes, the website and the folder do not change by
    /// being passed, and what was passed was what was in them, so the views
    /// that walk an item's history see the same item against each password
    /// rather than a record that is no longer in the file anywhere. They do
    /// not go through the whole-item filter, which is a question about a
    /// value being worth the item's time rather than about either value
    /// belonging in a history, and a "secret answer" that 1Password once
    /// held is no less a past answer for being worn out.
    /// </summary>
    private static IReadOnlyList<VaultEntry> PasswordHistory(JsonElement details, VaultEntry entry)
    {
        var puts = new List<VaultEntry>();
        // Rows that are not objects, and rows with an empty value, contribute nothing.
        foreach (var record in Array(details, "passwordHistory").Where(row => row.ValueKind == JsonValueKind.Object))
        {
            string value = Text(record, "value");
            if (value.Length > 0)
                puts.Add(entry with { Password = value, UpdatedAtEpochMs = Seconds(record, "time"),
                                       DeletedAtEpochMs = 0, History = System.Array.Empty<VaultEntry>() });
        }
        // Newest first, and under that ruling a thirty-entry history contributes
        // its newest ten and says nothing about the twenty it leaves out.
        return [.. puts.Select((v, i) => (Value: v, Index: i))
                       .OrderByDescending(x => x.Value.UpdatedAtEpochMs).ThenBy(x => x.Index)
                       .Take(10).Select(x => x.Value)];
    }

    private static string ReadSections(JsonElement details, JsonElement overview, Dictionary<string, string> fields,
        HashSet<string> concealed, Dictionary<string, string> keys, Dictionary<string, string> data, Counts counts,
        ItemFiles held)
    {
        string totp = "";
        foreach (var section in Array(details, "sections"))
        {
            string sectionTitle = Text(section, "title").Trim();
            foreach (var field in Array(section, "fields"))
            {
                string name = Text(field, "title").Trim();
                // A field with no title is named by its id, and a field with neither is dropped.
                if (name.Length == 0) name = Text(field, "id").Trim();
                if (name.Length == 0) continue;
                // For example, field "PIN" in section "Security" becomes "Security / PIN", and a
                // second one becomes "Security / PIN (2)".
                if (sectionTitle.Length > 0) name = sectionTitle + " / " + name;
                if (!field.TryGetProperty("value", out var slot) || slot.ValueKind != JsonValueKind.Object) continue;
                // Only the value object's first property is read. Its name says what sort of value
                // it is, such as "concealed" or "totp".
                var value = slot.EnumerateObject().FirstOrDefault();
                if (value.Value.ValueKind == JsonValueKind.Undefined) continue;
                string id = Text(field, "id").Trim();
                // When KindValue declines a mapped value it falls through to ordinary field
                // handling, so the value is kept either way.
                if (keys.TryGetValue(id, out string? key) && KindValue(key, value, data)) continue;
                // A one-time code can sit with the rest of an item's sections
                // instead of under its own key. The value often carries the
                // account name and issuer as an otpauth link rather than
                // being the bare seed, and a code with neither is one an app
                // can show nothing for, so keeping it as a connection means
                // one rule for finding it rather than one in each importer.
                if (string.Equals(value.Name, "totp", StringComparison.Ordinal)
                    && value.Value.ValueKind == JsonValueKind.String)
                {
                    string otp = JsonText.String(value.Value).Trim();
                    if (otp.Length == 0) continue;
                    // Only the first usable code becomes the entry's code. Later ones become
                    // concealed fields, and only unusable ones count as bad.
                    if (totp.Length == 0 && Totp.IsUsable(otp)) { totp = otp; continue; }
                    if (!Totp.IsUsable(otp)) counts.BadTotp++;
                    concealed.Add(AddField(fields, name, otp));
                    continue;
                }
                switch (value.Value.ValueKind)
                {
                    case JsonValueKind.String:
                        string text = JsonText.String(value.Value);
                        // Whitespace-only text is dropped, but kept text is stored untrimmed.
                        if (text.Trim().Length == 0) break;
                        string used = AddField(fields, name, text);
                        if (string.Equals(value.Name, "concealed", StringComparison.Ordinal) ||
                            string.Equals(value.Name, "creditCardNumber", StringComparison.Ordinal))
                            concealed.Add(used);
                        break;
                    case JsonValueKind.Number:
                        // Kept as the raw JSON text, so the number's written form is not
                        // reformatted.
                        AddField(fields, name, value.Value.GetRawText());
                        break;
                    case JsonValueKind.Object:
                    case JsonValueKind.Array:
                        // A document attachment rides here where this reader
                        // keeps it, and holds the document's reference rather
                        // than the bytes it points at: most of what a 1Password
                        // account holds as separate attachments is a copy of
                        // one of its own files, and a copy has to be able to
                        // find the named instance it copies when the whole
                        // export is in view, which is not something this item
                        // can expect of itself. The rest is counted, not
                        // carried.
                        if (string.Equals(value.Name, "file", StringComparison.Ordinal)) held.Take(value.Value);
                        else counts.SkippedFields++;
                        break;
                }
            }
        }
        return totp;
    }

    private static List<string> Tags(JsonElement overview)
    {
        // Trimmed, so a stray space does not make a second tag.
        var tags = new List<string>();
        foreach (var tag in Array(overview, "tags"))
            if (tag.ValueKind == JsonValueKind.String && JsonText.String(tag).Trim() is { Length: > 0 } named)
                tags.Add(named);
        return tags;
    }

    /// <summary>
    /// Returns true only when something was stored. False sends the value back to the caller to be
    /// kept as an ordinary field.
    /// </summary>
    private static bool KindValue(string key, JsonProperty property, Dictionary<string, string> data)
    {
        var value = property.Value;
        switch (key)
        {
            case "@expiry":
                if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out int expiry))
                    return false;
                // Read as YYYYMM, so 202707 gives year "2027" and month "07". A value outside that
                // shape, or a second expiry, is refused.
                int year = expiry / 100, month = expiry % 100;
                if (month is < 1 or > 12 || year is < 1000 or > 9999 ||
                    data.ContainsKey("exp_month") || data.ContainsKey("exp_year"))
                    return false;
                data["exp_month"] = month.ToString("00", CultureInfo.InvariantCulture);
                data["exp_year"] = year.ToString(CultureInfo.InvariantCulture);
                return true;
            case "@address":
                // A plain-string address fills only address1.
                if (value.ValueKind == JsonValueKind.String) return Put(data, "address1", JsonText.String(value));
                // Refused if any address part is already set, so two addresses are never merged
                // into one.
                if (value.ValueKind != JsonValueKind.Object || AddressParts.Any(part => data.ContainsKey(part.Key))) return false;
                bool address = false;
                foreach (var (source, target) in AddressParts)
                {
                    string text = Text(value, source).Trim();
                    // A two-letter country code is upper-cased, so "us" becomes "US"; longer names
                    // are left as written.
                    if (target == "country" && text.Length == 2) text = text.ToUpperInvariant();
                    address |= Put(data, target, text);
                }
                return address;
            case "@name":
                if (value.ValueKind != JsonValueKind.String || data.ContainsKey("first_name")) return false;
                ItemKinds.SplitName(JsonText.String(value), data);
                // Succeeds only if the split produced a first name.
                return data.ContainsKey("first_name");
            case "@ssh_key":
                if (value.ValueKind != JsonValueKind.Object || data.ContainsKey("private_key")) return false;
                var metadata = Object(value, "metadata");
                string privateKey = Text(metadata, "privateKey");
                // The key under metadata is preferred, and the value's own privateKey is the
                // fallback.
                if (privateKey.Trim().Length == 0) privateKey = Text(value, "privateKey");
                // The public key, fingerprint and type are stored only alongside a private key.
                if (!Put(data, "private_key", privateKey)) return false;
                Put(data, "public_key", Text(metadata, "publicKey").Trim());
                Put(data, "fingerprint", Text(metadata, "fingerprint").Trim());
                Put(data, "key_type", Text(metadata, "keyType").Trim());
                return true;
        }
        return value.ValueKind switch
        {
            JsonValueKind.String => Put(data, key, key == "brand" && Brands.TryGetValue(JsonText.String(value).Trim(), out string? brand) ? brand : JsonText.String(value)),
            JsonValueKind.Number when property.Name == "date" =>
                value.TryGetInt64(out long days) && ItemKinds.Day(days) is { } date && Put(data, key, date),
            JsonValueKind.Number => Put(data, key, value.GetRawText()),
            // A software license's email can arrive as an object rather than
            // the bare string, so the address has to be reached through it.
            JsonValueKind.Object when property.Name == "email" =>
                Put(data, key, Text(value, "email_address").Trim()),
            _ => false,
        };
    }

    /// <summary>
    /// Blank values are never stored, the first value for a key wins, and the stored text is not
    /// trimmed.
    /// </summary>
    internal static bool Put(Dictionary<string, string> data, string key, string? value) =>
        value is { } text && text.Trim().Length > 0 && data.TryAdd(key, text);

    private static (string Url, IReadOnlyList<VaultWebsite> Websites, IReadOnlySet<string> Fields) Urls(
        JsonElement overview, Dictionary<string, string> fields)
    {
        // The URL starred as the item's own comes first whatever order the
        // file lists them in, since it is the one everything else reads.
        string primary = Text(overview, "url").Trim();
        // When overview.url is empty, the first non-empty listed URL becomes the primary one.
        var sites = Array(overview, "urls").ToList();
        // When no listed record matches, this is the default element, and Website treats it as the
        // default placement.
        var starred = sites.FirstOrDefault(u => string.Equals(Text(u, "url").Trim(), primary, StringComparison.Ordinal));
        var websites = new List<VaultWebsite>();
        // The starred record rides with its recorded placement, so exporting
        // the result carries "never match" rather than re-asking about a site
        // the account already answered for.
        if (primary.Length > 0) websites.Add(Website(primary, starred));
        var extra = new HashSet<string>(StringComparer.Ordinal);
        foreach (var site in sites)
        {
            string url = Text(site, "url").Trim();
            if (url.Length == 0 || string.Equals(url, primary, StringComparison.Ordinal)) continue;
            if (primary.Length == 0) primary = url;
            else extra.Add(AddField(fields, "URL " + (websites.Count + 1), url));
            websites.Add(Website(url, site));
        }
        return (primary, websites, extra);
    }

    private static VaultWebsite Website(string url, JsonElement source)
    {
        // A missing or null mode counts as "default". A string is used as written, and any other
        // JSON value as its raw text.
        string mode = source.ValueKind == JsonValueKind.Object && source.TryGetProperty("mode", out var placement)
                      && placement.ValueKind is not JsonValueKind.Null
            ? (placement.ValueKind == JsonValueKind.String ? JsonText.String(placement) : placement.GetRawText())
            : "default";
        // A mode not listed here is kept as the matching detail of an exact match.
        return mode switch
        {
            "default" => new(url, "site", ""),
            "host" => new(url, "exact", "host"),
            "never" => new(url, "never", ""),
            _ => new(url, "exact", mode),
        };
    }

    private static string Join(string first, string second) =>
        second.Length == 0 ? first : first + "/" + second;

    /// <summary>
    /// Backslashes become slashes, then edge slashes and spaces go, so " \Work\ " becomes "Work".
    /// </summary>
    internal static string CleanFolder(string raw) => raw.Trim().Replace('\\', '/').Trim('/');

    private static JsonElement Attrs(JsonElement parent) => Object(parent, "attrs");

    /// <summary>
    /// Gives an undefined element when the property is absent or not an object. Text, Object, Flag
    /// and Seconds all accept that, so lookups can be chained without checks.
    /// </summary>
    internal static JsonElement Object(JsonElement parent, string property) =>
        parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(property, out var child) && child.ValueKind == JsonValueKind.Object
            ? child
            : default;

    internal static string AddField(Dictionary<string, string> fields, string name, string value)
    {
        string used = name;
        // Names run "Name", "Name (2)", "Name (3)" until one is free; the name actually used is
        // returned.
        for (int number = 2; !fields.TryAdd(used, value);) used = name + " (" + (number++) + ")";
        return used;
    }

    internal static IEnumerable<JsonElement> Array(JsonElement parent, string property) =>
        parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(property, out var child) && child.ValueKind == JsonValueKind.Array
            ? child.EnumerateArray()
            : default;

    internal static string Text(JsonElement parent, string property) =>
        parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(property, out var child) && child.ValueKind == JsonValueKind.String
            ? JsonText.String(child)
            : "";

    /// <summary>
    /// Converts whole seconds to milliseconds, so 1700000000 becomes 1700000000000. Zero,
    /// negatives, non-integers and anything past the last second of year 9999 (the largest value
    /// DateTimeOffset accepts) read as 0.
    /// </summary>
    private static long Seconds(JsonElement parent, string property) =>
        parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(property, out var child)
            && child.ValueKind == JsonValueKind.Number && child.TryGetInt64(out long seconds) && seconds > 0 && seconds <= 253_402_300_799
            ? seconds * 1000
            : 0;

    /// <summary>
    /// Only a JSON true counts; the string "true" does not.
    /// </summary>
    internal static bool Flag(JsonElement parent, string property) =>
        parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(property, out var child) && child.ValueKind == JsonValueKind.True;
}
