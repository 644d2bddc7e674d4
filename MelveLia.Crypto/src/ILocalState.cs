namespace MelveLia.Crypto;

/// <summary>What keeps the app's local state files sealed under the open vault.</summary>
public interface ILocalStateCipher
{
    /// <summary>
    /// False while the vault is locked; sealing needs the open vault.
    /// </summary>
    bool IsUnlocked { get; }
}

/// <summary>What tells whether the app's local state files were written by MelveLia.</summary>
public interface ILocalStateAuthenticator
{
    bool LocalStateTrusted { get; }

    /// <summary>A MAC of one local record under the open vault, for <paramref name="purpose"/>; null
    /// while the vault is locked.</summary>
    string? LocalStateMac(string purpose, byte[] data);
}
