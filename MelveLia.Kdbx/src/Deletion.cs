using System.Globalization;

namespace MelveLia.Kdbx;
// Where in an entry's change record the deletion moment lives, both ways it can be written

internal static class Deletion
{
	/// <summary>Now, as MelveLia writes it</summary>
	public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

	/// <summary>KDBX's form, which may be the packed binary sub-second form or plain ISO</summary>
	public static long? Kdbx(string raw)
	{
		string text = raw.Trim();
		if (text.Length == 0)
			return null;
		// A trailing '=' points to the packed form, so that is tried first. Either way the other
		// form is the fallback, and null means neither form read.
		if (text.EndsWith('='))
			return Packed(text) ?? Iso(text);
		return Iso(text) ?? Packed(text);
	}

	/// <summary>Plain ISO, which is how some KeePassXML files write it</summary>
	public static long? Iso(string raw)
	{
		string text = raw.Trim();
		// AssumeUniversal reads a text with no zone as UTC rather than local time.
		if (text.Length <= 0 || !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
			return null;
		return parsed.ToUnixTimeMilliseconds();
	}

	/// <summary>What to show when a deletion had no moment recorded: when it was found, not at the epoch</summary>
	public static long OrImportTime(long? parsed, long importedAtMs)
	{
		// Zero or a negative moment counts as unrecorded, so the epoch itself is never shown.
		if (!(parsed is long when) || when <= 0)
			return importedAtMs;
		return when;
	}

	/// <summary>Live entries first, so a search that runs out stops at the ones shown</summary>
	public static List<VaultEntry> LiveFirst(List<VaultEntry> entries)
	{
		// With nothing deleted the same list comes back uncopied. OrderBy is stable, so order
		// within the live and the deleted entries is kept.
		if (!entries.Exists(e => e.IsDeleted))
			return entries;
		return entries.OrderBy(e => e.IsDeleted ? 1 : 0).ToList();
	}

	private static long? Packed(string text) => KdbxTime.Unpack(text);
}
