namespace MelveLia.Crypto;

/// <summary>An envelope, key or KDF setting that does not open or does not pass.</summary>
public sealed class CryptoException : Exception
{
    public CryptoException(string message) : base(message) { }

    public CryptoException(string message, Exception inner) : base(message, inner) { }
}
