using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace MelveLia.Kdbx;

/// <summary>One attachment, described but not yet read: the name it will be opened under, which of the database's
/// <see cref="VaultContents.File"/>s is its body, and how big that body is.</summary>
public sealed record VaultAttachment(string Name, int Ref, long Bytes = 0);

/// <summary>Enough about a database to tell one you might want from one you don't, without opening it: the version of
/// the format, its cipher and its key derivation.</summary>
public sealed record VaultInfo(string Format, string Cipher, string Kdf);

/// <summary>
/// What a database contributes to the vault: its entries, and how many things in it were left out.
/// </summary>
/// <remarks>
/// Owns the decrypted attachment bodies, which are zeroed when it is disposed.
/// </remarks>
public sealed class VaultContents : IDisposable
{
	// The counts of what was left out, in one bundle.
	internal sealed record LeftOut(int UnknownKinds = 0, int DamagedText = 0, int PasskeysUnsupported = 0,
		int PasskeysUnreadable = 0, int FieldsLeftOut = 0);

	/// <summary>
	/// Not readonly because Dispose swaps in an empty array, after which File returns null for
	/// every reference.
	/// </summary>
	private byte[][] _files;

	internal VaultContents(VaultInfo info, IReadOnlyList<VaultEntry> entries, IReadOnlyList<string> warnings,
		int attachments = 0, byte[][] files = null, LeftOut leftOut = null)
	{
		Info = info;
		Entries = entries;
		Warnings = warnings;
		Attachments = attachments;
		// With no files given, every reference is out of range and File returns null.
		_files = files ?? Array.Empty<byte[]>();
		var counts = leftOut ?? new LeftOut();
		UnknownKinds = counts.UnknownKinds;
		DamagedText = counts.DamagedText;
		PasskeysUnsupported = counts.PasskeysUnsupported;
		PasskeysUnreadable = counts.PasskeysUnreadable;
		FieldsLeftOut = counts.FieldsLeftOut;
	}

	/// <summary>Entries of a kind this client doesn't know how to read.</summary>
	public int UnknownKinds { get; }

	/// <summary>Fields that were left out.</summary>
	public int FieldsLeftOut { get; }

	/// <summary>Entries a text field of which decrypted to invalid UTF-8.</summary>
	public int DamagedText { get; }

	/// <summary>Passkeys that were left out as unsupported.</summary>
	public int PasskeysUnsupported { get; private set; }

	/// <summary>Passkeys that were left out because they could not be read.</summary>
	public int PasskeysUnreadable { get; private set; }

	/// <summary>Leaves passkeys out of an already-read database and clears the passkey counts.</summary>
	public void DropPasskeys()
	{
		// Entries is replaced only when a passkey is present, but the counts are cleared either
		// way, so a second call changes nothing.
		if (Entries.Any(static e => e.IsPasskey))
		{
			var pruned = new List<VaultEntry>();
			// Building a new list means the list passed to the constructor is never altered.
			pruned.AddRange(Entries.Where(static e => !e.IsPasskey));
			Entries = pruned.AsReadOnly();
		}
		PasskeysUnsupported = 0;
		PasskeysUnreadable = 0;
	}

	/// <summary>The database's header: what it is and what guards it, surfaced so a caller can refuse one it has no
	/// interest in opening.</summary>
	public VaultInfo Info { get; }

	/// <summary>The entries that got through.</summary>
	public IReadOnlyList<VaultEntry> Entries { get; private set; }

	/// <summary>Things the database said that were left out.</summary>
	public IReadOnlyList<string> Warnings { get; }

	/// <summary>How many attachments were defined across the whole database; see <see cref="File"/>.</summary>
	public int Attachments { get; }

	/// <summary>A database's attachment body, by its binary-ID reference: already decrypted and owned here.
	/// <see langword="null"/> if the reference is one the file doesn't define.</summary>
	public byte[] File(int @ref) => @ref < 0 || @ref >= _files.Length ? null : _files[@ref];

	/// <inheritdoc />
	public void Dispose()
	{
		// File hands out these same arrays, so a caller still holding one sees zeros after
		// disposal. Null slots are skipped, and a repeat call finds an empty array and does
		// nothing.
		Entries = Array.Empty<VaultEntry>();
		foreach (var file in _files)
			if (file is not null)
				CryptographicOperations.ZeroMemory(file);
		_files = Array.Empty<byte[]>();
	}
}
