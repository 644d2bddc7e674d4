namespace MelveLia.App.Views;

/// <summary>
/// How the notes box's height is bounded while it is dragged. Pure, so the floor and the window cap
/// are pinned down without a window being needed, which is what keeps the editor from being dragged
/// off the bottom and never getting back.
/// </summary>
internal static class NotesBoxSize
{
    /// <summary>
    /// The notes box's least height for a login, and for a secure note.
    /// </summary>
    public const double LoginFloor = 72;

    /// <summary>
    /// A secure note starts taller because its notes are its content.
    /// </summary>
    public const double NoteFloor = 240;

    /// <summary>
    /// The heading, the tab strip and these margins sit around the notes box, so it is never
    /// allowed to grow to fill the whole scroll viewport: that is what pushes the controls off the
    /// bottom. Keeping a little of the viewport above and below the editor is what keeps the way
    /// down to those controls.
    /// </summary>
    public const double ViewportReserve = 48;

    /// <param name="dragged">
    /// The height the user dragged the box to, or nothing when it was never resized, in which case
    /// the kind's floor is used.
    /// </param>
    public static double Floor(bool secureNote, double? dragged) => dragged ?? (secureNote ? NoteFloor : LoginFloor);

    public static double Cap(double floor, double viewportHeight)
    {
        // A viewport that has not been measured reports zero, and gives no cap.
        if (viewportHeight is <= 0 or double.NaN)
        {
            // An infinite cap means there is no upper bound at all.
            return double.PositiveInfinity;
        }

        // Never below the floor: a 100-high viewport gives 100 - 48 = 52, so a login's cap stays
        // at 72.
        return Math.Max(floor, viewportHeight - ViewportReserve);
    }

    /// <summary>
    /// A drag that can never close the box or leave its controls off the bottom, at any viewport
    /// height, including one too short to leave the floor room to itself.
    /// </summary>
    public static double Drag(double current, double delta, double viewportHeight)
    {
        // NaN fails the > 0 test and infinity fails IsFinite, so either leaves the drag with no
        // cap. The login floor is used for every kind.
        var cap = viewportHeight > 0 && double.IsFinite(viewportHeight)
            ? Math.Max(LoginFloor, viewportHeight - ViewportReserve)
            : double.PositiveInfinity;
        // The cap is never under LoginFloor, so Clamp always has min ≤ max. Dragging from 200 by
        // -500 stops at 72.
        return Math.Clamp(current + delta, LoginFloor, cap);
    }
}
