namespace MelveLia.Kdbx;

/// <summary>The inner random stream ids a KDBX inner header names.</summary>
internal static class KdbxConstants
{
    /// <summary>
    /// These ids are fixed by the KDBX format, so renumbering them breaks reading.
    /// </summary>
    public const uint InnerStreamPlain = 0;
    public const uint InnerStreamArc4 = 1;
    public const uint InnerStreamSalsa20 = 2;
    public const uint InnerStreamChaCha20 = 3;
}

/// <summary>The KDBX 4 outer header field ids.</summary>
internal static class HeaderId
{
    /// <summary>
    /// Values are the type bytes stored in the file. Ids not listed here are not named by this
    /// class.
    /// </summary>
    public const byte EndOfHeader = 0;
    public const byte Comment = 1;
    public const byte CipherId = 2;
    public const byte Compression = 3;
    public const byte MasterSeed = 4;
    public const byte EncryptionIv = 7;
    public const byte KdfParameters = 11;
    public const byte PublicCustomData = 12;
}
