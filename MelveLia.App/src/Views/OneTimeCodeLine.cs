using MelveLia.Crypto;

namespace MelveLia.App.Views;

/// <summary>
/// The one-time-code line under the item editor's secret, pure so the page does not carry its
/// logic. The page formats it; this only decides it.
/// </summary>
public static class OneTimeCodeLine
{
    /// <summary>
    /// The words the line uses when the code cannot be read.
    /// </summary>
    public const string Words = "MelveLia cannot read this one-time code.";

    /// <summary>
    /// Only a secret that is present and cannot be read gets a line.
    /// </summary>
    public static Look For(bool hasSecret, bool readable, bool typed, FieldRequirement rule)
    {
        // A code that parses gets no line, because the line only has something to add when the
        // code cannot be shown. Only then does the field's own rule decide whether it shows as an
        // error or as a hint.
        if (!hasSecret || readable)
        {
            return Look.None;
        }

        // The rule is told whether the field is still untyped, and its answer alone chooses
        // between an error and a hint.
        return rule.ShowsError(!typed) ? Look.Error : Look.Hint;
    }

    public enum Look
    {
        None,
        Hint,
        Error,
    }
}
