using System.Globalization;
using System.Text;
using System.Text.Json;

namespace MelveLia.Kdbx;

/// <summary>String codecs a damaged value must not be able to lose a vault to</summary>
internal static class JsonText
{
	// Only for counting replaced fields, which is a cold path and so does not slow the warm one
	[ThreadStatic]
	private static Tally? _tally;

	/// <summary>
	/// This replaces any tally already counting on this thread.
	/// </summary>
	public static Tally Count() => _tally = new Tally();

	/// <summary>One field's text. A surrogate the writer emitted alone is not valid text, so it is held as the replacement character rather than taking the vault with it</summary>
	public static string String(JsonElement value)
	{
		try
		{
			// A JSON null becomes the empty string.
			return value.GetString() ?? "";
		}
		catch (InvalidOperationException) when (value.ValueKind == JsonValueKind.String)
		{
			// GetString refuses the escaped \ud800, which some writers emit instead of the raw char
			if (_tally is { } tally)
				tally.Damaged++;
			return Unescape(value.GetRawText());
		}
	}

	/// <summary>Undoes the escapes, and (unlike GetString) keeps the \ud800 some writers emit as a lone surrogate</summary>
	internal static string Unescape(string literal)
	{
		var part = new StringBuilder(literal.Length);
		for (int i = 1; i < literal.Length - 1; i++)   // the quotes go
		{
			char c = literal[i];
			// A backslash just before the closing quote has nothing to escape, so it is kept as it
			// stands.
			if (c != '\\' || i + 1 >= literal.Length - 1)
			{
				part.Append(c);
				continue;
			}
			char e = literal[++i];
			switch (e)
			{
				case 'b': part.Append('\b'); break;
				case 'f': part.Append('\f'); break;
				case 'n': part.Append('\n'); break;
				case 'r': part.Append('\r'); break;
				case 't': part.Append('\t'); break;
				case 'u' when i + 4 < literal.Length - 1
					 && ushort.TryParse(literal.AsSpan(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ushort unit):
					part.Append((char)unit);
					// Together with the loop's own step this moves past all four digits.
					i += 4;
					break;
				default:
					part.Append(e);   // \" \\ \/ and a \u that is not hex
					break;
			}
		}

		// The escapes are now chars, so a pair the writer escaped one at a time is still a pair
		// and the string must say what a parser of its own would say
		var text = new StringBuilder(part.Length);
		for (int i = 0; i < part.Length; i++)
		{
			char c = part[i];
			if (char.IsHighSurrogate(c) && i + 1 < part.Length && char.IsLowSurrogate(part[i + 1]))
				text.Append(c).Append(part[++i]);
			else if (char.IsSurrogate(c))
				text.Append('�');   // the same replacement GetString uses for a lone one
			else
				text.Append(c);
		}
		return text.ToString();
	}

	/// <summary>Names what a save is about to rewrite, when there was anything worth naming</summary>
	public static string? DamagedWarning(int count)
	{
		if (count <= 0)
			return null;
		return count == 1
			? "1 field held a broken character, which was replaced with �."
			: count + " fields held a broken character, which was replaced with �.";
	}

	/// <summary>Stops counting when one body's damage has been counted</summary>
	public sealed class Tally : IDisposable
	{
		public int Damaged { get; internal set; }

		public void Dispose()
		{
			// Disposing an older tally leaves a newer one counting.
			if (ReferenceEquals(_tally, this))
				_tally = null;
		}
	}
}
