using System.Security.Cryptography;
using System.Text;

namespace MelveLia.Crypto;

/// <summary>The pure half of single-instance handling: mutex naming, its access rule and the duplicate-launch decision.</summary>
public static class SingleInstance
{
    /// <summary>The older fixed mutex name.</summary>
    public const string LegacyName = @"Local\MelveLia.App";

    /// <summary>How long a fresh launch waits for an instance that is shutting down to free the mutex.</summary>
    public static readonly TimeSpan ClosingWait = TimeSpan.FromSeconds(5);

    /// <summary>The per-user name: the base name plus 16 hex digits of a SID hash, casing-insensitive. The hash keeps the SID itself out of a mutex listing.</summary>
    public static string PerUserName(string baseName, string sid)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseName);
        ArgumentException.ThrowIfNullOrWhiteSpace(sid);
        // Trimming and uppercasing make "s-1-..." and "S-1-..." give the same name. 8 bytes become
        // 16 hex digits.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(sid.Trim().ToUpperInvariant()));
        return baseName + "." + Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
    }

    /// <summary>An explicit, protected DACL that grants access to the owner only.</summary>
    public static string OwnerOnlySddl(string sid)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sid);
        // Only S, s, digits and '-' are allowed, so nothing but a SID-shaped value reaches the
        // SDDL string.
        if (!sid.StartsWith("S-", StringComparison.OrdinalIgnoreCase)
            || sid.Any(c => !char.IsAsciiDigit(c) && c != '-' && c != 'S' && c != 's'))
            throw new ArgumentException("not a SID", nameof(sid));
        // D: is the DACL and P marks it protected, so no inherited ACEs apply. The single ACE
        // allows GA (generic all) to this SID only.
        return $"D:P(A;;GA;;;{sid})";
    }

    /// <summary>The decision after the blocking wait: owned, hand over to a running instance, or blocked.</summary>
    public static InstanceClaim AfterWait(bool ownedAfterWait, bool melveLiaRunning) =>
        ownedAfterWait ? InstanceClaim.Owned
        : melveLiaRunning ? InstanceClaim.HandOver
        : InstanceClaim.Blocked;

    /// <summary>Surfaced only when the mutex is held and no instance is running.</summary>
    public const string BlockedTitle = "MelveLia didn't start";

    public const string BlockedBody =
        "Another program is holding the lock MelveLia starts with. " +
        "Restart your PC, then open MelveLia again.";

    public const string BlockedLog = "start: the single-instance lock is held and no MelveLia is running; not starting";
}
