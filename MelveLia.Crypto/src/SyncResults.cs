using System.Linq;

namespace MelveLia.Crypto;

/// <summary>A sync entry that was refused, with the sequence it arrived at and the base it claimed.</summary>
public sealed record SeqRefusal(string Id, int Rev, long Seq, long Base, bool Repaired)
{
	/// <summary>
	/// All three flags default to false and are set only through init.
	/// </summary>
	public bool Purged { get; init; }
	public bool OlderEnvelope { get; init; }
	public bool Conflict { get; init; }
}

/// <summary>What a purge left owed, the sequence floors it set, and the rev the account last took of each row.</summary>
public sealed record PurgeResult(IReadOnlyList<string> Owed, IReadOnlyDictionary<string, long> Floors,
	IReadOnlyDictionary<string, int> Revs);

/// <summary>The outcome of saving one edited entry.</summary>
public sealed record EditSave(LoginEntry Saved, LoginEntry Replaced, IReadOnlyList<string> TookTheirs, LoginEntry? Before = null);

/// <summary>One change to the vault: a create, edit, move to the bin or restore.</summary>
public sealed record VaultChange(VaultChangeKind Kind, string Id, LoginEntry? Entry, LoginEntry? Opened)
{
	public static VaultChange Edit(LoginEntry entry, LoginEntry opened)
	{
		ArgumentNullException.ThrowIfNull(entry);
		ArgumentNullException.ThrowIfNull(opened);
		// The change's Id comes from the entry being saved, not from the opened copy.
		return new VaultChange(VaultChangeKind.Edit, entry.Id, entry, opened);
	}

	public static VaultChange Create(LoginEntry entry)
	{
		ArgumentNullException.ThrowIfNull(entry);
		return new VaultChange(VaultChangeKind.Create, entry.Id, entry, null);
	}

	/// <summary>
	/// Bin and Restore carry only an id. The id is not null-checked here, unlike the entries above.
	/// </summary>
	public static VaultChange Bin(string id) => new(VaultChangeKind.Bin, id, null, null);

	public static VaultChange Restore(string id) => new(VaultChangeKind.Restore, id, null, null);
}

/// <summary>The outcome of saving a batch of entries; a null result marks an entry that was missing.</summary>
public sealed record BatchSave(IReadOnlyList<LoginEntry?> Results, IReadOnlyList<bool> Changed, IReadOnlyList<LoginEntry?> Replaced)
{
	/// <summary>
	/// Recounted on every read; each null is one entry that was missing when the batch was saved.
	/// </summary>
	public int Missing => Results.Count(r => r is null);
}
