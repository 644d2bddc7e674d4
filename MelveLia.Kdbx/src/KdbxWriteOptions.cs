namespace MelveLia.Kdbx;

/// <summary>Options for writing a new KDBX4 database.</summary>
public sealed record KdbxWriteOptions
{
    /// <summary>The stored database name.</summary>
    private readonly string _databaseName = "MelveLia";

    /// <summary>The human-readable database name embedded in a new file.</summary>
    public string DatabaseName
    {
        // Holds the initializer's value, or the default above; a with-copy carries it over.
        get => _databaseName;
        init => _databaseName = value;
    }

    /// <summary>
    /// 64 MiB of Argon2 memory; inside the reader's ceilings, so a file written here opens here.
    /// </summary>
    internal ulong Argon2MemoryBytes { get; } = 64UL * 1024 * 1024;

    /// <summary>24 passes, matching <see cref="Argon2MemoryBytes"/>; inside the reader's work ceiling.</summary>
    internal ulong Argon2Iterations { get; } = 24;

    /// <summary>Two lanes, as above; inside the reader's lane ceiling.</summary>
    internal uint Argon2Parallelism { get; } = 2;
}
