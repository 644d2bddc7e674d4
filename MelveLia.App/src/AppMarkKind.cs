namespace MelveLia.App;

/// <summary>
/// Which image a surface draws: the app icon, the mark or the site icon (<see cref="AppMark.SourceFor(double, double, AppMarkKind)"/>),
/// or the glyph a <see cref="Views.Controls.PineLock"/> shows in a title.
/// </summary>
public enum AppMarkKind
{
    /// <summary>
    /// Values follow declaration order, so inserting a member renumbers every later one.
    /// </summary>
    Icon,
    Mark,
    Site,
    Pine,
    Info,
    Passwords,
    MelveLia,
}
