namespace MelveLia.Brand;

/// <summary>
/// The shell's glyphs as SVG path data on a 24px grid, by the framework name DkIcon is given.
/// The artwork is not in the repository: every glyph is a blank placeholder frame until it is.
/// </summary>
public static class MelveLiaIcons
{
    /// <summary>
    /// A 16-unit square inset 4 units from each edge of the 24-unit grid. It is a visible frame, so
    /// a glyph still waiting for its artwork shows up in the layout instead of vanishing.
    /// </summary>
    private const string Blank = "M4 4h16v16H4z";

    /// <summary>
    /// These are const, so consuming assemblies compile the path string into their own code.
    /// Replacing a glyph takes effect in those assemblies only after they are rebuilt.
    /// </summary>
    public const string Account = Blank;
    public const string Archive = Blank;
    public const string ArrowDown = Blank;
    public const string ArrowUp = Blank;
    public const string Bank = Blank;
    public const string Card = Blank;
    public const string Check = Blank;
    public const string ChevronDown = Blank;
    public const string Close = Blank;
    public const string Copy = Blank;
    public const string Delete = Blank;
    public const string Document = Blank;
    public const string Download = Blank;
    public const string Duplicate = Blank;
    public const string Edit = Blank;
    public const string Generate = Blank;
    public const string Globe = Blank;
    public const string Hide = Blank;
    public const string IdCard = Blank;
    public const string Info = Blank;
    public const string Key = Blank;
    public const string Keyboard = Blank;
    public const string Lab = Blank;
    public const string Offline = Blank;
    public const string OneTimeCode = Blank;
    public const string Palette = Blank;
    public const string Password = Blank;
    public const string Person = Blank;
    public const string Power = Blank;
    public const string Restore = Blank;
    public const string Reveal = Blank;
    public const string Shield = Blank;
    public const string ShieldAlert = Blank;
    public const string Star = Blank;
    public const string Terminal = Blank;
    public const string Undo = Blank;
    public const string Warning = Blank;
    public const string Wifi = Blank;
}
