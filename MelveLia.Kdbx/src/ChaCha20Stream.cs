namespace MelveLia.Kdbx;

/// <summary>
/// Decrypts a KDBX 4 payload sealed with ChaCha20 (RFC 8439, counter 0) as it is read.
/// Read-only; disposing it disposes the stream beneath and wipes the keystream.
/// </summary>
internal sealed class ChaCha20Stream(Stream inner, byte[] key, byte[] iv) : Stream
{
    /// <summary>
    /// Counter 0, with the 32-byte key and 12-byte nonce that ChaCha20's constructor requires.
    /// </summary>
    private readonly ChaCha20 _cipher = new(key, iv, 0);

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        // Only the bytes actually read are XORed, so the keystream advances exactly as far as the
        // data. Short reads stay aligned.
        int read = inner.Read(buffer);
        _cipher.Apply(buffer[..read]);
        return read;
    }

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Wiping the cipher before closing the inner stream.
            _cipher.Dispose();
            inner.Dispose();
        }
        base.Dispose(disposing);
    }
}
