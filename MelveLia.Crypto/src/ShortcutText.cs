using System.Text.RegularExpressions;

namespace MelveLia.Crypto;

public static class ShortcutText
{
    /// <summary>WORD JOINER (U+2060) – invisible, and keeps the keys of a shortcut on one line.</summary>
    public const char Joiner = '\u2060';

    /// <summary>
    /// Example: "Ctrl+S" gets a joiner on each side of the plus. Text without Ctrl, Alt, Shift or
    /// Win passes through unchanged.
    /// </summary>
    private static readonly Regex Shortcut = new(@"\b(?:Ctrl|Alt|Shift|Win)(?:\+[A-Za-z0-9]+)+", RegexOptions.CultureInvariant);

    public static string NoBreak(string text) => string.IsNullOrEmpty(text)
        ? text
        : Shortcut.Replace(text, m => m.Value.Replace("+", $"{Joiner}+{Joiner}"));
}
