/*
 * Checks and unwraps the authenticated block stream read from an inner stream, releasing each
 * block's data only after its HMAC-SHA256 tag matches. Read calls NextBlock whenever the current
 * block is used up. NextBlock reads a 32-byte tag, a little-endian size and the data, then
 * computes the tag with the key for the running block index over that index, the size and the
 * data. A zero-size block ends the stream, after which Read returns 0. Blocks must arrive in
 * order, since the index feeds both the key and the tag.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace MelveLia.Kdbx;

/// <summary>Reads the authenticated ciphertext stream: 32-byte tag, size word, data, and a zero-size block to end</summary>
internal sealed class HmacBlockStream : Stream
{
	private readonly Stream _inner;
	private readonly KdbxKeys _keys;
	private readonly bool _leaveOpen;
	private byte[] _block = [];
	private int _offset;
	/// <summary>
	/// Blocks verified so far, starting at 0 as the writer does, so a dropped or reordered block is
	/// checked under the wrong index and fails
	/// </summary>
	private ulong _index;
	private bool _ended;

	public HmacBlockStream(Stream inner, KdbxKeys keys, bool leaveOpen = false)
	{
		_inner = inner ?? throw new ArgumentNullException(nameof(inner));
		_keys = keys ?? throw new ArgumentNullException(nameof(keys));
		_leaveOpen = leaveOpen;
	}

	public override bool CanRead => true;
	public override bool CanSeek => false;
	public override bool CanWrite => false;
	public override long Length => throw new NotSupportedException();
	public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

	public override int Read(byte[] buffer, int offset, int count)
	{
		ArgumentNullException.ThrowIfNull(buffer);
		return Read(buffer.AsSpan(offset, count));
	}

	public override int Read(Span<byte> buffer)
	{
		if (buffer.Length == 0)
			return 0;
		// A loop rather than an if: after the closing zero-size block, _block is empty and _offset
		// is 0, so the next pass sees _ended and returns 0
		while (_offset == _block.Length)
		{
			if (_ended)
				return 0;
			NextBlock();
		}
		int n = Math.Min(buffer.Length, _block.Length - _offset);
		_block.AsSpan(_offset, n).CopyTo(buffer);
		_offset += n;
		return n;
	}

	private void NextBlock()
	{
		byte[] tag = ReadExactly(32);
		uint size = BinaryPrimitives.ReadUInt32LittleEndian(ReadExactly(4));
		// Caps the allocation a damaged size word could ask for, up to about 4 GiB, at 16 MiB
		if (size > 16 * 1024 * 1024)
			throw new VaultException(VaultError.TooLarge, "that database contains an implausibly large block");
		byte[] data = size == 0 ? [] : ReadExactly((int)size);

		byte[] key = _keys.BlockKey(_index);
		try
		{
			// Authenticated prefix: index as 8 bytes, then size as 4, both little-endian; block 2
			// holding 1,048,576 bytes gives 02 00 00 00 00 00 00 00 | 00 00 10 00
			Span<byte> material = stackalloc byte[12];
			BinaryPrimitives.WriteUInt64LittleEndian(material, _index);
			BinaryPrimitives.WriteUInt32LittleEndian(material[8..], size);

			using var mac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, key);
			mac.AppendData(material);
			mac.AppendData(data);
			// A fixed-time comparison, so timing does not reveal how many leading tag bytes
			// matched
			if (!CryptographicOperations.FixedTimeEquals(mac.GetCurrentHash(), tag))
				throw new VaultException(VaultError.Corrupt, "that database file is damaged");
		}
		finally { CryptographicOperations.ZeroMemory(key); }

		// Data becomes readable only after its tag has passed
		_block = data;
		_offset = 0;
		_index++;
		if (size == 0)
			_ended = true;
	}

	private byte[] ReadExactly(int count)
	{
		byte[] buffer = new byte[count];
		int filled = 0;
		while (filled < count)
		{
			int read = _inner.Read(buffer, filled, count - filled);
			if (read == 0)
				throw new VaultException(VaultError.Corrupt, "that database file is truncated");
			filled += read;
		}
		return buffer;
	}

	public override void Flush() { }
	public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
	public override void SetLength(long value) => throw new NotSupportedException();
	public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			// Clears the last verified plaintext block held in memory
			CryptographicOperations.ZeroMemory(_block);
			_block = [];
			if (!_leaveOpen)
				_inner.Dispose();
		}
		base.Dispose(disposing);
	}
}
