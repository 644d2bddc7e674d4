using System.Text.Json.Serialization;

namespace MelveLia.Crypto;

/// <summary>
/// What the client remembers about pushed file bytes between pushes.
/// It lets a freshly started process resume the multipart upload that
/// the last process died in the middle of, and finalize an upload whose
/// response was lost. Client-local, never replicated:
/// <list type="bullet">
///   <item><description><see cref="Uploads"/> — part-pushed blobs and
///   their diff shape: <see cref="FileLedgerUpload.EntryId"/> the entry
///   holding the pointer; <see cref="FileLedgerUpload.UploadId"/> the
///   relay session identifier, null while the start request hasn't
///   landed; <see cref="FileLedgerUpload.OnlySince"/> the base revision
///   the diff was computed against and <see cref="FileLedgerUpload.RevAfter"/>
///   the revision the blob's finalize produces.</description></item>
///   <item><description><see cref="Settle"/> — finalized-but-
///   unacknowledged blobs: the entry's content must not change until
///   the server has seen the attach.</description></item>
///   <item><description><see cref="Refused"/> — the server's durable
///   "do not redo" for a blob.</description></item>
/// </list></summary>
public sealed record FileLedger
{
	/// <summary>Deserialization default — empty sets.</summary>
	public FileLedger() { Uploads = []; Settle = []; Refused = []; }

	/// <summary>The empty ledger — nothing recorded, nothing pending, no
	/// refusals.</summary>
	public static FileLedger Empty { get; } = new();

	/// <summary>Part-pushed, unfinalized blobs — each with its upload
	/// identifier and diff shape. One blob carries at most one row.</summary>
	public IReadOnlyList<FileLedgerUpload> Uploads { get; init; }

	/// <summary>Finalized blobs whose attach the server hasn't
	/// acknowledged yet — the holding entries' content-freeze set.</summary>
	public IReadOnlyList<FileLedgerSettle> Settle { get; init; }

	/// <summary>Blobs the server refused for good — do not redo.</summary>
	public IReadOnlyList<FileLedgerRefused> Refused { get; init; }

	/// <summary>The ids of the entries that still hold a part-pushed
	/// upload.</summary>
	[JsonIgnore]
	public IReadOnlySet<string> Held => Uploads.Select(u => u.EntryId).ToHashSet(StringComparer.Ordinal);

	/// <summary>Compares the three sets element by element.</summary>
	public bool Equals(FileLedger? other) =>
		other is not null
		&& Uploads.SequenceEqual(other.Uploads)
		&& Settle.SequenceEqual(other.Settle)
		&& Refused.SequenceEqual(other.Refused);

	/// <inheritdoc/>
	public override int GetHashCode() => HashCode.Combine(Uploads.Count, Settle.Count, Refused.Count);

	// Upload bookkeeping ----------------------------------------------

	/// <summary>Records the part-push row for a blob, replacing any
	/// earlier row for the same blob id.</summary>
	public FileLedger WithUpload(FileLedgerUpload u)
	{
		// Dropping any row with the same blob id first keeps one row per blob. The replaced row's
		// upload id and diff data go with it.
		return this with { Uploads = [.. Uploads.Where(x => x.Id != u.Id), u] };
	}

	/// <summary>Drops the part-push row for <paramref name="blobId"/> —
	/// called after a Finalize, which terminates the server session and
	/// its upload id with it.</summary>
	public FileLedger WithoutUpload(string blobId)
	{
		// A blob with no row leaves the uploads unchanged.
		return this with { Uploads = [.. Uploads.Where(x => x.Id != blobId)] };
	}

	/// <summary>Records the server-issued upload id for
	/// <paramref name="blobId"/> once the start request lands.</summary>
	public FileLedger WithUploadId(string blobId, string uploadId)
	{
		// Only updates an existing row. Call WithUpload first, or the upload id is silently not
		// kept.
		return this with
		{
			Uploads = [.. Uploads.Select(x => x.Id == blobId ? x with { UploadId = uploadId } : x)],
		};
	}

	/// <summary>Records the diff data for <paramref name="blobId"/>:
	/// <paramref name="onlySince"/> is the base revision the diff was
	/// computed against (null for a diff-less fresh upload), and
	/// <paramref name="revAfter"/> the revision the blob's finalize
	/// produces.</summary>
	public FileLedger WithAdded(string blobId, int? onlySince, int revAfter)
	{
		// Sets both values together on the existing row; a blob with no row is left unrecorded.
		return this with
		{
			Uploads = [.. Uploads.Select(x =>
				x.Id == blobId ? x with { OnlySince = onlySince, RevAfter = revAfter } : x)],
		};
	}

