using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace MelveLia.Kdbx;

/// <summary>Master password and/or key file, combined into the 32-byte composite key</summary>
public sealed class KdbxCredentials : IDisposable
{
	// Whether the password was empty or only whitespace, which IsBlank reports when nothing else was added
	private bool _passwordIsBlank;
	private readonly List<byte[]> _parts = [];

	private KdbxCredentials() { }

	/// <summary>
	/// IsBlank holds only when the password is the sole part. With a key file there are two parts,
	/// and an empty password with a key file is never added.
	/// </summary>
	internal bool IsBlank => _parts.Count == 1 && _passwordIsBlank;

	/// <summary>The mode the UI should name, since a zero-length password still unlocks the vault</summary>
	public static KdbxCredentials FromPassword(ReadOnlySpan<char> password)
	{
		var credentials = new KdbxCredentials();
		credentials.AddPassword(password);
		return credentials;
	}

	public static KdbxCredentials FromPasswordAndKeyFile(ReadOnlySpan<char> password, string keyFilePath)
	{
		var credentials = new KdbxCredentials();
		// An empty password adds no part, so the composite key comes from the key file alone. A
		// whitespace-only password is still hashed and included.
		if (!password.IsEmpty)
			credentials.AddPassword(password);
		credentials.AddKeyFile(keyFilePath);
		return credentials;
	}

	private void AddPassword(ReadOnlySpan<char> password)
	{
		// IsWhiteSpace is also true for an empty span.
		_passwordIsBlank = password.IsWhiteSpace();
		byte[] encoded = new byte[Encoding.UTF8.GetByteCount(password)];
		try
		{
			Encoding.UTF8.GetBytes(password, encoded);
			_parts.Add(SHA256.HashData(encoded));
		}
		finally { CryptographicOperations.ZeroMemory(encoded); }
	}

	private void AddKeyFile(string path)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(path);
		var info = new FileInfo(path);
		if (!info.Exists)
			throw new FileNotFoundException("key file not found", path);
		// A key file is never this large, and only the bytes that might be hexadecimal text or XML are
		// worth reading whole. The rest is hashed in place so opening a large attachment does not pull
		// the whole of it into memory
		if (info.Length > 512L * 1024 * 1024)
			throw new VaultException(VaultError.TooLarge, "that key file is implausibly large");
		// Files over 1 MiB are hashed whole from the stream and never tried as XML, raw or hex
		// keys.
		if (info.Length > 1024 * 1024)
		{
			using var stream = File.OpenRead(path);
			_parts.Add(SHA256.HashData(stream));
			return;
		}

		// These bytes are zeroed afterwards. RawKey therefore returns a copy, so its part survives
		// the zeroing.
		byte[] bytes = File.ReadAllBytes(path);
		try
		{
			// Order matters: XML first, then exactly 32 bytes used as they are, then 64 hex
			// characters decoded. Anything else is hashed.
			_parts.Add(XmlKey(bytes) ?? RawKey(bytes) ?? HexKey(bytes) ?? SHA256.HashData(bytes));
		}
		finally { CryptographicOperations.ZeroMemory(bytes); }
	}

	// Version 2.0 carries a hex SHA-256 of its own data: verifying it is what stops a key file that has
	// merely been corrupted from unlocking the wrong vault
	private static byte[]? XmlKey(byte[] bytes)
	{
		const string meta = "Meta", version = "Version", key = "Key", data = "Data";

		XDocument document;
		try
		{
			// With DTDs prohibited and no resolver, a key file cannot pull in entities or outside
			// documents.
			var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
			using var stream = new MemoryStream(bytes, writable: false);
			using var reader = XmlReader.Create(stream, settings);
			document = XDocument.Load(reader);
		}
		catch (XmlException) { return null; }

		var root = document.Root;
		if (root is null || !string.Equals(root.Name.LocalName, "KeyFile", StringComparison.Ordinal))
			return null;   // the other text formats fall through to the raw-bytes and hex checks

		var secret = root.Elements().FirstOrDefault(e => e.Name.LocalName == key)?.Elements().FirstOrDefault(e => e.Name.LocalName == data);
		if (secret is null)
			return null;

		string found = root.Elements().FirstOrDefault(e => e.Name.LocalName == meta)?.Elements().FirstOrDefault(e => e.Name.LocalName == version)?.Value.Trim() ?? "";
		// A version starting with '2' is read as hex with a hash check. Anything else, including a
		// missing Meta, is read as 1.0.
		return found.StartsWith('2') ? XmlKeyVersion2(secret) : XmlKeyVersion1(secret);
	}

	private static byte[] XmlKeyVersion2(XElement data)
	{
		byte[] secret;
		try
		{
			// KeePass writes the key a hex digit pair per byte, grouped
			secret = Convert.FromHexString(Unspaced(data.Value));
		}
		catch (FormatException) { throw BadKeyFile(); }

		string? expected = (string?)data.Attribute("Hash");
		if (expected is null)
			throw BadKeyFile();
		byte[] claimed;
		try
		{
			claimed = Convert.FromHexString(Unspaced(expected));
		}
		catch (FormatException) { throw BadKeyFile(); }
		// The Hash attribute must be exactly 4 bytes and equal the first 4 bytes of the SHA-256 of
		// the decoded key.
		if (claimed.Length != 4 || !CryptographicOperations.FixedTimeEquals(SHA256.HashData(secret)[..4], claimed))
			throw BadKeyFile();

		return secret;
	}

	private static string Unspaced(string hex) => new(hex.Where(c => !char.IsWhiteSpace(c)).ToArray());

	// Version 1.0 is base64 with no integrity check; the file's own length is the only guard there is
	private static byte[] XmlKeyVersion1(XElement data)
	{
		try
		{
			byte[] secret = Convert.FromBase64String(data.Value.Trim());
			// A 1.0 key must decode to exactly 32 bytes.
			return secret.Length == 32 ? secret : throw BadKeyFile();
		}
		catch (FormatException) { throw BadKeyFile(); }
	}

	private static byte[]? RawKey(byte[] bytes) => bytes.Length == 32 ? bytes.ToArray() : null;

	private static byte[]? HexKey(byte[] bytes)
	{
		if (bytes.Length != 64)
			return null;
		Span<char> text = stackalloc char[64];
		for (int i = 0; i < 64; i++)
		{
			// Each byte is taken as a char, so bytes above 0x7F are never hex digits.
			if (!char.IsAsciiHexDigit((char)bytes[i]))
				return null;
			text[i] = (char)bytes[i];
		}
		return Convert.FromHexString(text);
	}

	// A key file that fails its own checks is reported as a wrong key rather than a corrupt database
	private static VaultException BadKeyFile()
		=> new(VaultError.BadCredentials, "wrong password or key file");

	internal byte[] ComputeCompositeKey()
	{
		// Each part is the 32-byte hash, concatenated in order and hashed once more
		using var outer = SHA256.Create();
		// Parts go in the order they were added: password first, then key file.
		foreach (var part in _parts)
			outer.TransformBlock(part, 0, part.Length, null, 0);
		outer.TransformFinalBlock([], 0, 0);
		return outer.Hash ?? throw new InvalidOperationException("no hash");
	}

	public void Dispose()
	{
		// Dispose zeroes every part, so the credentials cannot compute a key afterwards.
		foreach (var part in _parts)
			CryptographicOperations.ZeroMemory(part);
		_parts.Clear();
	}
}
