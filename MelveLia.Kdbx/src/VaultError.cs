namespace MelveLia.Kdbx;

/// <summary>Why a vault could not be read or written.</summary>
public enum VaultError
{
    /// <summary>
    /// A new member needs a case in VaultException.Code, or it reports "internal".
    /// </summary>
    BadCredentials = 0,
    UnsupportedFormat = 1,
    UnsupportedCipher = 2,
    UnsupportedKdf = 3,
    Corrupt = 4,
    TooLarge = 5,
    BadRequest = 6,
    /// <summary>A request the host will not take as sent, such as a page too big for one frame; retried smaller.</summary>
    Malformed = 7,
}
