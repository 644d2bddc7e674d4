/*
 * Writes ciphertext in the block format HmacBlockStream reads. The data is cut into 1 MiB chunks,
 * each tagged under an index that counts up from 0, and a zero-size block closes the stream. For
 * example, 2.5 MiB gives blocks 0, 1 and 2 of 1, 1 and 0.5 MiB, then an empty block 3. Empty
 * ciphertext gives only the empty block 0.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace MelveLia.Kdbx;

/// <summary>Splits ciphertext into the authenticated block format the reader expects, ending with a zero-size block</summary>
internal static class HmacBlockWriter
{
	public static void Write(Stream output, ReadOnlySpan<byte> ciphertext, KdbxKeys keys)
	{
		ArgumentNullException.ThrowIfNull(output);
		ArgumentNullException.ThrowIfNull(keys);

		const ulong firstIndex = 0;
		const int blockSize = 1024 * 1024;

		ulong index = firstIndex;
		for (int offset = 0; offset < ciphertext.Length; offset += blockSize)
		{
			int count = Math.Min(blockSize, ciphertext.Length - offset);
			Block(output, keys, index++, ciphertext.Slice(offset, count));
		}
		Block(output, keys, index, ReadOnlySpan<byte>.Empty);
	}

	private static void Block(Stream output, KdbxKeys keys, ulong index, ReadOnlySpan<byte> data)
	{
		Span<byte> material = stackalloc byte[12];
		BinaryPrimitives.WriteUInt64LittleEndian(material, index);
		BinaryPrimitives.WriteUInt32LittleEndian(material[8..], (uint)data.Length);

		byte[] key = keys.BlockKey(index);
		try
		{
			using var mac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, key);
			mac.AppendData(material);
			mac.AppendData(data);
			// The tag comes first, then the size word and then the data, matching the order in
			// which NextBlock reads them
			output.Write(mac.GetCurrentHash());
		}
		finally { CryptographicOperations.ZeroMemory(key); }

		output.Write(material[8..]);
		output.Write(data);
	}
}
