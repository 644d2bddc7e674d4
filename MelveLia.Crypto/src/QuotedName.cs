namespace MelveLia.Crypto;

/// <summary>An item's or a page's name put in quotes for a sentence, or null when there is none.</summary>
public static class QuotedName
{
    private const int MaxChars = 60;

    public static string? Of(LoginEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return Quote(entry.Title);
    }

    /// <summary>A title that came from elsewhere (a web page), quoted the same way.</summary>
    public static string? InSentence(string? title) => Quote(title);

    /// <summary>The text on one line, shortened past 60 characters, in curly quotes; null when blank.</summary>
    public static string? Quote(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        string line = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => new string([.. w.Where(c => !char.IsControl(c))])).Where(w => w.Length > 0));
        if (line.Length == 0)
            return null;
        if (line.Length > MaxChars)
            line = line[..(char.IsHighSurrogate(line[MaxChars - 2]) ? MaxChars - 2 : MaxChars - 1)].TrimEnd() + "…";
        return "“" + line + "”";
    }
}
