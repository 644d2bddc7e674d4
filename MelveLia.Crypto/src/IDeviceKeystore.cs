namespace MelveLia.Crypto;

/// <summary>
/// This PC's protection for its copy of the Secret Key (the Windows account, Windows Hello), handed in by
/// the vault's caller. Wrap and Unwrap throw when the keystore refuses.
/// </summary>
public interface IDeviceKeystore
{
    byte[] Wrap(byte[] secret);

    /// <summary>
    /// Takes what Wrap returned. Unlike CanUnwrap, it may ask the user.
    /// </summary>
    byte[] Unwrap(byte[] wrapped);

    /// <summary>Whether <see cref="Unwrap"/> could open these bytes here, without asking the user.</summary>
    bool CanUnwrap(byte[] wrapped);
}
