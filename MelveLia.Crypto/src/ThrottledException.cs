namespace MelveLia.Crypto;

/// <summary>Too many wrong passphrases: the next try waits <see cref="RetryAfterMs"/>.</summary>
public sealed class ThrottledException(long retryAfterMs)
    : Exception($"too many attempts; try again in {Math.Max(1, retryAfterMs / 1000)} s")
{
    /// <summary>
    /// The message floors to whole seconds, and is never below 1: 2500 ms reads "2 s", 400 ms reads
    /// "1 s".
    /// </summary>
    public long RetryAfterMs { get; } = retryAfterMs;
}
