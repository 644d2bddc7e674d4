#nullable enable
using System;
using System.Globalization;
using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// <summary>
/// What the Windows app says about a vault item's expiry date, with no WinUI reference.
/// The dates themselves come from <c>ItemExpiry</c>; only the app's own words go here.
/// </summary>
public static class ExpiryWords
{
    public const string Label = "EXPIRES";
    public const string Heading = "Expires";
    public const string None = "Add a date";
    public const string Clear = "Clear";
    public const string Done = "Done";
    public const string Filter = "Expired";
    public const string NoticeTitle = "Expired";
    public const string Edit = "Edit";

    /// <summary>How the date reads in a field and in a row — short month, no time.</summary>
    public static string Day(long ms, TimeZoneInfo zone, CultureInfo culture)
        => ItemExpiry.DayOf(ms, zone).ToString("MMM d, yyyy", culture);

    /// <summary>The words in the items list. An expired item says so, for as long as it sits there.</summary>
    public static string Row(long ms, bool expired, TimeZoneInfo zone, CultureInfo culture)
        => (expired ? "Expired " : "") + Day(ms, zone, culture);

    /// <summary>
    /// What the notice says, for this kind of item — a card ends at the end of its month, a
    /// login usually changes with a password, everything else simply carries the date. Empty when
    /// the item has no expiry date.
    /// </summary>
    public static string NoticeBody(LoginEntry item, TimeZoneInfo zone, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(item);
        // No expiry gives an empty string rather than null, so callers test for empty.
        if (ItemExpiry.ExpiresAt(item, zone) is not { } ms) return "";
        // A card is tested before IsLogin, so the card wording wins whatever else the item
        // reports.
        if (item.Kind == ItemKinds.Card)
        {
            // Steps back one day so a date on the first of a month names the month before it. A
            // day of Jun 1, 2025 reads "May 2025".
            var lastDay = ItemExpiry.DayOf(ms, zone).AddDays(-1);
            return "This card expired at the end of " + lastDay.ToString("MMMM yyyy", culture) +
                ". Add the new card's expiry when it comes.";
        }
        var day = Day(ms, zone, culture);
        if (item.IsLogin) return "This login expired on " + day + ". Change the password on the site, then here, or set a new date.";
        // Any other kind falls through to the generic sentence, named by the catalogue.
        if (item.Kind == ItemKinds.SoftwareLicense) return "This licence expired on " + day + ". Renew it, then change its Expires date.";
        return "This " + KindName(item.Kind) + " expired on " + day + ". Set a new Expires date, or clear it.";
    }

    /// <summary>
    /// What an item of this kind is called in a sentence — the catalogue's name, uncapitalised. An
    /// unknown kind reads as "item".
    /// </summary>
    private static string KindName(string kind) => HistoryWords.InSentence(ItemKinds.Find(kind)?.Name ?? "item");
}
