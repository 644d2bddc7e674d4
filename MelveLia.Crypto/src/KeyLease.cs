namespace MelveLia.Crypto;

/// <summary>A private copy of a key, wiped when the lease is disposed.</summary>
internal sealed class KeyLease(byte[] bytes) : IDisposable
{
    public byte[] Bytes { get; } = bytes;

    /// <summary>
    /// Wipes the very array given to the constructor, so pass a copy the lease owns.
    /// </summary>
    public void Dispose() => Bytes.Wipe();
}
