using System.Security.Cryptography;

namespace MelveLia.Kdbx;

/// <summary>
/// A vault read off disk: its bytes, what it was found to be, and what its header asked of the KDF.
///
/// It is disposable so the bytes can be zeroed the moment the panel closes.
/// </summary>
public sealed class VaultFile : IDisposable
{
    internal VaultFile(byte[] bytes, VaultInfo info, int entryCount, int kdfMemoryMiB, int kdfIterations, IReadOnlyList<string> warnings, int files = 0)
    {
        Bytes = bytes;
        Info = info;
        EntryCount = entryCount;
        KdfMemoryMiB = kdfMemoryMiB;
        KdfIterations = kdfIterations;
        Warnings = warnings;
        // Hashed once here, so Sha256 still names the file after Dispose has emptied Bytes. It is
        // 64 lowercase hex characters.
        Sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        Files = files;
    }

    public byte[] Bytes { get; private set; }
    public VaultInfo Info { get; }
    public int EntryCount { get; }
    /// <summary>Attachments carried.</summary>
    public int Files { get; }
    /// <summary>Memory the KDF asked for, reported so the phone can say so.</summary>
    public int KdfMemoryMiB { get; }
    public int KdfIterations { get; }
    public string Sha256 { get; }
    public IReadOnlyList<string> Warnings { get; }

    public void Dispose()
    {
        // Zeroed before the runtime can reuse the pages.
        CryptographicOperations.ZeroMemory(Bytes);
        // After zeroing, readers see an empty array rather than a zero-filled one, and a second
        // Dispose only zeroes that empty array.
        Bytes = [];
    }
}
