namespace MelveLia.Crypto;

/// <summary>A sync step that cannot go on: the account's keyring or items are not ones this vault can take.</summary>
public sealed class PasswordSyncException : Exception
{
    public PasswordSyncException(string message) : base(message) { }

    /// <summary>
    /// Keeps the underlying failure as InnerException.
    /// </summary>
    public PasswordSyncException(string message, Exception inner) : base(message, inner) { }
}
