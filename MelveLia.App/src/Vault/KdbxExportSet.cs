using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelveLia.Crypto;

namespace MelveLia.App.Vault;

// Every live item shaped for the .kdbx writer. Passkeys go in as KeePassXC stores them: an entry whose
// KPEX_PASSKEY_* attributes hold the credential.
public static class KdbxExportItems
{
    public static KdbxExportSet Build(IReadOnlyList<LoginEntry> items, IReadOnlyList<ImportedPasskeyRow> passkeys, int withheld)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(passkeys);
        // Deleted items, and passkeys with a deletion time, are left out of the export.
        var live = items.Where(e => !e.IsDeleted).ToList();
        var keys = passkeys.Where(p => p.DeletedAtEpochMs == 0).Select(Passkey).ToList();
        // Passkey entries follow the items. Their count goes along so the messages can name them
        // apart from the entries.
        return new KdbxExportSet([.. live, .. keys], keys.Count, withheld);
    }

    private static LoginEntry Passkey(ImportedPasskeyRow row) => new()
    {
        Title = row.Passkey.Title.Length > 0 ? row.Passkey.Title : row.Passkey.RpId,
        Username = row.Passkey.UserName,
        Url = "https://" + row.Passkey.RpId,
        Notes = row.Notes,
        Folder = row.Folder,
        CreatedAtEpochMs = row.CreatedAtEpochMs,
        UpdatedAtEpochMs = row.UpdatedAtEpochMs,
        Tags = row.Favorite ? new TagList([ItemTags.FavoriteTag]) : TagList.Empty,
        CustomFields = new FieldList(
        [
            new CustomField("KPEX_PASSKEY_CREDENTIAL_ID", row.Passkey.CredentialId, false),
            new CustomField("KPEX_PASSKEY_PRIVATE_KEY_PEM", row.Passkey.PrivateKey, true),
            new CustomField("KPEX_PASSKEY_RELYING_PARTY", row.Passkey.RpId, false),
            new CustomField("KPEX_PASSKEY_USERNAME", row.Passkey.UserName, false),
            new CustomField("KPEX_PASSKEY_USER_HANDLE", row.Passkey.UserHandle, false),
        ]),
    };
}

public sealed class KdbxExportSet(IReadOnlyList<LoginEntry> entries, int passkeys, int withheld)
{
    public IReadOnlyList<LoginEntry> Entries { get; } = entries;

    // "12 logins", or "12 items" once anything else is among them.
    public string Contents()
    {
        // Any passkey, or any entry that is not a login, makes the noun "item". 1234 logins read
        // "1,234 logins", with the invariant group separator.
        var noun = passkeys == 0 && Entries.All(e => e.IsLogin) ? "login" : "item";
        return Entries.Count.ToString("N0", CultureInfo.InvariantCulture) + " " + (Entries.Count == 1 ? noun : noun + "s");
    }

    // The passkeys that could not be read for the export, or null when none were held back.
    public string? LeftOut() => withheld switch
    {
        0 => null,
        1 => "1 passkey is not in it: it could not be read for export.",
        _ => $"{withheld} passkeys are not in it: they could not be read for export.",
    };

    // What a person opening the file in KeePassXC should know, or null when there is nothing to say.
    public string? InKeePassXC()
    {
        var lines = new List<string>();
        if (passkeys > 0)
            lines.Add(passkeys == 1 ? "The passkey opens as a passkey in KeePassXC 2.7.7 or later."
                : $"The {passkeys} passkeys open as passkeys in KeePassXC 2.7.7 or later.");
        if (Entries.Any(e => !e.IsLogin))
            lines.Add("Cards, notes and other items show in KeePassXC as entries with their details as attributes.");
        // One line per note, joined with "\n".
        return lines.Count == 0 ? null : string.Join("\n", lines);
    }
}
