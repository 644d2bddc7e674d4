/*
 * Parses a KDBX 4 header. It checks the two signatures and the version, then reads id, 4-byte
 * length and value fields until the end-of-header field, keeping the cipher, compression flag,
 * master seed, IV and KDF parameters. All header bytes go through the private Read, which copies
 * them into captured, so RawBytes holds the header exactly as it was read. Build then checks that
 * the required fields are present and agree with one another before constructing the header.
 */
using System.Buffers.Binary;

namespace MelveLia.Kdbx;

/// <summary>What must be read before the vault can be opened or verified</summary>
internal sealed class KdbxHeader
{
	private readonly int _minorVersion;

	private KdbxHeader(int minorVersion, Guid cipher, bool compressed, byte[] masterSeed, byte[] encryptionIv,
		Guid kdfUuid, IReadOnlyDictionary<string, object> kdfParameters, byte[] rawBytes)
	{
		_minorVersion = minorVersion;
		Cipher = cipher;
		Compressed = compressed;
		MasterSeed = masterSeed;
		EncryptionIv = encryptionIv;
		KdfUuid = kdfUuid;
		KdfParameters = kdfParameters;
		RawBytes = rawBytes;
	}

	public Guid Cipher { get; }
	public bool Compressed { get; }
	public byte[] MasterSeed { get; }
	public byte[] EncryptionIv { get; }
	public Guid KdfUuid { get; }
	public IReadOnlyDictionary<string, object> KdfParameters { get; }
	public byte[] RawBytes { get; }

	public VaultInfo Info => new("kdbx4", CipherName, KdfName);

	// Resolved from the GUIDs rather than cached
	private string CipherName
		=> KdbxCipher.Name(Cipher) ?? throw UnsupportedCipher();

	private string KdfName
		=> KdbxKdf.Name(KdfUuid) ?? throw new VaultException(VaultError.UnsupportedKdf, "this database uses a key derivation function MelveLia cannot read");

