using System.Globalization;
using System.Text.Json;

namespace MelveLia.Kdbx;

/// <summary>Shared rules for vaults this program owns: no other program should ever have to read these fields</summary>
public static class ItemKinds
{
	// No single field holds the middle name, and a name made of three words is the common case
	internal static void SplitName(string full, Dictionary<string, string> data)
	{
		// A null separator splits on any whitespace, and runs of it leave no empty words.
		var words = full.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
		if (words.Length == 0)
			return;
		// TryAdd keeps any value already present in data.
		data.TryAdd("first_name", words[0]);
		if (words.Length > 1)
			data.TryAdd("last_name", words[^1]);
		if (words.Length > 2)
			data.TryAdd("middle_name", string.Join(' ', words[1..^1]));
	}

	// A kind's date field nobody set, or one that is not any moment this program could write, is blank
	// rather than the Unix origin held as a number. Year ten thousand is the most the files this reads
	// can plausibly hold, so a larger number was never a real moment and is not turned into one
	internal static string? Day(long seconds)
	{
		// This is the largest value FromUnixTimeSeconds accepts, so the call below cannot throw.
		if (seconds <= 0 || seconds > 253402300799L)
			return null;
		return DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
	}
}
