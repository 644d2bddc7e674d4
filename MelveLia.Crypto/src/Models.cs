using System.Collections.Generic;

namespace MelveLia.Crypto;

/// <summary>
/// A pickable file as seen by the pure import logic. <see cref="Bytes"/> is the content and
/// <see cref="HostRef"/> is an opaque handle for the host.
/// </summary>
public sealed record ImportedFile(string Name, long Size, byte[] Bytes)
{
    /// <summary>
    /// Record equality includes this handle and compares Bytes by array reference, not content.
    /// </summary>
    public int? HostRef { get; init; }
}

/// <summary>One row of a file-version import as seen by the pure logic: display files plus binned version files.</summary>
public sealed record ImportedLoginFiles(string Title, bool Binned, IReadOnlyList<ImportedFile> Files, int PastCap)
{
    /// <summary>
    /// Defaults to an empty dictionary with ordinal, case-sensitive keys; a dictionary supplied
    /// through init keeps its own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<int>> VersionFiles { get; init; } = new Dictionary<string, IReadOnlyList<int>>(System.StringComparer.Ordinal);
}
