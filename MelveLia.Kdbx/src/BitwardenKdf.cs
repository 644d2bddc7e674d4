namespace MelveLia.Kdbx;

/// <summary>The key derivation a Bitwarden export was protected with.</summary>
internal enum BitwardenKdf
{
    /// <summary>
    /// Values are explicit; reordering members must not change what each number means.
    /// </summary>
    Pbkdf2Sha256 = 0,
    Argon2id = 1,
}
