namespace MelveLia.Crypto;

/// <summary>
/// An import file that cannot be applied — invalid stream, unsupported
/// format, or every entry corrupted.
/// </summary>
public sealed class ImportFormatException : Exception
{
    /// <summary>
    /// Creates an exception carrying the given message.
    /// </summary>
    /// <param name="message">The reason the import cannot proceed.</param>
    public ImportFormatException(string message) : base(message) { }
}
