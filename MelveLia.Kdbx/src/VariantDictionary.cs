using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MelveLia.Kdbx;

/// <summary>
/// KDBX 4's tagged container: how a database states its key-derivation parameters, such as the algorithm, its salt
/// and its cost.
/// </summary>
/// <remarks>
/// A malformed dictionary throws rather than being guessed at. An entry of a type this reader does not know, or of a
/// known type with the wrong width, also throws as damaged rather than being skipped: silently dropping a parameter
/// would lie about the derivation. Known types are the ones the file format defines.
/// </remarks>
internal static class VariantDictionary
{
	/// <summary>
	/// Throws on malformed bytes rather than substituting, so StringOf can turn bad text into
	/// Corrupt. It also writes no byte-order mark into names or values.
	/// </summary>
	private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

	public static IReadOnlyDictionary<string, object> Read(ReadOnlySpan<byte> data)
	{
		if (data.Length < 2)
			throw Corrupt();
		var version = BinaryPrimitives.ReadUInt16LittleEndian(data);
		// The high byte is the major version, so 0x0100 and 0x01FF are both read and 0x0200 is
		// refused.
		if (version >> 8 != 1) // the minor revision may have grown; the major one gates the layout, not the fields
			throw new VaultException(VaultError.UnsupportedFormat, "this database's key derivation parameters are in a newer format than MelveLia reads");

		var entries = new Dictionary<string, object>(StringComparer.Ordinal);
		var offset = 2;
		while (true)
		{
			// Running out of bytes before the zero terminator is damage, because a dictionary must
			// end with one.
			if (offset >= data.Length)
				throw Corrupt();
			var type = data[offset++];
			if (type == 0) // the terminator; anything after it is ignored
				return entries;

			var name = StringOf(Slice(data, ref offset));
			var value = Slice(data, ref offset);
			// Names compare ordinally, so "Salt" and "salt" would be two separate entries rather
			// than a repeat.
			if (!entries.TryAdd(name, Value(type, value)))
				throw Corrupt(); // a name given twice is refused
		}
	}

	/// <summary>For the tests: writes the given parameters in the layout <see cref="Read"/> accepts, for every type
	/// <see cref="Encode"/> can express.</summary>
	public static byte[] Write(IEnumerable<KeyValuePair<string, object>> items)
	{
		ArgumentNullException.ThrowIfNull(items);
		using var ms = new MemoryStream();
		Span<byte> scratch = stackalloc byte[4];
		// Version 1.0.
		BinaryPrimitives.WriteUInt16LittleEndian(scratch[..2], 0x0100);
		ms.Write(scratch[..2]);
		foreach (var (name, value) in items)
		{
			var (type, bytes) = Encode(value);
			ms.WriteByte(type);
			var nameBytes = StrictUtf8.GetBytes(name);
			BinaryPrimitives.WriteUInt32LittleEndian(scratch, (uint)nameBytes.Length);
			ms.Write(scratch);
			ms.Write(nameBytes);
			BinaryPrimitives.WriteUInt32LittleEndian(scratch, (uint)bytes.Length);
			ms.Write(scratch);
			ms.Write(bytes);
		}
		// This is the zero terminator that Read requires; without it Read throws.
		ms.WriteByte(0);
		return ms.ToArray();
	}

	// The “VariantDictionary types” table in the KeePass format documentation.
	private static (byte Type, byte[] Bytes) Encode(object value) => value switch
	{
		byte[] b => ((byte)0x42, b),
		uint u => ((byte)0x04, Number(u, 4)),
		ulong u => ((byte)0x05, Number(u, 8)),
		bool b => ((byte)0x08, new[] { (byte)(b ? 1 : 0) }),
		int i => ((byte)0x0C, Number(unchecked((uint)i), 4)),
		long i => ((byte)0x0D, Number(unchecked((ulong)i), 8)),
		string s => ((byte)0x18, StrictUtf8.GetBytes(s)),
		_ => throw new ArgumentException("no VariantDictionary type for " + value.GetType().Name, nameof(value)),
	};

	/// <summary>
	/// Width must be 4 or 8; any width but 4 writes eight bytes.
	/// </summary>
	private static byte[] Number(ulong value, int width)
	{
		var bytes = new byte[width];
		if (width == 4) BinaryPrimitives.WriteUInt32LittleEndian(bytes, (uint)value);
		else BinaryPrimitives.WriteUInt64LittleEndian(bytes, value);
		return bytes;
	}

	/// <summary>
	/// The byte-array and string types take any length, including zero, while the numeric and bool
	/// types must match their exact width.
	/// </summary>
	private static object Value(byte type, ReadOnlySpan<byte> value) => type switch
	{
		0x42 => value.ToArray(),
		0x04 when value.Length == 4 => BinaryPrimitives.ReadUInt32LittleEndian(value),
		0x05 when value.Length == 8 => BinaryPrimitives.ReadUInt64LittleEndian(value),
		0x08 when value.Length == 1 => value[0] != 0,
		0x0C when value.Length == 4 => BinaryPrimitives.ReadInt32LittleEndian(value),
		0x0D when value.Length == 8 => BinaryPrimitives.ReadInt64LittleEndian(value),
		0x18 => StringOf(value),
		_ => throw Corrupt(), // a known type with a known width, and the fallthrough is 'not one of those'
	};

	/// <summary>One length-prefixed byte chunk, a bound on its own: nothing in this file is more than a few bytes and
	/// a megabyte is already absurd.</summary>
	private static ReadOnlySpan<byte> Slice(ReadOnlySpan<byte> data, ref int offset)
	{
		if (offset + 4 > data.Length)
			throw Corrupt();
		var length = BinaryPrimitives.ReadUInt32LittleEndian(data[offset..]);
		offset += 4;
		// The 1,048,576 cap keeps the (int) casts non-negative. offset + length widens to long
		// because int plus uint does, so that sum cannot wrap.
		if (length > 1 << 20)
			throw new VaultException(VaultError.TooLarge, "that database's header is implausibly large");
		if (offset + length > data.Length)
			throw Corrupt();
		var chunk = data.Slice(offset, (int)length);
		offset += (int)length;
		return chunk;
	}

	private static string StringOf(ReadOnlySpan<byte> value)
	{
		try { return StrictUtf8.GetString(value); }
		catch (DecoderFallbackException) { throw Corrupt(); } // not a VariantDictionary string; give up on the header
	}

	private static VaultException Corrupt() => new(VaultError.Corrupt, "this database's header is damaged");
}
