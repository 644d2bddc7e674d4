using System.IO.Compression;
using System.Security.Cryptography;

namespace MelveLia.Kdbx;

/// <summary>
/// Bounded, deduplicated reads of a Bitwarden ZIP's stored file entries.
/// </summary>
/// <remarks>
/// Each entry is read at most once per archive, and every item holds a
/// handle into the pool. 512MiB across the whole pool is the limit.
/// </remarks>
internal sealed class ZipFilePool
{
    private readonly long _maxBytes;
    private readonly List<byte[]> _files = new();
    /// <summary>
    /// Keyed by entry identity, so the same entry object is read once however many items name it.
    /// </summary>
    private readonly Dictionary<ZipArchiveEntry, int> _refs =
        new(ReferenceEqualityComparer.Instance);
    private long _bytes;

    public ZipFilePool(long maxBytes = 512L * 1024 * 1024)
    {
        _maxBytes = maxBytes;
    }

    /// <summary>
    /// A handle for <paramref name="entry"/>'s bytes, or null when they do not
    /// fit under the pool's remaining budget.
    /// </summary>
    public VaultAttachment Take(ZipArchiveEntry entry, string name)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(name);

        // A repeat handle shares the stored bytes and does not count against the budget again.
        if (_refs.TryGetValue(entry, out int existing))
        {
            return new VaultAttachment(name, existing, _files[existing].Length);
        }

        long length = entry.Length;
        // Compared as a remainder so the sum cannot overflow: with 500MiB pooled under 512MiB, a
        // 20MiB entry gets null.
        if (length < 0 || length > _maxBytes - _bytes)
        {
            return null;
        }

        byte[] data = new byte[length];
        try
        {
            using Stream stream = entry.Open();
            stream.ReadExactly(data);
            // A byte past the declared length means the entry is longer than the archive says.
            if (stream.ReadByte() != -1)
            {
                throw Damaged(null);
            }
            // The stored checksum is checked as well as the size.
            if (Crc32.Compute(data) != entry.Crc32)
            {
                throw Damaged(null);
            }
        }
        catch (Exception exception) when (exception is InvalidDataException or EndOfStreamException)
        {
            // Partial plaintext is zeroed before the error leaves.
            CryptographicOperations.ZeroMemory(data);
            throw Damaged(exception);
        }
        catch
        {
            CryptographicOperations.ZeroMemory(data);
            throw;
        }

        // Budget and index change only after a full, checked read, so a failed entry leaves the
        // pool as it was.
        _bytes += length;
        _refs[entry] = _files.Count;
        _files.Add(data);
        return new VaultAttachment(name, _files.Count - 1, length);
    }

    /// <summary>The pooled bytes, in the order the handles index them.</summary>
    /// <remarks>
    /// The arrays themselves are handed out, not copies of them.
    /// </remarks>
    public byte[][] ToArray()
    {
        return _files.ToArray();
    }

    /// <summary>Zero and release the pooled bytes; handles into it are dead.</summary>
    public void Wipe()
    {
        foreach (byte[] data in _files)
        {
            if (data is not null)
            {
                CryptographicOperations.ZeroMemory(data);
            }
        }
        // After clearing, new handles start again from index 0.
        _files.Clear();
        _refs.Clear();
        _bytes = 0;
    }

    private static VaultException Damaged(Exception inner) =>
        new(VaultError.Corrupt,
            "a file in that export is not the size its archive says it is", inner);
}
