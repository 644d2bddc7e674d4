namespace MelveLia.Crypto;

/// <summary>A file was not added, and why; <see cref="MaxBytes"/> is the limit when it was too large.</summary>
public sealed class FileAddRefusedException(FileAddRefusal reason, long maxBytes = -1)
    : Exception($"the file was not added: {reason}")
{
    public FileAddRefusal Reason { get; } = reason;
    /// <summary>
    /// Stays -1 unless the caller passes a limit, as it does for a too-large refusal.
    /// </summary>
    public long MaxBytes { get; } = maxBytes;
}

/// <summary>A file's blob is neither on this PC nor on the account any more.</summary>
public sealed class LoginFileGoneException(string id) : Exception($"the file {id} is gone")
{
    public string Id { get; } = id;
}
