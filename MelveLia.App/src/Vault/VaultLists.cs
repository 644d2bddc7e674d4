using MelveLia.Crypto;

namespace MelveLia.App.Vault;

/// <summary>One read of the vault: the live logins, every live item, and the recycle bin.</summary>
public readonly record struct VaultLists(IReadOnlyList<LoginEntry> Live, IReadOnlyList<LoginEntry> Items, IReadOnlyList<LoginEntry> Bin)
{
    /// <summary>
    /// Three empty lists; a search over them gives nothing shown and both counts 0.
    /// </summary>
    public static readonly VaultLists Empty = new([], [], []);
}

/// <summary>What a sidebar entry selects.</summary>
public enum VaultFilterKind { All, Favorites, Totp, Weak, Reused, Breached, Expired, Folder, Tag, Type, Bin }

/// <summary>What the vault flags on an item.</summary>
public enum HealthNotice { Breached, Reused, Weak, Expired }