	/// <summary>The base revision <paramref name="blobId"/>'s bytes may
	/// be diffed against, or null.
	///
	/// <para>Null when <paramref name="before"/> has no server revision
	/// or was dropped by sync. When <paramref name="before"/> sits at the
	/// server's revision, that revision is the answer. Otherwise the
	/// server's revision is returned only if the other uploads recorded
	/// for the same entry are all fully recorded and the highest revision
	/// they produce is exactly <paramref name="before"/>'s revision.</para></summary>
	public int? OnlyFilesSince(string entryId, string blobId, LoginEntry before)
	{
		ArgumentNullException.ThrowIfNull(before);
		// A PushedRev of zero or less means the server never held the entry. A sync-dropped entry
		// has no server base to diff against.
		if (before.PushedRev <= 0 || before.DroppedBySync) return null;
		if (before.Rev == before.PushedRev)
			// The entry sits at the server's revision.
			return before.PushedRev;
		// This blob's own row is left out, so its earlier diff data can't vouch for itself.
		List<FileLedgerUpload> sameEntry = Uploads
			.Where(u => u.EntryId == entryId && u.Id != blobId).ToList();
		// The count check also keeps Max off an empty list. Example: PushedRev 4, Rev 6, and
		// sibling rows with RevAfter 5 and 6 give 4. A sibling with a null OnlySince (a fresh
		// upload) gives null.
		return sameEntry.Count > 0
			&& sameEntry.All(u => u.OnlySince != null && u.RevAfter != null)
			&& sameEntry.Max(u => u.RevAfter!.Value) == before.Rev
			? before.PushedRev
			: null;
	}

	// Settle bookkeeping ----------------------------------------------

	/// <summary>Adds a finalized-awaiting-attach blob (idempotent).</summary>
	public FileLedger WithSettle(FileLedgerSettle s)
	{
		// Record equality on entry and blob id, so re-adding the same pair keeps one row.
		return Settle.Contains(s) ? this
			: this with { Settle = [.. Settle, s] };
	}

	/// <summary>Drops every settle in <paramref name="done"/> — the
	/// server has seen those attaches.</summary>
	public FileLedger WithoutSettle(IReadOnlyCollection<FileLedgerSettle> done)
	{
		// Empty input returns this same instance instead of copying the list.
		if (done.Count == 0) return this;
		return this with { Settle = [.. Settle.Where(x => !done.Contains(x))] };
	}

	// Refusal bookkeeping ---------------------------------------------

	/// <summary>Marks a blob server-refused (idempotent per blob) —
	/// durable "do not redo".</summary>
	public FileLedger WithRefused(FileLedgerRefused r)
	{
		// The newest refusal for a blob wins: its reason and limit replace the old ones, and the
		// row moves to the end.
		return this with
		{
			Refused = [.. Refused.Where(x => x.Id != r.Id), r],
		};
	}

	/// <summary>Drops the refusal for every named blob id.</summary>
	public FileLedger WithoutRefused(IEnumerable<string> blobIds)
	{
		// Ids with no refusal are ignored. Matching is ordinal, so case matters.
		HashSet<string> ids = blobIds.ToHashSet(StringComparer.Ordinal);
		return this with { Refused = [.. Refused.Where(x => !ids.Contains(x.Id))] };
	}
}

/// <summary>One blob's upload bookkeeping — what a fresh process cannot
/// re-derive.</summary>
/// <param name="EntryId">The entry holding the blob pointer.</param>
/// <param name="Id">The anonymous blob id — also the pointer target.</param>
/// <param name="Length">The blob's length in bytes.</param>
/// <param name="UploadId">The relay session identifier, or null while
/// the start request hasn't landed.</param>
/// <param name="OnlySince">The diff base revision, or null for a
/// diff-less fresh upload.</param>
/// <param name="RevAfter">The revision the blob's finalize produces.</param>
public sealed record FileLedgerUpload(
	[property: JsonPropertyName("entry_id")] string EntryId,
	[property: JsonPropertyName("id")] string Id,
	[property: JsonPropertyName("length")] long Length,
	[property: JsonPropertyName("upload_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? UploadId = null,
	[property: JsonPropertyName("only_since"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? OnlySince = null,
	[property: JsonPropertyName("rev_after"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? RevAfter = null);

/// <summary>A finalized-but-unacknowledged blob: the holding
/// <paramref name="EntryId"/>'s content must not change while this
/// record is pending, until the server has seen the attach.</summary>
/// <param name="EntryId">The holding entry's id.</param>
/// <param name="Id">The blob's anonymous id.</param>
public sealed record FileLedgerSettle(
	[property: JsonPropertyName("entry_id")] string EntryId,
	[property: JsonPropertyName("id")] string Id);

/// <summary>The server's durable "do not redo" for one blob.</summary>
/// <param name="EntryId">The entry holding the refused pointer.</param>
/// <param name="Id">The refused blob's id.</param>
/// <param name="Reason">Why the server refused it.</param>
/// <param name="MaxBytes">The byte limit the server enforced, or
/// <c>-1</c> when none applies.</param>
public sealed record FileLedgerRefused(
	string EntryId,
	string Id,
	FileRefusal Reason,
	long MaxBytes = -1L);
