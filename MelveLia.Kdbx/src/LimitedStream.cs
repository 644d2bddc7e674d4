namespace MelveLia.Kdbx;

/// <summary>
/// A read-only view of a stream that fails once more than a set number of bytes has come out of it:
/// the guard over a decompressor, so a small archive cannot inflate without bound.
/// Disposing it disposes the stream beneath.
/// </summary>
internal sealed class LimitedStream(Stream inner, long maxBytes) : Stream
{
    /// <summary>
    /// Counts every byte handed to callers, so the limit applies to decompressed output and not to
    /// what the stream beneath consumes.
    /// </summary>
    private long _read;

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    /// <summary>
    /// Reports bytes delivered so far.
    /// </summary>
    public override long Position { get => _read; set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        int read = inner.Read(buffer);
        _read += read;
        // The count is added before the check, so exactly maxBytes is allowed. The read that
        // crosses the limit throws after its bytes are already in the caller's buffer, and a
        // caller sees the exception rather than the overshoot.
        if (_read > maxBytes)
            throw new VaultException(VaultError.TooLarge, "that file's contents are implausibly large");
        return read;
    }

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) inner.Dispose();
        base.Dispose(disposing);
    }
}
