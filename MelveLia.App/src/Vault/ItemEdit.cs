#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// <summary>
/// The parts of the editor that decide things, with no WinUI reference — so the condition that
/// turns Save on and what a save writes can be pinned by a test rather than by a person looking at
/// a window.
/// </summary>
public static class ItemEdit
{
    /// <summary>The noun a message uses for a kind; "item" for a kind the catalogue does not know.</summary>
    public static string Noun(string kind)
    {
        var named = ItemKinds.Find(kind);
        // The name is lowered for use mid-sentence, then Wi-Fi and SSH get their capitals back.
        // "SSH Key" becomes "SSH key".
        return named is null ? "item" : named.Name.ToLowerInvariant()
            .Replace("wi-fi", "Wi-Fi").Replace("ssh", "SSH");
    }

    /// <summary>
    /// Whether there is anything for the vault to be told about — null when the item has content,
    /// otherwise what to ask for.
    /// </summary>
    public static string? MissingContent(LoginEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // A login needs a title, username or URL. A password alone is not enough.
        if (entry.IsLogin)
        {
            if (!string.IsNullOrWhiteSpace(entry.Title)
                || !string.IsNullOrWhiteSpace(entry.Username)
                || !string.IsNullOrWhiteSpace(entry.Url))
            {
                return null;
            }
            return "Give this login a title, username, or URL.";
        }
        if (!string.IsNullOrWhiteSpace(entry.Title)
            || !string.IsNullOrWhiteSpace(entry.Notes)
            || entry.Data.Values.Any(v => !string.IsNullOrWhiteSpace(v))
            || (entry.CustomFields ?? FieldList.Empty).Any(f => !string.IsNullOrWhiteSpace(f.Value)))
        {
            return null;
        }
        return entry.Kind == ItemKinds.Note
            ? "Give this secure note a title or some text."
            : "Give this " + Noun(entry.Kind) + " a title or fill in a field.";
    }

    /// <summary>
    /// What a window's fields come out of a save as — the version it is editing, with only the
    /// fields that were changed in the editor written over it. A key missing from the editor's
    /// form was never shown, so it keeps the value it had.
    /// </summary>
    public static ItemData FormData(LoginEntry opened, IReadOnlyDictionary<string, string> form)
    {
        ArgumentNullException.ThrowIfNull(opened);
        ArgumentNullException.ThrowIfNull(form);
        var data = opened.Data;
        foreach (var (key, value) in form)
        {
            // Ordinal compare, so a change of case alone counts as a change. A key whose value
            // matches keeps the opened value untouched.
            if (!string.Equals(opened.Field(key), value, StringComparison.Ordinal))
            {
                data = data.With(key, value);
            }
        }
        return data;
    }

    /// <summary>
    /// What a window's custom fields come out of a save as — the typed rows with blank ones dropped
    /// and names trimmed, or the version being edited when that comes out the same.
    ///
    /// Returning `opened` itself when nothing changed keeps a save that touched only other
    /// fields from rewriting the custom fields.
    /// </summary>
    public static FieldList FormFields(FieldList? opened, IEnumerable<CustomField> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var fields = new FieldList(rows
            .Where(f => f.Name.Trim().Length > 0 || f.Value.Trim().Length > 0)
            .Select(f => f with { Name = f.Name.Trim() }));
        // When the rows come out equal to the opened list, that same instance is returned instead
        // of an equal copy.
        return fields.Equals(opened ?? FieldList.Empty) ? opened! : fields;
    }

    /// <summary>
    /// What the notes box comes out of a save as — the version being edited when the box holds the same
    /// text with line breaks compared as one (a text box keeps a line break as "\r").
    /// </summary>
    public static string FormNotes(string opened, string box) =>
        string.Equals(opened.ReplaceLineEndings(), box.ReplaceLineEndings(), StringComparison.Ordinal) ? opened : box;

    /// <summary>
    /// Whether opening this window would lose data when saved — the custom fields the vault
    /// could not make sense of, which a save would write back as nothing.
    /// </summary>
    public static bool FieldsUnreadable(LoginEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return entry.FieldsUnreadable();
    }
}
