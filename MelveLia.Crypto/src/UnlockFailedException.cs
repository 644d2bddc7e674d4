namespace MelveLia.Crypto;

/// <summary>The vault did not open: a wrong passphrase or Secret Key, or no vault on disk.</summary>
public sealed class UnlockFailedException : Exception
{
    public UnlockFailedException(string message) : base(message) { }

    /// <summary>
    /// The cause travels as InnerException, while the message stays the caller's own text.
    /// </summary>
    public UnlockFailedException(string message, Exception inner) : base(message, inner) { }
}
