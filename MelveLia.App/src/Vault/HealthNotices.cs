#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// <summary>
/// What the vault knows that you might want to act on in a given item — a breached, reused or weak
/// password, an expiry.
///
/// The classifier lives in <c>MelveLia.Crypto</c> (<see cref="VaultHealth"/>). This file is only what
/// <i>this</i> app decides to show: which notices apply, which deserve a button that changes a
/// password, which can be ignored, and the words.
/// </summary>
public static class HealthNotices
{
    public const string OpenSite = "Open the website";
    public const string Generate = "Generate a new password";
    public const string Ignore = "Ignore";

    /// <summary>
    /// The notices that apply to this item, breach first. A breach, reuse and weak flag are only
    /// about a login that has a password at all. An expiry applies to any kind of item.
    /// </summary>
    public static IReadOnlyList<HealthNotice> For(LoginEntry entry, VaultHealth.Report health)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // A deleted item shows no notices, even if the report still flags it.
        if (entry.IsDeleted)
        {
            return Array.Empty<HealthNotice>();
        }
        // Four is the most this can hold, one of each notice.
        var notices = new List<HealthNotice>(4);
        // With a blank password, the breach, reuse and weak flags are dropped even if the report
        // sets them. The order of the checks below is the order the notices show in.
        if (entry.IsLogin && entry.Password.Length > 0)
        {
            if (health.IsBreached(entry.Id))
            {
                notices.Add(HealthNotice.Breached);
            }
            if (health.IsReused(entry.Id))
            {
                notices.Add(HealthNotice.Reused);
            }
            if (health.IsWeak(entry.Id))
            {
                notices.Add(HealthNotice.Weak);
            }
        }
        // This sits outside the login check, so any kind of item can carry an expiry notice.
        if (health.IsExpired(entry.Id))
        {
            notices.Add(HealthNotice.Expired);
        }
        return notices;
    }

    /// <summary>
    /// Whether a new password puts this notice right. An expiry only does so on a login.
    /// </summary>
    public static bool FixedWithANewPassword(HealthNotice notice, LoginEntry item)
        => notice != HealthNotice.Expired || item.IsLogin;

    /// <summary>
    /// Whether there is anything to ignore. A breach is a fact about a password on the internet, so
    /// a toggle here could look like it was making it go away.
    /// </summary>
    public static bool Ignorable(HealthNotice notice) => notice != HealthNotice.Breached;

    /// <summary>The stored name of an ignored notice.</summary>
    public static string WireName(HealthNotice notice) => notice switch
    {
        HealthNotice.Reused => "reused",
        HealthNotice.Weak => "weak",
        HealthNotice.Expired => "expired",
        _ => throw new ArgumentOutOfRangeException(nameof(notice), "a breach is never ignorable"),
    };

    /// <summary>
    /// Any notice not named here reads as a weak password.
    /// </summary>
    public static string Title(HealthNotice notice) => notice switch
    {
        HealthNotice.Breached => "Found in a data breach",
        HealthNotice.Reused => "Used on another login too",
        HealthNotice.Expired => "Expired",
        _ => "Weak password",
    };

    /// <summary>
    /// A count of exactly 1 takes the singular sentence. Any other count, zero included, takes the
    /// plural. N0 with the invariant culture groups digits the same way everywhere: 2500 reads
    /// "2,500".
    /// </summary>
    public static string Body(HealthNotice notice, int breaches) => notice switch
    {
        HealthNotice.Breached => breaches == 1
            ? "This password appears in a known data breach. Change it on the site, then here."
            : "This password appears in " + breaches.ToString("N0", CultureInfo.InvariantCulture) +
              " known data breaches. Change it on the site, then here.",
        HealthNotice.Reused =>
            "Another login in this vault has the same password. If one site leaks it, both accounts are open.",
        _ => "This password is easy to guess. Change it on the site, then here.",
    };
}
