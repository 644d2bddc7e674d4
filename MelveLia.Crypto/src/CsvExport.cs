using System.Globalization;
using System.Text;

namespace MelveLia.Crypto;

/// <summary>Every live item of the vault, shaped for a CSV file that <see cref="VaultImport.Parse"/> reads back.</summary>
public static class CsvExport
{
    internal static readonly string[] Header =
        ["Kind", "Folder", "Title", "Username", "Password", "URL", "Notes", "TOTP", "Tags", "Favorite", "Fields", "Created", "Last Modified"];

    /// <summary>The set to write; <paramref name="passkeys"/> counts the passkeys a CSV cannot carry.</summary>
    public static CsvExportSet Build(IReadOnlyList<LoginEntry> items, int passkeys)
    {
        ArgumentNullException.ThrowIfNull(items);
        return new CsvExportSet([.. items.Where(e => !e.IsDeleted)], passkeys);
    }
}

public sealed class CsvExportSet(IReadOnlyList<LoginEntry> items, int passkeys)
{
    public IReadOnlyList<LoginEntry> Items { get; } = items;

    public int Rows => Items.Count;

    /// <summary>"12 logins", or "12 items" once anything else is among them.</summary>
    public string Contents()
    {
        var noun = Items.All(e => e.IsLogin) ? "login" : "item";
        return Rows.ToString("N0", CultureInfo.InvariantCulture) + " " + (Rows == 1 ? noun : noun + "s");
    }

    /// <summary>What the file does not carry, or null when it carries everything.</summary>
    public string? LeftOut()
    {
        var lines = new List<string>();
        if (passkeys > 0)
            lines.Add(passkeys == 1 ? "1 passkey is not in it: a CSV file cannot hold one." : $"{passkeys} passkeys are not in it: a CSV file cannot hold them.");
        var files = Items.Sum(e => LoginFiles.Count(e.ExtrasJson));
        if (files > 0)
            lines.Add(files == 1 ? "1 attached file is not in it: a CSV file holds text only." : $"{files} attached files are not in it: a CSV file holds text only.");
        return lines.Count == 0 ? null : string.Join("\n", lines);
    }

    /// <summary>The file: UTF-8 with a byte order mark (so spreadsheets read it as UTF-8), one quoted row per item.</summary>
    public byte[] Bytes()
    {
        var csv = new StringBuilder();
        Row(csv, CsvExport.Header);
        foreach (var e in Items)
        {
            var fields = (e.IsLogin ? Enumerable.Empty<string>() : e.Data.Select(d => d.Key + ": " + d.Value))
                .Concat((e.CustomFields ?? FieldList.Empty).Select(f => f.Name + ": " + f.Value));
            Row(csv,
            [
                e.Kind, e.Folder, e.Title, e.Username, e.Password, e.Url, e.Notes, e.TotpSecret,
                string.Join(", ", e.Tags.Where(t => !ItemTags.Comparer.Equals(t, ItemTags.FavoriteTag))),
                e.IsFavorite ? "1" : "", string.Join("\n", fields),
                e.CreatedAtEpochMs > 0 ? e.CreatedAtEpochMs.ToString(CultureInfo.InvariantCulture) : "",
                e.UpdatedAtEpochMs > 0 ? e.UpdatedAtEpochMs.ToString(CultureInfo.InvariantCulture) : "",
            ]);
        }
        return [.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(csv.ToString())];
    }

    private static void Row(StringBuilder csv, IEnumerable<string> cells)
    {
        csv.AppendJoin(',', cells.Select(c => "\"" + c.Replace("\"", "\"\"") + "\""));
        csv.Append("\r\n");
    }
}
