#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// <summary>
/// What the History control and its banner say, and the one piece of decision they share —
/// which version of an item a save retired into its history.
/// </summary>
public static class HistoryWords
{
    public const string Label = "HISTORY";
    public const string PreviousInHistory = "The previous one is kept in its history.";
    public const string OldPasswordInHistory = "The old password is in its history.";
    public const string Restore = "Restore";
    public const string Delete = "Delete…";
    public const string Back = "Back to current";
    public const string BannerTitle = "Earlier version";
    public const string Restored = "Restored. The version it replaced is now in its history.";
    public const string RestoreGone = "That version is no longer in its history.";
    public const string RestoreFailed = "Could not restore it: ";
    public const string Deleted = "Deleted that version.";
    public const string DeleteFailed = "Could not delete it: ";
    public const string DeleteQuestion = "Delete this version?";
    public const string DeleteVerb = "Delete";

    /// <summary>
    /// True when this save replaced a non-blank stored password and the editor's password differs
    /// from the one it opened with.
    ///
    /// `before` is what is stored now, `opened` is what was in the editor when it opened, `edited`
    /// is the editor now, and `saved` is the password that was actually written.
    /// </summary>
    public static bool ReplacedPassword(LoginEntry? before, LoginEntry? opened,
        LoginEntry edited, LoginEntry saved)
        => before is { IsLogin: true }
           && !string.IsNullOrWhiteSpace(before.Password)
           && !string.Equals(saved.Password, before.Password, StringComparison.Ordinal)
           && opened is not null
           && !string.Equals(edited.Password, opened.Password, StringComparison.Ordinal);

    /// <summary>What it says before a version is removed for good.</summary>
    public static string DeleteBody(long savedMs, TimeZoneInfo zone, CultureInfo culture)
        => "The version saved " + When(savedMs, zone, culture) +
           " goes from this item's history on every device. This cannot be undone.";

    /// <summary>The date a version was saved, as a reader reads dates.</summary>
    public static string When(long ms, TimeZoneInfo zone, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(zone);
        ArgumentNullException.ThrowIfNull(culture);
        // ms is Unix milliseconds. Converting into the reader's zone can move the date: a save
        // just before midnight UTC shows the next day east of UTC.
        var when = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), zone);
        // The date always uses "MMM d, yyyy" and the time follows the culture, e.g. "Mar 4, 2025,
        // 9:05 PM".
        return when.ToString("MMM d, yyyy", culture) + ", " +
               when.ToString(culture.DateTimeFormat.ShortTimePattern, culture);
    }

    /// <summary>The line saying when a version was saved.</summary>
    public static string DateLine(long ms, TimeZoneInfo zone, CultureInfo culture)
        => "Saved " + When(ms, zone, culture);

    /// <summary>
    /// "Then the username and notes changed" — what changed after this version, in the order the
    /// form shows it. A field of the item's kind is named by its label in sentence case.
    /// </summary>
    public static string Then(LoginEntry version, LoginEntry next)
    {
        ArgumentNullException.ThrowIfNull(version);
        ArgumentNullException.ThrowIfNull(next);
        // A kind missing from the catalogue has no fields, so only the fixed keys below get a
        // name.
        var fields = ItemKinds.Find(version.Kind)?.Fields ?? Array.Empty<ItemField>();
        var order = new List<(int rank, string name)>();
        foreach (var key in ItemHistory.ChangedKeys(version, next))
        {
            // When no field matches, the default tuple has a null field and index 0. The switch
            // checks f for null before it uses i.
            var step = fields.Select((f, i) => (f, i)).FirstOrDefault(x => x.f.Key == key);
            // Ranks fix the order. Fixed keys come first at 0–4, then the kind's own fields at 10
            // plus their form position, then the trailing keys at 100–103. Username, password and
            // url are fixed only on a login. On another kind they fall to that kind's field label,
            // e.g. a Wi-Fi password. An unknown key becomes null and is left out.
            var named = key switch
            {
                "title" => (0, "name"),
                "username" when version.IsLogin => (1, "username"),
                "password" when version.IsLogin => (2, "password"),
                "url" or "urls" or "url_match" when version.IsLogin => (3, "websites"),
                "totp_secret" => (4, "one-time code"),
                _ when step.f is null => key switch
                {
                    "fields" => (100, "custom fields"),
                    "notes" => (101, "notes"),
                    "files" => (102, "files"),
                    "expires_at_ms" => (103, "expiry date"),
                    _ => ((int, string)?)null,
                },
                _ => (10 + step.i, InSentence(step.f.Label)),
            };
            // Names are de-duplicated: url, urls and url_match all read as "websites", once.
            if (named is { } name && !order.Any(x => x.name == name.Item2))
            {
                order.Add(name);
            }
        }
        // Sorting by rank gives the form's order whatever order ChangedKeys returns.
        var fieldsChanged = order.OrderBy(x => x.rank).Select(x => x.name).ToList();
        // Nothing nameable reads "Then it changed.". Three names read "Then the name, password and
        // notes changed.", with no comma before "and".
        return fieldsChanged.Count switch
        {
            0 => "Then it changed.",
            1 => "Then the " + fieldsChanged[0] + " changed.",
            _ => "Then the " + string.Join(", ", fieldsChanged.Take(fieldsChanged.Count - 1)) +
                " and " + fieldsChanged[^1] + " changed.",
        };
    }

    /// <summary>A field's label where it is not a name — "card number", but a word that is an acronym stays.</summary>
    public static string InSentence(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // The first letter doesn't count, so "Card number" becomes "card number" while "CVV" stays
        // as it is. A one-letter or empty label is simply lowercased.
        return name.Skip(1).Any(char.IsUpper) ? name : name.ToLowerInvariant();
    }

    /// <summary>A history row's name: when it was saved, and what it changed.</summary>
    public static string RowName(long ms, string then, TimeZoneInfo zone, CultureInfo culture)
        => DateLine(ms, zone, culture) + ". " + then;
}
