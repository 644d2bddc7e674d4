namespace MelveLia.App.Views.Controls;

/// <summary>How a <see cref="Pill"/> reads: good, plain, a warning or a weakness.</summary>
public enum PillKind
{
    /// <summary>
    /// Ok is first, so it is 0 and the default.
    /// </summary>
    Ok,
    Neutral,
    Warn,
    Weak,
}
