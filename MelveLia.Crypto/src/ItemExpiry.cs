/*
 * Works out when a vault item expires, as Unix milliseconds, choosing the source by its kind.
 * Cards expire at local midnight on the first day of the month after their expiry month, software
 * licenses at local midnight of their "expires" date, and other kinds use their stored timestamp.
 * StartOfDay turns a calendar day in a zone into milliseconds, and IsExpired compares the result
 * with a now value passed in by the caller.
 */
using System;
using System.Globalization;
using System.Linq;

namespace MelveLia.Crypto;

public static class ItemExpiry
{
    public const string Key = "expires_at_ms";

    public const long MaxMs = 253402128000000L;

    public static bool HasOwnDate(string kind) => kind is "card" or "software_license";

    public static long? ExpiresAt(LoginEntry item, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(item);

        ArgumentNullException.ThrowIfNull(zone);

        switch (item.Kind)
        {
            case "card":
                if (!int.TryParse(item.Field("exp_month").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var month) || !int.TryParse(item.Field("exp_year").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var year) || month < 1 || month > 12)
                    return null;

                // Two-digit years are read as 20xx, so "27" becomes 2027.
                if (year < 100)
                    year += 2000;

                // Capping at 9998 keeps AddMonths(1) in range: 12/9998 becomes 9999-01-01.
                if (year is < 1 or > 9998)
                    return null;

                // For example, 03/27 gives 2027-04-01 at midnight, so the card stays valid for all
                // of March.
                return StartOfDay(new DateOnly(year, month, 1).AddMonths(1), zone);

            case "software_license":
                if (!DateOnly.TryParseExact(item.Field("expires"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                    return null;

                return StartOfDay(day, zone);

            default:
                // A stored value of zero or less means the item has no expiry.
                if (item.ExpiresAtMs <= 0)
                    return null;

                return item.ExpiresAtMs;
        }
    }

    public static bool IsExpired(LoginEntry item, long nowMs, TimeZoneInfo zone)
    {
        var at = ExpiresAt(item, zone);

        // An item with no expiry is never expired, and the expiry instant itself already counts as
        // expired.
        return at is {} limit && nowMs >= limit;
    }

    public static long StartOfDay(DateOnly day, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);

        var local = day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
        // When midnight falls in a spring-forward gap, step ahead one minute at a time to the
        // first valid local time.
        while (zone.IsInvalidTime(local))
            local = local.AddMinutes(1);

        // For a fall-back ambiguous time, the largest offset gives the earlier UTC instant.
        var offset = zone.IsAmbiguousTime(local) ? zone.GetAmbiguousTimeOffsets(local).Max() : zone.GetUtcOffset(local);

        return new DateTimeOffset(local, offset).ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Keeps positive values up to MaxMs and maps anything else to 0.
    /// </summary>
    public static long Usable(long ms) => ms is > 0 and <= MaxMs ? ms : 0;

    public static DateOnly DayOf(long ms, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);

        try { return DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), zone).DateTime); }
        catch (ArgumentOutOfRangeException) { return ms > 0 ? DateOnly.MaxValue : DateOnly.MinValue; }
    }
}

public sealed record ItemVersion(string Vid, long UpdatedAtMs, string Json);
