namespace MelveLia.Crypto;

/// <summary>
/// What adding an import's files did: how many were added, refused as too large (over
/// <see cref="MaxBytes"/>) or refused for a full storage.
/// </summary>
public sealed record ImportFilesOutcome(int Added, int TooLarge, long MaxBytes, int StorageFull)
{
    /// <summary>Logins that had more files than a login can hold, with how many were left out.</summary>
    public IReadOnlyList<(string Title, int Left)> PastCap { get; init; } = [];

    /// <summary>The entries that gained a file.</summary>
    public IReadOnlySet<string> Gained { get; init; } = new HashSet<string>(StringComparer.Ordinal);
}