	/// <summary>Reads the header and captures its exact bytes, which are needed later to verify it</summary>
	public static KdbxHeader Read(Stream stream)
	{
		ArgumentNullException.ThrowIfNull(stream);

		const uint signature1 = 0x9AA2D903;
		const uint signature2 = 0xB54BFB67;

		using var captured = new MemoryStream(1024);

		byte[] head = Read(stream, captured, 12);
		uint got1 = BinaryPrimitives.ReadUInt32LittleEndian(head);
		uint got2 = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(4));
		uint version = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(8));

		// 0xB54BFB65 passes this test only so that the next check can name it as KeePass 1
		if (got1 != signature1 || got2 is not (signature2 or 0xB54BFB65))
			throw new VaultException(VaultError.UnsupportedFormat, "that file is not a KeePass database");
		if (got2 == 0xB54BFB65)
			throw new VaultException(VaultError.UnsupportedFormat, "that is a KeePass 1 database. Open it in KeePassXC and save it as KDBX 4 first");

		// The high 16 bits are the major version and the low 16 the minor: 0x00040001 is 4.1, and
		// only 4.0 and 4.1 get past these checks
		int major = (int)(version >> 16);
		int minor = (int)(version & 0xFFFF);
		if (major < 4)
			throw new VaultException(VaultError.UnsupportedFormat, $"that is a KDBX {major}.{minor} database. Open it in KeePassXC and save it as KDBX 4 first");
		if (major > 4 || minor > 1)
			throw new VaultException(VaultError.UnsupportedFormat, $"that database is KDBX {major}.{minor}, which is newer than MelveLia reads");

		Guid? cipher = null;
		bool? compressed = null;
		byte[]? masterSeed = null;
		byte[]? encryptionIv = null;
		IReadOnlyDictionary<string, object>? kdfParameters = null;

		while (true)
		{
			// Checked before each field, so the captured bytes stay bounded however many fields
			// follow
			if (captured.Length > 8 * 1024 * 1024)   // no real header approaches this
				throw new VaultException(VaultError.TooLarge, "that database's header is implausibly large");

			byte id = Read(stream, captured, 1)[0];
			uint length = BinaryPrimitives.ReadUInt32LittleEndian(Read(stream, captured, 4));
			// With the length capped at 1 MiB, the checked cast below cannot overflow
			if (length > 1024 * 1024)
				throw new VaultException(VaultError.TooLarge, "that database's header is implausibly large");
			byte[] data = Read(stream, captured, checked((int)length));

			switch (id)
			{
				case HeaderId.EndOfHeader:
					// A field that appears twice keeps its last value; a missing required field is
					// caught in Build
					return Build(minor, cipher, compressed, masterSeed, encryptionIv, kdfParameters, captured);

				case HeaderId.CipherId:
					if (data.Length != 16)
						throw Corrupt();
					// The 16 bytes are taken in file order
					cipher = new Guid(data, bigEndian: true);
					break;

				case HeaderId.Compression:
					if (data.Length != 4)
						throw Corrupt();
					switch (BinaryPrimitives.ReadUInt32LittleEndian(data))
					{
						case 0: compressed = false; break;
						case 1: compressed = true; break;
						default: throw new VaultException(VaultError.UnsupportedFormat, "this database is compressed in a way MelveLia cannot read");
					}
					break;

				case HeaderId.MasterSeed:
					if (data.Length != 32)
						throw Corrupt();
					masterSeed = data;
					break;

				case HeaderId.EncryptionIv:
					// Its length depends on the cipher, which may come later in the header, so
					// Build checks it
					encryptionIv = data;
					break;

				case HeaderId.KdfParameters:
					kdfParameters = VariantDictionary.Read(data);
					break;

				// The comment and the public custom data are not needed to open the vault
				case HeaderId.Comment:
				case HeaderId.PublicCustomData:
					break;

				// An unrecognised field id is treated as damage rather than skipped
				default:
					throw Corrupt();
			}
		}
	}

	private static KdbxHeader Build(int minor, Guid? cipher, bool? compressed, byte[]? masterSeed, byte[]? encryptionIv,
		IReadOnlyDictionary<string, object>? kdfParameters, MemoryStream captured)
	{
		if (cipher is not { } cipherId || masterSeed is null || encryptionIv is null || kdfParameters is null)
			throw new VaultException(VaultError.Corrupt, "this database's header is incomplete");

		// AES-256-CBC needs a 16-byte IV and ChaCha20 a 12-byte one; any other cipher is rejected
		// here
		int expectedIv = cipherId == KdbxCipher.Aes256Cbc ? 16
			: cipherId == KdbxCipher.ChaCha20 ? 12
			: throw UnsupportedCipher();
		if (encryptionIv.Length != expectedIv)
			throw Corrupt();

		// The KDF's identity lives inside its parameters, as a 16-byte array under "$UUID"
		if (!kdfParameters.TryGetValue("$UUID", out var value) || value is not byte[] { Length: 16 } kdfId)
			throw new VaultException(VaultError.Corrupt, "this database's header is incomplete");

		var kdfUuid = new Guid(kdfId, bigEndian: true);
		if (KdbxKdf.Name(kdfUuid) is null)
			throw new VaultException(VaultError.UnsupportedKdf, "this database uses a key derivation function MelveLia cannot read");

		// A header with no compression field reads as uncompressed; captured now ends with the
		// end-of-header field itself
		return new KdbxHeader(minor, cipherId, compressed ?? false, masterSeed, encryptionIv, kdfUuid, kdfParameters,
			captured.ToArray());
	}

	/// <summary>Reads exactly <paramref name="count"/> bytes and records them, because the header's own bytes are needed later</summary>
	private static byte[] Read(Stream stream, Stream captured, int count)
	{
		byte[] buffer = new byte[count];
		int filled = 0;
		while (filled < count)
		{
			int read = stream.Read(buffer, filled, count - filled);
			if (read == 0)
				throw new VaultException(VaultError.Corrupt, "that database file is truncated");
			filled += read;
		}
		// Recorded only once all count bytes have arrived, so captured never holds a partial field
		captured.Write(buffer);
		return buffer;
	}

	private static VaultException UnsupportedCipher()
		=> new(VaultError.UnsupportedCipher, "this database uses an encryption cipher MelveLia cannot read");

	private static VaultException Corrupt()
		=> new(VaultError.Corrupt, "this database's header is damaged");
}
