namespace MelveLia.Crypto;

/// <summary>How the account's keyring stands to this PC's.</summary>
public enum VaultMatch
{
    /// <summary>The same wrap of the same vault key.</summary>
    Same,

    /// <summary>The same vault key, wrapped again elsewhere (another passphrase or KDF).</summary>
    Rewrapped,

    /// <summary>Another vault key: the account holds a different vault.</summary>
    Different,
}

/// <summary>Reads two keyrings against each other, before anything is written over either.</summary>
public static class PasswordSyncPlanner
{
    /// <summary>Compares by wrap, then by vault-key id. A keyring with no id (a server that predates
    /// it) is taken for the same vault.</summary>
    public static VaultMatch Match(SyncKeyring local, SyncKeyring remote)
    {
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(remote);
        // All three fields must match by ordinal string equality.
        if (local.SaltB64 == remote.SaltB64 && local.WrappedDek == remote.WrappedDek && local.KdfSpec == remote.KdfSpec)
            return VaultMatch.Same;
        // Different only when both sides carry a non-empty id and the ids differ; an id missing on
        // either side gives Rewrapped.
        return local.DekId is { Length: > 0 } mine && remote.DekId is { Length: > 0 } theirs && mine != theirs
            ? VaultMatch.Different
            : VaultMatch.Rewrapped;
    }

    /// <summary>True when the account still holds the wrap this PC last synced: a wrap that differs here
    /// is this PC's own change the account has not had yet, not a change made elsewhere.</summary>
    public static bool AccountMissedOwnChange(string? lastSyncedWrap, SyncKeyring account)
    {
        ArgumentNullException.ThrowIfNull(account);
        // A null or empty last-synced wrap never counts as a missed own change.
        return !string.IsNullOrEmpty(lastSyncedWrap) && lastSyncedWrap == account.WrappedDek;
    }
}
