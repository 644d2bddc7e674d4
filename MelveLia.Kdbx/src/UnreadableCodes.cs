namespace MelveLia.Kdbx;

/// <summary>
/// The two places the app tells the user one-time-code secrets it found could
/// not be used - the import summary, and the banner that survives a restart -
/// so the count is phrased the same twice.
/// </summary>
internal static class UnreadableCodes
{
    /// <summary>One import's line, e.g. "1 one-time-code secret was not readable...".</summary>
    public static string Line(int count) =>
        count == 1
            ? "1 one-time-code secret was not readable and is kept as a field on its login."
            : count + " one-time-code secrets were not readable and are kept as fields on their logins.";
}
